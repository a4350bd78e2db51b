/*
 * Provides the plugin's CLI commands on a shared base class. ValidateAsync rejects commands that
 * need activation while the plugin is inactive. ExecuteLogged wraps each command body with an
 * invoked log, a timed result log keyed by the request id, and conversion of any thrown exception
 * into an internal-error result. ZalladorStatusCommand opts out of the activation guard and,
 * inside ExecuteLogged, reads the plugin, endpoint registry, settings store, story store, geo
 * index and logger counters into one structured data object plus a one-line summary.
 */
using System.Diagnostics;
using BRINOTRO.TrayTool.CLI.Contracts;
using BRINOTRO.TrayTool.Plugins.Zallador.Services;

namespace BRINOTRO.TrayTool.Plugins.Zallador.Cli;

/// <summary>
/// 寰舆台 CLI 命令基类：激活守卫 + 统一执行日志包装。
/// </summary>
internal abstract class ZalladorCliCommandBase : CliCapabilityBase
{
    /// <summary>命令是否要求插件已激活。默认要求。</summary>
    protected virtual bool RequiresActivation => true;

    /// <summary>
    /// Only the activation guard runs here; when it passes, the method returns a null result
    /// instead of a success envelope, so a non-null result means the command was rejected.
    /// </summary>
    public override Task<CliResult> ValidateAsync(CliInvocation inv, CancellationToken ct = default)
    {
        if (RequiresActivation && !ZalladorAtlasPlugin.Instance.IsActivated)
        {
            ZalladorLogger.Cli.Rejected(CommandId, 300, "插件未激活", inv.RequestId);
            return Task.FromResult(CliResult.Fail(CliCode.TargetUnavailable, CommandId, "寰舆台未激活。请先在插件中心装载，或执行 plugin.on zallador-atlas"));
        }
        return Task.FromResult<CliResult>(null!);
    }

    /// <summary>
    /// 统一执行包装：
    /// 复用 requestId，落 invoked → 执行 → result(code/耗时)，异常转 INTERNAL 信封。
    /// </summary>
    protected async Task<CliResult> ExecuteLogged(CliInvocation inv, Func<Task<CliResult>> body)
    {
        // The invocation's request id is reused as the correlation id, so the invoked, result and
        // exception log lines for one call all carry it.
        var cid = inv.RequestId;
        ZalladorLogger.Cli.Invoked(CommandId, inv.Source.ToString(), cid);
        // Timing starts after the invoked log and stops before each result log, so the elapsed
        // milliseconds cover only the body.
        var sw = Stopwatch.StartNew();
        try
        {
            // body() is called inside the try, so an exception thrown synchronously while the
            // delegate builds its task is caught here, just like a fault of the awaited task.
            var r = await body();
            sw.Stop();
            ZalladorLogger.Cli.Result(CommandId, r.Code, r.Success, sw.ElapsedMilliseconds, cid);
            return r;
        }
        catch (Exception ex)
        {
            sw.Stop();
            // No result exists on this path, so the log records a fixed code with success false
            // instead of r.Code; the exception itself is logged on the next line.
            ZalladorLogger.Cli.Result(CommandId, 500, false, sw.ElapsedMilliseconds, cid);
            ZalladorLogger.Core.Exception(ex, $"CLI {CommandId} 执行异常", cid);
            // The exception is not rethrown; the caller gets an InternalError envelope that
            // carries the exception message.
            return CliResult.Fail(CliCode.InternalError, CommandId, $"执行异常：{ex.Message}");
        }
    }
}

internal sealed class ZalladorStatusCommand : ZalladorCliCommandBase
{
    public override string CommandId => "zallador.status";
    public override string Summary => "查询寰舆台状态（会话 / 区段 / 库 / 守卫 / 参数体系）";
    // status 不要求激活即可调用。
    protected override bool RequiresActivation => false;
    public override CliRiskLevel RiskLevel => CliRiskLevel.Low;

