/*
 * Works out each generation preference by walking ordered layers: explicit command-line values,
 * then a `--like` story's saved parameters, then a template, then user settings, and finally
 * hard-coded fallbacks. `Resolve` first loads the template, story and settings snapshots from
 * their stores. It then resolves each scalar dimension and the content-type set on its own,
 * recording the winning layer per dimension in `Origins` and user-facing notes in `Warnings`.
 * Blocked types from the input are then removed from the resolved content types. `ExplainLines`
 * prints the chosen values with their origin labels, and `ToGenerationPreview` maps a resolved
 * snapshot onto engine parameters through the `ZalladorParamSpec` lookup tables.
 */
using BRINOTRO.TrayTool.Plugins.Zallador.Models;

namespace BRINOTRO.TrayTool.Plugins.Zallador.Services;

/// <summary>
/// 偏好优先级解析结果 —— <see cref="ZalladorPrefResolver.Resolve"/> 的返回。
/// <para>记录类型、值语义相等 —— 逐字段断言便于自检 <c>self-test-prefs</c>。</para>
/// </summary>
/// <param name="Prefs">各维度独立解析后的最终偏好快照；标量维度无来源时取 OPS 默认，
/// 内容题材无来源或为空时为 null。</param>
/// <param name="Origins">维度名 → 来源标签：命令行 / --like 快照 / 模板 / 用户默认 / OPS 默认。
/// 维度名用中文业务名（叙事风格/视觉主题/内容时长/使用场景/内容题材）便于 U2 预览行直接 join。</param>
/// <param name="Warnings">逐维度告知条（"模板 xx 不存在，已忽略"、
/// "题材与屏蔽题材冲突，已从题材中移除"）。塞进 StatusText，不弹窗。</param>
internal sealed record PrefResolveResult(
    ZalladorPrefSnapshot    Prefs,
    IReadOnlyDictionary<string, string> Origins,
    IReadOnlyList<string> Warnings)
{
    /// <summary>U2 命令预览 / CLI 回显用的逐维度说明行（"叙事风格  悬疑解谜  ← 模板「xx」"）。
    /// <para>只列非 null 维度 —— 全空时返回空，调用方据此决定是否显示 `--pref-source` 行。</para></summary>
    public IReadOnlyList<string> ExplainLines()
    {
        var lines = new List<string>(12);
        AddDim(lines, "使用场景",  Prefs.UsageScenario);
        AddDim(lines, "叙事风格",  Prefs.NarrativeStyle);
        AddDim(lines, "内容时长",  Prefs.ContentDuration);
        AddDim(lines, "语言",      Prefs.Language);
        AddDim(lines, "视觉主题",  Prefs.VisualTheme);
        // Content types are a list, so they are joined with "/" instead of going through `AddDim`;
        // the origin key must match the dimension name used in `Resolve`, otherwise the label
        // falls back to "默认".
        if (Prefs.ContentTypes is { Count: > 0 } tps)
        {
            var src = Origins.TryGetValue("内容题材", out var s) ? s : "默认";
            // The `-10` and `-16` alignments left-pad the dimension and value columns so preview
            // lines line up.
            lines.Add($"{"内容题材",-10} {string.Join("/", Prefs.ContentTypes.Select(ZalladorParamSpec.Label)),-16} ← {src}");
        }
        return lines;

        void AddDim(List<string> acc, string dim, string? val)
        {
            // Null or empty values are skipped, which is why an all-empty snapshot yields an empty
            // list.
            if (string.IsNullOrEmpty(val)) return;
            var src = Origins.TryGetValue(dim, out var s) ? s : "默认";
            acc.Add($"{dim,-10} {ZalladorParamSpec.Label(val),-16} ← {src}");
        }
    }
}

