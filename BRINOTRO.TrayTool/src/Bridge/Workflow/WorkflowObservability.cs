/*
 * Projects a WorkflowRun into display strings, view-model records and an anonymous detail object
 * without touching any UI. Each step's state goes through StateGlyph and StateColor, and its
 * timestamps through DurationText or DurationMs. StepRows is the one place that builds per-step
 * rows; StepLines, ToCard and ToDetailData all reuse it, so the text and card forms show the same
 * step data. Run-level output combines the confidence marker, the state text with its
 * completed/total count, and the run duration. Timestamps are unix milliseconds, and zero or a
 * negative value means the timestamp is not yet set.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BRINOTRO.TrayTool.Bridge.Workflow
{
    /// <summary>工作流可观测投影（snapshot E2E）。
    /// 把 <see cref="WorkflowRun"/> 渲染成时间线/编排派发卡所需的霓虹色视图行。
    /// 纯计算（不触 UI）：CLI E2E 可断言，状态分类/耗时/编排派发文案均为纯函数。</summary>
    public static class WorkflowObservability
    {
        public const int ListTake = 10;

        /// <summary>单步状态 → 符号（取代 emoji 语义符号对用户的含义）。</summary>
        public static string StateGlyph(WorkflowStepState s) => s switch
        {
            WorkflowStepState.Pending => "○",
            WorkflowStepState.Running => "●",
            WorkflowStepState.Ok => "✓",
            WorkflowStepState.Failed => "✗",
            WorkflowStepState.Skipped => "⊘",
            _ => "⊗",
        };

        /// <summary>单步状态 → 霓虹 hex 色。</summary>
        public static string StateColor(WorkflowStepState s) => s switch
        {
            WorkflowStepState.Ok => "#38E1D8",       // 霓虹绿
            WorkflowStepState.Failed => "#E06C75",   // 霓虹红
            WorkflowStepState.Running => "#38E1D8",  // 霓虹脉动
            _ => "#585870",                          // 暗色（Pending/Skipped/Cancelled）
        };

        /// <summary>Run 状态 → 中文文案（带进度计数）。</summary>
        public static string RunStateText(WorkflowRun run) => run.State switch
        {
            WorkflowRunState.Pending => $"排队 0/{run.Steps.Count}",
            WorkflowRunState.Running => $"进行中 {run.CompletedSteps}/{run.Steps.Count}",
            WorkflowRunState.Completed => $"完成 {run.CompletedSteps}/{run.Steps.Count}",
            WorkflowRunState.PartialCompleted => $"部分完成 {run.CompletedSteps}/{run.Steps.Count}",
            WorkflowRunState.Failed => $"失败 {run.CompletedSteps}/{run.Steps.Count}",
            _ => $"已取消 {run.CompletedSteps}/{run.Steps.Count}",
        };

        /// <summary>两个 unix-ms 端点 → "ms"/"s.s" 文案；无起点→"—"，无终点→"进行中…"。</summary>
        public static string DurationText(long startedAt, long endedAt)
        {
            // The start check runs first, so a step that never started shows "—" even when it has
            // an end time.
            if (startedAt <= 0) return "—";
            if (endedAt <= 0) return "进行中…";
            // The difference is clamped at zero, so an end earlier than the start prints "0ms"
            // rather than a negative value.
            var ms = Math.Max(0, endedAt - startedAt);
            // For example, 850 gives "850ms", 1000 gives "1.0s" and 1234 gives 1.234, which prints
            // as "1.2s". The F1 format uses the current culture's decimal separator.
            return ms < 1000 ? $"{ms}ms" : $"{ms / 1000.0:F1}s";
        }

        /// <summary>Run 级耗时：startedAt → updatedAt（终态即落盘终态时间）。</summary>
        public static string RunDurationText(WorkflowRun run)
        {
            // If UpdatedAt is unset, the end falls back to the current time, so a live run shows
            // its elapsed time. Because that end is always positive, this method yields "—" when
            // StartedAt is unset and never yields "进行中…".
            var end = run.UpdatedAt > 0 ? run.UpdatedAt : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            return DurationText(run.StartedAt, end);
        }

        /// <summary>数值毫秒（供结构化 detail；纯函数，可被 CLI E2E 直接断言）。
        /// 无起点=0；终点未到用当前时刻（运行中所见即所得）。</summary>
        public static long DurationMs(long startedAt, long endedAt)
        {
            // Unlike DurationText, an unset start gives 0 and an unset end uses the current time.
            // For example, start 1000, end 0 and now 4000 gives 3000.
            if (startedAt <= 0) return 0;
            var end = endedAt > 0 ? endedAt : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            return Math.Max(0, end - startedAt);
        }

        /// <summary>单步霓虹行（VM + 纯计算）：🔸可观测性-丁（latent）——取代 StepLines 的预置拼接，
        /// 让 UI 层可逐步绑定状态色/符号而非从字符串闷解析。CLI E2E 直接断言状态-色彩映射。</summary>
        public sealed record WorkflowStepRowVm(string Glyph, string GlyphColor, string StepId, string Duration, string Error);

        /// <summary>
        /// Builds one row per step, in the order of run.Steps. A null Error becomes an empty
        /// string, which StepLines tests to decide whether to append the error. ToList makes the
        /// rows a fixed snapshot rather than a lazy re-read of the run.
        /// </summary>
        public static IReadOnlyList<WorkflowStepRowVm> StepRows(WorkflowRun run)
            => run.Steps.Select(s => new WorkflowStepRowVm(
                StateGlyph(s.State), StateColor(s.State), s.StepId,
                DurationText(s.StartedAt, s.EndedAt), s.Error ?? string.Empty)).ToList();

        /// <summary>单步行（display 形态）：`{glyph} {stepId,-24} {duration}` [+ 失败详情]。
        /// 复用 <see cref="StepRows"/> 的单一渲染点，避免双份渲染漂移。</summary>
        public static IReadOnlyList<string> StepLines(WorkflowRun run)
            => StepRows(run).Select(r => string.IsNullOrEmpty(r.Error)
                ? $"  {r.Glyph} {r.StepId,-24} {r.Duration}"
                : $"  {r.Glyph} {r.StepId,-24} {r.Duration}  {r.Error}").ToList();

        /// <summary>派发卡 / 时间线首行（与 RoundEngine.FormatRunLine 同构，带耗时）。</summary>
        public static string RunLine(WorkflowRun run)
            => $"{WorkflowModel.Marker(run.Confidence)} {run.Name} [{RunStateText(run)}] {RunDurationText(run)} · {run.RunId}";

        /// <summary>结构化详情（run 级总耗时 + 步级耗时 + 每步 Command/Output 真相），供 CLI `--detail`
        /// 机读对账（🔸可观测性-甲）。附带 StepLines 的 display 行，以及 CI 可 JSON.parse 断言的全量步级 payload。</summary>
        public static object ToDetailData(WorkflowRun run) => new
        {
            runId = run.RunId,
            definitionId = run.DefinitionId,
            name = run.Name,
            state = run.State.ToString(),
            confidence = run.Confidence.ToString(),
            marker = WorkflowModel.Marker(run.Confidence),
            completedSteps = run.CompletedSteps,
            total = run.Steps.Count,
            runDurationMs = DurationMs(run.StartedAt, run.UpdatedAt),
            @params = run.Params,
            error = run.Error,  // 🔸可观测性-戊：定义级校验拒绝（结构化 Error，run Step 空）
            stepLines = StepLines(run),
            steps = run.Steps.Select(s => new
            {
                stepId = s.StepId,
                state = s.State.ToString(),
                glyph = StateGlyph(s.State),
                attempt = s.Attempt,
                command = s.Command,  // 真相：脚本原命令（原别名只在 log 断言）
                output = s.Output,
                error = s.Error,
                startedAt = s.StartedAt,
                endedAt = s.EndedAt,
                durationMs = DurationMs(s.StartedAt, s.EndedAt),
            }).ToList(),
        };

        /// <summary>失败位置摘要：`失败于步骤 [<stepId>]：<error>`；非失败 Run 返 null。
        /// 🔸可观测性-戊：供 CLI `status --run` 双向对账读错误（原先 SnapshotDetailLines 丢弃 run 级 Error）。</summary>
        public static string? FailureLine(WorkflowRun run)
        {
            // Only the first Failed step is reported, and later failures are ignored. The method
            // looks at step states, not at run.State or run.Error, so a run that was rejected with
            // no steps returns null.
            var failed = run.Steps.FirstOrDefault(s => s.State == WorkflowStepState.Failed);
            return failed is null ? null : $"失败于步骤 [{failed.StepId}]：{failed.Error ?? "（无失败详情）"}";
        }

        /// <summary>单条编排派发卡投影（VM）：🔸可观测性-丁——调度器渲染契约。CLI E2E 可断言派发行形态。</summary>
        public sealed record WorkflowRunCardVm(
            string Marker, string Name, string StateText, string DurationText,
            IReadOnlyList<WorkflowStepRowVm> Steps);

        /// <summary>
        /// The card uses the same marker, state text and duration as RunLine, plus the rows from
        /// StepRows.
        /// </summary>
        public static WorkflowRunCardVm ToCard(WorkflowRun run)
            => new(WorkflowModel.Marker(run.Confidence), run.Name,
                RunStateText(run), RunDurationText(run), StepRows(run));
    }
}
