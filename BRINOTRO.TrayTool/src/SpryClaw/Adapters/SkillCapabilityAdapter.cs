/*
 * Runs the skill that intent resolution picked and reports progress through the caller's streaming
 * callback and the event bus. ExecuteAsync gates entry with a two-slot semaphore. RunSkillAsync
 * then finds the skill, fills parameters through BuildParamValues, stops early with a prompt when
 * required ones are missing, and hands the rest to SkillExecutor. Every return sends a final chunk
 * first, and the paths that reach execution also publish a completion event.
 */
using BRINOTRO.TrayTool.Bridge.Skills;
using BRINOTRO.TrayTool.SpryClaw.Infrastructure;
using BRINOTRO.TrayTool.SpryClaw.Intent;
using BRINOTRO.TrayTool.SpryClaw.Orchestration;

namespace BRINOTRO.TrayTool.SpryClaw.Adapters;

/// <summary>
/// 技能执行适配器。
/// 负责执行用户意图匹配到的技能：参数补全 → SkillExecutor → EventBus 进度推送 → 结果回复。
/// </summary>
public sealed class SkillCapabilityAdapter : ISpryCapabilityAdapter
{
    /// <summary>
    /// At most two skills run at once per adapter instance. A third caller waits up to
    /// ConcurrencyWaitMs, which is 10 seconds, before it is turned away.
    /// </summary>
    private readonly SemaphoreSlim _semaphore = new(2, 2);
    private const int ConcurrencyWaitMs = 10_000;
    private const string Tag = "[SkillAdapter]";

    public string Name => "SkillAdapter";
    public int Priority => 20;

    public bool CanHandle(IntentResult intent)
    {
        return intent.Category == IntentCategory.Skill;
    }

    public async Task<CapabilityResult> ExecuteAsync(
        CapabilityRequest request,
        StreamChunkCallback? onChunk,
        CancellationToken ct)
    {
        var sessionKey = request.Session.Key;
        var intent = request.Intent;

        SpryLogger.Instance.Debug(Tag,
            $"技能执行请求: session={sessionKey} skill={intent.CommandOrSkillName} args=[{intent.Args ?? ""}]");

        // WaitAsync returns false on timeout, and that is reported as a full queue. If ct is
        // cancelled while waiting, it throws instead and no slot is held, so the finally below is
        // never entered.
        if (!await _semaphore.WaitAsync(ConcurrencyWaitMs, ct).ConfigureAwait(false))
        {
            await SendChunkAsync(onChunk, sessionKey, "当前技能执行队列已满，请稍后重试。", isFinal: true, ct);
            return CapabilityResult.Err("当前技能执行队列已满，请稍后重试。");
        }

        try
        {
            return await RunSkillAsync(request, onChunk, ct).ConfigureAwait(false);
        }
        finally
        {
            // Release sits in the finally so the slot is returned even when RunSkillAsync throws,
            // for example on cancellation during the skill lookup.
            _semaphore.Release();
        }
    }