/// <summary>
/// 偏好优先级各层合成器（显式命令行 > <c>--like</c> 快照 > 模板 > 用户默认 > OPS 默认）。
/// <para>
/// <b>确定性逐维独立</b>：每维按层序查「非 null 且合法」的值即用、不跨层补齐——
/// 例：<c>--like</c> 只带视觉主题、用户默认有全量偏好 → 视觉主题取 Like、叙事风格取 UserDefault，二者并存。
/// 内容题材按「非空集合」判定（<c>not null and not []</c>）——未显式传 <c>--type</c> 时 C# 传 <c>[]</c>、
/// 走 Prefs.ContentTypes 快照 / 用户默认 / OPS 默认（OPS 默认 = 空 → 不注入 PROMPT）。
/// </para>
/// <para>
/// <b>来源标签 = 实际出处，不硬编码"命令行"</b> —— CLI `--pref-source` 提示依赖此标签区分「你的命令行」vs
/// 「模板「xx」」vs 「OPS 默认」，避免把模板偏好误当成显式命令行对用户说谎。
/// </para>
/// <para>
/// <b>屏蔽优先</b> —— 解析出的题材若与屏蔽题材冲突，在 <see cref="PrefResolveResult.Warnings"/>
/// 告知并从题材中移除冲突项。
/// </para>
/// <para>
/// 纯函数无 IO 副作用（除读 <see cref="ZalladorTemplateStore.Instance"/> / <see cref="ZalladorStoryStore.Instance"/>）
/// —— 可被自检 DLL 单元枚举覆盖（self-test-prefs）。
/// </para>
/// </summary>
internal static class ZalladorPrefResolver
{
    /// <summary>
    /// 偏好优先级解析。<b>纯函数</b> —— 不读隐式外部状态以外的任何 IO，输出完全确定性。
    /// </summary>
    public static PrefResolveResult Resolve(PrefResolveInput input)
    {
        // Keys are the fixed Chinese dimension names, compared ordinally, and the two local
        // resolvers write into them.
        var origins  = new Dictionary<string, string>(StringComparer.Ordinal);
        var warnings = new List<string>();

        // ── 层 3：模板 ────────────────────────────────────────────────────────
        ZalladorPrefSnapshot? tpl = null;
        if (!string.IsNullOrWhiteSpace(input.TemplateId))
        {
            var template = ZalladorTemplateStore.Instance.Get(input.TemplateId);
            // A missing template is not an error: `tpl` stays null, so every `tpl?.X` below
            // evaluates to null and that layer is simply skipped.
            if (template is null) warnings.Add($"模板「{input.TemplateId}」不存在，已忽略");
            else                  tpl = template.Prefs;
        }

        // ── 层 2：--like 素材库 ────────────────────────────────────────────────
        ZalladorPrefSnapshot? like = null;
        if (!string.IsNullOrWhiteSpace(input.LikeStoryId))
        {
            var story = ZalladorStoryStore.Instance.Get(input.LikeStoryId);
            // A story that exists but has no parameters, or only empty ones, is treated like a
            // missing story, with a different warning.
            if (story is null)
                warnings.Add($"故事「{input.LikeStoryId}」不在本地库，--like 已忽略");
            else if (story.Prefs is null || story.Prefs.IsEmpty)
                warnings.Add($"「{story.Title}」没有记录生成参数，--like 已忽略");
            else
                like = story.Prefs;
        }

        // ── 层 4：用户默认配置 ──────────────────────────────────────────────────
        ZalladorPrefSnapshot? userDef = null;
        // When `UseUserDefaults` is false, `userDef` stays null and layer 4 contributes nothing,
        // so dimensions drop straight to the OPS fallback.
        if (input.UseUserDefaults)
        {
            var cur = ZalladorSettingsStore.Instance.Current;
            // An empty settings list is mapped to null; `ResolveSets` would skip an empty list
            // anyway.
            userDef = new ZalladorPrefSnapshot
            {
                UsageScenario   = cur.PrefUsageScenario,
                Language        = cur.PrefLanguage,
                NarrativeStyle  = cur.PrefNarrativeStyle,
                ContentDuration = cur.PrefContentDuration,
                VisualTheme     = cur.PrefVisualTheme,
                ContentTypes    = cur.PrefContentTypes.Count > 0
                                    ? new List<string>(cur.PrefContentTypes) : null,
            };
        }

        // —— 逐维解析 ——（子查找：任一层有非 null 且合法即用；否则 OPS 默认）
        var usage   = ResolveScalar("使用场景",  ZalladorParamSpec.UsageScenario, input.UsageScenario, like?.UsageScenario, tpl?.UsageScenario, userDef?.UsageScenario, fallback: "browse");
        // Each dimension is resolved independently. For example, if the like snapshot has only a
        // visual theme and user defaults hold a narrative style, the theme's origin becomes
        // "--like 快照" and the narrative's becomes "用户默认".
        var narr    = ResolveScalar("叙事风格",  ZalladorParamSpec.NarrativeStyle,  input.NarrativeStyle,  like?.NarrativeStyle,  tpl?.NarrativeStyle,  userDef?.NarrativeStyle,  fallback: "traveler");
        var dur     = ResolveScalar("内容时长",  ZalladorParamSpec.ContentDuration,input.ContentDuration, like?.ContentDuration, tpl?.ContentDuration, userDef?.ContentDuration, fallback: "mixed");
        var lang    = ResolveScalar("语言",      ZalladorParamSpec.PrefLanguage,   input.Language,        like?.Language,        tpl?.Language,        userDef?.Language,        fallback: "zh-CN");
        var theme   = ResolveScalar("视觉主题",  ZalladorParamSpec.VisualTheme,    input.VisualTheme,     like?.VisualTheme,     tpl?.VisualTheme,     userDef?.VisualTheme,     fallback: "arctic");

        // 内容题材 —— 集合维：非空集合优先（「题材空时随确认卡直通」）
        var contentTypes = ResolveSets("内容题材",
            new[] { input.ContentTypes, like?.ContentTypes, tpl?.ContentTypes, userDef?.ContentTypes });

        // 屏蔽题材 —— 仅 CLI（「屏蔽题材的偏好来源：仅 CLI 层」）
        var blocked = input.BlockedTypes?
            .Where(t => ZalladorParamSpec.IsValid(ZalladorParamSpec.ContentTypeId, t))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(12)
            .ToList();

        // 题材与屏蔽冲突 —— 屏蔽优先，从题材中移除冲突项并告知
        if (contentTypes is { Count: > 0 } && blocked is { Count: > 0 })
        {
            // Overlap is matched case-insensitively, the same way the blocked list was
            // de-duplicated.
            var overlap = contentTypes
                .Where(t => blocked.Contains(t, StringComparer.OrdinalIgnoreCase))
                .ToList();
            if (overlap.Count > 0)
            {
                // This mutates the list built by `ResolveSets`, which is a fresh list from
                // `ToList`, so no store's data is changed. For example, [a, b] with blocked [B]
                // leaves [a] and warns about b.
                contentTypes.RemoveAll(t => overlap.Contains(t, StringComparer.OrdinalIgnoreCase));
                warnings.Add($"题材与屏蔽题材冲突 [{string.Join(",", overlap.Select(ZalladorParamSpec.Label))}]，已从题材中移除");
            }
        }

        // If blocking removed every type, the snapshot gets null rather than an empty list,
        // although the "内容题材" origin entry recorded earlier remains.
        return new PrefResolveResult(
            new ZalladorPrefSnapshot
            {
                UsageScenario   = usage,
                NarrativeStyle  = narr,
                ContentDuration = dur,
                Language        = lang,
                VisualTheme     = theme,
                ContentTypes    = contentTypes is { Count: > 0 } ? contentTypes : null,
            },
            origins,
            warnings);

        // ── 子方法 ──────────────────────────────────────────────────────────────
        string? ResolveScalar(string dim, IReadOnlyList<string> domain,
            string? explicitVal, string? likeVal, string? tplVal, string? setVal, string fallback)
        {
            // The tuple order fixes the priority. A blank or whitespace value counts as absent and
            // moves on to the next layer.
            foreach (var (val, src) in new[] { (explicitVal, "命令行"), (likeVal, "--like 快照"), (tplVal, "模板"), (setVal, "用户默认") })
            {
                if (string.IsNullOrWhiteSpace(val)) continue;
                // An out-of-domain value is skipped in the same way, falling through to the next
                // layer. A warning is added only when the invalid value came from the command
                // line.
                if (!ZalladorParamSpec.IsValid(domain, val))
                {
                    // 无效值仅对显示层（CLI --pref-source）主动告知 —— 模板 / Like / UD 从可信来源读不主动报警
                    if (src == "命令行")
                        warnings.Add($"{dim}「{val}」不在有效值域，已忽略（有效：{string.Join("/", domain)}）");
                    continue;
                }
                // Each dimension name is resolved exactly once, so this assignment is never
                // overwritten.
                origins[dim] = src; // "命令行" / "--like 快照" / "模板" / "用户默认" 逐维来源
                return val;
            }
            // The fallback is returned without checking it against `domain`.
            origins[dim] = "OPS 默认"; // 落到 OPS 默认
            return fallback;
        }

        /// 集合维优先级：非 null 且非空的第一个候选集合即用。
        List<string>? ResolveSets(string dim, IReadOnlyList<string>?[] candidates)
        {
            // `Zip` pairs each candidate with its label by position, so the candidate array passed
            // in must follow the same command-line, like, template, user-default order.
            foreach (var (val, src) in candidates.Zip(new[] { "命令行", "--like 快照", "模板", "用户默认" }))
            {
                // Matches both null and empty lists, so an explicit `[]` from the command line
                // defers to lower layers.
                if (val is not { Count: > 0 }) continue;
                // Keeps the first spelling of case-insensitive duplicates and caps the result at
                // five. For example, valid [a, A, x, b] with x invalid gives [a, b].
                var filtered = val
                    .Where(t => ZalladorParamSpec.IsValid(ZalladorParamSpec.ContentTypeId, t))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Take(5)
                    .ToList();                                 // 无效值静默剔除 —— 模板/Like 作保底
                // A layer whose entries are all invalid is skipped, even the command line, after
                // warning.
                if (filtered.Count == 0)
                {
                    if (src == "命令行") warnings.Add($"{dim}全部无效，已忽略（有效：{string.Join("/", ZalladorParamSpec.ContentTypeId)}）");
                    continue;                                  // 命令行无有效值仍走下一级
                }
                // The dropped count includes invalid, duplicate and over-cap items alike. For
                // example, seven distinct valid types keep five and report 2.
                if (filtered.Count < val.Count && src == "命令行")
                    warnings.Add($"{dim}已滤除 {val.Count - filtered.Count} 个无效/超限项");
                origins[dim] = src; // "命令行" / "--like 快照" / "模板" / "用户默认" 逐维来源
                return filtered;
            }
            // No origin is recorded here, so `ExplainLines` has nothing to print for this
            // dimension, and the snapshot field stays null.
            return null;
        }
    }

