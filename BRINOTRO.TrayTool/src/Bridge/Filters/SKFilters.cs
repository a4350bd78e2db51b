/*
 * Two function filters run around each plugin function call. AgentIpcFilter reads the current task
 * id and step index from the AgentEventEmitter singleton and emits a tool_call event before the
 * call and a tool_result event after it. RiskCheckFilter grades each call from its plugin,
 * function and arguments, then applies the configured minimum level. It logs Yellow calls. For Red
 * and Black calls it emits a confirm request and awaits BRINOTROBridge.WaitForConfirmAsync,
 * throwing OperationCanceledException on refusal or timeout. Both filters depend on the emitter's
 * task state at the moment each hook runs.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using BRINOTRO.TrayTool.Bridge.Kernel;
using BRINOTRO.TrayTool.Config;
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.Bridge.Filters
{
    /// <summary>
    /// IPC 事件过滤器：将每次插件函数调用的工具信息推送给 Agent 前端 UI。
    /// </summary>
    public sealed class AgentIpcFilter : IBrinotroFunctionFilter
    {
        /// <summary>
        /// Keyed by plugin name and matched case-insensitively; any plugin not listed gets
        /// "tool_default". BuildDisplayName's switch is case-sensitive, so a plugin named "file"
        /// gets the "tool_file" icon but the generic "file:ReadFile" label.
        /// </summary>
        private static readonly Dictionary<string, string> _iconMap = new(StringComparer.OrdinalIgnoreCase)
        {
            ["File"]      = "tool_file",
            ["System"]    = "tool_system",
            ["Character"] = "tool_character",
            ["Web"]       = "tool_web",
            ["Rpa"]       = "tool_rpa",
            ["Tutorial"]  = "tool_tutorial"
        };

        /// <summary>
        /// Does nothing unless an agent task is active (non-empty CurrentTaskId), and always
        /// completes synchronously.
        /// </summary>
        public Task OnInvokingAsync(BrinotroInvocationContext context, CancellationToken ct = default)
        {
            var emitter = AgentEventEmitter.Instance;
            var taskId  = emitter.CurrentTaskId;
            if (!string.IsNullOrEmpty(taskId))
            {
                var stepIdx   = emitter.CurrentStepIndex;
                // The same "Plugin.Function" string, e.g. "File.ReadFile", is built in
                // OnInvokedAsync, so call and result events carry matching tool names.
                var toolName  = $"{context.PluginName}.{context.FunctionName}";
                var icon      = _iconMap.TryGetValue(context.PluginName, out var i) ? i : "tool_default";
                var displayName = BuildDisplayName(context.PluginName, context.FunctionName);

                emitter.EmitToolCall(taskId, stepIdx, toolName, displayName, icon);
                Logger.Debug($"[AgentIpcFilter] → tool_call  task={taskId}  tool={toolName}",
                    nameof(OnInvokingAsync));
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Returns early with no event when no task is active, mirroring OnInvokingAsync.
        /// </summary>
        public Task OnInvokedAsync(BrinotroInvocationContext context, CancellationToken ct = default)
        {
            var emitter = AgentEventEmitter.Instance;
            var taskId  = emitter.CurrentTaskId;
            if (string.IsNullOrEmpty(taskId)) return Task.CompletedTask;

            var stepIdx  = emitter.CurrentStepIndex;
            var toolName = $"{context.PluginName}.{context.FunctionName}";
            string? resultStr = null;

            try
            {
                // A result whose ToString throws is swallowed here, leaving resultStr null, so
                // reporting never fails the invocation.
                resultStr = context.Result?.ToString();
            }
            catch { }

            // Success needs both no exception and a non-null result. A null result with no
            // exception is reported as a failure whose error is null.
            var success = context.Exception == null && context.Result != null;
            // Only successful results get a summary; a 200-character result becomes its first 120
            // characters plus "…".
            var summary = success ? TruncateSummary(resultStr, 120) : null;
            var error   = context.Exception?.Message;

            emitter.EmitToolResult(taskId, stepIdx, toolName, success, summary, error);
            Logger.Debug($"[AgentIpcFilter] ← tool_result  task={taskId}  tool={toolName}  success={success}",
                nameof(OnInvokedAsync));

            return Task.CompletedTask;
        }

        /// <summary>
        /// Plugins without their own case, such as "Web" or "Tutorial", fall through to the
        /// "plugin:function" form.
        /// </summary>
        private static string BuildDisplayName(string plugin, string function)
        {
            return plugin switch
            {
                "File" => function switch
                {
                    "ReadFile" => "读取文件",
                    "WriteFile" => "写入文件",
                    "ListDir" => "列出目录",
                    "SearchFile" => "搜索文件",
                    _ => $"文件:{function}"
                },
                "System" => function switch
                {
                    "RunCommand" => "执行命令",
                    "GetClipboard" => "读取剪贴板",
                    "SetClipboard" => "写入剪贴板",
                    "ShowNotify" => "发送通知",
                    _ => $"系统:{function}"
                },
                "Character" => function switch
                {
                    "SetEmotion" => "设置情感",
                    "ShowCharacter" => "显示角色",
                    "HideCharacter" => "隐藏角色",
                    "SpeakText" => "角色朗读",
                    _ => $"角色:{function}"
                },
                "Rpa" => $"RPA:{function}",
                _ => $"{plugin}:{function}"
            };
        }

        /// <summary>
        /// Null stays null, and a string of exactly maxLen characters is returned unchanged.
        /// </summary>
        private static string? TruncateSummary(string? s, int maxLen)
            => s?.Length > maxLen ? s[..maxLen] + "…" : s;
    }

    /// <summary>
    /// 风险检查过滤器：评估每次插件函数调用的风险等级，Red/Black 级别需等待用户确认。
    /// </summary>
    public sealed class RiskCheckFilter : IBrinotroFunctionFilter
    {
        /// <summary>
        /// Added to a Red prompt's own timeout to size the fallback cancellation; for a 30 s prompt
        /// the outer wait is 35 s.
        /// </summary>
        private const int HiLGracePeriodSec = 5;

        /// <summary>
        /// Grades the call, raises the threshold from config, and only blocks for Red or Black;
        /// OnInvokedAsync does no work.
        /// </summary>
        public Task OnInvokingAsync(BrinotroInvocationContext context, CancellationToken ct = default)
        {
            var plugin = context.PluginName;
            var function = context.FunctionName;

            var (level, prompt, timeoutSec) = EvaluateRisk(plugin, function, context.Arguments);

            // -- 全局最低门槛：用户可通过 configuration.json[Agent][HumanInLoopMinLevel] 把门槛上调
            //    例如 "black" 时仅 Black 级别需要确认；默认 "red" 不变。
            level = ApplyMinHiLLevel(level);

            switch (level)
            {
                case RiskLevel.Green:
                    return Task.CompletedTask;
                case RiskLevel.Yellow:
                    // 黄色：只记录日志，不阻断
                    Logger.Info($"[RiskFilter] 黄色风险  {plugin}.{function}  {prompt}", nameof(OnInvokingAsync));
                    return Task.CompletedTask;
                case RiskLevel.Red:
                case RiskLevel.Black:
                    // The returned task completes only after the user confirms, and faults with
                    // OperationCanceledException otherwise.
                    return HandleHumanInLoopAsync(level, prompt, timeoutSec, ct);
                default:
                    return Task.CompletedTask;
            }
        }

        public Task OnInvokedAsync(BrinotroInvocationContext context, CancellationToken ct = default)
            => Task.CompletedTask;

        // ---- 危险关键词（黑色等级，小写匹配）----
        private static readonly string[] _blackKeywords =
        [
            // 类 Unix 删除/格式化/破坏
            "rm -rf /", "rm -rf ~", "rm --no-preserve-root",
            "mkfs", "fdisk", "shred ",
            ":(){:|:&};:", "fork bomb",
            // Windows cmd 删除/格式化/破坏
            "format ", "format c:", "format d:",
            "del /s /q *", "rd /s /q", "diskpart",
            "sfc /scannow",
            // PowerShell 删除/格式化/破坏
            "remove-item -recurse -force", "remove-item -r -force",
            "clear-disk", "initialize-disk", "format-volume"
        ];

        // ---- 高危路径片段（红/黑级）----
        private static readonly string[] _sensitivePathTokens =
        [
            // Windows 系统路径片段
            "\\appdata\\", "\\program files", "\\program files (x86)",
            "\\windows\\", "\\system32\\", "\\syswow64\\",
            // 凭据关键词
            "password", "passwd", "credentials",
            // 私钥/证书/密钥
            ".key", ".pem", ".pfx", ".p12", ".cer",
            ".id_rsa", "id_rsa", ".ssh",
            ".env", "secret", "token"
        ];

        // ---- HiL dialogs 超时 ----
        private static readonly TimeSpan BlackHiLMaxWait = TimeSpan.FromMinutes(10);

        /// <summary>
        /// Uses the emitter's current task id and step index, so it must run while the same agent
        /// step is active.
        /// </summary>
        private static async Task HandleHumanInLoopAsync(
            RiskLevel level, string prompt, int timeoutSec, CancellationToken ct)
        {
            var emitter = AgentEventEmitter.Instance;
            var taskId  = emitter.CurrentTaskId;
            var stepIdx = emitter.CurrentStepIndex;

            Logger.Info($"[RiskFilter] {level} 风险，等待用户确认  taskId={taskId}  prompt='{TruncateStr(prompt, 60)}'",
                nameof(HandleHumanInLoopAsync));

            // The request goes out before waiting starts. Black prompts pass a timeoutSec of 0
            // from EvaluateRisk.
            emitter.EmitConfirmRequired(taskId, stepIdx, prompt, level, timeoutSec);

            // 外层 CTS 作兜底超时，防止确认等待永久挂起
            var outerWait    = level == RiskLevel.Black ? BlackHiLMaxWait : TimeSpan.FromSeconds(timeoutSec + HiLGracePeriodSec);
            // Linking to ct means caller cancellation also ends the wait. Black uses the fixed
            // 10-minute cap because its timeoutSec is 0, while Red waits timeoutSec plus the grace
            // period.
            using var outerCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            outerCts.CancelAfter(outerWait);

            bool confirmed;
            try
            {
                // A fallback timeout or caller cancellation both surface as
                // OperationCanceledException and are treated as a refusal.
                confirmed = await BRINOTROBridge.Instance.WaitForConfirmAsync(taskId, timeoutSec, outerCts.Token);
            }
            catch (OperationCanceledException)
            {
                Logger.Warning($"[RiskFilter] HiL CTS 兜底超时 taskId={taskId}  level={level}",
                    nameof(HandleHumanInLoopAsync));
                confirmed = false;
            }

            if (!confirmed)
            {
                Logger.Info($"[RiskFilter] 用户拒绝/超时，中止步骤  taskId={taskId}  level={level}",
                    nameof(HandleHumanInLoopAsync));
                // Refusal and timeout both end here, with the prompt cut to 60 characters in the
                // message.
                throw new OperationCanceledException($"用户拒绝了 {level} 级别的操作：{TruncateStr(prompt, 60)}");
            }

            Logger.Info($"[RiskFilter] 用户已确认  taskId={taskId}，继续执行  {level}",
                nameof(HandleHumanInLoopAsync));
        }

        // ---- 审批等级门槛(配置驱动) ----
        // 根据 configuration.json[Agent][HumanInLoopMinLevel] 上调 HiL 触发阈值。
        //  - "yellow" → 不降级任何等级
        //  - "red"    → 默认值,Red/Black 弹窗
        //  - "black"  → 仅 Black 级别弹窗(Red 操作降级为 Green)
        private static RiskLevel ApplyMinHiLLevel(RiskLevel evaluated)
        {
            // The comparison uses RiskLevel's underlying values. With "black", a Red result is
            // below Black and becomes Green, and so does any Yellow result, so its log line is
            // skipped. Enum.TryParse also accepts numeric strings such as "2".
            try
            {
                var min = (BRINOTRO.TrayTool.Config.ConfigurationManager.Instance.Current.Agent?.HumanInLoopMinLevel ?? "red")
                    .Trim().ToLowerInvariant();
                if (!Enum.TryParse<RiskLevel>(min, ignoreCase: true, out var minLevel))
                    return evaluated; // 非法值回退保持原值
                // 若评估结果低于门槛 → 降级为 Green(静默通过)
                return evaluated < minLevel ? RiskLevel.Green : evaluated;
            }
            catch
            {
                // Covers exceptions from reading configuration; a missing Agent section is already
                // handled by the "red" default.
                return evaluated; // 安全兜底：异常时保留原始等级
            }
        }

        /// <summary>
        /// Checks run in order and the first match returns; anything unmatched is Green. The tuple
        /// is level, prompt text and confirm timeout in seconds.
        /// </summary>
        private static (RiskLevel, string, int) EvaluateRisk(
            string plugin, string function, IReadOnlyDictionary<string, object?> args)
        {
            // -- System.RunCommand --
            if (plugin.Equals("System", StringComparison.OrdinalIgnoreCase) &&
                function.Equals("RunCommand", StringComparison.OrdinalIgnoreCase))
            {
                // 预处理输入，防止大小写/Unicode变体绕过黑名单
                var rawCmd = GetArgString(args, "command");
                // The command and every keyword pass through the same normalization. "FORMAT  C:"
                // becomes "format c:", and the keyword "format " is trimmed to "format", so any
                // command containing "format" matches it.
                var cmd = NormalizeCommand(rawCmd);
                foreach (var kw in _blackKeywords)
                {
                    if (cmd.Contains(NormalizeCommand(kw), StringComparison.Ordinal))
                    {
                        // The prompt names the original keyword and shows the raw, un-normalized
                        // command cut to 100 characters.
                        return (RiskLevel.Black,
                            $"极高风险！命令含危险关键词：「{kw}」\n\n命令：{TruncateStr(rawCmd, 100)}\n\n确认执行？",
                            0);
                    }
                }
                return (RiskLevel.Red,
                    $"即将执行系统命令：\n「{TruncateStr(rawCmd, 120)}」\n\n确认执行？",
                    30);
            }

            // -- Rpa 危险操作 --
            if (plugin.Equals("Rpa", StringComparison.OrdinalIgnoreCase))
            {
                // "DeleteAllFiles" is Black because it contains both "Delete" and "All", while
                // "DeleteFile" is Red at the next check. Rpa functions matching neither check fall
                // through and end up Green.
                if (function.Contains("Format", StringComparison.OrdinalIgnoreCase) ||
                    (function.Contains("Delete", StringComparison.OrdinalIgnoreCase) &&
                     function.Contains("All", StringComparison.OrdinalIgnoreCase)))
                    return (RiskLevel.Black, $"RPA 将执行批量破坏性操作：{function}\n\n确认执行？", 0);
                if (function.Contains("Write", StringComparison.OrdinalIgnoreCase) ||
                    function.Contains("Delete", StringComparison.OrdinalIgnoreCase) ||
                    function.Contains("Move", StringComparison.OrdinalIgnoreCase))
                    return (RiskLevel.Red, $"RPA 将执行文件操作：{function}\n\n确认执行？", 30);
            }

            // -- File.WriteFile 写入敏感路径 --
            if (plugin.Equals("File", StringComparison.OrdinalIgnoreCase) &&
                function.Equals("WriteFile", StringComparison.OrdinalIgnoreCase))
            {
                // 规范化路径，防止 C:\...\..\ 路径穿越绕过敏感路径检查
                var rawPath  = GetArgString(args, "path");
                // GetFullPath resolves ".." segments and resolves relative paths against the
                // process's current directory, so the prompt shows the resolved path, not the
                // argument.
                var path = SafeNormalizePath(rawPath);
                // A sensitive write is Black with timeout 0, so the 10-minute cap applies.
                if (IsSensitivePath(path))
                    return (RiskLevel.Black, $"即将写入敏感路径：\n「{TruncateStr(path, 120)}」\n\n确认执行？", 0);
                // 普通写入 → Red 级别
                return (RiskLevel.Red, $"即将写入文件：\n「{TruncateStr(path, 120)}」\n\n确认执行？", 30);
            }

            // -- File.ReadFile 敏感路径 --
            if (plugin.Equals("File", StringComparison.OrdinalIgnoreCase) &&
                function.Equals("ReadFile", StringComparison.OrdinalIgnoreCase))
            {
                // Reading a sensitive path is only Yellow (logged, not blocked); a non-sensitive
                // read falls through and ends up Green.
                var path = SafeNormalizePath(GetArgString(args, "path"));
                if (IsSensitivePath(path))
                    return (RiskLevel.Yellow, $"读取敏感路径：{TruncateStr(path, 80)}", 0);
            }

            // -- Clipboard get（读剪贴板算黄色）--
            if (plugin.Equals("System", StringComparison.OrdinalIgnoreCase) &&
                function.Equals("GetClipboard", StringComparison.OrdinalIgnoreCase))
            {
                return (RiskLevel.Yellow, "读取剪贴板内容", 0);
            }

            // The empty prompt is never shown, because Green returns before any logging.
            return (RiskLevel.Green, string.Empty, 0);
        }

        /// <summary>
        /// A missing key or null value gives an empty string, as does a ToString that throws, so
        /// callers never receive null.
        /// </summary>
        private static string GetArgString(IReadOnlyDictionary<string, object?> args, string key)
        {
            try
            {
                return args.TryGetValue(key, out var v) ? (v?.ToString() ?? string.Empty) : string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        // 命令预处理 —— NFC 规范化 + 空白折叠 + 小写化
        // 防止大小写 / Unicode 变体绕过黑名单匹配
        private static string NormalizeCommand(string? cmd)
        {
            // Null or empty input is returned as is, so a null input yields null; callers here
            // pass GetArgString output or non-empty keywords.
            if (string.IsNullOrEmpty(cmd)) return cmd!;
            try
            {
                // Unicode NFC 规范化（将组合字符统一为预组合形式）
                var normalized = cmd.Normalize(NormalizationForm.FormC);
                // 折叠连续空白（防止 "rm  -rf  /" 或 "rm\t-rf" 绕过）
                var sb = new System.Text.StringBuilder(normalized.Length);
                var lastWhitespace = false;
                // Each run of whitespace, tabs included, becomes one space and every other
                // character is lowercased: "RM\t\t-RF /" gives "rm -rf /".
                foreach (var ch in normalized)
                {
                    if (char.IsWhiteSpace(ch))
                    {
                        if (!lastWhitespace) { sb.Append(' '); lastWhitespace = true; }
                    }
                    else
                    {
                        sb.Append(char.ToLowerInvariant(ch));
                        lastWhitespace = false;
                    }
                }
                // Trim drops a single leading or trailing space left by the collapsing.
                return sb.ToString().Trim();
            }
            catch
            {
                // 异常时降级为最简小写化（避免因编码转换失败而漏检）
                return cmd.ToLowerInvariant();
            }
        }

        // 路径规范化 —— GetFullPath 解析 ..\ 并转换 /→\
        // 防止 C:\Users\x\AppData\..\Program Files\foo 穿越绕过敏感路径检查
        private static string SafeNormalizePath(string? path)
        {
            // Null or whitespace-only input comes back unchanged. Input that GetFullPath rejects
            // also falls back to the raw string, so it is still checked by IsSensitivePath.
            if (string.IsNullOrWhiteSpace(path)) return path!;
            try { return System.IO.Path.GetFullPath(path); }
            catch { return path; }
        }

        private static bool IsSensitivePath(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            // Matching is a plain lowercase substring search, so "C:\Users\a\.ssh\config" matches
            // ".ssh" and any path containing "token" anywhere also matches.
            var lower = path.ToLowerInvariant();
            foreach (var token in _sensitivePathTokens)
            {
                if (lower.Contains(token)) return true;
            }
            return false;
        }

        /// <summary>
        /// Requires a non-null string; every caller here passes a value that cannot be null.
        /// </summary>
        private static string TruncateStr(string s, int maxLen)
            => s.Length > maxLen ? s[..maxLen] + "…" : s;
    }
}
