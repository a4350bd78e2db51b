/*
 * Coordinates this process with helper processes started from the same executable.
 * ActivatePresetAsync compares a preset's position count, kept between 1 and 4, with the number of
 * Online or Paired peers plus the local instance. It then asks surplus peers to shut down or
 * starts new processes on free loopback ports, waits for the peer registry to catch up, and
 * applies the preset everywhere. Started processes are kept under _procsLock, so
 * ShutdownAllChildrenAsync can wait for them and kill any that remain. Start must run first; until
 * it does, the public operations return without acting.
 */
using System.Diagnostics;
using System.Text.Json;
using BRINOTRO.TrayTool.SpryClaw.Infrastructure;
using BRINOTRO.TrayTool.TTNet.Events;
using BRINOTRO.TrayTool.TTNet.Facade;
using BRINOTRO.TrayTool.TTNet.Registry;
using BRINOTRO.TrayTool.TTNet.Security;
using BRINOTRO.TrayTool.TTNet.Transport;
using System.Windows;

namespace BRINOTRO.TrayTool.TTNet.Social;

/// <summary>
/// 主实例级多实例编排器（单例）。
///
/// 职责：
/// ① 预设切换时，关闭 / 启动副实例以匹配目标角色数
/// ② 广播 ScenePresetActivateMessage 让所有节点应用新预设
/// ③ 主实例退出时，通知全部副实例优雅关闭
/// ④ 资源互斥校验（防止两个实例同时操作同一资源包）
///
/// 副实例启动方式：
///   Process.Start(exePath, $"--ttnet-role {roleId} --ttnet-port {port} --ttnet-parent-ttid {localTtid} --ttnet-slot {slotIndex}")
///
/// 线程模型：
///   ActivatePresetAsync 在 _operationLock 下串行执行。
/// </summary>
public sealed class MultiInstanceLauncher : IAsyncDisposable
{
    private const string Tag = "[MultiLauncher]";

    /// <summary>副实例启动后等待上线的超时（秒）。</summary>
    private const int OnlineWaitTimeoutSec = 15;

    /// <summary>优雅关闭等待（秒）。超时后强杀。</summary>
    private const int ShutdownGracePeriodSec = 5;

    /// <summary>
    /// The Global\ namespace makes the named mutex visible to processes in every Windows session,
    /// not just the caller's.
    /// </summary>
    private const string ResourceMutexPrefix = @"Global\brinotro-resource-";

    /// <summary>
    /// Lazy's default mode builds the instance once, even if several threads ask for it at the same
    /// time.
    /// </summary>
    private static readonly Lazy<MultiInstanceLauncher> _instance = new(() => new MultiInstanceLauncher());
    public static MultiInstanceLauncher Instance => _instance.Value;

    /// <summary>
    /// Stamped as srcTtid on every outgoing message and compared against dstTtid in
    /// HandleShutdownRequestAsync; it stays empty until Start runs.
    /// </summary>
    private string _localTtid = string.Empty;
    /// <summary>
    /// Serializes preset switches, so two activations cannot interleave their kills, launches and
    /// waits.
    /// </summary>
    private readonly SemaphoreSlim _operationLock = new(1, 1);
    private readonly object _procsLock = new();
    private readonly List<Process> _childProcs = new();
    private readonly List<IDisposable> _subs = new();
    private bool _running;
    /// <summary>
    /// The flag is never set back to 0, so shutdown of the helpers runs at most once in the life of
    /// the process.
    /// </summary>
    private int _shutdownGuard;   // Interlocked.CompareExchange: 0=未关闭 1=正在关闭

    // ── 事件 ──────────────────────────────────────────────────────────────────

    /// <summary>多实例操作结果通知（UI 可订阅）。</summary>
    public event EventHandler<InstanceProgressEventArgs>? InstanceProgress;

    // ── 初始化 ────────────────────────────────────────────────────────────────

    private MultiInstanceLauncher() { }