    private async Task<CapabilityResult> RunSkillAsync(
        CapabilityRequest request,
        StreamChunkCallback? onChunk,
        CancellationToken ct)
    {
        var intent = request.Intent;
        var sessionKey = request.Session.Key;

        // 1. 查找技能
        SkillScript? skill = null;
        // A named skill is tried first as an Id and then as a trigger word. With no name, the
        // whole user text is matched as a trigger.
        if (!string.IsNullOrWhiteSpace(intent.CommandOrSkillName))
        {
            skill = await SkillRegistry.Instance.FindByIdAsync(intent.CommandOrSkillName, ct).ConfigureAwait(false);
            // 如果按 Id 找不到，尝试触发词匹配
            if (skill is null)
                skill = await SkillRegistry.Instance.FindByTriggerAsync(intent.CommandOrSkillName, ct).ConfigureAwait(false);
        }
        else
        {
            skill = await SkillRegistry.Instance.FindByTriggerAsync(request.UserText, ct).ConfigureAwait(false);
        }

        if (skill is null)
        {
            var noSkillMsg = $"未找到技能「{intent.CommandOrSkillName ?? request.UserText}」，请检查技能名称或确认技能已加载。";
            await SendChunkAsync(onChunk, sessionKey, noSkillMsg, isFinal: true, ct);
            // After telling the user the skill was not found, this returns Unhandled rather than
            // Err.
            return CapabilityResult.Unhandled();
        }

        SpryLogger.Instance.Info(Tag, 
            $"技能匹配: {skill.SkillId} ({skill.Title}) session={sessionKey}");

        // 2. 参数补全
        var paramValues = BuildParamValues(intent.Args, skill);
        // Defaults count as supplied, so only required parameters with no default and no given
        // value end up in this list.
        var missingRequired = skill.Parameters
            .Where(p => p.Required && !paramValues.ContainsKey(p.Name))
            .Select(p => p.Name)
            .ToList();

        if (missingRequired.Count > 0)
        {
            // 推送参数补全提示
            var paramNames = string.Join(" ", missingRequired.Select(n => $"{n}=值"));
            var msg = $"执行技能「{skill.Title}」需要以下参数：\n" +
                      string.Join("\n", missingRequired.Select(n => $"  • {n}")) +
                      $"\n请使用格式：/skill {skill.SkillId} {paramNames}";
            await SendChunkAsync(onChunk, sessionKey, msg, isFinal: true, ct);
            return CapabilityResult.Err("缺少必填参数");
        }

        // 3. 推送开始提示
        var startMsg = $"▶ 开始执行技能：{skill.Title}（共 {skill.Steps.Count} 步）\n";
        await SendChunkAsync(onChunk, sessionKey, startMsg, isFinal: false, ct);

        EventBus.Instance.Publish(new SkillProgressEvent(
            sessionKey, skill.SkillId, 0, skill.Steps.Count, "准备执行"));

        // 4. 执行技能
        var executionId = $"spryclaw-{sessionKey}-{Environment.TickCount64}";
        SkillExecutionResult execResult;

        try
        {
            execResult = await SkillExecutor.Instance.ExecuteSkillAsync(
                skill, paramValues, executionId, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // The cancel message is sent with the same, already cancelled token, so the callback
            // may throw. SendChunkAsync swallows that.
            var cancelMsg = "技能执行已取消。";
            await SendChunkAsync(onChunk, sessionKey, cancelMsg, isFinal: true, ct);
            EventBus.Instance.Publish(new SkillCompletedEvent(
                sessionKey, skill.SkillId, false, null, "已取消"));
            return CapabilityResult.Err("已取消");
        }
        catch (Exception ex)
        {
            SpryLogger.Instance.Error(Tag, $"技能执行异常: {skill.SkillId}", ex);
            var errMsg = $"技能「{skill.Title}」执行时发生错误：{ex.Message}";
            await SendChunkAsync(onChunk, sessionKey, errMsg, isFinal: true, ct);
            EventBus.Instance.Publish(new SkillCompletedEvent(
                sessionKey, skill.SkillId, false, null, ex.Message));
            return CapabilityResult.Err(ex.Message);
        }

        // 5. 格式化结果并回复
        string summary;
        if (execResult.Success)
        {
            summary = $"✅ 技能「{skill.Title}」执行完成！\n" +
                      $"共执行 {execResult.CompletedSteps}/{execResult.TotalSteps} 步，" +
                      $"耗时 {execResult.DurationMs} ms。";
            SpryLogger.Instance.Info(Tag,
                $"技能完成: {skill.SkillId} steps={execResult.CompletedSteps}/{execResult.TotalSteps} ms={execResult.DurationMs}");
        }
        else
        {
            // CompletedSteps is shown here as the step at which the skill stopped.
            summary = $"❌ 技能「{skill.Title}」执行失败（第 {execResult.CompletedSteps} 步）：{execResult.ErrorMessage}";
            SpryLogger.Instance.Warn(Tag,
                $"技能失败: {skill.SkillId} step={execResult.CompletedSteps} err={execResult.ErrorMessage}");
        }

        await SendChunkAsync(onChunk, sessionKey, summary, isFinal: true, ct);
        // The event carries the summary only on success and the error message only on failure.
        EventBus.Instance.Publish(new SkillCompletedEvent(
            sessionKey, skill.SkillId,
            execResult.Success,
            execResult.Success ? summary : null,
            execResult.Success ? null : execResult.ErrorMessage));

        return execResult.Success
            ? CapabilityResult.Ok(summary)
            : CapabilityResult.Err(execResult.ErrorMessage ?? "技能执行失败");
    }

    /// <summary>
    /// 解析 /skill &lt;name&gt; [param1=value1 param2=value2] 中的参数。
    /// </summary>
    private static IReadOnlyDictionary<string, string> BuildParamValues(
        string? argsStr,
        SkillScript skill)
    {
        // Keys compare case-insensitively, so "Path=x" fills a parameter named "path" and
        // overwrites its default.
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // 预填默认值
        foreach (var p in skill.Parameters.Where(p => !string.IsNullOrEmpty(p.Default)))
            values[p.Name] = p.Default;

        if (string.IsNullOrWhiteSpace(argsStr))
            return values;

        // 解析 k=v 形式
        var pairs = argsStr.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Positional tokens fill required parameters in declaration order, without skipping ones
        // already set by name or default. With required [src, dst] and args "dst=b a c", dst
        // becomes b, then "a" goes to src and "c" goes to dst, overwriting b. Tokens beyond the
        // required count are dropped.
        var requiredIndex = 0;
        var requiredNames = skill.Parameters.Where(p => p.Required).Select(p => p.Name).ToList();

        foreach (var pair in pairs)
        {
            var eqIdx = pair.IndexOf('=');
            // eqIdx > 0 requires a non-empty key, so a token like "=x" falls through to the
            // positional branch.
            if (eqIdx > 0)
            {
                var key = pair[..eqIdx].Trim();
                var val = pair[(eqIdx + 1)..].Trim();
                values[key] = val;
            }
            else if (requiredIndex < requiredNames.Count)
            {
                // 未命名参数，按顺序赋给必填参数
                values[requiredNames[requiredIndex++]] = pair;
            }
        }

        return values;
    }

    private static async Task SendChunkAsync(
        StreamChunkCallback? onChunk,
        string sessionKey,
        string text,
        bool isFinal,
        CancellationToken ct)
    {
        // With no callback, messages are dropped. Only cancellation from the callback is
        // swallowed; any other exception propagates to the caller.
        if (onChunk is null) return;
        try
        {
            await onChunk(sessionKey, text, isFinal).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { }
    }
}
