/*
 * Provides the tutorial functions an LLM tool call can invoke; each pushes a message to the Unity
 * HUD through the IpcClient singleton and returns a short result string. SetContext stores the
 * task, tutorial and step that later calls stamp into their payloads, so it is expected to run
 * before a step's calls. ShowStep takes its step index as an argument and does not change that
 * context. DemoOperationAsync brackets an RPA action from CompositeRpaExecutor between demo-start
 * and demo-done messages and configurable delays. WaitForUserActionAsync polls UI checks every 500
 * ms until success or timeout, and StepCompleteAsync saves progress through TutorialProgressStore
 * before announcing completion.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using BRINOTRO.TrayTool.Bridge.Kernel;
using BRINOTRO.TrayTool.Bridge.Rpa;
using BRINOTRO.TrayTool.Bridge.Tutorial;
using BRINOTRO.TrayTool.Core;
using BRINOTRO.TrayTool.IPC;
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.Bridge.Plugins
{
    /// <summary>
    /// 教程执行插件。
    /// 提供 LLM 工具调用所需的 [BrinotroFunction] 方法集。
    /// 通过 IPC 将指令推送至 Unity HUD，OC 角色实时响应。
    /// </summary>
    public sealed class TutorialPlugin
    {
        /// <summary>
        /// Pause between verification attempts, and the amount added to elapsed after each attempt.
        /// </summary>
        private const int MaxWaitPollMs = 500;
        /// <summary>
        /// Caps only the timeout_auto wait. Polling waits follow the clamped timeoutSeconds, up to
        /// 300 s.
        /// </summary>
        private const int MaxWaitTotalMs = 30_000;
        private const int DemoDelayBeforeMs = 500;
        /// <summary>
        /// Its only use here is as the seconds-to-milliseconds factor in WaitForUserActionAsync,
        /// with a value of 1000.
        /// </summary>
        private const int DemoDelayAfterMs = 1_000;

        // 当前教程上下文
        private string _currentTaskId = string.Empty;
        /// <summary>
        /// Context shared by all tutorial calls. Until SetContext runs, the IDs are empty strings
        /// and the step is 0.
        /// </summary>
        private string _currentTutorialId = string.Empty;
        private int _currentStepIndex;

        /// <summary>设置当前教程上下文</summary>
        public void SetContext(string taskId, string tutorialId, int stepIndex)
        {
            // Values are stored as given, without validation, and the next SetContext replaces all
            // three together.
            _currentTaskId = taskId;
            _currentTutorialId = tutorialId;
            _currentStepIndex = stepIndex;
        }

        // ================================================================
        //  ShowStep
        // ================================================================

        [BrinotroFunction("ShowStep")]
        [Description("在 Unity HUD 中展示当前步骤卡片，OC 角色移动到指定位置并通过 TTS 朗读指导文本。")]
        [return: Description("推送结果")]
        public string ShowStep(
            [Description("步骤标题（HUD 进度条显示）")]
            string title,
            [Description("OC 朗读的指导文本")]
            string instruction,
            [Description("OC 站位：bottom-right / center / top-right / near-target / screen-center")]
            string anchorKey = "bottom-right",
            [Description("步骤序号（从 0 开始）")]
            int stepIndex = 0,
            [Description("总步骤数")]
            int totalSteps = 1,
            [Description("OC 情绪：tutorial_guiding / think / react_positive 等")]
            string emotion = "tutorial_guiding")
        {
            // stepIndex is zero-based and used only for this message, so _currentStepIndex, which
            // demos, hints and completion use, is left unchanged. The HUD gets the title cut to 50
            // characters and the instruction cut to 200, without an ellipsis, while the log and
            // return value keep the full title.
            Logger.Info($"[TutorialPlugin] ShowStep  step={stepIndex}/{totalSteps}  title='{title}'  anchor={anchorKey}", nameof(ShowStep));

            // 推送步骤卡片到 Unity HUD
            IpcClient.Instance.Send(
                "tutorial_step_start",
                new TutorialStepStartPayload
                {
                    TaskId      = _currentTaskId,
                    TutorialId  = _currentTutorialId,
                    StepIndex   = stepIndex,
                    TotalSteps  = totalSteps,
                    StepTitle   = title.Length > 50  ? title[..50]  : title,
                    Description = instruction.Length > 200 ? instruction[..200] : instruction,
                    AnchorKey   = anchorKey,
                    Emotion     = emotion
                });

            // Shows the step one-based, so stepIndex 0 of 5 returns [1/5].
            return $"步骤卡片已推送：[{stepIndex + 1}/{totalSteps}] {title}";
        }

        // ================================================================
        //  DemoOperation
        // ================================================================

        [BrinotroFunction("DemoOperation")]
        [Description("执行桌面演示动作（RPA），向用户展示如何操作。支持：launch/click/type/shortcut/scroll。")]
        [return: Description("执行结果")]
        public async Task<string> DemoOperationAsync(
            [Description("演示类型：launch / click / type / shortcut / scroll / highlight")]
            string demoType,
            [Description("目标应用/进程名/UI 选择器")]
            string target,
            [Description("输入值（type 类型使用）")]
            string value = "",
            [Description("快捷键（shortcut 类型使用，如 Ctrl+S）")]
            string keys = "",
            [Description("执行前等待秒数")]
            float delayBefore = 0.5f,
            [Description("执行后等待秒数")]
            float delayAfter = 1.0f,
            CancellationToken cancellationToken = default)
        {
            Logger.Info($"[TutorialPlugin] DemoOperation  type={demoType}  target='{target}'  taskId={_currentTaskId}", nameof(DemoOperationAsync));

            // Type names match case-sensitively, so Click or an unknown name is downgraded to
            // highlight, which only reports text and performs no RPA action.
            if (!IsValidDemoType(demoType))
            {
                Logger.Warning($"[TutorialPlugin] 不支持的 Demo 类型：{demoType}，降级为 highlight", nameof(DemoOperationAsync));
                demoType = "highlight";
            }

            // 推送 DemoStart IPC（通知 Unity 显示演示提示）
            IpcClient.Instance.Send(
                "tutorial_demo_start",
                new TutorialDemoStartPayload
                {
                    TaskId    = _currentTaskId,
                    StepIndex = _currentStepIndex,
                    DemoType  = demoType,
                    Target    = target,
                    Value     = value,
                    Keys      = keys
                });

            // 执行前等待
            int preMs = (int)(Math.Clamp(delayBefore, 0f, 10f) * 1000);
            // Delays are clamped to 0–10 s and truncated to whole milliseconds: 0.5 gives 500 ms,
            // 25 gives 10000, and a negative value skips the wait. A cancelled delay throws out of
            // the method, so no demo-done message is sent.
            if (preMs > 0) await Task.Delay(preMs, cancellationToken);

            // 执行 RPA 操作
            string result;
            try
            {
                // Each case awaits one helper, whose usual failures come back as bracketed text,
                // so result is set on every path that reaches the done message.
                result = demoType switch
                {
                    "launch"   => await ExecuteLaunchAsync(target, cancellationToken),
                    "type"     => await ExecuteTypeDemoAsync(target, value,   cancellationToken),
                    "shortcut" => await ExecuteShortcutDemoAsync(keys,         cancellationToken),
                    "click"    => await ExecuteClickDemoAsync(target,           cancellationToken),
                    "scroll"   => await ExecuteScrollDemoAsync(target,          cancellationToken),
                    "highlight" => $"高亮演示：{target}",
                    _          => $"演示：{demoType} - {target}"
                };
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // Cancellation is rethrown above so callers see it as cancellation. Any other
                // exception becomes the result text, and the demo still completes with its done
                // message.
                result = $"[演示执行出错] {ex.Message}";
                Logger.Warning($"[TutorialPlugin] DemoOperation 出错  type={demoType}: {ex.Message}", nameof(DemoOperationAsync));
            }

            // 执行后等待
            int postMs = (int)(Math.Clamp(delayAfter, 0f, 10f) * 1000);
            // Clamped the same way as the pre-delay, so 1.0 gives 1000 ms. A cancelled wait here
            // also skips the done message.
            if (postMs > 0) await Task.Delay(postMs, cancellationToken);

            // 推送 DemoDone IPC
            IpcClient.Instance.Send(
                "tutorial_demo_done",
                new TutorialDemoDonePayload
                {
                    TaskId    = _currentTaskId,
                    StepIndex = _currentStepIndex,
                    DemoType  = demoType,
                    Result    = result.Length > 100 ? result[..100] : result
                });

            // The IPC payload carries at most the first 100 characters of result, while the caller
            // gets it in full.
            return result;
        }

        // ================================================================
        //  WaitForUserAction
        // ================================================================

        [BrinotroFunction("WaitForUserAction")]
        [Description("等待并验证用户完成指定操作。验证方式：element_exists / text_matches / timeout_auto。")]
        [return: Description("验证结果：success=true/false + 消息")]
        public async Task<string> WaitForUserActionAsync(
            [Description("验证类型：element_exists / text_matches / timeout_auto")]
            string validationType,
            [Description("UI 元素选择器（element_exists 类型使用）")]
            string selector = "",
            [Description("预期文本（text_matches 类型使用）")]
            string expectedText = "",
            [Description("验证超时秒数（默认 30s）")]
            int timeoutSeconds = 30,
            [Description("验证失败重试演示次数（默认 2）")]
            int maxRetryDemos = 2,
            CancellationToken cancellationToken = default)
        {
            Logger.Info($"[TutorialPlugin] WaitForUserAction  type={validationType}  timeout={timeoutSeconds}s", nameof(WaitForUserActionAsync));

            // Clamped to 1–300 s and converted to milliseconds: 30 gives 30000, 0 gives 1000 and
            // 600 gives 300000.
            int totalWaitMs = Math.Clamp(timeoutSeconds, 1, 300) * DemoDelayAfterMs;
            int elapsed = 0;

            // timeout_auto checks nothing. It waits min(totalWaitMs, 30000) and reports success,
            // so timeoutSeconds 60 waits only 30 s.
            if (validationType == "timeout_auto")
            {
                await Task.Delay(Math.Min(totalWaitMs, MaxWaitTotalMs), cancellationToken);
                return "{\"success\":true,\"message\":\"自动超时等待完成\"}";
            }

            // elapsed counts only the 500 ms sleeps, not the time spent in checks, so wall time
            // can exceed the timeout. A 30 s timeout allows 60 attempts, at elapsed 0 through
            // 29500.
            while (elapsed < totalWaitMs)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // An unrecognised validationType never passes, so the method waits out the full
                // timeout and returns the failure result.
                bool passed = validationType switch
                {
                    "element_exists" => CheckElementExists(selector),
                    "text_matches"   => CheckTextMatches(expectedText),
                    _                => false
                };

                if (passed)
                {
                    Logger.Info($"[TutorialPlugin] 验证通过  type={validationType}  elapsed={elapsed}ms", nameof(WaitForUserActionAsync));
                    // Braces are doubled in the interpolated string to emit literal JSON braces.
                    // elapsed is the sleep total, for example 1500ms after three sleeps.
                    return $"{{\"success\":true,\"message\":\"验证通过（{elapsed}ms）\"}}";
                }

                await Task.Delay(MaxWaitPollMs, cancellationToken);
                elapsed += MaxWaitPollMs;
            }

            Logger.Warning($"[TutorialPlugin] 验证超时  type={validationType}  timeout={timeoutSeconds}s", nameof(WaitForUserActionAsync));
            return $"{{\"success\":false,\"message\":\"验证超时（{timeoutSeconds}s），请再次尝试\"}}";
        }

        // ================================================================
        //  StepComplete
        // ================================================================

        [BrinotroFunction("StepComplete")]
        [Description("标记当前步骤成功完成，OC 播放鼓励动画，保存进度到数据库。")]
        [return: Description("操作结果")]
        public async Task<string> StepCompleteAsync(
            [Description("鼓励文本（OC TTS 朗读，可选）")]
            string successPhrase = "",
            [Description("OC 情绪（react_positive / happy / clap）")]
            string emotion = "react_positive",
            CancellationToken cancellationToken = default)
        {
            Logger.Info($"[TutorialPlugin] StepComplete  step={_currentStepIndex}  taskId={_currentTaskId}", nameof(StepCompleteAsync));

            // 保存完成进度到数据库（失败不阻断）
            try
            {
                // Saved with totalSteps 0, isCompleted false and no affection change. The catch
                // below takes every exception, including cancellation, so the step-done message is
                // still sent.
                await TutorialProgressStore.Instance.SaveProgressAsync(
                    _currentTutorialId, _currentStepIndex,
                    totalSteps: 0, isCompleted: false, affectionDelta: 0,
                    cancellationToken);
            }
            catch (Exception ex)
            {
                Logger.Warning($"[TutorialPlugin] 进度保存失败（非阻断）: {ex.Message}", nameof(StepCompleteAsync));
            }

            // 通知 Unity 步骤完成
            IpcClient.Instance.Send(
                "tutorial_step_done",
                new TutorialStepDonePayload
                {
                    TaskId       = _currentTaskId,
                    StepIndex    = _currentStepIndex,
                    Success      = true,
                    SuccessPhrase = successPhrase.Length > 100 ? successPhrase[..100] : successPhrase,
                    Emotion      = emotion
                });

            // Reports the context step one-based, so step 2 returns 步骤 3 已完成. The phrase sent to
            // the HUD is cut to 100 characters.
            return $"步骤 {_currentStepIndex + 1} 已完成";
        }

        // ================================================================
        //  ShowHint
        // ================================================================

        [BrinotroFunction("ShowHint")]
        [Description("显示提示气泡（用户操作超时或验证失败时调用），OC 动画切换为 tutorial_hint。")]
        [return: Description("操作结果")]
        public string ShowHint(
            [Description("提示文本（OC TTS 朗读）")]
            string hintText,
            [Description("OC 站位（默认 bottom-right）")]
            string anchorKey = "bottom-right")
        {
            // The log keeps the first 40 characters of the hint, and the IPC payload keeps 150.
            Logger.Debug($"[TutorialPlugin] ShowHint  hint='{hintText[..Math.Min(40, hintText.Length)]}'", nameof(ShowHint));

            IpcClient.Instance.Send(
                "tutorial_hint",
                new TutorialHintPayload
                {
                    TaskId    = _currentTaskId,
                    StepIndex = _currentStepIndex,
                    HintText  = hintText.Length > 150 ? hintText[..150] : hintText,
                    AnchorKey = anchorKey
                });

            // Echoes at most 30 characters and always appends an ellipsis, so Click Save returns
            // 提示已显示：Click Save….
            return $"提示已显示：{hintText[..Math.Min(30, hintText.Length)]}…";
        }

        // ================================================================
        //  内部执行逻辑
        // ================================================================

        private static async Task<string> ExecuteLaunchAsync(string target, CancellationToken ct)
        {
            if (string.IsNullOrWhiteSpace(target))
                return "[拒绝] launch target 为空";

            // 路径安全校验
            if (target.Contains('\\') || target.Contains('/') || target.Contains(';'))
                return "[拒绝] launch target 包含非法字符";

            Logger.Info($"[TutorialPlugin] ExecuteLaunch  target={target}", nameof(ExecuteLaunchAsync));
            // Waits up to 15 s for the launched application to be ready. On failure the executor's
            // error message is returned.
            var result = await CompositeRpaExecutor.Instance.LaunchApplicationAsync(
                target, waitForReady: TimeSpan.FromSeconds(15), ct: ct);
            return result.Success ? $"已启动：{target}" : $"[启动失败] {result.ErrorMessage}";
        }

        private static async Task<string> ExecuteTypeDemoAsync(string target, string value, CancellationToken ct)
        {
            Logger.Info($"[TutorialPlugin] ExecuteTypeDemo  target='{target}'  valueLen={value.Length}", nameof(ExecuteTypeDemoAsync));
            // With a target, the element found by name is cleared and then typed into. Without
            // one, nothing is typed and only the preview is returned.
            if (!string.IsNullOrWhiteSpace(target))
            {
                var result = await CompositeRpaExecutor.Instance.TypeTextAsync(
                    RpaSelector.ByName(target), value, clearFirst: true, ct: ct);
                // The returned preview shows the first 50 characters of value.
                var preview = value.Length > 50 ? value[..50] : value;
                return result.Success ? $"输入完成（目标={target}）：\"{preview}\"" : $"[输入失败] {result.ErrorMessage}";
            }
            var preview2 = value.Length > 50 ? value[..50] : value;
            return $"输入演示：\"{preview2}\"";
        }

        private static async Task<string> ExecuteShortcutDemoAsync(string keys, CancellationToken ct)
        {
            if (string.IsNullOrWhiteSpace(keys)) return "[忽略] shortcut keys 为空";
            Logger.Info($"[TutorialPlugin] ExecuteShortcut  keys={keys}", nameof(ExecuteShortcutDemoAsync));
            // keys is passed to the executor as given, for example Ctrl+S.
            var result = await CompositeRpaExecutor.Instance.SendKeysAsync(keys, ct);
            return result.Success ? $"快捷键已发送：{keys}" : $"[快捷键失败] {result.ErrorMessage}";
        }

        private static async Task<string> ExecuteClickDemoAsync(string target, CancellationToken ct)
        {
            Logger.Info($"[TutorialPlugin] ExecuteClick  target='{target}'", nameof(ExecuteClickDemoAsync));
            if (string.IsNullOrWhiteSpace(target)) return "[忽略] click target 为空";
            // The element is looked up by name with a 5 s timeout.
            var result = await CompositeRpaExecutor.Instance.ClickAsync(
                RpaSelector.ByName(target), timeout: TimeSpan.FromSeconds(5), ct: ct);
            return result.Success ? $"已点击：{target}" : $"[点击失败] {result.ErrorMessage}";
        }

        private static async Task<string> ExecuteScrollDemoAsync(string target, CancellationToken ct)
        {
            Logger.Info($"[TutorialPlugin] ExecuteScroll  target='{target}'", nameof(ExecuteScrollDemoAsync));
            if (string.IsNullOrWhiteSpace(target)) return "[忽略] scroll target 为空";
            // Scrolls three lines on the element found by name, waiting up to 5 s for it.
            var result = await CompositeRpaExecutor.Instance.ScrollAsync(
                RpaSelector.ByName(target), deltaLines: 3, timeout: TimeSpan.FromSeconds(5), ct: ct);
            return result.Success ? $"已滚动：{target}" : $"[滚动失败] {result.ErrorMessage}";
        }

        private static bool CheckElementExists(string selector)
        {
            if (string.IsNullOrWhiteSpace(selector)) return false;
            // RPA 层验证：尝试定位元素（短暂 timeout）
            var rpaSel = selector.Contains("://") || selector.StartsWith("/")
                ? RpaSelector.ByXPath(selector) : RpaSelector.ByName(selector);
            // A selector containing :// or starting with / is treated as XPath, and anything else
            // as a name, so /Window/Button is XPath and Save is a name. The wait is limited to 1
            // s.
            var task = CompositeRpaExecutor.Instance.WaitForElementAsync(
                rpaSel, RpaElementState.Visible, TimeSpan.FromSeconds(1));
            // Blocks the calling thread on the result, so each poll round in
            // WaitForUserActionAsync spends this check's time on top of the 500 ms sleep. Any
            // exception counts as not found.
            try { return task.GetAwaiter().GetResult().Success; }
            catch { return false; }
        }

        private static bool CheckTextMatches(string expectedText)
        {
            if (string.IsNullOrWhiteSpace(expectedText)) return false;
            try
            {
                // Only the element that currently has keyboard focus is examined, through UI
                // Automation.
                var el = System.Windows.Automation.AutomationElement.FocusedElement;
                if (el == null) return false;
                // Controls that support ValuePattern are compared by their value, and others by
                // their Name. Matching is a case-insensitive substring test, so hello matches
                // Hello World.
                if (el.TryGetCurrentPattern(System.Windows.Automation.ValuePattern.Pattern, out var p)
                    && p is System.Windows.Automation.ValuePattern vp)
                    return vp.Current.Value.Contains(expectedText, StringComparison.OrdinalIgnoreCase);
                return el.Current.Name.Contains(expectedText, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// The constant patterns compare strings ordinally, so the check is case-sensitive and
        /// accepts exactly six names.
        /// </summary>
        private static bool IsValidDemoType(string type)
            => type is "launch" or "click" or "type" or "shortcut" or "scroll" or "highlight";
    }
}