    /// <summary>主程序启动时调用。</summary>
    public void Start(string localTtid)
    {
        // A second call is ignored. It keeps the first TTID and does not add duplicate bus
        // subscriptions.
        if (_running) return;
        _localTtid = localTtid;
        _running = true;
        SubscribeToEvents();
        SpryLogger.Instance.Info(Tag, $"已启动。LocalTtid={SafeShort(localTtid)}");
    }

    public async ValueTask DisposeAsync()
    {
        // Clearing _running first makes later ActivatePresetAsync and HandleShutdownRequestAsync
        // calls return at once.
        _running = false;
        foreach (var d in _subs) d.Dispose();
        _subs.Clear();
        _operationLock.Dispose();
        await Task.CompletedTask.ConfigureAwait(false);
    }

    // ── 角色模式切换 ──────────────────────────────────────────────────────────

    /// <summary>
    /// 激活指定场景预设：根据目标角色数调整副实例数量。
    /// 流程：
    ///   1. 计算当前在线实例数（含本地）vs 预设中 Positions.Count
    ///   2. 若副实例过多 → 优雅关闭多余实例
    ///   3. 若副实例不足 → 启动新副实例
    ///   4. 等待目标数量在线（超时则继续）
    ///   5. 广播 ScenePresetActivateMessage
    ///   6. 同步环境参数
    /// </summary>
    public async Task<bool> ActivatePresetAsync(
        string presetId, CancellationToken ct = default)
    {
        if (!_running) return false;

        // The lookup happens before taking the lock, so an unknown id returns false without
        // waiting behind a running switch.
        CharacterScenePreset? preset = ScenePresetStore.Instance.GetById(presetId);
        if (preset == null)
        {
            SpryLogger.Warning(Tag, $"ActivatePreset: 找不到预设 [{presetId}]");
            return false;
        }

        // If ct is cancelled while waiting, WaitAsync throws before the try block is entered, so
        // Release only runs when the lock was actually taken.
        await _operationLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            return await DoActivatePresetAsync(preset, ct).ConfigureAwait(false);
        }
        finally
        {
            _operationLock.Release();
        }
    }

    private async Task<bool> DoActivatePresetAsync(CharacterScenePreset preset, CancellationToken ct)
    {
        NotifyProgress($"正在切换到 [{preset.Name}]…", InstanceProgressKind.Info);

        // 目标实例数（整棵树 = 本地 + 副实例）
        int targetCount = Math.Max(1, preset.Positions.Count);
        // 限制：最多 4 个实例（本地 + 3 个副实例，硬性上限）
        targetCount = Math.Min(targetCount, 4);

        // Only peers that are Online or Paired count, and only they can be chosen for shutdown;
        // peers in other states are ignored here.
        var currentOnline = TTPeerRegistry.Instance.GetAll()
            .Where(n => n.State == TTNodeState.Online || n.State == TTNodeState.Paired)
            .Select(n => n.Ttid)
            .ToList();
        int currentCount = currentOnline.Count + 1;   // +1 本地实例

        // Example: a preset with 3 positions, while 4 peers are Online or Paired, gives target 3
        // and current 5, so delta is -2. A preset with 6 positions is capped at 4. An empty preset
        // still targets 1, the local instance.
        int delta = targetCount - currentCount;

        SpryLogger.Instance.Info(Tag,
            $"预设激活: [{preset.Name}] target={targetCount} current={currentCount} delta={delta}");

        // ① 需要关闭副实例
        if (delta < 0)
        {
            int toKill = -delta;
            // Victims are the last entries in registry order; with peers [A, B, C, D] and delta -2
            // this picks C and D.
            var victims = currentOnline.TakeLast(toKill).ToList();

            foreach (var ttid in victims)
            {
                // Requests are sent one after another with a 3000 ms grace. A failed send is
                // logged inside the call and does not stop the loop.
                await RequestInstanceShutdownAsync(ttid,
                    3000, ct).ConfigureAwait(false);
            }

            // 等待关闭完成
            await WaitForNodesOfflineAsync(victims, ct).ConfigureAwait(false);
            // Reports how many shutdowns were requested; the wait above can end at its timeout
            // while some victims are still online.
            NotifyProgress($"已关闭 {victims.Count} 个多余实例", InstanceProgressKind.Info);
        }

        // ② 需要启动新副实例
        if (delta > 0)
        {
            // A slot with no entry in the returned list launches with an empty role.
            var rolesToLaunch = ExtractSlotRoles(preset, currentCount - 1, delta);
            // Holds ports already given out in this pass, because each probe releases its port at
            // once and the port would otherwise be found free again.
            var usedPorts = new HashSet<int>();

            for (int i = 0; i < delta; i++)
            {
                // Slot 0 is the local instance. Example: current 2 and delta 2 give slots 1 and 2.
                int slotIndex = currentCount + i - 1;
                string roleId = (i < rolesToLaunch.Count) ? rolesToLaunch[i] : string.Empty;
                int port = FindAvailablePort(usedPorts);

                // -1 means all twenty ports failed. The break stops further launches, but the
                // wait, the broadcast and the environment sync still run.
                if (port < 0)
                {
                    NotifyProgress($"端口耗尽，无法启动第 {i + 1} 个副实例", InstanceProgressKind.Warning);
                    break;
                }

                // Success only means the process started; being online is checked later through
                // the registry.
                var ok = TryLaunchChildInstance(roleId, port, slotIndex, out string? childTtid);
                if (ok)
                {
                    // A failed launch leaves its port out of the set, so the next attempt may
                    // probe and use the same port.
                    usedPorts.Add(port);
                    NotifyProgress($"副实例 [{roleId}] 已启动 (port={port})", InstanceProgressKind.Info);
                }
                else
                {
                    NotifyProgress($"副实例 [{roleId}] 启动失败", InstanceProgressKind.Error);
                }
            }

            // 等待新实例上线
            NotifyProgress($"等待所有实例上线…", InstanceProgressKind.Info);
            // On timeout a warning is logged and activation goes on with however many instances
            // came up.
            await WaitForTargetCountAsync(targetCount, ct).ConfigureAwait(false);
        }

        // ③ 广播 ScenePresetActivateMessage
        await BroadcastScenePresetActivateAsync(preset, ct).ConfigureAwait(false);

        // ④ 同步环境参数（复用 EnvironmentParamSyncService）
        await EnvironmentParamSyncService.Instance.ApplyEnvironmentPresetAsync(
            preset.Environment, ct).ConfigureAwait(false);

        // ⑤ 更新社交互动模式
        SocialInteractionService.Instance.ApplyInteractionMode(preset.Interaction);

        // ⑥ 更新预设激活状态
        await ScenePresetStore.Instance.SetActivePresetAsync(preset.Id, ct).ConfigureAwait(false);

        // The count is read again from the registry at this moment, so it can differ from
        // targetCount.
        NotifyProgress($"[{preset.Name}] 已激活，共 {GetCurrentOnlineCount()} 个角色在线", InstanceProgressKind.Success);
        SpryLogger.Instance.Info(Tag, $"预设激活完成: [{preset.Name}]");
        // True is returned even after failed launches or timeouts; false comes only from the
        // running and preset checks above.
        return true;
    }

    // ── 主实例关闭时一并关闭所有副实例 ──────────────────────────────────────

    /// <summary>
    /// 主实例退出前调用：广播 InstanceShutdownRequest（primary_closing）给所有副实例，
    /// 并等待全部退出（超时 7 s 后强杀）。
    /// 若当前没有副实例，直接返回。
    /// </summary>
    public async Task ShutdownAllChildrenAsync(CancellationToken ct = default)
    {
        // 防重入：多次调用只执行一次
        if (Interlocked.CompareExchange(ref _shutdownGuard, 1, 0) != 0)
            return;

        // Because there is no awaited work apart from the final completed task, the whole method
        // runs synchronously and WaitForExit blocks the calling thread.
        SpryLogger.Instance.Info(Tag, "主实例关闭：广播 primary_closing，等待所有副实例退出…");

        // 广播 primary_closing
        string closingJson = JsonSerializer.Serialize(new
        {
            type   = (int)TTNetMessageType.InstanceShutdownRequest,
            srcTtid = _localTtid,
            body   = new { reason = "primary_closing", graceMs = 3000 },
        });
        // The broadcast carries no dstTtid, so every receiver's target filter in
        // HandleShutdownRequestAsync accepts it.
        TTNetFacade.Instance.Broadcast(closingJson);

        // 等待全部子进程退出（ShutdownGracePeriodSec 加 2 s 缓冲）
        DateTime deadline = DateTime.UtcNow.AddSeconds(ShutdownGracePeriodSec + 2);
        List<Process> snapshot;
        lock (_procsLock)
        {
            // The list is copied so the lock is not held while the loop waits for processes to
            // exit.
            snapshot = new List<Process>(_childProcs);
        }

        foreach (var proc in snapshot)
        {
            try
            {
                // The deadline is shared by all processes: 7 s in total, not 7 s for each. If the
                // first process takes 6 s, the second gets about 1 s, and later ones get 0 and are
                // killed at once.
                int remainMs = Math.Max(0,
                    (int)(deadline - DateTime.UtcNow).TotalMilliseconds);
                if (remainMs > 0 && !proc.HasExited)
                    proc.WaitForExit(remainMs);

                if (!proc.HasExited)
                {
                    SpryLogger.Warning(Tag, $"强制 Kill 进程 PID={proc.Id}");
                    // Killing the whole tree also ends any processes that the helper itself
                    // started.
                    proc.Kill(entireProcessTree: true);
                }
            }
            catch (Exception ex)
            {
                // Each process is handled in its own try, so a failure on one does not skip the
                // rest.
                SpryLogger.Warning(Tag, $"关闭子进程失败: {ex.Message}");
            }
        }

        SpryLogger.Instance.Info(Tag, "所有副实例已处理完毕。");
        await Task.CompletedTask.ConfigureAwait(false);
    }

    // ── 资源互斥校验 ──────────────────────────────────────────────────────────

    /// <summary>
    /// 尝试获取指定资源包的跨进程独占锁。
    /// 用于防止两个实例同时操作同一资源包文件。
    /// </summary>
    public static ResourceLock? TryAcquireResourceLock(string resourcePackId)
    {
        // 使用 Named Mutex 实现跨进程独占
        string name = ResourceMutexPrefix + resourcePackId;
        // Created without initial ownership, so the lock is gained only through WaitOne.
        var mutex = new System.Threading.Mutex(false, name);
        bool acquired = false;
        try
        {
            // 最多等 30s
            for (int attempt = 0; attempt < 30; attempt++)
            {
                // Thirty one-second waits give about 30 s in total before giving up.
                if (mutex.WaitOne(1000)) { acquired = true; break; }
            }
            if (!acquired)
            {
                mutex.Dispose();
                SpryLogger.Warning(Tag, $"ResourceLock: 30s 内无法获取 [{resourcePackId}]");
                return null;
            }
            return new ResourceLock(mutex);
        }
        catch (AbandonedMutexException)
        {
            // 抛弃的 Mutex: 上次持有者异常退出，当前进程接管该锁，视为成功
            acquired = true;
            // When a previous owner ended without releasing, WaitOne throws this exception, yet
            // the calling thread still gains ownership, so the lock is returned as held.
            return new ResourceLock(mutex);
        }
        catch (Exception ex)
        {
            SpryLogger.Instance.Error(Tag, $"ResourceLock 异常: {ex.Message}", null);
            // The handle is closed on failure, so no mutex object leaks when null is returned.
            mutex.Dispose();
            return null;
        }
    }

    // ── 私有方法 ──────────────────────────────────────────────────────────────

    /// <summary>
    /// 启动副实例：Process.Start(exePath, args)。
    /// 命令行格式：--ttnet-role {roleId} --ttnet-port {port} --ttnet-parent-ttid {ourTtid} --ttnet-slot {slotIndex}
    /// </summary>
    private bool TryLaunchChildInstance(string roleId, int port, int slotIndex,
        out string? childTtid)
    {
        childTtid = null;
        try
        {
            // The helper runs the same executable as this process. An empty path makes
            // Process.Start throw, which the catch turns into false.
            string exePath = Process.GetCurrentProcess().MainModule?.FileName ?? string.Empty;
            // The role is quoted, so an empty role still passes an explicit empty argument after
            // --ttnet-role.
            string args =
                $"--ttnet-role \"{roleId}\" " +
                $"--ttnet-port {port} " +
                $"--ttnet-parent-ttid {_localTtid} " +
                $"--ttnet-slot {slotIndex}";

            // Without the shell, the executable is started directly and the Process object stays
            // tied to it.
            var psi = new ProcessStartInfo(exePath, args)
            {
                UseShellExecute = false,
            };

            var proc = Process.Start(psi);
            if (proc == null) return false;

            // Kept so ShutdownAllChildrenAsync can wait for or kill this process later.
            lock (_procsLock) _childProcs.Add(proc);
            SpryLogger.Instance.Info(Tag, $"已启动副实例 PID={proc.Id} slot={slotIndex} role=[{roleId}] port={port}");

            return true;
        }
        catch (Exception ex)
        {
            SpryLogger.Instance.Error(Tag, $"启动副实例失败: {ex.Message}", null);
            return false;
        }
    }

    /// <summary>通过 TCP 向副实例发送 InstanceShutdownRequest。</summary>
    private async Task RequestInstanceShutdownAsync(string ttid, int gracefulMs, CancellationToken ct)
    {
        // dstTtid names the one peer, so any other receiver drops the message in its target check.
        string json = JsonSerializer.Serialize(new
        {
            type    = (int)TTNetMessageType.InstanceShutdownRequest,
            srcTtid = _localTtid,
            dstTtid = ttid,
            body    = new { reason = "preset_change", graceMs = gracefulMs },
        });

        try
        {
            await TTNetFacade.Instance.SendDirectAsync(ttid, json, ct).ConfigureAwait(false);
            SpryLogger.Instance.Info(Tag, $"已发送 ShutdownRequest → [{SafeShort(ttid)}]");
        }
        catch (Exception ex)
        {
            SpryLogger.Warning(Tag, $"ShutdownRequest 发送失败 [{SafeShort(ttid)}]: {ex.Message}");
        }
    }

    /// <summary>等待指定 TTID 列表全部离线（超时 ShutdownGracePeriodSec）。</summary>
    private async Task WaitForNodesOfflineAsync(
        IReadOnlyList<string> ttids, CancellationToken ct)
    {
        // The 5-second limit is linked with the caller's token, so either one ends the wait.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(ShutdownGracePeriodSec));
        using var linked  = CancellationTokenSource.CreateLinkedTokenSource(ct, timeout.Token);
        try
        {
            while (!linked.Token.IsCancellationRequested)
            {
                bool allOffline = ttids.All(ttid =>
                {
                    var node = TTPeerRegistry.Instance.GetByTtid(ttid);
                    // A peer the registry no longer knows counts as offline.
                    return node == null || node.State == TTNodeState.Offline || node.State == TTNodeState.Removed;
                });
                if (allOffline) break;
                // When the token fires, Delay throws; the catch below swallows it, so timeout and
                // caller cancellation both just return.
                await Task.Delay(500, linked.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { /* 超时/取消，继续流程 */ }
    }

    /// <summary>等待在线节点数达到 targetCount（超时 OnlineWaitTimeoutSec）。</summary>
    private async Task WaitForTargetCountAsync(int targetCount, CancellationToken ct)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(OnlineWaitTimeoutSec));
        using var linked  = CancellationTokenSource.CreateLinkedTokenSource(ct, timeout.Token);
        try
        {
            while (!linked.Token.IsCancellationRequested)
            {
                if (GetCurrentOnlineCount() >= targetCount) break;
                await Task.Delay(500, linked.Token).ConfigureAwait(false);
            }

            // Reached only when the loop ends normally; cancellation during Delay skips this
            // warning.
            int count = GetCurrentOnlineCount();
            if (count < targetCount)
                SpryLogger.Warning(Tag, $"等待超时：目标 {targetCount} 个，实际在线 {count} 个。");
        }
        catch (OperationCanceledException) { /* 超时，继续 */ }
    }

    private async Task BroadcastScenePresetActivateAsync(CharacterScenePreset preset, CancellationToken ct)
    {
        // Positions and moods are serialized as they are, so receivers get the same data the
        // preset holds here.
        string json = JsonSerializer.Serialize(new
        {
            type      = (int)TTNetMessageType.ScenePresetActivate,
            srcTtid   = _localTtid,
            body      = new
            {
                presetId  = preset.Id,
                presetName = preset.Name,
                positions = preset.Positions,
                moods     = preset.Moods,
            },
        });
        TTNetFacade.Instance.Broadcast(json);

        // 本地也发布事件
        TTNetEventBus.Instance.Publish(new ScenePresetTriggeredEvent(
            preset.Id, preset.Name, "launcher"));
        await Task.CompletedTask.ConfigureAwait(false);
    }

    /// <summary>
    /// Uses the same Online-or-Paired rule as the delta calculation, plus one for the local
    /// instance.
    /// </summary>
    private static int GetCurrentOnlineCount() =>
        1 + TTPeerRegistry.Instance.GetAll()   // +1 本地实例
            .Count(n => n.State == TTNodeState.Online || n.State == TTNodeState.Paired);

    /// <summary>
    /// Yields count empty strings, so every helper started by the loop gets an empty role.
    /// </summary>
    private static List<string> ExtractSlotRoles(CharacterScenePreset preset, int startSlot, int count)
        => Enumerable.Repeat(string.Empty, count).ToList();

    /// <summary>在 57891-57910 范围内找未占用端口。</summary>
    private static int FindAvailablePort(ISet<int> exclude)
    {
        // The first port that can be bound on loopback is returned. The listener is closed at
        // once, so another process could take the port before the child binds it. Twenty ports are
        // tried, 57891 through 57910; those already given to helpers of this pass are skipped.
        for (int p = 57891; p <= 57910; p++)
        {
            if (exclude.Contains(p)) continue;
            try
            {
                var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, p);
                l.Start(); l.Stop();
                return p;
            }
            catch { continue; }
        }
        // Returned when every port in the range is excluded or cannot be bound.
        return -1;
    }

    /// <summary>
    /// Every message is logged at Info whatever its kind. The event fires on the calling thread,
    /// which may be a pool thread after ConfigureAwait(false), so UI handlers must marshal to the
    /// UI thread themselves.
    /// </summary>
    private void NotifyProgress(string message, InstanceProgressKind kind)
    {
        SpryLogger.Instance.Info(Tag, message);
        InstanceProgress?.Invoke(this, new InstanceProgressEventArgs(message, kind));
    }


    // ── InstanceShutdownRequest 处理（子实例端）──────────────────────────────

    /// <summary>
    /// 处理来自主实例的 InstanceShutdownRequest。
    /// 收到后优雅退出应用程序。
    /// </summary>
    public Task HandleShutdownRequestAsync(
        string srcTtid, string rawJson, CancellationToken ct)
    {
        if (!_running) return Task.CompletedTask;

        try
        {
            using var doc = JsonDocument.Parse(rawJson);
            var root = doc.RootElement;

            // 仅响应发给本机的消息（dstTtid == localTtid 或为空）
            if (root.TryGetProperty("dstTtid", out var dstEl))
            {
                // An absent, null or empty dstTtid counts as addressed to everyone, which is how
                // the primary_closing broadcast is accepted.
                string? dst = dstEl.GetString();
                if (!string.IsNullOrEmpty(dst) && dst != _localTtid)
                    return Task.CompletedTask;
            }

            // Stays "unknown" when the body or its reason field is missing or the reason is null.
            string reason = "unknown";
            if (root.TryGetProperty("body", out var bodyEl) &&
                bodyEl.TryGetProperty("reason", out var reasonEl))
            {
                reason = reasonEl.GetString() ?? reason;
            }

            SpryLogger.Instance.Info(Tag,
                $"收到 InstanceShutdownRequest from [{SafeShort(srcTtid)}] reason=[{reason}]");
            NotifyProgress($"收到关闭请求（{reason}），正在优雅退出…",
                InstanceProgressKind.Warning);

            // 延迟 500ms 再退出
            _ = Task.Delay(500, ct).ContinueWith(_ =>
            {
                // Shutdown is marshalled onto the UI dispatcher. Because the continuation runs
                // only when the 500 ms delay completes, cancelling ct before then skips the exit.
                Application.Current?.Dispatcher.InvokeAsync(() =>
                    Application.Current.Shutdown());
            }, TaskContinuationOptions.OnlyOnRanToCompletion);
        }
        catch (Exception ex)
        {
            SpryLogger.Warning(Tag, $"HandleShutdownRequestAsync error: {ex.Message}");
        }

        // All work is synchronous; the real exit happens later on the dispatcher.
        return Task.CompletedTask;
    }

    // ── 事件订阅 ──────────────────────────────────────────────────────────────

    private void SubscribeToEvents()
    {
        var bus = TTNetEventBus.Instance;

        // 监听预设触发（外部来源，例如其他节点广播的 ScenePresetActivate）
        _subs.Add(bus.Subscribe<ScenePresetTriggeredEvent>(e =>
        {
            // The bus callback raises ScenePresetTriggeredEvent both for this class's own
            // broadcasts and for those from other sources.
            SpryLogger.Instance.Debug(Tag, $"ScenePresetTriggered: id=[{e.PresetId}] src=[{e.Source}]");
            // 若来自外部（非 launcher 自身），触发本地环境同步
            if (e.Source != "launcher")
            {
                // An id not found in the local store is ignored without logging.
                var preset = ScenePresetStore.Instance.GetById(e.PresetId);
                if (preset != null)
                {
                    // The environment sync is started without being awaited, so its failures do
                    // not reach this handler.
                    _ = EnvironmentParamSyncService.Instance.ApplyEnvironmentPresetAsync(preset.Environment);
                    SocialInteractionService.Instance.ApplyInteractionMode(preset.Interaction);
                }
            }
        }));
    }


    private static string SafeShort(string ttid)
    {
        if (ttid == null) return "null";
        // Shortens an id to its first 8 characters for logs; "abcdef123456" becomes "abcdef12",
        // and shorter ids are kept whole.
        return ttid.Length < 8 ? ttid : ttid[..8];
    }
}

