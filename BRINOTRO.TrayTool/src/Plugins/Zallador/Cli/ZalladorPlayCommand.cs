/*
 * Plays a stored story or resumes the current one through the shared ZalladorAtlasPlugin, and
 * declares the preference arguments that are resolved alongside playback. ValidateAsync checks the
 * story id against ZalladorStoryStore before execution, and it skips those checks on dry runs.
 * InvokeAsync resolves L1 preferences through ZalladorPrefResolver, logs them and any warnings,
 * then passes only the story, the local flag and the volume to PlayAsync. It builds its result
 * from the player snapshot read after playback starts. DryRunAsync predicts the target and
 * explains the resolved preferences without playing anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BRINOTRO.TrayTool.CLI.Contracts;
using BRINOTRO.TrayTool.Plugins.Zallador.Models;
using BRINOTRO.TrayTool.Plugins.Zallador.Services;

namespace BRINOTRO.TrayTool.Plugins.Zallador.Cli;

/// <summary>
/// <c>zallador.play [story] [--local]</c> —— 播放。
///
/// 已留存音频的本地故事可离线播放，其它情形使用云端页面播放器；
/// 未指定 <c>story</c> 时恢复/继续当前播放。
///
/// <c>play</c> 是<b>显式用户意图</b>，窗口未打开时会自动打开。
/// </summary>
internal sealed class ZalladorPlayCommand : ZalladorCliCommandBase
{
    public override string CommandId => "zallador.play";
    public override string Summary => "播放故事（本地已落地音频 或 云端页面播放器）";
    public override CliRiskLevel RiskLevel => CliRiskLevel.Mid;

    public override IReadOnlyList<ParamSpec> Parameters =>
    [
        new ParamSpec
        {
            Name = "story", Type = CliParamType.String, Positional = true, Help = "本地 storyId（缺省则恢复/继续当前）",
        },
        new ParamSpec
        {
            Name = "template", Type = CliParamType.Enum,
            EnumValues = ZalladorTemplateStore.Instance.Ids,
            Help = "场景模板：睡前/亲子/通勤/研究/漫游，或自定义模板",
        },
        new ParamSpec
        {
            Name = "like", Type = CliParamType.String,
            Help = "复用某篇故事的生成参数（同款再来一篇）",
        },
        new ParamSpec
        {
            Name = "scenario", Type = CliParamType.Enum,
            EnumValues = ZalladorParamSpec.UsageScenario,
            Help = "使用场景（L1 维度 1）",
        },
        new ParamSpec
        {
            Name = "style", Type = CliParamType.Enum,
            EnumValues = ZalladorParamSpec.NarrativeStyle,
            Help = "叙事风格：低语/学者/旅人/史诗/童趣（L1 维度 4）",
        },
        new ParamSpec
        {
            Name = "duration", Type = CliParamType.Enum,
            EnumValues = ZalladorParamSpec.ContentDuration,
            Help = "内容时长：短/中/长/混合（L1 维度 7）",
        },
        new ParamSpec
        {
            Name = "lang", Type = CliParamType.Enum,
            EnumValues = ZalladorParamSpec.PrefLanguage,
            Help = "语言（L1 维度 3）",
        },
        new ParamSpec
        {
            Name = "types", Type = CliParamType.String,
            Help = "内容题材，逗号分隔，最多 5 项：myth,history,litfilm,nature,urban,sound",
        },
        new ParamSpec
        {
            Name = "blocked", Type = CliParamType.String, Help = "屏蔽题材，逗号分隔（与 types 互斥时以屏蔽为准）",
        },
        new ParamSpec
        {
            Name = "theme", Type = CliParamType.Enum,
            EnumValues = ZalladorParamSpec.VisualTheme,
            Help = "视觉主题（L3 呈现层，不影响生成内容）",
        },
        new ParamSpec
        {
            Name = "local", Type = CliParamType.Bool, Default = false,
            Help = "仅播本地音频，不回落到云端页面播放器",
        },
        new ParamSpec
        {
            Name = "volume", Type = CliParamType.Float, Min = 0.0, Max = 1.0,
            Help = "音量 0.0–1.0（本插件独立音量）",
        },
    ];

    /// <summary>
    /// Blank arguments become null so the resolver can tell "not given" apart from a value.
    /// InvokeAsync and DryRunAsync both build their input here, which keeps the preview consistent
    /// with what is actually resolved.
    /// </summary>
    private static PrefResolveInput BuildResolveInput(CliInvocation inv) => new()
    {
        TemplateId = NullIfBlank(inv.Args.GetString("template", "")),
        LikeStoryId = NullIfBlank(inv.Args.GetString("like", "")),
        UsageScenario = NullIfBlank(inv.Args.GetString("scenario", "")),
        NarrativeStyle = NullIfBlank(inv.Args.GetString("style", "")),
        ContentDuration = NullIfBlank(inv.Args.GetString("duration", "")),
        Language = NullIfBlank(inv.Args.GetString("lang", "")),
        VisualTheme = NullIfBlank(inv.Args.GetString("theme", "")),
        ContentTypes = SplitList(inv.Args.GetString("types", "")),
        BlockedTypes = SplitList(inv.Args.GetString("blocked", "")),
    };

    private static string? NullIfBlank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// Splits on ASCII commas, full-width commas and spaces, dropping empty pieces and lowercasing
    /// the rest. For example, "Myth，history, ,Nature" becomes myth, history, nature, and blank
    /// input gives null rather than an empty list.
    /// </summary>
    private static List<string>? SplitList(string csv)
        => string.IsNullOrWhiteSpace(csv)
            ? null
            : csv.Split(new[] { ',', '，', ' ' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(t => t.ToLowerInvariant())
                .ToList();

    public override async Task<CliResult?> ValidateAsync(CliInvocation inv, CancellationToken ct = default)
    {
        var baseErr = await base.ValidateAsync(inv, ct);
        if (baseErr != null) return baseErr;
        // Dry runs bypass the story checks below, so DryRunAsync can describe a missing or unknown
        // target instead of being rejected.
        if (inv.DryRun) return null;

        var story = inv.Args.GetString("story", "");
        if (!string.IsNullOrWhiteSpace(story))
        {
            if (!HarvestedStory.IsValidStoryId(story))
                return CliResult.Fail(CliCode.InvalidParam, CommandId, "storyId 格式非法（应为 ^[A-Za-z0-9_-]{1,64}$）");

            // The id is checked for format before the store lookup, so malformed ids never reach
            // the store.
            var record = ZalladorStoryStore.Instance.Get(story);
            if (record == null)
                return CliResult.Fail(CliCode.InvalidParam, CommandId,
                    $"本地库中没有故事 {story} —— 用 zallador.where 查看已有内容");

            // --local 但没有音频 → 直接拒绝
            if (inv.Args.GetBool("local", false) && !record.HasAudio)
                return CliResult.Fail(CliCode.TargetUnavailable, CommandId,
                    $"「{record.Title}」尚未留存音频；去掉 --local 可用云端播放器，或在设置中开启「留存音频」后重听一次即可离线播放");
        }
        else if (ZalladorStoryStore.Instance.Count == 0 && ZalladorAtlasPlugin.Instance.PlayerSnapshot.StoryId == null)
        {
            return CliResult.Fail(CliCode.TargetUnavailable, CommandId,
                "本地库为空且当前无播放 —— 请先在窗内浏览并「落地当前」");
        }
        return null;
    }

    public override Task<CliResult> InvokeAsync(CliInvocation inv, CancellationToken ct = default)
        => ExecuteLogged(inv, async () =>
        {
            var story = inv.Args.GetString("story", "");
            var preferLocal = inv.Args.GetBool("local", false);
            // The volume is null when the argument is absent, which keeps "not given" distinct
            // from an explicit 0.0.
            double? volume = inv.Args.Has("volume") ? (double?)inv.Args.GetFloat("volume", 0) : null;
            var resolved = ZalladorPrefResolver.Resolve(BuildResolveInput(inv));
            // Each resolver warning is logged as a rejection with code 103, but the warnings do
            // not stop playback.
            foreach (var w in resolved.Warnings)
                ZalladorLogger.Cli.Rejected(CommandId, 103, w, inv.RequestId);
            ZalladorLogger.Emit(ZalladorTag.Cli, ZalladorSeverity.Info, "cli.prefs",
                "L1 偏好 ▸ " + resolved.Prefs.ToHuman(), inv.RequestId,
                ZalladorLogger.F(("scenario", resolved.Prefs.UsageScenario),
                              ("style", resolved.Prefs.NarrativeStyle),
                              ("duration", resolved.Prefs.ContentDuration),
                              ("lang", resolved.Prefs.Language)));

            // A blank story is passed as null, which PlayAsync receives as the request to resume
            // or continue the current story.
            var result = await ZalladorAtlasPlugin.Instance.PlayAsync(
                string.IsNullOrWhiteSpace(story) ? null : story, preferLocal, volume);

            if (!result.Ok)
                return CliResult.Fail(CliCode.ExecutionFailed, CommandId, result.Message);

            // The snapshot is read after PlayAsync completes, so the reported story, position and
            // source reflect the playback just started.
            var snap = ZalladorAtlasPlugin.Instance.PlayerSnapshot;
            return CliResult.Ok(CommandId, result.Message, new
            {
                story_id = snap.StoryId,
                title = snap.Title,
                phase = snap.Phase.ToString(),
                source = snap.Source.ToString(),
                position_ms = snap.PositionMs,
                duration_ms = snap.DurationMs,
                volume = snap.Volume,
                lat = snap.Lat,
                lng = snap.Lng,
                noop = result.Noop,
            });
        });

    public override Task<CliResult> DryRunAsync(CliInvocation inv, CancellationToken ct = default)
    {
        var id = inv.Args.GetString("story", "");
        // An id that is absent from the store yields null here and falls through to the
        // current-playback branch. For example, an unknown id with a story already playing is
        // previewed as continuing that story.
        var local = string.IsNullOrWhiteSpace(id) ? null : ZalladorStoryStore.Instance.Get(id);
        var snap = ZalladorAtlasPlugin.Instance.PlayerSnapshot;

        var lines = new List<string>();
        if (local != null)
        {
            lines.Add($"▸ 目标：「{local.Title}」"
                      + (local.HasAudio ? "（本地音频，可离线）" : "（云端页面播放器）"));
            // Coordinates are shown only when the record has them, rounded to four decimal places.
            if (local.HasCoordinate) lines.Add($"  坐标 {local.Lat:F4}, {local.Lng:F4}");
        }
        else if (!string.IsNullOrEmpty(snap.StoryId))
        {
            lines.Add($"▸ 目标：继续当前「{snap.Title}」（相位 {snap.Phase}）");
        }
        else
        {
            lines.Add("▸ 目标：未指定且当前无播放 —— 将返回错误");
        }

        // The preferences are resolved exactly as in InvokeAsync, but here every value is
        // explained together with its source instead of being logged.
        var resolved = ZalladorPrefResolver.Resolve(BuildResolveInput(inv));
        lines.Add("");
        lines.Add("▸ L1 偏好（值 ← 来源）：");
        foreach (var l in resolved.ExplainLines())
            lines.Add("  " + l);
        if (resolved.Warnings.Count > 0)
        {
            lines.Add("");
            lines.Add("▸ 提醒：");
            foreach (var w in resolved.Warnings) lines.Add("  ⚠ " + w);
        }
        lines.Add("");
        lines.Add("▸ 将被翻译为（L2 引擎契约，由服务端映射层实际产出）：");
        foreach (var p in ZalladorPrefResolver.ToGenerationPreview(resolved.Prefs))
            lines.Add("  " + p);

        lines.Add("");
        // The P0 format multiplies by 100 and rounds to a whole percent using the current culture,
        // so 0.35 is shown as 35 with a percent sign.
        if (inv.Args.Has("volume")) lines.Add($"▸ 音量设为 {inv.Args.GetFloat("volume", 0):P0}");
        lines.Add("▸ 窗口未打开时会自动打开（play 是显式的发声意图，开窗符合预期）");
        lines.Add("▸ 音频在本插件独立的 WebView2 会话内播放，不影响宿主语音与兄弟插件");
        return Task.FromResult(CliResult.DryRunResult(CommandId, lines));
    }
}
