using System.Collections.ObjectModel;
using System.Windows.Media;
using System.Windows.Threading;
using BRINOTRO.TrayTool.SpryClaw.Orchestration;

namespace BRINOTRO.TrayTool.UI.Canvas;

/// <summary>路由日志面板的一行（由 RouteExecutedEvent 生成）。</summary>
public sealed class RouteLogEntry
{
    public RouteLogEntry(RouteExecutedEvent e)
    {
        Event = e;
        var cond = string.IsNullOrEmpty(e.ConditionValue) ? e.ConditionType : $"{e.ConditionType}:{e.ConditionValue}";
        ConditionLabel = $"[{cond}]";
        DisplayText = e.Success ? $"✓ {e.MessagePreview}" : $"✗ {e.MessagePreview}  ({e.ErrorMessage ?? "unknown"})";
        StatusColor = Brush(e.Success ? "#00D9AF" : "#FF6B6B");
        RowBackground = Brush(e.Success ? "#00000000" : "#1A1A0808");
    }

    public RouteExecutedEvent Event { get; }
    public DateTime Time { get; } = DateTime.Now;
    public string TimeLabel => Time.ToString("HH:mm:ss");
    public string ConditionLabel { get; }
    public Brush ConditionColor { get; } = Brush("#A78BFA");
    public string DisplayText { get; }
    public Brush StatusColor { get; }
    public Brush RowBackground { get; }

    private static SolidColorBrush Brush(string hex)
    {
        var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        b.Freeze();
        return b;
    }
}

/// <summary>画布右侧的路由日志：订阅 RouteExecutedEvent，按结果/关键字过滤，统计总数。</summary>
public sealed class LogPanelViewModel : IDisposable
{
    private const int MaxEntries = 500;
    private readonly Dispatcher _dispatcher;
    private readonly List<RouteLogEntry> _all = new();
    private int _token = -1;
    private LogFilterMode _filterMode;
    private string _filterKeyword = string.Empty;
    private bool _scrollLocked;

    public LogPanelViewModel(Dispatcher dispatcher) => _dispatcher = dispatcher;

    /// <summary>当前显示的行（最新在前）。</summary>
    public ObservableCollection<RouteLogEntry> Entries { get; } = new();
    public int TotalProcessed { get; private set; }
    public int TotalSuccess { get; private set; }
    public int TotalFailed { get; private set; }
    public event Action? StatsChanged;

    public LogFilterMode FilterMode
    {
        get => _filterMode;
        set { _filterMode = value; Rebuild(); StatsChanged?.Invoke(); }
    }

    public string FilterKeyword
    {
        get => _filterKeyword;
        set { _filterKeyword = value ?? string.Empty; Rebuild(); }
    }

    /// <summary>锁定时新行只记入统计与缓冲，不刷新显示，解锁后补上。</summary>
    public bool IsScrollLocked => _scrollLocked;

    public void ToggleScrollLock()
    {
        _scrollLocked = !_scrollLocked;
        if (!_scrollLocked) Rebuild();
    }

    public void Start()
    {
        if (_token < 0)
            _token = EventBus.Instance.Subscribe<RouteExecutedEvent>(e => _dispatcher.InvokeAsync(() => Add(e)));
    }

    public void Stop()
    {
        if (_token >= 0) EventBus.Instance.Unsubscribe(_token);
        _token = -1;
    }

    public void Clear()
    {
        _all.Clear();
        Entries.Clear();
        TotalProcessed = TotalSuccess = TotalFailed = 0;
    }

    private void Add(RouteExecutedEvent e)
    {
        var entry = new RouteLogEntry(e);
        _all.Insert(0, entry);
        if (_all.Count > MaxEntries) _all.RemoveAt(_all.Count - 1);
        TotalProcessed++;
        if (e.Success) TotalSuccess++; else TotalFailed++;
        if (!_scrollLocked && Matches(entry))
        {
            Entries.Insert(0, entry);
            if (Entries.Count > MaxEntries) Entries.RemoveAt(Entries.Count - 1);
        }
        StatsChanged?.Invoke();
    }

    private bool Matches(RouteLogEntry x) =>
        (_filterMode != LogFilterMode.PassOnly || x.Event.Success)
        && (_filterMode != LogFilterMode.FailOnly || !x.Event.Success)
        && (_filterKeyword.Length == 0
            || x.DisplayText.Contains(_filterKeyword, StringComparison.OrdinalIgnoreCase)
            || x.ConditionLabel.Contains(_filterKeyword, StringComparison.OrdinalIgnoreCase));

    private void Rebuild()
    {
        Entries.Clear();
        foreach (var x in _all.Where(Matches)) Entries.Add(x);
    }

    public void Dispose() => Stop();
}
