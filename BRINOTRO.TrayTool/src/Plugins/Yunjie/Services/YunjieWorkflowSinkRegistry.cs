/*
 * Keeps one shared list of workflow sinks, guarded by a lock. Register adds sinks in order, and
 * Available, All and Clear read or empty the list under the same lock. The getters return copies,
 * so callers can iterate while registration continues.
 */
namespace BRINOTRO.TrayTool.Plugins.Yunjie.Services;

internal sealed class YunjieWorkflowSinkRegistry
{
    private static readonly Lazy<YunjieWorkflowSinkRegistry> _inst = new(() => new());
    public static YunjieWorkflowSinkRegistry Instance => _inst.Value;

    private readonly object _lock = new();
    private readonly List<IYunjieWorkflowSink> _sinks = new();

    private YunjieWorkflowSinkRegistry() { }

    public void Register(IYunjieWorkflowSink sink)
    {
        lock (_lock)
        {
            // Ids must be unique, so a later sink with a known Id is dropped with a warning and
            // the first one is kept.
            if (_sinks.Any(s => s.Id == sink.Id))
            {
                YunjieLogger.Harvest.Warning("Sink 重复注册，已忽略: " + sink.Id);
                return;
            }
            _sinks.Add(sink);
        }
        YunjieLogger.Harvest.Info($"工作流出口已注册: {sink.Id}（{sink.DisplayName}）");
    }

    public IReadOnlyList<IYunjieWorkflowSink> Available
    {
        get
        {
            // IsAvailable is evaluated at read time, so the result can differ between calls.
            lock (_lock)
                return _sinks.Where(s => s.IsAvailable).ToList();
        }
    }

    public IReadOnlyList<IYunjieWorkflowSink> All
    {
        get
        {
            lock (_lock)
                return _sinks.ToList();
        }
    }

    public void Clear()
    {
        lock (_lock)
            _sinks.Clear();
    }
}