    /// <summary>把已解析偏好映射为引擎生效值说明行 —— 供 U2 预览行内展开 /
    /// CLI `--pref-source` 明细使用。
    /// <para>
    /// <b>读法</b>：「引擎生效值」字段明示代入 PROMPT 的具体取值（含 language-fallback 状态）。
    /// <b>本方法纯函数</b> —— 无副作用、同输入恒同输出，覆盖 self-test-prefs。
    /// </para>
    /// </summary>
    /// <param name="p">已解析偏好快照（<see cref="PrefResolveResult.Prefs"/>）。</param>
    /// <returns>逐行映射描述。</returns>
    public static IReadOnlyList<string> ToGenerationPreview(ZalladorPrefSnapshot p)
    {
        var lines = new List<string>(6);
        // Null fields fall back to the same defaults `Resolve` uses, so an unresolved snapshot can
        // still be previewed.
        var us = p.UsageScenario ?? "browse";
        var ns = p.NarrativeStyle ?? "traveler";
        var dur = p.ContentDuration ?? "mixed";
        var lang = p.Language ?? "zh-CN";

        // A value missing from a mapping table just omits its line instead of throwing; the same
        // holds for age, language and voice below.
        if (ZalladorParamSpec.NarrativeStyleToGenStyle.TryGetValue(ns, out var gs))
            lines.Add($"style        {ns} → {gs}");    // 叙事风格 → 引擎实际 --style

        if (ZalladorParamSpec.ScenarioToTargetAge.TryGetValue(us, out var age))
            lines.Add($"targetAge    {us} → {age}");   // 使用场景 → 引擎实际 --target-age

        // The length hint depends on both duration and scenario and is always added, unlike the
        // table lookups.
        var hint = ZalladorParamSpec.ResolveLengthHint(dur, us);
        lines.Add($"lengthHint   {dur} → {hint}");     // 时长 × 场景矩阵

        // The downgrade note is appended only when the language mapping carries one.
        if (ZalladorParamSpec.LanguageToGen.TryGetValue(lang, out var loc))
            lines.Add($"language     {lang} → {loc.GenLang}" +
                      (loc.Downgrade is null ? "" : $"（降级：{loc.Downgrade}）"));

        if (p.ContentTypes is { Count: > 0 })
        {
            // Types without a prompt fragment are dropped silently; if none match, the line is
            // still added with an empty tail.
            var fragments = p.ContentTypes
                .Where(t => ZalladorParamSpec.ContentTypeToPromptFragment.ContainsKey(t))
                .Select(t => ZalladorParamSpec.ContentTypeToPromptFragment[t]);
            lines.Add($"promptAppend " + string.Join("; ", fragments));  // 代入 PROMPT 的软偏好字面
        }

        if (ZalladorParamSpec.NarrativeStyleToVoiceTrait.TryGetValue(ns, out var trait))
            lines.Add($"ttsVoice     推荐音色特征 = {trait}（显式指定时以显式为准）");

        // The visual theme is only echoed, not mapped, since no engine table is consulted for it.
        if (!string.IsNullOrEmpty(p.VisualTheme))
            lines.Add($"（L3）visualTheme {p.VisualTheme} —— 纯呈现层，不进入生成引擎");

        return lines;
    }
}
