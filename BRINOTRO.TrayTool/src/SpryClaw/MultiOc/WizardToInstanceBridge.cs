/*
 * Turns a successful connection outcome, from a TunnelSession or from a request/result pair, into
 * an OcInstanceConfig keyed by its WebSocket URL. It asks MultiOcManager for a live instance, then
 * saves the config into the SpryClawX.OcInstances list. _BuildConfig reuses any saved config whose
 * URL matches case-insensitively, so repeated registrations of one endpoint give one entry.
 * Persistence runs under a process-wide semaphore and logs its errors instead of throwing them.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BRINOTRO.TrayTool.SpryClaw.Infrastructure;

namespace BRINOTRO.TrayTool.SpryClaw.MultiOc;

public static class WizardToInstanceBridge
{
    private static readonly string LogTag = "[WizardBridge]";

    // 持久化操作的进程内锁，防止并发的 查找→Remove→Add 序列。
    // 用 SemaphoreSlim，因为我们 await 了 ConfigurationManager.SaveAsync。
    private static readonly SemaphoreSlim _persistLock = new(1, 1);

    // ── TunnelSession → OC 实例（主路径）───────────────────────────────────

    /// <summary>
    /// 以 await 方式注册。
    /// </summary>
    public static async Task RegisterSessionAsync(TunnelSession session, CancellationToken ct = default)
    {
        // Both checks throw InvalidOperationException before anything is created or saved.
        if (!session.IsUsable)
            throw new InvalidOperationException(
                $"会话 {session.SessionId} 当前状态 {session.State} 不可用，无法注册为 OC 实例");

        if (session.LastResult == null || string.IsNullOrWhiteSpace(session.LastResult.AgentApiUrl))
            throw new InvalidOperationException("会话缺少有效的 AgentApiUrl，无法注册为 OC 实例");

        var cfg = _BuildConfig(session.Request, session.LastResult, session.Label);
        await MultiOcManager.Instance.GetOrCreateAsync(cfg, ct).ConfigureAwait(false);
        await _PersistAsync(cfg, ct).ConfigureAwait(false);
        // Set even when persistence failed, because _PersistAsync logs its errors instead of
        // throwing.
        session.LinkedInstanceId = cfg.InstanceId;
        SpryLogger.Instance.Info(LogTag, $"Session {session.SessionId} registered as OC instance: {cfg.InstanceId}  {cfg.WsUrl}");
    }

    /// <summary>
    /// 注意：Fire-and-forget —— UI 流程中不要用。
    /// </summary>
    public static void RegisterSession(TunnelSession session)
    {
        // Runs on the thread pool with no cancellation. Exceptions are only logged, so the caller
        // is never told about a failure.
        _ = Task.Run(async () =>
        {
            try { await RegisterSessionAsync(session).ConfigureAwait(false); }
            catch (Exception ex) { SpryLogger.Instance.Warn(LogTag, $"RegisterSession (fire-and-forget) failed for {session.SessionId}: {ex.Message}"); }
        });
    }

    // ── 直接注册 ConnectionResult + ConnectionRequest ─────────────────────

    /// <summary>
    /// 直接从 ConnectionRequest + ConnectionResult 注册 OC 实例，无需 TunnelSession。
    /// 如已存在绑定到同一 wsUrl 的配置则复用。
    /// </summary>
    public static async Task<OcInstanceConfig> RegisterResultAsync(
        ConnectionRequest req, ConnectionResult result, string? label = null,
        CancellationToken ct = default)
    {
        if (!result.Success || string.IsNullOrWhiteSpace(result.AgentApiUrl))
            throw new ArgumentException("ConnectionResult 不成功或缺少 AgentApiUrl");

        // Without a label, one is built from the user and host. The returned config may be a saved
        // one that was reused because its URL matched.
        var cfg = _BuildConfig(req, result, label ?? _MakeLabel(req));
        await MultiOcManager.Instance.GetOrCreateAsync(cfg, ct).ConfigureAwait(false);
        await _PersistAsync(cfg, ct).ConfigureAwait(false);
        SpryLogger.Instance.Info(LogTag, $"ConnectionResult registered as OC instance: {cfg.InstanceId}  {cfg.WsUrl}");
        return cfg;
    }

    // ── 共享辅助方法 ──────────────────────────────────────────────────

    private static OcInstanceConfig _BuildConfig(
        ConnectionRequest req, ConnectionResult result, string? label)
    {
        // The null-forgiving operator relies on both callers having checked that AgentApiUrl is
        // not blank.
        string wsUrl = _AgentUrlToWs(result.AgentApiUrl!);

        // 如果此 wsUrl 已有现有配置，则使用它（避免重复）。
        if (_FindExistingByWsUrl(wsUrl) is { } existing)
        {
            SpryLogger.Instance.Debug(LogTag, $"Reusing existing config {existing.InstanceId} for {wsUrl}");
            return existing;
        }

        var cfg = new OcInstanceConfig
        {
            Label    = label,
            WsUrl    = wsUrl,
            ColorTag = _TierColor(result.WinningTier.GetValueOrDefault()),
            SortOrder = 100,
        };

        // A null WinningTier becomes the enum's default value, both here and in the color choice
        // above.
        switch (result.WinningTier.GetValueOrDefault())
        {
            case ConnectionTierKind.SshTunnel:
                cfg.ConnectionMode = OcConnectionMode.ActiveTunneled;
                // Only the SSH tier stores SSH settings. Key auth is chosen whenever KeyPath is
                // not blank, and a remote port of 0 or less falls back to 18789.
                cfg.SshConfig = new OcSshConfig
                {
                    SshHost          = req.Host,
                    SshPort          = req.SshPort,
                    SshUser          = req.User,
                    SshPassPlaintext = req.Password,
                    SshKeyPath       = req.KeyPath,
                    AuthType         = string.IsNullOrWhiteSpace(req.KeyPath) ? SshAuthType.Password : SshAuthType.PrivateKey,
                    LocalBindPort    = result.LocalPort > 0 ? result.LocalPort : 0,
                    RemoteOcHost     = "127.0.0.1",
                    RemoteOcPort     = req.AgentPort > 0 ? req.AgentPort : 18789,
                };
                break;
            case ConnectionTierKind.Lan:
            case ConnectionTierKind.Relay:
            default:
                cfg.ConnectionMode = OcConnectionMode.ActiveRemote;
                break;
        }

        // Also applies to a reused saved config if its SSH settings still hold plaintext, which is
        // passed to EncryptAndClearPassword before saving.
        if (!string.IsNullOrWhiteSpace(cfg.SshConfig?.SshPassPlaintext))
            cfg.SshConfig.EncryptAndClearPassword();

        return cfg;
    }

    private static async Task _PersistAsync(OcInstanceConfig cfg, CancellationToken ct = default)
    {
        // 串行化，防止并发的快照替换竞态。
        await _persistLock.WaitAsync(ct).ConfigureAwait(false);
        // Cancellation while waiting for the lock throws before this try and reaches the caller.
        // Everything after this point is caught and logged.
        try
        {
            var mgr = global::BRINOTRO.TrayTool.Config.ConfigurationManager.Instance;
            var config = mgr.Current;
            // With no SpryClawX section nothing is saved, and the caller is not told.
            if (config.SpryClawX == null) { SpryLogger.Instance.Warn(LogTag, "SpryClawX config is null — cannot persist OC instance"); return; }

            config.SpryClawX.OcInstances ??= new System.Collections.Generic.List<OcInstanceConfig>();
            // Replace any previous entry that shares the same wsUrl, then append this new one.
            var existing = config.SpryClawX.OcInstances.FirstOrDefault(i => string.Equals(i.WsUrl, cfg.WsUrl, StringComparison.OrdinalIgnoreCase));
            // Only the first entry with the same URL, compared case-insensitively, is removed
            // before the config is appended.
            if (existing != null) config.SpryClawX.OcInstances.Remove(existing);
            config.SpryClawX.OcInstances.Add(cfg);

            await mgr.SaveAsync().ConfigureAwait(false);
            SpryLogger.Instance.Info(LogTag, $"Persisted OC instance {cfg.InstanceId} ({cfg.WsUrl}) to config.json " +
                $"(total instances: {config.SpryClawX.OcInstances.Count})");
        }
        catch (Exception ex) { SpryLogger.Instance.Warn(LogTag, $"Failed to persist OC instance {cfg.InstanceId}: {ex.Message}"); }
        finally { _persistLock.Release(); }
    }

    private static OcInstanceConfig? _FindExistingByWsUrl(string wsUrl)
    {
        // Any exception while reading the config gives null, and _BuildConfig then creates a fresh
        // config.
        try { return global::BRINOTRO.TrayTool.Config.ConfigurationManager.Instance.Current.SpryClawX?.OcInstances?.FirstOrDefault(i => string.Equals(i.WsUrl, wsUrl, StringComparison.OrdinalIgnoreCase)); }
        catch { return null; }
    }

    /// <summary>
    /// 将 http://host:port  转换为  ws://host:port  （或 https:// → wss://）。
    /// 现有 ws:// 和 wss:// URL 原样返回。
    /// </summary>
    private static string _AgentUrlToWs(string agentApiUrl)
    {
        if (string.IsNullOrWhiteSpace(agentApiUrl))
            return agentApiUrl;
        // If Uri rejects the string, the fallback swaps only the prefix and leaves any path, or a
        // missing port, as it is.
        try
        {
            var uri  = new Uri(agentApiUrl);
            string scheme = uri.Scheme.ToLowerInvariant() is "https" or "wss" ? "wss" : "ws";
            return $"{scheme}://{uri.Host}:{uri.Port}";
        }
        catch
        {
            // 备用：原样替换前缀
            return agentApiUrl
                .Replace("https://", "wss://", StringComparison.OrdinalIgnoreCase)
                .Replace("http://",  "ws://",  StringComparison.OrdinalIgnoreCase);
        }
    }

    private static string _MakeLabel(ConnectionRequest req)
    {
        if (!string.IsNullOrWhiteSpace(req.User) && !string.IsNullOrWhiteSpace(req.Host))
            return $"{req.User}@{req.Host}";
        if (!string.IsNullOrWhiteSpace(req.Host))
            return req.Host;
        // The last resort uses the local clock, for example "OC@14:05", so two such labels can be
        // the same.
        return $"OC@{DateTime.Now:HH:mm}";
    }

    /// <summary>
    /// Any tier not listed, including the default from a null tier, gets "#1B6B9E".
    /// </summary>
    private static string _TierColor(ConnectionTierKind tier) => tier switch
    {
        ConnectionTierKind.Lan       => "#1B5E20",  // dark green  — LAN, direct
        ConnectionTierKind.SshTunnel => "#0D47A1",  // dark blue   — SSH tunnel
        ConnectionTierKind.Relay     => "#4A148C",  // dark purple — custom relay
        _                            => "#1B6B9E",
    };
}
