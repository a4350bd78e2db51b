/*
 * Collects plugin diagnostic log entries in a process-wide buffer and shows them in a filterable
 * developer panel. CubitBarDiagSink keeps the newest 2000 entries under one lock and points to at
 * most one panel through a weak reference; Push appends to the buffer and hands the entry to that
 * panel. The panel only queues arriving entries. A 150 ms timer on its dispatcher later moves them
 * into the bound list after applying the level and tag filters. Changing a filter rebuilds the
 * list from a sink snapshot, and Dispose stops the timers and unregisters from the sink.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;

namespace BRINOTRO.TrayTool.Plugins.CubitBar.UI.Controls;

/// <summary>单条诊断日志。</summary>
public sealed class DiagEntry
{
    /// <summary>
    /// Defaults to creation time, which is the moment Push builds the entry.
    /// </summary>
    public DateTime Timestamp { get; init; } = DateTime.Now;
    public DiagLevel Level { get; init; }
    public string Tag { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;

    public Brush LevelBrush => Level switch
    {
        DiagLevel.Debug => Brushes.Gray,
        DiagLevel.Info => Brushes.DodgerBlue,
        DiagLevel.Warn => Brushes.Goldenrod,
        DiagLevel.Error => Brushes.OrangeRed,
        _ => Brushes.Gray,
    };

    /// <summary>
    /// Upper-cases the level and left-aligns it in 5 characters, and the tag in 12; longer tags are
    /// not cut. Example: Warn, tag "Core", message "hi" at 14:03:05.120 gives "[14:03:05.120] [WARN
    /// ] [Core        ] hi".
    /// </summary>
    public string DisplayLine =>
        $"[{Timestamp:HH:mm:ss.fff}] [{Level.ToString().ToUpperInvariant(),-5}] [{Tag,-12}] {Message}";
}

/// <summary>
/// 诊断日志 Sink — 缓冲最近的日志，并转发给当前注册的日志面板。
/// </summary>
public static class CubitBarDiagSink
{
    private const int MaxEntries = 2000;
    private static readonly object _lock = new();
    /// <summary>
    /// Capacity is one over the limit because Push enqueues before dequeuing, so the queue briefly
    /// holds 2001 entries.
    /// </summary>
    private static readonly Queue<DiagEntry> _buffer = new(MaxEntries + 1);
    /// <summary>
    /// A weak reference means the sink does not keep a closed panel alive. Only one panel is held,
    /// and each Register replaces the previous one.
    /// </summary>
    private static WeakReference<CubitBarDiagPanel>? _panelRef;

    /// <summary>注册当前显示的日志面板（弱引用）。</summary>
    public static void Register(CubitBarDiagPanel panel)
    {
        lock (_lock) { _panelRef = new WeakReference<CubitBarDiagPanel>(panel); }
    }

    /// <summary>注销面板。</summary>
    public static void Unregister()
    {
        lock (_lock) { _panelRef = null; }
    }

    /// <summary>推送一条日志到 Sink 缓冲区 + 通知面板。</summary>
    public static void Push(DiagLevel level, string tag, string message)
    {
        var entry = new DiagEntry { Level = level, Tag = tag, Message = message };
        CubitBarDiagPanel? panel = null;
        lock (_lock)
        {
            _buffer.Enqueue(entry);
            // Drops the oldest entry once the limit is passed: 2000 entries plus one push gives
            // 2001, then 2000 again.
            if (_buffer.Count > MaxEntries) _buffer.Dequeue();
            // The panel is looked up under the lock, but OnEntryArrived runs after the lock is
            // released, so panel work never holds the sink lock.
            _panelRef?.TryGetTarget(out panel);
        }

        panel?.OnEntryArrived(entry);
    }

    /// <summary>获取当前所有缓冲日志（快照）。</summary>
    public static DiagEntry[] Snapshot()
    {
        // ToArray returns a copy in arrival order, so callers iterate it without the lock while
        // pushes continue.
        lock (_lock) { return _buffer.ToArray(); }
    }

    /// <summary>清空缓冲区。</summary>
    public static void Clear()
    {
        lock (_lock) { _buffer.Clear(); }
    }

    /// <summary>通知 DiagPanel 当前激活的 WebView（游戏窗口创建后调用）。</summary>
    public static void SetWebView(CoreWebView2 core)
    {
        CubitBarDiagPanel? panel = null;
        lock (_lock)
        {
            _ = _panelRef?.TryGetTarget(out panel);
        }
        // Called outside the lock. It does nothing if no panel is registered or the panel has been
        // collected.
        panel?.SetWebView(core);
    }
}

/// <summary>
/// CubitBar 内嵌开发者诊断日志面板 — WPF UserControl，从 CubitBarDiagSink 接收日志。
/// 包含：级别过滤 / TAG 过滤 / 清空 / 实时追尾 / DevTools / 复制 / 导出。
/// </summary>
public sealed partial class CubitBarDiagPanel : UserControl, IDisposable
{
    private DiagLevel _minLevel;
    private string _tagFilter = string.Empty;
    private bool _tailMode = true;
    private bool _disposed;
    private bool _initialized;
    /// <summary>
    /// Bound to LogList and changed only from the timer tick and UI event handlers.
    /// </summary>
    private readonly ObservableCollection<DiagEntry> _visible = new();
    private readonly DispatcherTimer _flushTimer;
    private readonly Queue<DiagEntry> _pending = new();
    private readonly object _pendingLock = new();
    private CoreWebView2? _coreWebView;
    private System.Windows.Threading.DispatcherTimer? _toastTimer;

    public CubitBarDiagPanel()
    {
        InitializeComponent();
        // Set after InitializeComponent so that SelectionChanged raised while the XAML loads is
        // ignored by LevelCombo_SelectionChanged.
        _initialized = true;

        LogList.ItemsSource = _visible;

        // 定时器刷新 pending 队列（减少 UI 闪烁，每 150ms 批量刷新）
        _flushTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(150),
        };
        // A DispatcherTimer ticks on the dispatcher of the thread that created it, so FlushPending
        // can modify _visible and controls directly.
        _flushTimer.Tick += FlushPending;
        _flushTimer.Start();

        // Registered before the snapshot is read, so entries pushed from here on arrive through
        // the pending queue.
        CubitBarDiagSink.Register(this);

        // 加载历史缓冲区
        foreach (var entry in CubitBarDiagSink.Snapshot())
        {
            if (Matches(entry)) _visible.Add(entry);
        }
        UpdateStats();
    }

    /// <summary>设置当前 WebView2 实例 — 启动游戏后调用。</summary>
    public void SetWebView(CoreWebView2? core)
    {
        _coreWebView = core;
        BtnDevTools.IsEnabled = core != null;
        BtnDevTools.ToolTip = core != null
            ? "打开 WebView2 原生开发者工具（DevTools）"
            : "启动游戏后自动激活 · 打开 WebView2 原生开发者工具（DevTools）";
    }

    /// <summary>外部调用 — 把新日志放入待刷新队列（线程安全，由定时器在 UI 线程批量刷新）。</summary>
    internal void OnEntryArrived(DiagEntry entry)
    {
        // May be called from any thread through Push. It only enqueues under _pendingLock; the UI
        // is updated later by FlushPending.
        lock (_pendingLock) { _pending.Enqueue(entry); }
    }

    private bool Matches(DiagEntry e)
    {
        // Compares enum values, so it depends on DiagLevel being declared in rising severity.
        // _minLevel starts at the enum's zero value. The tag test is a case-insensitive substring
        // match, and an empty filter matches every tag.
        if (e.Level < _minLevel) return false;
        if (!string.IsNullOrEmpty(_tagFilter) &&
            e.Tag.IndexOf(_tagFilter, StringComparison.OrdinalIgnoreCase) < 0)
            return false;
        return true;
    }

    private void FlushPending(object? sender, EventArgs e)
    {
        DiagEntry[] batch;
        lock (_pendingLock)
        {
            if (_pending.Count == 0) return;
            // The queue is copied and emptied under the lock, and filtering happens after release,
            // so pushes are not blocked while the UI updates.
            batch = _pending.ToArray();
            _pending.Clear();
        }

        bool hasNew = false;
        foreach (var entry in batch)
        {
            if (Matches(entry))
            {
                _visible.Add(entry);
                hasNew = true;
            }
        }

        // 限制可见集合大小
        while (_visible.Count > 2000)
            _visible.RemoveAt(0);

        // Stats and scrolling update only when at least one queued entry passed the filter.
        if (hasNew)
        {
            UpdateStats();
            if (_tailMode) ScrollToBottom();
        }
    }

    private void ScrollToBottom()
    {
        if (LogList.Items.Count == 0) return;
        LogList.ScrollIntoView(LogList.Items[LogList.Items.Count - 1]);
    }

    private void UpdateStats()
    {
        if (StatsText == null) return; // 构造函数中 UpdateStats 可能早于 XAML 填充
        var total = _visible.Count;
        var errors = _visible.Count(x => x.Level == DiagLevel.Error);
        var warns = _visible.Count(x => x.Level == DiagLevel.Warn);
        StatsText.Text = $"{total} 条  |  {errors} 错误  |  {warns} 警告";
        // Red if any error is visible, otherwise gold if any warning is visible, otherwise gray.
        StatsText.Foreground = errors > 0 ? Brushes.OrangeRed : warns > 0 ? Brushes.Goldenrod : Brushes.Gray;
    }

    // ══════════════════════════════════════════════════════════════════
    //  工具栏事件
    // ══════════════════════════════════════════════════════════════════

    private void LevelCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_initialized) return; // XAML init 时 Items 还未填充
        if (LevelCombo.SelectedIndex < 0) return;
        // The selected index is cast straight to DiagLevel, so the combo items must appear in the
        // same order as the enum.
        _minLevel = (DiagLevel)LevelCombo.SelectedIndex;
        RebuildVisible();
    }

    private void TagFilter_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Trimmed so surrounding spaces do not affect matching. Each text change rebuilds the
        // list.
        _tagFilter = TagFilterBox.Text.Trim();
        RebuildVisible();
    }

    private void RebuildVisible()
    {
        // Rebuilds from the sink snapshot, so only entries still inside the sink's 2000-entry
        // buffer can reappear.
        _visible.Clear();
        foreach (var entry in CubitBarDiagSink.Snapshot())
        {
            if (Matches(entry)) _visible.Add(entry);
        }
        UpdateStats();
        if (_tailMode) ScrollToBottom();
    }

    private void BtnClear_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The sink, pending queue and list are all cleared, so nothing returns on the next flush
        // or rebuild.
        CubitBarDiagSink.Clear();
        lock (_pendingLock) { _pending.Clear(); }
        _visible.Clear();
        UpdateStats();
    }

    private void BtnCopy_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_visible.Count == 0) return;
        // Copies only the currently visible, filtered lines, joined with the platform newline.
        var text = string.Join(Environment.NewLine, _visible.Select(x => x.DisplayLine));
        System.Windows.Clipboard.SetText(text);
        ShowToast("已复制到剪贴板");
    }

    private void BtnExport_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_visible.Count == 0) return;
        try
        {
            var dir = Path.Combine(CubitBarConstants.PluginDataRoot, "diag-logs");
            Directory.CreateDirectory(dir);
            // The file name comes from local time in yyyyMMdd-HHmmss form. CreateDirectory above
            // does nothing if the folder already exists.
            var file = Path.Combine(dir, $"cubitbar-diag-{DateTime.Now:yyyyMMdd-HHmmss}.log");
            var content = _visible.Select(x => x.DisplayLine);
            File.WriteAllLines(file, content, Encoding.UTF8);
            ShowToast($"已导出至 {file}");
            CubitBarLogger.Core.Info($"[Diag] 日志已导出: {file}");
        }
        catch (Exception ex)
        {
            // A failure is reported only in the toast.
            ShowToast($"导出失败: {ex.Message}");
        }
    }

    private void BtnDevTools_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_coreWebView == null) return;
        try
        {
            _coreWebView.OpenDevToolsWindow();
            CubitBarLogger.Core.Info("[Diag] WebView2 DevTools 已打开");
        }
        catch (Exception ex)
        {
            ShowToast($"DevTools 打开失败: {ex.Message}");
        }
    }

    private void BtnTail_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        _tailMode = !_tailMode;
        BtnTail.Content = _tailMode ? "⬇ 跟随" : "⬇ 跟随(关)";
        BtnTail.Opacity = _tailMode ? 1.0 : 0.5;
        // Turning follow mode back on jumps straight to the latest entry.
        if (_tailMode) ScrollToBottom();
    }

    private void LogList_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Copies the selected entry's formatted line. Nothing happens if no entry is selected.
        if (LogList.SelectedItem is DiagEntry entry)
        {
            // 复制单条
            System.Windows.Clipboard.SetText(entry.DisplayLine);
        }
    }

    private void ShowToast(string msg)
    {
        ToastText.Text = msg;
        ToastBorder.Visibility = System.Windows.Visibility.Visible;
        // The earlier timer is stopped so an older tick cannot hide a newer toast early; each
        // toast stays for 2 seconds.
        _toastTimer?.Stop();
        _toastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _toastTimer.Tick += (_, _) =>
        {
            ToastBorder.Visibility = System.Windows.Visibility.Collapsed;
            _toastTimer?.Stop();
        };
        _toastTimer.Start();
    }

    public void Dispose()
    {
        if (_disposed) return;
        // The flag makes repeat calls do nothing. Unregister clears whichever panel the sink
        // currently holds.
        _disposed = true;
        _flushTimer.Stop();
        _toastTimer?.Stop();
        CubitBarDiagSink.Unregister();
    }
}
