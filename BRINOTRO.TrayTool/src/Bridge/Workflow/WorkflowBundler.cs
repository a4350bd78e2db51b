/*
 * Packs a workflow definition into a .t8flow JSON bundle and brings such bundles back in through a
 * chain of checks. Pack records each companion that a companion.run step names literally, once per
 * id. FromJson rejects empty text, bad JSON, a wrong format, a newer formatVersion or a missing
 * definition. ImportReassessor checks every step against the local command registry and tool
 * catalog; errors block import, and high-risk steps need confirmation. ImportAsync runs these in
 * order, asks a confirm provider when needed, restamps Meta and registers the result with
 * WorkflowStore.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BRINOTRO.TrayTool.Bridge;
using BRINOTRO.TrayTool.CLI.Contracts;
using BRINOTRO.TrayTool.CLI.Core;
using BRINOTRO.TrayTool.CLI.Tools;
using BRINOTRO.TrayTool.Interop;

namespace BRINOTRO.TrayTool.Bridge.Workflow;

/// <summary>流程包 .t8flow：把一条工作流自包含地打成可一键导入的
/// 单文件包——包内只放实际被步骤引用的友伴（仅含 id + 展示名 + subcommands 元数据；
/// 不含 cmd/args 可执行细节）。友伴本体仍需导入方本机安装/登记。
/// 包无签名——真正的鉴权是导入时的命令风险重估 + 确认。
/// fail-closed：版本/格式/定义任一不可用即拒；任一步骤命令未知/不可暴露/
/// 首 token 为占位符即拒整包。</summary>
public sealed class WorkflowBundle
{
    /// <summary>
    /// FromJson compares this ordinally and case-sensitively. A document that omits format keeps
    /// this initializer value and so passes that check.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("format")]
    public string Format { get; set; } = "t8flow";

    /// <summary>包结构版本。fail-closed：高于当前支持版本直接拒绝。</summary>
    [System.Text.Json.Serialization.JsonPropertyName("formatVersion")]
    public int FormatVersion { get; set; } = 1;

    /// <summary>
    /// Pack writes UtcNow in the round-trip "o" format. FromJson does not check it.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("exportedAt")]
    public string? ExportedAt { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("exportedBy")]
    public string? ExportedBy { get; set; }

    /// <summary>
    /// Nullable because parsed input may lack it. FromJson returns null in that case, which is why
    /// ImportAsync can dereference it with !.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("definition")]
    public WorkflowDefinition? Definition { get; set; }

    /// <summary>本包实际引用的友伴清单（身份标识 + 展示元数据）。</summary>
    [System.Text.Json.Serialization.JsonPropertyName("companions")]
    public List<BundleCompanionRef> Companions { get; set; } = new();
}

/// <summary>流程包内单个友伴引用：id + 展示名 + 能力列表。不含 cmd/args。</summary>
public sealed class BundleCompanionRef
{
    [System.Text.Json.Serialization.JsonPropertyName("id")] public string Id { get; set; } = string.Empty;
    [System.Text.Json.Serialization.JsonPropertyName("displayName")] public string DisplayName { get; set; } = string.Empty;
    /// <summary>
    /// Copied from the local spec's AllowedSubcommands at pack time. It is empty when the exporting
    /// machine has no spec for the id.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("subcommands")] public List<string> Subcommands { get; set; } = new();
}

/// <summary>流程包打包 / 解包。纯序列化能力——不碰网络/注册表。</summary>
public static class WorkflowBundler
{
    private const string Tag = "[WorkflowBundle]";
    public const string FileSuffix = ".t8flow";

    /// <summary>工作流 → 包。仅收录被步骤引用的 companion.run 友伴（去重）。</summary>
    public static WorkflowBundle Pack(WorkflowDefinition def, string? exportedBy = null)
    {
        var bundle = new WorkflowBundle
        {
            ExportedAt = System.DateTime.UtcNow.ToString("o"),
            ExportedBy = exportedBy,
            Definition = def,
            Companions = new List<BundleCompanionRef>()
        };

        // OrdinalIgnoreCase means Foo and foo count as one companion, and the first spelling met
        // in step order is the one recorded.
        var seen = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        foreach (WorkflowStep step in def.Steps)
        {
            string? compId = ExtractCompanionId(step.Command);
            if (compId == null || !seen.Add(compId)) continue;
            // A missing spec still yields an entry, with an empty DisplayName and empty
            // Subcommands, so the bundle lists every literally referenced id.
            CompanionSpec? spec = CompanionRunner.Get(compId);
            bundle.Companions.Add(new BundleCompanionRef
            {
                Id = compId,
                DisplayName = spec?.DisplayName ?? string.Empty,
                Subcommands = spec?.AllowedSubcommands?.ToList() ?? new List<string>()
            });
        }
        return bundle;
    }

    /// <summary>
    /// Uses the same WorkflowModel.JsonOptions as FromJson, so property handling matches on the way
    /// back in.
    /// </summary>
    public static string ToJson(WorkflowBundle b)
        => JsonSerializer.Serialize(b, WorkflowModel.JsonOptions);

    /// <summary>解包包文本：格式族/版本/定义全链校验（任一不可用即拒，绝不静默接受）。
    /// 过时检测不在此做（属 ImportReassessor 语义重估）。</summary>
    public static WorkflowBundle? FromJson(string json, out string? parseError)
    {
        parseError = null;
        if (string.IsNullOrWhiteSpace(json)) { parseError = "流程包内容为空"; return null; }
        WorkflowBundle? b;
        // Only JsonException is turned into parseError. The text "null" parses to a null object,
        // which the following check catches.
        try { b = JsonSerializer.Deserialize<WorkflowBundle>(json, WorkflowModel.JsonOptions); }
        catch (JsonException ex) { parseError = $"流程包 JSON 解析失败：{ex.Message}"; return null; }
        if (b == null) { parseError = "流程包内容为空"; return null; }

        if (!string.Equals(b.Format, "t8flow", System.StringComparison.Ordinal))
        { parseError = $"流程包格式不符：期望「t8flow」，实际「{b.Format}」"; return null; }
        // The check is one-sided: 1 and anything lower, including 0 or a negative value, pass. For
        // example, formatVersion 2 fails with the upgrade message.
        if (b.FormatVersion > 1)
        { parseError = $"流程包版本过新（v{b.FormatVersion} > v1）——" +
                        "请升级应用后再导入"; return null; }
        if (b.Definition == null) { parseError = "流程包缺少 definition（工作流定义）节点"; return null; }
        return b;
    }

    /// <summary>从步骤命令中提取被引用的 companion.run 友伴标识；占位符/非 run 命令 → null。</summary>
    internal static string? ExtractCompanionId(string? command)
    {
        // A null command is treated as empty. Only space and tab split tokens. For example,
        // "companion.run  foo  bar" gives the name companion.run, args trimmed to "foo  bar",
        // argWs 3 and id foo.
        string raw = (command ?? string.Empty).Trim();
        int firstWs = raw.IndexOfAny(new[] { ' ', '\t' });
        string name = firstWs < 0 ? raw : raw[..firstWs];
        // The compare is ordinal, so Companion.Run is not recognised as a run command.
        if (!string.Equals(name, "companion.run", System.StringComparison.Ordinal)) return null;
        string args = firstWs < 0 ? string.Empty : raw[(firstWs + 1)..].Trim();
        int argWs = args.IndexOfAny(new[] { ' ', '\t' });
        string id = argWs < 0 ? args : args[..argWs];
        // A bare companion.run gives an empty id and returns null, just like companion.run
        // {{param.id}}. Pack skips both, and the reassessor turns them into a note.
        if (id.Length == 0 || id.Contains("{{")) return null;   // 占位符注入的标识无法静态引用
        return id;
    }
}

/// <summary>导入语义重估的单步骤报告行：命令固有风险与重估后的有效风险。</summary>
public sealed class BundleStepRiskRow
{
    public string StepId { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public string Command { get; init; } = string.Empty;
    /// <summary>
    /// Taken from the catalog descriptor; EffectiveRisk is never set below it.
    /// </summary>
    public CliRiskLevel IntrinsicRisk { get; init; }
    public CliRiskLevel EffectiveRisk { get; init; }
    /// <summary>
    /// Holds the step's declared string as-is, even when it was unparseable and therefore ignored.
    /// </summary>
    public string? RiskOverride { get; init; }
    public string? Note { get; init; }
}

public sealed class BundleImportReport
{
    /// <summary>硬拒错误（fail-closed）：未知/不可暴露命令、定义非法等。非空 = 不可导入。</summary>
    public List<string> Errors { get; } = new();

    /// <summary>告警（非拒绝）。</summary>
    public List<string> Warnings { get; } = new();

    /// <summary>变更汇总。</summary>
    public List<BundleStepRiskRow> Steps { get; } = new();

    /// <summary>高危步骤 StepId 清单（非空 = 导入需经确认关口）。</summary>
    public List<string> HighSteps { get; } = new();

    /// <summary>
    /// Both properties are recomputed on every read, so later additions to Errors or HighSteps
    /// change them.
    /// </summary>
    public bool Blocked => Errors.Count > 0;
    public bool NeedsConfirm => HighSteps.Count > 0;

    /// <summary>导入步骤计划行（供确认对话框 / 命令回执复用；按步骤原顺序，告警与错误随后）。</summary>
    public List<string> PlanLines()
    {
        var lines = new List<string>();
        foreach (BundleStepRiskRow r in Steps)
        {
            // Any level other than High or Mid gets the padded low-risk label. Example line: 【高危】
            // [run] 标题 → companion.run foo（note）.
            string mark = r.EffectiveRisk == CliRiskLevel.High ? "【高危】"
                        : r.EffectiveRisk == CliRiskLevel.Mid ? "【中危】" : "  低危 ";
            string extra = r.Note == null ? string.Empty : $"（{r.Note}）";
            lines.Add($"{mark} [{r.StepId}] {r.Title} → {r.Command}{extra}");
        }
        // Warnings and then errors follow all step lines, so a confirm dialog shows the plan
        // first.
        foreach (string w in Warnings) lines.Add($"⚠ {w}");
        foreach (string e in Errors) lines.Add($"✗ {e}");
        return lines;
    }
}

/// <summary>导入语义重估引擎：纯报告，不落盘、不确认。逐步骤按本机注册表与
/// 命令固有风险重估（只升不降）——包来源不替本机操作授权。</summary>
public static class ImportReassessor
{
    /// <summary>
    /// A step hitting any of the three error checks is skipped via continue and gets no row. Steps
    /// can therefore be shorter than def.Steps, while Errors names every rejected step.
    /// </summary>
    public static BundleImportReport Reassess(WorkflowDefinition def)
    {
        var report = new BundleImportReport();
        foreach (WorkflowStep step in def.Steps)
        {
            // Uses the same first-token split as ExtractCompanionId, but an empty or placeholder
            // name is an error here rather than a skip. Placeholders in arguments remain allowed.
            string raw = step.Command.Trim();
            int firstWs = raw.IndexOfAny(new[] { ' ', '\t' });
            string name = firstWs < 0 ? raw : raw[..firstWs];
            if (name.Length == 0 || name.Contains("{{"))
            {
                report.Errors.Add($"步骤 [{step.Id}]：命令首 token 非字面命令（「{name}」）——" +
                                  "导入包每一步骤必须绑定可重估的字面命令（fail-closed）");
                continue;
            }
            if (!CliCommandRegistry.Instance.Contains(name))
            {
                report.Errors.Add($"步骤 [{step.Id}]：命令「{name}」未注册——" +
                                  "导入包只能引用本机已注册命令（fail-closed）");
                continue;
            }
            // A command that is registered but has no catalog descriptor is rejected exactly like
            // a non-exposable one.
            CliToolDescriptor? desc = CliToolCatalog.Find(name);
            if (desc == null || !desc.ExternalExposable)
            {
                report.Errors.Add($"步骤 [{step.Id}]：命令「{name}」不在外部可暴露面" +
                                  "（管理域命令不可随流程包流转，fail-closed）");
                continue;
            }

            CliRiskLevel intrinsic = desc.Risk;
            CliRiskLevel effective = intrinsic;
            string? note = null;
            CliRiskLevel parsedDeclared;
            // The override counts only if it is non-empty, parses case-insensitively and names a
            // defined member. IsDefined drops numeric strings such as "9" that TryParse accepts.
            // Example: intrinsic Mid with override high gives High; low stays Mid and adds a note;
            // bogus stays Mid with no note.
            if (!string.IsNullOrEmpty(step.RiskOverride) &&
                System.Enum.TryParse(step.RiskOverride, ignoreCase: true, out parsedDeclared) &&
                System.Enum.IsDefined(typeof(CliRiskLevel), parsedDeclared))
            {
                if (parsedDeclared > intrinsic) effective = parsedDeclared;
                else if (parsedDeclared < intrinsic)
                {
                    effective = intrinsic;
                    note = $"包内声明 {step.RiskOverride.ToLowerInvariant()}，" +
                           $"已按命令固有风险重估为 {intrinsic}";
                }
            }
            // HighSteps uses the effective level, so a command declared high above its intrinsic
            // risk still forces confirmation.
            if (effective == CliRiskLevel.High) report.HighSteps.Add(step.Id);

            // Notes accumulate. A downgrade note and a companion note are joined with ；.
            if (string.Equals(name, "companion.run", System.StringComparison.Ordinal))
            {
                string? compId = WorkflowBundler.ExtractCompanionId(step.Command);
                if (compId == null)
                    note = AppendNote(note, "友伴标识经参数占位符注入——导入方需自行保证执行前已登记");
                else if (CompanionRunner.Get(compId) == null)
                    note = AppendNote(note, $"友伴「{compId}」未在本机登记（config companions 节）——导入生效，执行前需登记");
            }

            // Command keeps the whole trimmed text, arguments included, not only the name.
            report.Steps.Add(new BundleStepRiskRow
            {
                StepId = step.Id,
                Title = step.Title,
                Command = raw,
                IntrinsicRisk = intrinsic,
                EffectiveRisk = effective,
                RiskOverride = step.RiskOverride,
                Note = note
            });
        }
        return report;
    }

    private static string AppendNote(string? note, string addition)
        => note == null ? addition : $"{note}；{addition}";
}

/// <summary>一键导入全链编排结果（WorkflowBundleImporter.ImportAsync）。</summary>
public sealed class BundleImportOutcome
{
    public bool Success { get; init; }
    public string? Error { get; init; }
    /// <summary>确认被拒或中断。</summary>
    public bool ConfirmRejected { get; init; }
    /// <summary>dry-run 预览模式（从未落盘注册）。</summary>
    public bool PreviewOnly { get; init; }
    public WorkflowDefinition? Imported { get; init; }
    public BundleImportReport? Report { get; init; }

    /// <summary>
    /// Leaves ConfirmRejected and PreviewOnly false, which separates validation failures from a
    /// declined confirmation.
    /// </summary>
    public static BundleImportOutcome Fail(string error, BundleImportReport? report = null)
    {
        return new BundleImportOutcome { Success = false, Error = error, Report = report };
    }
}

/// <summary>流程包一键导入引擎（导入侧）。纯编排。</summary>
public static class WorkflowBundleImporter
{
    private const string Tag = "[WorkflowBundle]";

    /// <summary>导入定义固定的来源标记。</summary>
    public const string SourceTag = "shared-import";

    /// <summary>一键导入：包 → 格式族/版本/定义校验 → 语义重估 → 高危再确认 →
    /// WorkflowStore.Register 写入用户域 → 回执。
    ///
    /// save=false（CLI --dry-run）：校验 + 重估 + 确认关口全跑一遍，
    /// 但不注册不落盘，返回 PreviewOnly 回执。
    /// assumeConfirmHighSteps=true：调用方已在入口闸门确认过（CLI 正式导入），跳过高危再确认。
    ///
    /// confirmProvider=null 时取 CliCommandRegistry.Instance.SecurityGate.ConfirmProvider，
    /// 绝不回退无交互放行。</summary>
    public static async Task<BundleImportOutcome> ImportAsync(
        string json,
        CliSource source = CliSource.Internal,
        ICliConfirmProvider? confirmProvider = null,
        bool save = true,
        CancellationToken ct = default,
        bool assumeConfirmHighSteps = false)
    {
        // FromJson returns null exactly when it sets parseError, so parseError is non-null on this
        // path.
        WorkflowBundle? bundle = WorkflowBundler.FromJson(json, out string? parseError);
        if (bundle == null)
            return BundleImportOutcome.Fail(parseError!);
        WorkflowDefinition def = bundle.Definition!;

        var report = new BundleImportReport();
        // Structural validation runs before reassessment. Its errors go into a fresh report,
        // because Reassess has not run yet.
        WorkflowValidation structural = WorkflowModel.Validate(def);
        if (!structural.Valid)
        {
            report.Errors.AddRange(structural.Errors);
            return BundleImportOutcome.Fail(
                "流程包定义未通过结构校验：" + string.Join("；", structural.Errors), report);
        }

        BundleImportReport reassess = ImportReassessor.Reassess(def);
        report = reassess;
        if (reassess.Blocked)
            return BundleImportOutcome.Fail(
                "流程包被拒绝：" + string.Join("；", reassess.Errors), reassess);

        // assumeConfirmHighSteps skips only the prompt. The confidence stamped below still follows
        // NeedsConfirm.
        if (reassess.NeedsConfirm && !assumeConfirmHighSteps)
        {
            // confirmProvider=null 时取统一入口级关口的确认提供者，绝不回退无交互放行。
            ICliConfirmProvider provider = confirmProvider
                ?? CliCommandRegistry.Instance.SecurityGate.ConfirmProvider;
            var planLines = new List<string>
            {
                $"即将导入流程包「{def.Name}」（{def.Id}），包含 {reassess.HighSteps.Count} 个高危步骤："
            };
            planLines.AddRange(reassess.PlanLines());
            var invocation = new CliInvocation
            {
                CommandId = "workflow.import",
                RawInput = "workflow.import " + def.Id,
                Source = source
            };
            bool confirmed;
            try
            {
                // The prompt is requested at a fixed High level with the header line plus
                // PlanLines. Cancellation surfaces as OperationCanceledException and is reported
                // as ConfirmRejected, the same as a refusal.
                confirmed = await provider.RequestConfirmAsync(
                    invocation, CliRiskLevel.High, planLines, ct);
            }
            catch (System.OperationCanceledException)
            {
                return new BundleImportOutcome
                {
                    Success = false,
                    ConfirmRejected = true,
                    Report = reassess,
                    Error = "导入已取消（确认中断）"
                };
            }
            if (!confirmed)
            {
                return new BundleImportOutcome
                {
                    Success = false,
                    ConfirmRejected = true,
                    Report = reassess,
                    Error = $"导入被拒：流程包含 {reassess.HighSteps.Count} 个高危步骤" +
                            $"（[{string.Join(", ", reassess.HighSteps)}]），未获用户确认（fail-closed）"
                };
            }
        }

        // Preview returns before Meta is rewritten, so the definition keeps the Source and
        // Confidence it arrived with.
        if (!save)
        {
            return new BundleImportOutcome { Success = true, Imported = def, Report = reassess, PreviewOnly = true };
        }

        // 导入来源固定为 shared-import；含高危步骤时确认度为 RequireConfirmation，否则 Inferred；作者统一标 shared。
        def.Meta.Source = SourceTag;
        def.Meta.Confidence = reassess.NeedsConfirm
            ? WorkflowConfidence.RequireConfirmation
            : WorkflowConfidence.Inferred;
        def.Meta.Author = "shared";

        // Meta has already been changed in place, and save is always true at this point. When
        // Register returns false, IsBuiltin chooses between the same-name message and the generic
        // one.
        bool ok = WorkflowStore.Instance.Register(def, save);
        return ok
            ? new BundleImportOutcome { Success = true, Imported = def, Report = reassess }
            : BundleImportOutcome.Fail(
                WorkflowStore.Instance.IsBuiltin(def.Id)
                    ? $"导入被拒：「{def.Id}」与官方内置模板同名（官方模板代码所有，请分包使用其他 ID）"
                    : $"导入被拒：定义注册未通过（{def.Id}）", reassess);
    }
}
