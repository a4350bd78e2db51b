/*
 * Runs a loaded skill's steps one at a time through a swappable RPA backend, sends a progress
 * message after each step, and appends one history row per run to SQLite. ExecuteSkillAsync
 * resolves parameters, builds a step-id index and moves a cursor through the step list. For each
 * step, ExecuteStepAsync dispatches on the step type, EvaluateConditionAsync decides branches, and
 * ResolveNextCursor turns "next", "end" or a step id into the next cursor. The singleton holds one
 * connection and a one-slot semaphore that serializes history writes. InitializeAsync must
 * complete before SaveExecutionRecordAsync writes anything; until then records are skipped.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using BRINOTRO.TrayTool.Bridge.Rpa;
using BRINOTRO.TrayTool.Core;
using BRINOTRO.TrayTool.IPC;
using BRINOTRO.TrayTool.Utils;
using Microsoft.Data.Sqlite;

namespace BRINOTRO.TrayTool.Bridge.Skills;

/// <summary>
/// Skill 执行引擎单例。
/// <para>
/// 步骤序列化执行 + 进度推送（skill_execute_step）；条件分支（condition）。
/// </para>
/// <para>
/// SQLite 写入：
/// <list type="bullet">
///   <item>WAL 主模式</item>
///   <item>CommandTimeout=5s</item>
///   <item>Semaphore(1,1) 写锁</item>
/// </list>
/// </para>
/// </summary>
public sealed class SkillExecutor : IAsyncDisposable
{
    // ── 静态单例 ──────────────────────────────────────────────────────────────
    private static readonly Lazy<SkillExecutor> _lazy = new(() => new SkillExecutor());
    /// <summary>
    /// Lazy&lt;T&gt; in its default thread-safe mode runs the factory once, so concurrent first
    /// callers share one instance and one database connection.
    /// </summary>
    public static SkillExecutor Instance => _lazy.Value;

    /// <summary>
    /// The private constructor makes Instance the only way to obtain an executor.
    /// </summary>
    private SkillExecutor() { }

    // ── 字段 ──────────────────────────────────────────────────────────────────

    private readonly SemaphoreSlim _dbLock = new(1, 1);
    /// <summary>
    /// Opened by InitializeAsync, shared by every history write, and closed and nulled by
    /// DisposeAsync.
    /// </summary>
    private SqliteConnection? _conn;
    private bool _dbInitialized;

    // 默认 StubRpaExecutor；可通过 SetRpaExecutor 注入真实引擎
    private IRpaExecutor _rpa = StubRpaExecutor.Instance;

    /// <summary>SQLite 命令超时（秒）。</summary>
    private const int DbTimeoutSec = 5;

    // ── 公共 API ──────────────────────────────────────────────────────────────

    /// <summary>
    /// 注入 RPA 执行引擎（传入 null 时回退到 StubRpaExecutor）。
    /// </summary>
    public void SetRpaExecutor(IRpaExecutor executor) =>
        _rpa = executor ?? StubRpaExecutor.Instance;

    /// <summary>初始化 SQLite 写路径（WAL + 历史表）。幂等。</summary>
    public async Task InitializeAsync(string dbPath, CancellationToken ct = default)
    {
        // Repeated calls after a successful setup return immediately, so callers can invoke this
        // more than once.
        if (_dbInitialized) return;

        // GetDirectoryName gives an empty or null result for a bare file name; in that case
        // nothing is created and the file lands in the current directory.
        var dir = Path.GetDirectoryName(dbPath);
        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            Directory.CreateDirectory(dir);

        // ReadWriteCreate creates the database file if it does not exist yet.
        var connStr = $"Data Source={dbPath};Mode=ReadWriteCreate;Cache=Shared";
        _conn = new SqliteConnection(connStr);
        await _conn.OpenAsync(ct);

        // WAL journaling lets readers continue while this writer commits, and synchronous=NORMAL
        // reduces disk syncs under WAL.
        await ExecNonQueryAsync("PRAGMA journal_mode=WAL;", ct);
        await ExecNonQueryAsync("PRAGMA synchronous=NORMAL;", ct);

        // execution_id is the primary key, so the later INSERT OR IGNORE silently drops a second
        // row that has the same id.
        await ExecNonQueryAsync("""
            CREATE TABLE IF NOT EXISTS skill_execution_log (
                execution_id    TEXT    NOT NULL PRIMARY KEY,
                skill_id        TEXT    NOT NULL,
                skill_title     TEXT    NOT NULL DEFAULT '',
                success         INTEGER NOT NULL DEFAULT 0,
                completed_steps INTEGER NOT NULL DEFAULT 0,
                total_steps     INTEGER NOT NULL DEFAULT 0,
                error_message   TEXT,
                duration_ms     INTEGER NOT NULL DEFAULT 0,
                executed_at     TEXT    NOT NULL,
                params_json     TEXT    NOT NULL DEFAULT '{}'
            );
            """, ct);

        // Indexes skill_id so history can be looked up per skill without a full table scan.
        await ExecNonQueryAsync(
            "CREATE INDEX IF NOT EXISTS idx_skill_exec_skill_id  ON skill_execution_log(skill_id);", ct);

        _dbInitialized = true;
        Logger.Info($"[SkillExecutor] SQLite 初始化完成  db={dbPath}");
    }

    /// <summary>
    /// 执行 SkillScript，按步骤推送进度，写入执行历史。
    /// </summary>
    /// <param name="skill">已加载的技能定义。</param>
    /// <param name="paramValues">用户填写的参数值字典（找不到的参数使用 default_value）。</param>
    /// <param name="taskId">关联的 Task ID（推送时携带）。</param>
    /// <param name="ct">支持取消</param>
    public async Task<SkillExecutionResult> ExecuteSkillAsync(
        SkillScript skill,
        IReadOnlyDictionary<string, string> paramValues,
        string taskId,
        CancellationToken ct = default)
    {
        // A null skill is rejected. A null parameter dictionary is replaced by an empty one, so
        // resolution and serialization still work; an empty dictionary serializes to "{}".
        ArgumentNullException.ThrowIfNull(skill);
        paramValues ??= new Dictionary<string, string>();

        var sw = Stopwatch.StartNew();
        // This logs the raw step count from the definition, while totalSteps below comes from the
        // resolved list.
        Logger.Info($"[SkillExecutor] 开始执行  id={skill.SkillId}  steps={skill.Steps.Count}  taskId={taskId}");

        // All execution, indexing and totals use the resolved list, not skill.Steps.
        var steps = skill.ResolveStepsWithParams(paramValues);
        int completedSteps = 0;
        int totalSteps = steps.Count;
        string? errorMsg = null;

        // ── 构建 step_id → index 索引表（O(1) 跳转）──────────────────────
        var stepIndex = BuildStepIndex(steps);

        // The cursor is an index into steps. Jumps may move it backward, so steps can repeat. The
        // loop ends when the cursor reaches the count, on a break, or on cancellation.
        int cursor = 0;
        while (cursor < steps.Count)
        {
            // Caller cancellation is checked before each step. Both catch filters below exclude
            // it, so it propagates out of this method and no history row is written.
            ct.ThrowIfCancellationRequested();

            var step = steps[cursor];
            // stepNum is one-based and used only for logging; the progress payload carries the
            // zero-based cursor.
            int stepNum = cursor + 1;

            Logger.Info($"[SkillExecutor] 步骤 {stepNum}/{totalSteps}  type={step.Type}  id={step.StepId}  taskId={taskId}");

            try
            {
                // The linked source cancels the step on either caller cancellation or the step
                // timeout. TimeoutSec is clamped to 1..300 seconds: 0 becomes 1 s and 900 becomes
                // 300 s.
                using var stepCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                stepCts.CancelAfter(TimeSpan.FromSeconds(Math.Clamp(step.TimeoutSec, 1, 300)));

                string? stepMsg = null;
                bool ok;
                string? jumpTarget;

                (ok, stepMsg, jumpTarget) = await ExecuteStepAsync(step, stepIndex, steps, stepCts.Token);

                // Every successful execution is counted, including condition steps and unknown
                // types, which always report ok. A step revisited through a backward jump counts
                // again, so completedSteps can exceed totalSteps.
                if (ok) completedSteps++;

                // 推送步骤进度
                IpcClient.Instance.Send(
                    "skill_execute_step",
                    new SkillStepProgressPayload(
                        taskId,
                        skill.SkillId,
                        step.StepId,
                        cursor,
                        totalSteps,
                        ok,
                        Description: step.Description,
                        ErrorMessage: stepMsg));

                // ── 条件跳转处理 ────────────────────────────────────────
                if (jumpTarget is not null)
                {
                    // 来自 type=condition 步骤：跳转目标由 condition 评估结果决定
                    cursor = ResolveNextCursor(jumpTarget, stepIndex, cursor, steps.Count);
                    // A condition's jump target takes precedence over OnSuccess and OnFail.
                    // continue skips the cursor++ at the bottom because ResolveNextCursor already
                    // produced the next index.
                    continue;
                }

                // On success, an OnSuccess that is null, empty or "next" falls through to
                // cursor++; any other value, including "end", is resolved as a jump.
                if (ok)
                {
                    // 执行成功 → 决定下一个游标
                    var onSuccess = step.OnSuccess;
                    // "end" is not special-cased here; ResolveNextCursor returns the step count
                    // for it, which ends the loop.
                    if (!string.IsNullOrEmpty(onSuccess) && onSuccess != "next")
                    {
                        cursor = ResolveNextCursor(onSuccess, stepIndex, cursor, steps.Count);
                        continue;
                    }
                }
                else
                {
                    // on_fail 决策
                    var onFail = step.OnFail ?? (step.ContinueOnError ? "next" : "error");
                    // An explicit OnFail wins; otherwise ContinueOnError chooses. For example,
                    // OnFail null with ContinueOnError false gives "error" and aborts the run.
                    if (onFail == "error")
                    {
                        // Setting errorMsg is what later makes the run unsuccessful.
                        errorMsg = stepMsg ?? $"步骤 {step.StepId} 执行失败";
                        Logger.Warning($"[SkillExecutor] 步骤失败且 on_fail=error，中断" +
                            $"  id={step.StepId}  err={errorMsg}");

                        IpcClient.Instance.Send(
                            "skill_execute_error",
                            new SkillExecuteErrorPayload(taskId, skill.SkillId, errorMsg));
                        // break still leads to the history write below; only caller cancellation
                        // skips it.
                        break;
                    }

                    // "end" stops the run without setting errorMsg. The run can therefore still
                    // count as successful if at least one step completed.
                    if (onFail == "end")
                    {
                        Logger.Info($"[SkillExecutor] on_fail=end，提前结束  id={step.StepId}");
                        break;
                    }

                    // on_fail = next / step_id
                    cursor = ResolveNextCursor(onFail, stepIndex, cursor, steps.Count);
                    // Any other OnFail value is treated as "next" or a step id; an unknown id
                    // falls back to the following step.
                    continue;
                }
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // 步骤级超时（非全局取消）
                var timeoutMsg = $"步骤 {step.StepId} 超时（{step.TimeoutSec}s）";
                // Reached when the per-step token fired but the caller's did not, or when a step
                // threw OperationCanceledException for another reason. No progress message was
                // sent from the try block, so one is sent here.
                Logger.Warning($"[SkillExecutor] 步骤超时  id={step.StepId}");

                IpcClient.Instance.Send(
                    "skill_execute_step",
                    new SkillStepProgressPayload(
                        taskId, skill.SkillId, step.StepId, cursor, totalSteps,
                        false, Description: step.Description, ErrorMessage: timeoutMsg));

                // With ContinueOnError true, a timeout ignores OnFail and falls through to
                // cursor++. Otherwise OnFail defaults to "error", which aborts the run.
                if (!step.ContinueOnError)
                {
                    var onFailTimeout = step.OnFail ?? "error";
                    if (onFailTimeout == "error")
                    {
                        errorMsg = timeoutMsg;
                        IpcClient.Instance.Send(
                            "skill_execute_error",
                            new SkillExecuteErrorPayload(taskId, skill.SkillId, errorMsg));
                        break;
                    }
                    // A non-error OnFail such as "end" or a step id is resolved here. "end"
                    // returns the step count, which ends the loop without an error.
                    cursor = ResolveNextCursor(onFailTimeout, stepIndex, cursor, steps.Count);
                    continue;
                }
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                // OCE 已由前一个 catch 处理
                var exMsg = ex.Message;
                // Other exceptions ignore OnFail; only ContinueOnError decides whether the run
                // aborts or moves on.
                Logger.Warning($"[SkillExecutor] 步骤异常  id={step.StepId}: {ex.Message}");

                IpcClient.Instance.Send(
                    "skill_execute_step",
                    new SkillStepProgressPayload(
                        taskId, skill.SkillId, step.StepId, cursor, totalSteps,
                        false, Description: step.Description, ErrorMessage: exMsg));

                // Without ContinueOnError, the exception message becomes the run's error and the
                // loop stops.
                if (!step.ContinueOnError)
                {
                    errorMsg = exMsg;
                    IpcClient.Instance.Send(
                        "skill_execute_error",
                        new SkillExecuteErrorPayload(taskId, skill.SkillId, errorMsg));
                    break;
                }
                // continue_on_error=true → 走 "next" 路径，继续推进
            }

            // The default advance. It is reached after a success with no jump and no custom
            // OnSuccess, and after a caught timeout or exception when ContinueOnError is set.
            cursor++;
        }

        sw.Stop();
        // Success needs no recorded error and at least one completed step. For example, an empty
        // step list gives 0 completed, so success is false.
        var success = errorMsg is null && completedSteps > 0;

        Logger.Info($"[SkillExecutor] 执行完成  id={skill.SkillId}  success={success}  " +
            $"steps={completedSteps}/{totalSteps}  ms={sw.ElapsedMilliseconds}");

        // The id is taskId plus the Unix time in milliseconds. Two runs with the same taskId in
        // the same millisecond produce the same id, and INSERT OR IGNORE keeps only the first row.
        var record = new SkillExecutionRecord
        {
            ExecutionId = $"{taskId}_{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}",
            SkillId = skill.SkillId,
            SkillTitle = skill.Title,
            Success = success,
            CompletedSteps = completedSteps,
            TotalSteps = totalSteps,
            ErrorMessage = errorMsg,
            DurationMs = sw.ElapsedMilliseconds,
            ExecutedAt = DateTime.UtcNow,
            ParamsJson = SerializeParams(paramValues)
        };

        // A failed history write, including one cancelled through ct, is logged and does not
        // change the returned result.
        try { await SaveExecutionRecordAsync(record, ct); }
        catch (Exception ex) { Logger.Warning("[SkillExecutor] 历史记录保存失败（非阻断）: " + ex.Message); }

        return new SkillExecutionResult(success, completedSteps, totalSteps, errorMsg, sw.ElapsedMilliseconds);
    }

    // ── 步骤分派 ──────────────────────────────────────────────────────────

    /// <summary>
    /// 分派执行单步，返回 (ok, errorMessage, jumpTarget|null)。
    /// jumpTarget 非空时调用方应跳转到对应 step_id 而不是默认 next。
    /// </summary>
    private async Task<(bool OK, string? Error, string? JumpTarget)> ExecuteStepAsync(
        SkillStep step,
        IReadOnlyDictionary<string, int> stepIndex,
        IReadOnlyList<SkillStep> allSteps,
        CancellationToken ct)
    {
        // The type is lowercased and null becomes empty, which reaches the default branch; unknown
        // types are logged and reported as successful.
        var stepType = step.Type?.ToLowerInvariant() ?? string.Empty;

        switch (stepType)
        {
            case "launch":
            {
                // The launch target comes only from Target; a null or blank Target fails the step
                // without calling the RPA engine.
                var target = step.Target ?? string.Empty;
                if (string.IsNullOrWhiteSpace(target))
                    return (false, "launch: target 为空", null);
                var r = await _rpa.LaunchApplicationAsync(target, waitForReady: null, ct: ct);
                return (r.Success, r.ErrorMessage, null);
            }

            case "click":
            {
                // A step with no usable selector fails here without calling the RPA engine.
                var sel = BuildSelector(step);
                if (sel is null) return (false, "click: 无有效选择器", null);
                // The RPA timeout uses the unclamped TimeoutSec, while the step token from the
                // caller caps the whole call at the clamped value.
                var r = await _rpa.ClickAsync(sel, timeout: TimeSpan.FromSeconds(step.TimeoutSec), ct: ct);
                return (r.Success, r.ErrorMessage, null);
            }

            case "double_click":
            {
                var sel = BuildSelector(step);
                if (sel is null) return (false, "double_click: 无有效选择器", null);
                var r = await _rpa.DoubleClickAsync(sel, timeout: TimeSpan.FromSeconds(step.TimeoutSec), ct: ct);
                return (r.Success, r.ErrorMessage, null);
            }

            case "right_click":
            {
                var sel = BuildSelector(step);
                if (sel is null) return (false, "right_click: 无有效选择器", null);
                var r = await _rpa.RightClickAsync(sel, timeout: TimeSpan.FromSeconds(step.TimeoutSec), ct: ct);
                return (r.Success, r.ErrorMessage, null);
            }

            case "type":
            {
                var sel = BuildSelector(step);
                if (sel is null) return (false, "type: 无有效选择器", null);
                var text = step.Value ?? string.Empty;
                // clearFirst: true asks the engine to clear the existing text before typing
                // step.Value; a null Value types an empty string.
                var r = await _rpa.TypeTextAsync(sel, text, clearFirst: true,
                    timeout: TimeSpan.FromSeconds(step.TimeoutSec), ct: ct);
                return (r.Success, r.ErrorMessage, null);
            }

            case "key":
            {
                // Target is preferred and Value is the fallback, but ?? skips only null. An empty
                // but non-null Target is used as is and fails the blank check.
                var hk = step.Target ?? step.Value ?? string.Empty;
                if (string.IsNullOrWhiteSpace(hk))
                    return (false, "key: target(快捷键) 为空", null);
                var r = await _rpa.SendKeysAsync(hk, ct);
                return (r.Success, r.ErrorMessage, null);
            }

            case "scroll":
            {
                var sel = BuildSelector(step);
                if (sel is null) return (false, "scroll: 无有效选择器", null);
                // A missing or non-numeric Value leaves delta at 0, and the scroll is still sent.
                int.TryParse(step.Value, out var delta);
                var r = await _rpa.ScrollAsync(sel, delta,
                    timeout: TimeSpan.FromSeconds(step.TimeoutSec), ct: ct);
                return (r.Success, r.ErrorMessage, null);
            }

            case "wait":
            {
                var sel = BuildSelector(step);
                if (sel is null) return (false, "wait: 无有效选择器", null);
                var stateStr = step.Value?.ToLowerInvariant();
                // Matching is case-insensitive because of the lowercasing above. A missing or
                // unrecognized Value waits for Visible.
                var state = stateStr switch
                {
                    "enabled" => RpaElementState.Enabled,
                    "invisible" => RpaElementState.Invisible,
                    "any" => RpaElementState.Any,
                    _ => RpaElementState.Visible
                };
                var r = await _rpa.WaitForElementAsync(sel, state,
                    timeout: TimeSpan.FromSeconds(step.TimeoutSec), ct: ct);
                return (r.Success, r.ErrorMessage, null);
            }

            case "get_text":
            {
                var sel = BuildSelector(step);
                if (sel is null) return (false, "get_text: 无有效选择器", null);
                // The text that is read is not kept; only Success and ErrorMessage decide the step
                // result.
                var r = await _rpa.GetTextAsync(sel,
                    timeout: TimeSpan.FromSeconds(step.TimeoutSec), ct: ct);
                return (r.Success, r.ErrorMessage, null);
            }

            case "close_window":
            {
                var name = step.Target ?? string.Empty;
                if (string.IsNullOrWhiteSpace(name))
                    return (false, "close_window: target(进程名) 为空", null);
                // Asks the engine to close the named window without force-killing the process.
                var r = await _rpa.CloseWindowAsync(name, forceKill: false, ct: ct);
                return (r.Success, r.ErrorMessage, null);
            }

            case "capture":
            {
                // Captures with a null first argument; the capture result itself is not stored.
                var r = await _rpa.CaptureScreenAsync(null, ct);
                return (r.Success, r.ErrorMessage, null);
            }

            case "delay":
            {
                // A non-numeric Value gives 0 ms. The clamp keeps the delay within 0..60000 ms, so
                // "90000" waits 60 s and "-5" does not wait. A step timeout during the delay
                // throws and is handled by the caller's catch.
                int.TryParse(step.Value, out var ms);
                ms = Math.Clamp(ms, 0, 60000);
                await Task.Delay(ms, ct);
                return (true, null, null);
            }

            case "log":
                // A log step only writes Description and Value to the logger and always succeeds.
                Logger.Info($"[SkillStep:log] {step.Description} {step.Value}");
                return (true, null, null);

            case "condition":
            {
                var condResult = await EvaluateConditionAsync(step, ct);
                // A true result jumps to OnSuccess, where null means next. A false result jumps to
                // OnFail, defaulting to "next". The condition step itself always reports ok.
                var jumpId = condResult ? step.OnSuccess : (step.OnFail ?? "next");
                Logger.Debug($"[SkillExecutor] condition  id={step.StepId}" +
                             $"  result={condResult}  next={jumpId ?? "(none)"}");
                return (true, null, jumpId);   // jumpId=null → 交调用方默认 next
            }

            default:
                // Unknown types do not fail the run; they count as completed and the cursor
                // advances normally.
                Logger.Warning($"[SkillExecutor] 未知步骤类型: '{stepType}'  id={step.StepId}，跳过");
                return (true, null, null);
        }
    }

    // ── 辅助方法 ──────────────────────────────────────────────────────────

    /// <summary>从 SkillStep 构建 RpaSelector。</summary>
    private static RpaSelector? BuildSelector(SkillStep step)
    {
        // 优先结构化选择器
        var sel = step.Selector;
        // The structured selector is used when any of its five fields is non-blank. Blank fields
        // are turned into null so the engine sees only the criteria that were set.
        if (sel is not null &&
            (!string.IsNullOrWhiteSpace(sel.AutomationId) ||
             !string.IsNullOrWhiteSpace(sel.Name) ||
             !string.IsNullOrWhiteSpace(sel.ClassName) ||
             !string.IsNullOrWhiteSpace(sel.XPath) ||
             !string.IsNullOrWhiteSpace(sel.CssSelector)))
        {
            return new RpaSelector
            {
                AutomationId = NullIfEmpty(sel.AutomationId),
                Name = NullIfEmpty(sel.Name),
                ClassName = NullIfEmpty(sel.ClassName),
                XPath = NullIfEmpty(sel.XPath),
                CssSelector = NullIfEmpty(sel.CssSelector)
            };
        }

        // 降级：用 target 字段作为 Name
        var name = step.Target;
        // Without a usable structured selector, a non-blank Target is used as a name selector.
        if (!string.IsNullOrWhiteSpace(name))
            return RpaSelector.ByName(name);

        // A null result makes action steps fail and makes element-based conditions evaluate to
        // false.
        return null;
    }

    private static string? NullIfEmpty(string? s) =>
        string.IsNullOrWhiteSpace(s) ? null : s;

    // ── 条件求值 ──────────────────────────────────────────────────────────

    /// <summary>
    /// 对 condition 步骤求值，返回 true（走 on_success）或 false（走 on_fail）。
    /// 条件类型：element_exists / text_equals / process_running / always。
    /// </summary>
    private async Task<bool> EvaluateConditionAsync(SkillStep step, CancellationToken ct)
    {
        // A missing ConditionType is treated as "always", and unrecognized types also fall to the
        // default; both evaluate to true.
        var condType = step.ConditionType?.ToLowerInvariant() ?? "always";
        var condValue = step.ConditionValue ?? string.Empty;

        switch (condType)
        {
            case "element_exists":
            {
                var sel = BuildSelector(step);
                if (sel is null) return false;
                // 用短超时（1s）快速探测，避免条件步骤阻塞太久
                var r = await _rpa.WaitForElementAsync(sel, RpaElementState.Any,
                    timeout: TimeSpan.FromSeconds(1), ct: ct);
                return r.Success;
            }

            case "text_equals":
            {
                // 先取文本，再与 condition_value 比对
                var sel = BuildSelector(step);
                if (sel is null) return false;
                // Uses a fixed 2 s read. Both sides are trimmed and compared case-insensitively,
                // so " OK " matches "ok". A null text counts as empty and matches a blank
                // ConditionValue.
                var r = await _rpa.GetTextAsync(sel,
                    timeout: TimeSpan.FromSeconds(2), ct: ct);
                if (!r.Success) return false;
                return string.Equals(
                    (r.Value ?? string.Empty).Trim(),
                    condValue.Trim(),
                    StringComparison.OrdinalIgnoreCase);
            }

            case "process_running":
            {
                if (string.IsNullOrWhiteSpace(condValue)) return false;
                // Process.GetProcessesByName expects a name without the extension, so
                // "notepad.exe" becomes "notepad". The ".exe" check ignores case.
                var procName = condValue.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                    ? condValue[..^4]
                    : condValue;
                var procs = Process.GetProcessesByName(procName);
                return procs.Length > 0;
            }

            case "always":
            default:
                return true;
        }
    }

    /// <summary>
    /// 解析跳转目标 step_id。
    /// - null / "next" → 顺序执行下一步（cursor+1）
    /// - "end"         → 提前结束（totalCount）
    /// - 有效 step_id  → O(1) 查索引表
    /// - 未找到        → 降级为 next + 记录警告
    /// </summary>
    private static int ResolveNextCursor(
        string? target,
        IReadOnlyDictionary<string, int> stepIndex,
        int currentCursor,
        int totalCount)
    {
        // Null, blank or "next" advance by one. The "next" and "end" comparisons are
        // case-sensitive, so "END" is looked up as a step id.
        if (string.IsNullOrWhiteSpace(target) || target == "next")
            return currentCursor + 1;

        if (target == "end")
            return totalCount;   // 将循环条件 cursor < totalCount 变为 false → 结束

        // Lookup ignores case because the index is built with OrdinalIgnoreCase.
        if (stepIndex.TryGetValue(target, out var idx))
            return idx;

        Logger.Warning($"[SkillExecutor] 未找到跳转目标 step_id='{target}'，降级为 next");
        // An unknown target is logged and treated as "next", so a misspelled id does not stop the
        // run.
        return currentCursor + 1;
    }

    /// <summary>从有序步骤列表构建 step_id → index 映射（O(1) 跳转用）。</summary>
    private static IReadOnlyDictionary<string, int> BuildStepIndex(IReadOnlyList<SkillStep> steps)
    {
        // Steps with blank ids are left out of the index and can only be reached in sequence. For
        // duplicate ids, the later step's index overwrites the earlier one, so jumps go to the
        // last step with that id.
        var dict = new Dictionary<string, int>(steps.Count, StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < steps.Count; i++)
        {
            if (!string.IsNullOrWhiteSpace(steps[i].StepId))
                dict[steps[i].StepId] = i;
        }
        return dict;
    }

    // ── 持久化 ────────────────────────────────────────────────────────────

    /// <summary>将执行记录写入 SQLite（WAL + Semaphore 串行）。</summary>
    public async Task SaveExecutionRecordAsync(SkillExecutionRecord record, CancellationToken ct = default)
    {
        // Without a successful InitializeAsync, records are dropped with only a debug log.
        if (!_dbInitialized || _conn is null)
        {
            Logger.Debug("[SkillExecutor] DB 未初始化，跳过历史记录写入");
            return;
        }

        // The wait happens outside try, so a cancelled wait does not Release a slot it never took.
        // The lock serializes use of the single shared connection.
        await _dbLock.WaitAsync(ct);
        try
        {
            await using var cmd = _conn.CreateCommand();
            cmd.CommandText = """
                INSERT OR IGNORE INTO skill_execution_log
                    (execution_id, skill_id, skill_title, success,
                     completed_steps, total_steps, error_message,
                     duration_ms, executed_at, params_json)
                VALUES
                    ($execId, $skillId, $title, $success,
                     $completed, $total, $error,
                     $duration, $at, $params);
                """;

            cmd.Parameters.AddWithValue("$execId", record.ExecutionId);
            cmd.Parameters.AddWithValue("$skillId", record.SkillId);
            cmd.Parameters.AddWithValue("$title", record.SkillTitle);
            // The bool is stored as the integer 0 or 1 to match the INTEGER column.
            cmd.Parameters.AddWithValue("$success", record.Success ? 1 : 0);
            cmd.Parameters.AddWithValue("$completed", record.CompletedSteps);
            cmd.Parameters.AddWithValue("$total", record.TotalSteps);
            // A null message is passed as DBNull.Value so the column receives SQL NULL.
            cmd.Parameters.AddWithValue("$error", (object?)record.ErrorMessage ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$duration", record.DurationMs);
            // The "O" format writes a round-trip ISO 8601 string into the TEXT column.
            cmd.Parameters.AddWithValue("$at", record.ExecutedAt.ToString("O"));
            cmd.Parameters.AddWithValue("$params", record.ParamsJson);

            // Write commands use the same 5 s command timeout as the setup statements.
            cmd.CommandTimeout = DbTimeoutSec;
            await cmd.ExecuteNonQueryAsync(ct);

            Logger.Debug($"[SkillExecutor] 历史记录已写入  execId={record.ExecutionId}");
        }
        finally
        {
            _dbLock.Release();
        }
    }

    // ── 私有方法 ──────────────────────────────────────────────────────────

    private static string SerializeParams(IReadOnlyDictionary<string, string> p)
    {
        // Any serialization failure falls back to "{}", which matches the params_json column
        // default.
        try { return JsonSerializer.Serialize(p); }
        catch { return "{}"; }
    }

    private async Task ExecNonQueryAsync(string sql, CancellationToken ct)
    {
        // Assumes _conn is open; the only callers are inside InitializeAsync after OpenAsync.
        await using var cmd = _conn!.CreateCommand();
        cmd.CommandText = sql;
        cmd.CommandTimeout = DbTimeoutSec;
        await cmd.ExecuteNonQueryAsync(ct);
    }

    public async ValueTask DisposeAsync()
    {
        // The connection is closed, disposed and nulled, so later history writes fail instead of
        // reusing it.
        if (_conn is not null)
        {
            await _conn.CloseAsync();
            await _conn.DisposeAsync();
            _conn = null;
        }
        // The semaphore is disposed even when no connection was ever opened.
        _dbLock.Dispose();
    }
}