// ── ResourceLock ──────────────────────────────────────────────────────────────

/// <summary>资源独占锁（跨进程 Named Mutex）；Dispose 时释放。</summary>
public sealed class ResourceLock : IDisposable
{
    /// <summary>
    /// Owned by this wrapper; it is released and closed in Dispose.
    /// </summary>
    private readonly System.Threading.Mutex _mutex;
    private bool _disposed;

    internal ResourceLock(System.Threading.Mutex mutex) => _mutex = mutex;

    public void Dispose()
    {
        // Repeated Dispose calls do nothing after the first.
        if (_disposed) return;
        _disposed = true;
        // A mutex can only be released by the thread that acquired it. Any exception from the
        // release is ignored so that the handle is still closed below.
        try { _mutex.ReleaseMutex(); }
        catch { /* ignore */ }
        _mutex.Dispose();
    }
}

// ── 进度通知 EventArgs ─────────────────────────────────────────────────────────

/// <summary>多实例操作进度事件参数。</summary>
public sealed class InstanceProgressEventArgs : EventArgs
{
    /// <summary>
    /// Both values are set once in the constructor and cannot change afterwards.
    /// </summary>
    public string                 Message { get; }
    public InstanceProgressKind   Kind    { get; }

    public InstanceProgressEventArgs(string message, InstanceProgressKind kind)
    {
        Message = message;
        Kind    = kind;
    }
}
