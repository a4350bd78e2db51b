/*
 * Holds four named presets for the TTNet config, each a static method that overwrites a fixed set
 * of sync, cohort, connection, health, AQC and SignalHub fields. TryGetTemplate maps a name to its
 * method. ApplyTemplateAsync runs that method inside TTNetConfigStore.UpdateAsync, so the preset
 * values and the ActiveTemplate name are changed under the store's lock, written in one save and
 * then raised through ConfigChanged. GetTemplatePreview runs the same method on a new default
 * config and does not touch the store. Any field a preset does not set keeps the value the target
 * config already had.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BRINOTRO.TrayTool.SpryClaw.Infrastructure;

namespace BRINOTRO.TrayTool.TTNet.Config;

/// <summary>
/// 预设配置模板 — 一键应用最优参数集。
/// 内置 4 个场景模板：家庭局域网 / 企业内网 / 低延迟竞技 / 调试模式。
/// 应用后 <see cref="TTNetProConfig.ActiveTemplate"/> 记录当前模板名。
/// </summary>
public sealed class TTNetConfigTemplateService
{
    /// <summary>
    /// Lazy singleton; the private constructor means Instance is the only way to get one.
    /// </summary>
    private static readonly Lazy<TTNetConfigTemplateService> _instance = new(() => new TTNetConfigTemplateService());
    public static TTNetConfigTemplateService Instance => _instance.Value;

    private const string Tag = "[TTNetTemplate]";

    // ── 模板名称常量 ──────────────────────────────────────────────────────────
    public const string HomeNetwork          = "HomeNetwork";
    public const string EnterpriseNetwork    = "EnterpriseNetwork";
    public const string LowLatencyCompetitive = "LowLatencyCompetitive";
    public const string DebugMode            = "DebugMode";

    /// <summary>
    /// Must hold the same names as the switch in TryGetTemplate. A name listed here but missing
    /// from the switch would make ApplyTemplateAsync return false.
    /// </summary>
    public static IReadOnlyList<string> TemplateNames { get; } = new[]
    {
        HomeNetwork, EnterpriseNetwork, LowLatencyCompetitive, DebugMode,
    };

    private TTNetConfigTemplateService() { }

    // ── 公开 API ──────────────────────────────────────────────────────────────

    /// <summary>
    /// 应用指定模板：写入对应的预设参数到 ConfigStore。
    /// 返回 false 表示模板名无效。
    /// </summary>
    public async Task<bool> ApplyTemplateAsync(string templateName, CancellationToken ct = default)
    {
        // The lookup is an exact, case-sensitive match, so "homenetwork" is rejected. A null name
        // reaches the switch's discard arm and also returns false rather than throwing.
        if (!TryGetTemplate(templateName, out var apply))
        {
            SpryLogger.Warning(Tag, $"[S04] Unknown template: '{templateName}'");
            return false;
        }

        SpryLogger.SInfo(Tag, $"Applying template '{templateName}'…");

        // The preset runs on the store's live config, so user fields outside the preset stay as
        // they were. Setting ActiveTemplate in the same callback saves both in one write. The
        // store clamps values with ValidateAndRepair only when it loads, so these preset values
        // are written exactly as given.
        await TTNetConfigStore.Instance.UpdateAsync(cfg =>
        {
            // Cannot be null here, because TryGetTemplate returned true only for a non-null
            // delegate.
            apply!(cfg);
            cfg.Pro.ActiveTemplate = templateName;
        }, ct).ConfigureAwait(false);

        SpryLogger.SInfo(Tag, $"Template '{templateName}' applied → ActiveTemplate set.");
        return true;
    }

    /// <summary>返回指定模板对应的 TTNetConfig 快照（仅供预览，不写入）。</summary>
    public TTNetConfig? GetTemplatePreview(string templateName)
    {
        if (!TryGetTemplate(templateName, out var apply)) return null;
        // The preview starts from a default config, not the current one. It shows preset values
        // over defaults, and ActiveTemplate is left unset.
        var cfg = new TTNetConfig();
        apply!(cfg);
        return cfg;
    }

    // ── 模板工厂方法 ──────────────────────────────────────────────────────────

    private static bool TryGetTemplate(string name, out Action<TTNetConfig>? apply)
    {
        // Method groups convert to Action<TTNetConfig>; anything other than the four constants
        // yields null.
        apply = name switch
        {
            HomeNetwork          => ApplyHomeNetwork,
            EnterpriseNetwork    => ApplyEnterpriseNetwork,
            LowLatencyCompetitive => ApplyLowLatencyCompetitive,
            DebugMode            => ApplyDebugMode,
            _                    => null,
        };
        return apply != null;
    }

    /// <summary>
    /// 家庭局域网：同一 Wi-Fi / 路由器内的个人设备群组。
    /// </summary>
    private static void ApplyHomeNetwork(TTNetConfig cfg)
    {
        // Sync
        cfg.Sync.SoftSyncWindowMs     = 100;
        // Home and LowLatency set neither ConnectRetryBaseMs/MaxMs nor DegradedEvictSec fully, so
        // those keep earlier values; for example, after Debug they remain 2000/300000 and -1.
        cfg.Sync.HeartbeatIntervalSec = 5;

        // Cohort
        cfg.Pro.Cohort.BroadcastHighFreqMs = 100;
        cfg.Pro.Cohort.BroadcastMidFreqMs  = 300;
        cfg.Pro.Cohort.BroadcastLowFreqMs  = 1000;
        cfg.Pro.Cohort.KeepAliveIntervalMs = 3000;

        // ConnExt — 局域网直连优先，无需长超时
        cfg.Pro.ConnExt.DirectFirstMs       = 1000;
        cfg.Pro.ConnExt.HelloTimeoutMs      = 2000;
        cfg.Pro.ConnExt.WanTimeoutMultiplier = 2.0f;

        // Health
        cfg.Pro.Health.HealthProbeIntervalMs = 2000;
        cfg.Pro.Health.SwitchCooldownSec     = 15;
        cfg.Pro.Health.RttWindowSize         = 3;

        // AQC — 启用，可调整频率
        cfg.Pro.Aqc.Enabled           = true;
        cfg.Pro.Aqc.ExcellentSyncHz   = 10;
        cfg.Pro.Aqc.GoodSyncHz        = 5;
        cfg.Pro.Aqc.DegradedSyncHz    = 2;
        // The tiers fall 10, 5, 2, 0.5 Hz; 0.5 Hz is one sync every 2 seconds.
        cfg.Pro.Aqc.PoorSyncHz        = 0.5f;

        // SignalHub — 启用，标准心跳
        cfg.Pro.SignalHub.Enabled               = true;
        cfg.Pro.SignalHub.HeartbeatIntervalSec  = 30;
        // The timeout is twice the heartbeat interval (60 / 30). The other presets use 120 / 60,
        // 35 / 15 and 30 / 10.
        cfg.Pro.SignalHub.HeartbeatTimeoutSec   = 60;
        cfg.Pro.SignalHub.PeerHintDeduplicateSec = 10;
        cfg.Pro.SignalHub.FallbackToStrategyD   = true;
    }

    /// <summary>
    /// 企业内网：防火墙严格环境。
    /// 特点：较长超时 + 保守降频。
    /// </summary>
    private static void ApplyEnterpriseNetwork(TTNetConfig cfg)
    {
        // Sync
        cfg.Sync.SoftSyncWindowMs     = 500;
        cfg.Sync.HeartbeatIntervalSec = 15;

        // Cohort — 广播频率低（企业节点相对固定）
        cfg.Pro.Cohort.BroadcastHighFreqMs  = 300;
        cfg.Pro.Cohort.BroadcastMidFreqMs   = 1000;
        cfg.Pro.Cohort.BroadcastLowFreqMs   = 3000;
        cfg.Pro.Cohort.KeepAliveIntervalMs  = 10000;
        // Only this preset and Debug set DegradedEvictSec.
        cfg.Pro.Cohort.DegradedEvictSec     = 600;

        // ConnExt — 防火墙拦截时需更久的 WAN 超时
        cfg.Pro.ConnExt.DirectFirstMs         = 5000;
        cfg.Pro.ConnExt.HelloTimeoutMs        = 8000;
        cfg.Pro.ConnExt.WanTimeoutMultiplier  = 4.0f;
        cfg.Pro.ConnExt.ConnectRetryBaseMs    = 1000;
        cfg.Pro.ConnExt.ConnectRetryMaxMs     = 60000;

        // Health
        cfg.Pro.Health.HealthProbeIntervalMs = 10000;
        cfg.Pro.Health.SwitchCooldownSec     = 60;
        cfg.Pro.Health.RttWindowSize         = 10;

        // AQC — 降频策略更保守
        cfg.Pro.Aqc.Enabled               = true;
        cfg.Pro.Aqc.ExcellentSyncHz       = 3;
        cfg.Pro.Aqc.GoodSyncHz            = 2;
        cfg.Pro.Aqc.DegradedSyncHz        = 1;
        // Zero is written as-is; the other presets use a positive poor-tier rate.
        cfg.Pro.Aqc.PoorSyncHz            = 0f;
        // Only this preset and LowLatency set the relay throttle fields, so Home and Debug leave
        // them as previously stored.
        cfg.Pro.Aqc.RelayThrottleOnDegraded          = true;
        cfg.Pro.Aqc.RelayThrottleHysteresisCycles     = 5;

        // SignalHub — 低频心跳（节省企业带宽），超时放宽
        cfg.Pro.SignalHub.Enabled               = true;
        cfg.Pro.SignalHub.HeartbeatIntervalSec  = 60;
        cfg.Pro.SignalHub.HeartbeatTimeoutSec   = 120;
        cfg.Pro.SignalHub.PeerHintDeduplicateSec = 30;
        cfg.Pro.SignalHub.FallbackToStrategyD   = true;
    }

    /// <summary>
    /// 低延迟竞技：极致响应，适用于 FPS/MOBA 等场景。
    /// 特点：高频轮询 + 极短超时 + 资源用量较高。
    /// </summary>
    private static void ApplyLowLatencyCompetitive(TTNetConfig cfg)
    {
        // Sync — 软同步窗口 50ms，心跳 3s
        cfg.Sync.SoftSyncWindowMs     = 50;
        cfg.Sync.HeartbeatIntervalSec = 3;

        // Cohort — 高频广播
        cfg.Pro.Cohort.BroadcastHighFreqMs = 50;
        cfg.Pro.Cohort.BroadcastMidFreqMs  = 200;
        cfg.Pro.Cohort.BroadcastLowFreqMs  = 500;
        cfg.Pro.Cohort.KeepAliveIntervalMs = 2000;

        // ConnExt — 极短探测超时，直连优先
        cfg.Pro.ConnExt.DirectFirstMs       = 800;
        cfg.Pro.ConnExt.HelloTimeoutMs      = 1500;
        cfg.Pro.ConnExt.WanTimeoutMultiplier = 1.5f;
        cfg.Pro.ConnExt.ConnectRetryBaseMs  = 200;

        // Health — 极短探测间隔，快速切换（冷却时间短）
        cfg.Pro.Health.HealthProbeIntervalMs = 1000;
        cfg.Pro.Health.SwitchCooldownSec     = 10;
        cfg.Pro.Health.RttWindowSize         = 3;

        // AQC — 保持高频率
        cfg.Pro.Aqc.Enabled               = true;
        cfg.Pro.Aqc.ExcellentSyncHz       = 30;
        cfg.Pro.Aqc.GoodSyncHz            = 10;
        cfg.Pro.Aqc.DegradedSyncHz        = 5;
        cfg.Pro.Aqc.PoorSyncHz            = 2f;
        cfg.Pro.Aqc.RelayThrottleOnDegraded = false; // 即使 Degraded 也不停
        // A hysteresis count of 1 against Enterprise's 5.
        cfg.Pro.Aqc.RelayThrottleHysteresisCycles = 1;

        // Authority — 极短空闲超时，快速 acquire
        cfg.Pro.Authority.IdleTimeoutUserInteractionMs = 500;
        cfg.Pro.Authority.IdleTimeoutGameMechanicsMs   = 200;
        cfg.Pro.Authority.FastPathEnabled              = true;
        cfg.Pro.Authority.FastPathMinIntervalMs        = 8;

        // SignalHub — 最短心跳（快速 Peer 感知）
        cfg.Pro.SignalHub.Enabled               = true;
        cfg.Pro.SignalHub.HeartbeatIntervalSec  = 15;
        cfg.Pro.SignalHub.HeartbeatTimeoutSec   = 35;
        cfg.Pro.SignalHub.PeerHintDeduplicateSec = 5;
        cfg.Pro.SignalHub.FallbackToStrategyD   = true;
    }

    /// <summary>
    /// 调试模式：全量日志，禁用降频，方便开发排查。
    /// </summary>
    private static void ApplyDebugMode(TTNetConfig cfg)
    {
        // Sync
        cfg.Advanced.VerboseLog         = true;
        cfg.Sync.SoftSyncWindowMs       = 500;
        cfg.Sync.HeartbeatIntervalSec   = 30;

        // Cohort — 长缓存（方便调试时缓存不轻易过期）
        cfg.Pro.Cohort.BroadcastHighFreqMs  = 200;
        cfg.Pro.Cohort.BroadcastMidFreqMs   = 1000;
        cfg.Pro.Cohort.BroadcastLowFreqMs   = 5000;
        cfg.Pro.Cohort.KeepAliveIntervalMs  = 30000;
        cfg.Pro.Cohort.DegradedEvictSec     = -1;   // 禁用自动淘汰（调试时不丢节点）
        cfg.Pro.Cohort.CacheValidHours      = 168;  // 1 周

        // ConnExt — 超长超时（断点调试时不因超时而重连）
        cfg.Pro.ConnExt.DirectFirstMs       = 10000;
        cfg.Pro.ConnExt.HelloTimeoutMs      = 15000;
        cfg.Pro.ConnExt.WanTimeoutMultiplier = 5.0f;
        cfg.Pro.ConnExt.ConnectRetryBaseMs  = 2000;
        cfg.Pro.ConnExt.ConnectRetryMaxMs   = 300000;

        // Health — 超长探测间隔
        cfg.Pro.Health.HealthProbeIntervalMs = 60000;
        cfg.Pro.Health.SwitchCooldownSec     = 300;
        cfg.Pro.Health.RttWindowSize         = 20;

        // AQC — 禁用降频（调试时不想因为 Degraded 被限流）
        cfg.Pro.Aqc.Enabled               = false;
        // PathHealth.Enabled is set only here, so another preset applied later leaves it false.
        // Aqc.Enabled, by contrast, is set back to true by the other three.
        cfg.Pro.PathHealth.Enabled        = false;

        // SignalHub — 启用，短心跳（快速调试 Peer 发现）
        cfg.Pro.SignalHub.Enabled               = true;
        cfg.Pro.SignalHub.HeartbeatIntervalSec  = 10;
        cfg.Pro.SignalHub.HeartbeatTimeoutSec   = 30;
        cfg.Pro.SignalHub.PeerHintDeduplicateSec = 1;
        // Unlike the other presets, this one sets AcceptConfigPush and does not set
        // FallbackToStrategyD, which keeps its prior value.
        cfg.Pro.SignalHub.AcceptConfigPush       = true;
    }
}
