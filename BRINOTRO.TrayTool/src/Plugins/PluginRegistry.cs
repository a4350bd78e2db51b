/*
 * Lazily created singleton for the whole process. It keeps plugin entries in a list guarded by a
 * lock and mirrors them into an ObservableCollection that is only changed through the WPF
 * dispatcher. Register replaces an entry with the same Descriptor.Id and moves the PropertyChanged
 * subscription from the old entry to the new one. When an entry's Status changes, capability
 * binding runs first, on the thread that changed the status, and PluginStatusChanged is then
 * raised through the dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;

namespace BRINOTRO.TrayTool.Plugins;

/// <summary>
/// 插件注册表：单例，管理插件条目，线程安全。
/// ObservableCollection 供 WPF 上下文菜单数据绑定。
/// </summary>
public sealed class PluginRegistry
{
    /// <summary>
    /// Lazy with its default thread-safe mode creates exactly one instance, even if first accessed
    /// from several threads at once.
    /// </summary>
    private static readonly Lazy<PluginRegistry> _inst = new(() => new());
    public static PluginRegistry Instance => _inst.Value;

    /// <summary>
    /// This is the dispatcher-updated mirror, so it can lag behind _entries; GetAll gives the
    /// current list.
    /// </summary>
    public ObservableCollection<PluginEntry> Entries => _observable;

    public event EventHandler<PluginEntry>? PluginStatusChanged;

    private readonly object _lock = new();
    /// <summary>
    /// The list that holds the authoritative state; every read and write of it takes _lock.
    /// </summary>
    private readonly List<PluginEntry> _entries = new();
    private readonly ObservableCollection<PluginEntry> _observable = new();

    private PluginRegistry() { }

    /// <summary>注册或替换插件条目。线程安全。</summary>
    public void Register(PluginEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);

        PluginEntry? oldEntry;

        lock (_lock)
        {
            // Ids are compared with ==, which is ordinal and case-sensitive.
            oldEntry = _entries.FirstOrDefault(e => e.Descriptor.Id == entry.Descriptor.Id);
            if (oldEntry != null)
                _entries.Remove(oldEntry);

            // In this list a replacement moves to the end, while the observable mirror keeps the
            // old position.
            _entries.Add(entry);
        }

        // 解除旧条目事件绑定（避免泄漏）
        if (oldEntry != null)
            oldEntry.PropertyChanged -= OnEntryPropertyChanged;

        // From now on, Status changes on the new entry trigger capability sync; the old entry no
        // longer does.
        entry.PropertyChanged += OnEntryPropertyChanged;

        // 同步到 WPF UI 线程（ObservableCollection）
        RunOnWpfDispatcher(() =>
        {
            // Replacing in place keeps the entry's position in any bound UI list.
            var existing = _observable.FirstOrDefault(e => e.Descriptor.Id == entry.Descriptor.Id);
            if (existing != null)
            {
                var idx = _observable.IndexOf(existing);
                _observable[idx] = entry;
            }
            else
            {
                _observable.Add(entry);
            }
        });
    }

    /// <summary>获取指定 ID 的条目，线程安全。</summary>
    public PluginEntry? Get(string id)
    {
        // A null or empty id returns null without taking the lock.
        if (string.IsNullOrEmpty(id)) return null;
        lock (_lock)
        {
            return _entries.FirstOrDefault(e => e.Descriptor.Id == id);
        }
    }

    /// <summary>清单快照（只读），线程安全。</summary>
    public IReadOnlyList<PluginEntry> GetAll()
    {
        lock (_lock)
        {
            // Returns a copy, so callers can iterate without holding the lock while other threads
            // register.
            return [.. _entries];
        }
    }

    /// <summary>注册数（含 Planned/Error/Inactive）。线程安全。</summary>
    public int Count
    {
        get { lock (_lock) return _entries.Count; }
    }

    /// <summary>Active 态数量。线程安全。</summary>
    public int ActiveCount
    {
        // Counts entries whose Status is Active at the moment each one is checked; Status itself
        // is not guarded by _lock.
        get { lock (_lock) return _entries.Count(e => e.Status == PluginStatus.Active); }
    }

    /// <summary>
    /// Changes to any property other than Status are ignored. Capability sync runs synchronously on
    /// the thread that set Status, before the event is queued to the dispatcher.
    /// </summary>
    private void OnEntryPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(PluginEntry.Status)) return;
        if (sender is not PluginEntry entry) return;

        // 能力面联动：插件 Active 即上线（CLI 可达），退出 Active 态即下线（CLI 拿不到）
        SyncCapabilitySurface(entry);

        // 事件投送到 WPF Dispatcher（与 ObservableCollection 同构）
        RunOnWpfDispatcher(() => PluginStatusChanged?.Invoke(this, entry));
    }

    /// <summary>
    /// 能力面状态按需同步（与插件 Status 联动的宿主侧出口）：
    /// Active → 绑定；非 Active → 解绑；绑定失败仅记录错误，绝不阻断插件态传播。
    /// </summary>
    private static void SyncCapabilitySurface(PluginEntry entry)
    {
        try
        {
            var pluginId = entry.Descriptor?.Id;
            if (string.IsNullOrWhiteSpace(pluginId)) return;

            if (entry.Status == PluginStatus.Active)
            {
                // A null Plugin makes Bind return Ok(0), so no error detail is written for it.
                var bind = PluginCapabilityBinder.Bind(pluginId, entry.Plugin);
                if (!bind.Success)
                {
                    // 写入条目级错误描述（UI 可见），但不改写 Status（插件本身 Active 成功）
                    entry.ErrorDetail = $"能力面未上线：{bind.Error}";
                }
            }
            else
            {
                // Any status other than Active, including Activating, Deactivating and Error,
                // unbinds; when nothing is owned, Unbind just returns 0.
                PluginCapabilityBinder.Unbind(pluginId);
            }
        }
        catch (Exception ex)
        {
            Utils.TtLogChannel.Plugin.Exception(ex, "能力面状态同步异常", "SyncCapabilitySurface");
        }
    }

    private static void RunOnWpfDispatcher(Action action)
    {
        // With no WPF Application, for example in tests, the action runs inline on the calling
        // thread.
        var app = Application.Current;
        if (app is null)
        {
            try { action(); }
            catch { /* 设计器/测试中忽略 */ }
            return;
        }
        // On the UI thread the action runs at once; from any other thread InvokeAsync only queues
        // it, so Register can return before the mirror is updated. Exceptions from the action are
        // swallowed on every path.
        if (app.Dispatcher.CheckAccess())
        {
            try { action(); }
            catch (Exception) { }
        }
        else
        {
            app.Dispatcher.InvokeAsync(() =>
            {
                try { action(); }
                catch (Exception) { }
            });
        }
    }
}