    /// <summary>
    /// Turns the player snapshot into an anonymous object, with phase and source written as their
    /// enum names for the output data.
    /// </summary>
    private static object BuildPlayerStatus()
    {
        var p = ZalladorAtlasPlugin.Instance.PlayerSnapshot;
        return new
        {
            phase = p.Phase.ToString(), source = p.Source.ToString(),
            storyId = p.StoryId, title = p.Title,
            positionMs = p.PositionMs, durationMs = p.DurationMs,
            volume = p.Volume, isAudible = p.IsAudible, error = p.ErrorReason
        };
    }

    /// <summary>
    /// Everything is built synchronously and returned as a completed task, which ExecuteLogged
    /// still times and logs.
    /// </summary>
    public override Task<CliResult> InvokeAsync(CliInvocation inv, CancellationToken ct = default) => ExecuteLogged(inv, () =>
    {
        var p   = ZalladorAtlasPlugin.Instance;
        var reg = ZalladorEndpointRegistry.Instance;
        var cfg = ZalladorSettingsStore.Instance.Current;

        // The official and subscribed counts split the origins on IsBuiltIn, so together they
        // equal total; the guard and net figures are logger counters read by event key.
        var data = new
        {
            activated         = p.IsActivated,
            version           = "1.0.0",
            session           = new { status = p.SessionState.ToString(), tier = p.SessionTier },
            sections = new
            {
                total = reg.Sections.Count,
                opOrder = reg.NavigableSections.Count(),
                driftSigns = reg.RailSections.Count()
            },
            origins = new
            {
                total      = reg.Origins.Count,
                official   = reg.Origins.Count(o => o.IsBuiltIn),
                subscribed = reg.Origins.Count(o => !o.IsBuiltIn)
            },
            guard = new
            {
                preNavDeny   = ZalladorLogger.CountOf("guard.deny"),
                hardDeny     = ZalladorLogger.CountOf("guard.harddeny"),
                handoff      = ZalladorLogger.CountOf("guard.handoff"),
                subResBlock  = ZalladorLogger.CountOf("guard.subres.block"),
                hardDenyList = ZalladorEndpointRegistry.HardDenyList.Count
            },
            net = new
            {
                navFail      = ZalladorLogger.CountOf("net.fail"),
                resourceFail = ZalladorLogger.CountOf("net.error"),
                timeout      = ZalladorLogger.CountOf("net.timeout")
            },
            player = BuildPlayerStatus(),
            library = new
            {
                storyCount  = ZalladorStoryStore.Instance.Count,
                audioCount  = ZalladorStoryStore.Instance.AudioCount,
                totalBytes  = ZalladorStoryStore.Instance.TotalBytes,
                // 地理索引覆盖面
                geoCells    = ZalladorGeoIndex.Instance.CellCount,
                geoUnlocated = ZalladorGeoIndex.Instance.UnlocatedCount
            },
            paramSpec = new { version = "v1" },
            configOrigin = new
            {
                siteOrigin           = cfg.SiteOrigin,
                defaultSectionId     = cfg.DefaultSectionId,
                filterSubResources   = cfg.FilterSubResources,
                keepAudio            = cfg.KeepAudio,
                enableLocalDevOrigin = cfg.EnableLocalDevOrigin
            },
            pluginData = ZalladorConstants.PluginDataRoot,
            diagLog    = ZalladorConstants.DiagLogPath
        };

        // The summary adds the guard.deny and guard.harddeny counters, so 3 and 2 print as 5; when
        // the plugin is inactive only the short text is used, but data is still filled in full.
        var line = p.IsActivated
            ? $"寰舆台 v1.0.0 已激活 · 会话 {p.SessionState} · {p.PlayerSnapshot.ToStatusLine()} · 本地 {ZalladorStoryStore.Instance.Count} 篇 · " +
              $"区段 {reg.NavigableSections.Count()}/{reg.Sections.Count} · " +
              $"守卫拦截 {ZalladorLogger.CountOf("guard.deny") + ZalladorLogger.CountOf("guard.harddeny")}"
            : "寰舆台 v1.0.0 未激活";

        return Task.FromResult(CliResult.Ok(CommandId, line, data));
    });
}
