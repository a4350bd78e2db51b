/*
 * Exposes system functions as attributed plugin methods: running a cmd or PowerShell command under
 * a 30-second limit, reading and writing the clipboard, raising a tray balloon and summarising the
 * machine environment. Most failures come back as bracketed strings such as [错误] instead of
 * exceptions. The clipboard methods each do their work on a short-lived STA thread with a bounded
 * wait. GetEnvInfo routes every probe through AppendSafe, so one failing probe only marks its own
 * line.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using BRINOTRO.TrayTool.Bridge.Kernel;
using BRINOTRO.TrayTool.Tray;
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.Bridge.Plugins
{
    public sealed class SystemPlugin
    {
        private const int CommandTimeoutMs = 30_000;
        /// <summary>
        /// Counted in characters, not bytes. The output handlers stop appending near this limit,
        /// and stdout is cut to it again when the result is built.
        /// </summary>
        private const int MaxOutputChars = 64_000; // ~64KB 截断保护
        private const int ClipboardTimeout = 3000;

        // ================================================================
        //  RunCommand — Red 级，需要确认
        // ================================================================

        [BrinotroFunction("RunCommand")]
        [Description("在系统 Shell 中执行命令，返回 stdout+stderr 合并输出（最多 64KB）。支持 cmd 和 PowerShell 命令。需要用户确认（Red 级操作）。")]
        [return: Description("命令输出（stdout 与 stderr 合并）")]
        public async Task<string> RunCommandAsync(
            [Description("要执行的命令")]
            string command,
            [Description("是否用 PowerShell 执行（默认 false = cmd.exe）")]
            bool usePowerShell = false)
        {
            // Logs only the first 80 characters, so a 100-character command appears as its first
            // 80 plus an ellipsis.
            Logger.Info($"[SystemPlugin] RunCommand  shell={(usePowerShell ? "pwsh" : "cmd")}  cmd='{command[..Math.Min(80, command.Length)]}{(command.Length > 80 ? "…" : "")}'", nameof(RunCommandAsync));

            // 构造 ProcessStartInfo
            ProcessStartInfo psi;
            if (usePowerShell)
            {
                // -EncodedCommand takes Base64 of UTF-16LE text, which Encoding.Unicode produces,
                // so quotes in the command need no escaping on the command line.
                var encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(command));
                psi = new ProcessStartInfo("powershell.exe",
                    $"-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand {encoded}");
            }
            else
            {
                // /d skips AutoRun commands, /x enables command extensions and /c runs the text
                // and then exits. The command text is passed to cmd as typed.
                psi = new ProcessStartInfo("cmd.exe", $"/d /x /c {command}");
            }

            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError  = true;
            psi.UseShellExecute        = false;
            psi.CreateNoWindow         = true;
            psi.StandardOutputEncoding = Encoding.UTF8;
            psi.StandardErrorEncoding  = Encoding.UTF8;

            using var proc = new Process
            {
                StartInfo = psi,
                EnableRaisingEvents = true
            };

            var stdoutSb = new StringBuilder();
            var stderrSb = new StringBuilder();

            // Attached before Start so no early lines are missed. The length check comes before
            // the append, so a builder can pass the limit by one line before later lines are
            // dropped.
            proc.OutputDataReceived += (_, e) =>
            {
                if (e.Data != null && stdoutSb.Length < MaxOutputChars)
                    stdoutSb.AppendLine(e.Data);
            };
            proc.ErrorDataReceived += (_, e) =>
            {
                if (e.Data != null && stderrSb.Length < MaxOutputChars)
                    stderrSb.AppendLine(e.Data);
            };

            bool timedOut = false;
            try
            {
                proc.Start();
                // Must follow Start. Reading both pipes asynchronously keeps a child that fills
                // one pipe from stalling while the other is unread.
                proc.BeginOutputReadLine();
                proc.BeginErrorReadLine();

                using var cts = new CancellationTokenSource(CommandTimeoutMs);
                await proc.WaitForExitAsync(cts.Token);
            }
            catch (OperationCanceledException)
            {
                timedOut = true;
                // The whole tree is killed so processes started by the shell end too. The
                // follow-up wait has no token, and any failure there is only logged.
                try { proc.Kill(entireProcessTree: true); await proc.WaitForExitAsync(CancellationToken.None); }
                catch (Exception killEx) { Logger.Warning($"[SystemPlugin] 进程 Kill 后等待失败: {killEx.Message}", nameof(RunCommandAsync)); }
            }
            catch (Exception ex)
            {
                // Other failures, such as the executable not starting, are returned as text.
                return $"[错误] 命令执行失败：{ex.Message}";
            }

            if (timedOut)
                return $"[超时] 命令执行超过 {CommandTimeoutMs / 1000}s 已被强制终止";

            var stdout = stdoutSb.ToString().TrimEnd();
            var stderr = stderrSb.ToString().TrimEnd();
            int exitCode;
            // If ExitCode cannot be read, -1 is reported.
            try { exitCode = proc.ExitCode; } catch { exitCode = -1; }

            var sb = new StringBuilder();
            sb.AppendLine($"[ExitCode={exitCode}]");
            // The result is the exit-code line, then stdout, then stderr under [STDERR], so the
            // streams are grouped rather than interleaved by arrival. Only stdout gets the
            // truncation notice.
            if (!string.IsNullOrEmpty(stdout)) sb.AppendLine(stdout.Length > MaxOutputChars ? stdout[..MaxOutputChars] + "\n…（输出已截断，超过 64KB）" : stdout);
            if (!string.IsNullOrEmpty(stderr)) sb.AppendLine($"[STDERR]\n{stderr}");

            Logger.Info($"[SystemPlugin] RunCommand 完成  exitCode={exitCode}  outLen={stdout.Length}", nameof(RunCommandAsync));
            return sb.ToString().TrimEnd();
        }

        // ================================================================
        //  GetClipboard
        // ================================================================

        [BrinotroFunction("GetClipboard")]
        [Description("读取当前 Windows 剪贴板中的文本内容。Yellow 级操作，无需确认但会记录日志。")]
        [return: Description("剪贴板文本内容；若剪贴板无文本则返回空字符串")]
        public string GetClipboard()
        {
            var text = string.Empty;
            // WPF clipboard calls need an STA thread. A background thread provides one regardless
            // of the caller's apartment and does not keep the process alive.
            var t = new Thread(() =>
            {
                try { text = Clipboard.GetText(); }
                catch (Exception ex) { Logger.Warning($"[SystemPlugin] GetClipboard: {ex.Message}", nameof(GetClipboard)); }
            }) { IsBackground = true };
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            // After 3 s the method moves on, and text stays empty if the read has not finished or
            // threw.
            t.Join(ClipboardTimeout);
            Logger.Debug($"[SystemPlugin] GetClipboard  len={text.Length}", nameof(GetClipboard));
            return text;
        }

        // ================================================================
        //  SetClipboard
        // ================================================================

        [BrinotroFunction("SetClipboard")]
        [Description("将指定文本写入 Windows 剪贴板。")]
        [return: Description("操作结果")]
        public string SetClipboard(
            [Description("要写入剪贴板的文本")]
            string text)
        {
            // Null or empty text is refused before any thread starts, which leaves the clipboard
            // unchanged.
            if (string.IsNullOrEmpty(text)) return "[忽略] 写入内容为空";

            var success = false;
            var t = new Thread(() =>
            {
                try { Clipboard.SetText(text); success = true; }
                catch (Exception ex) { Logger.Warning($"[SystemPlugin] SetClipboard: {ex.Message}", nameof(SetClipboard)); }
            }) { IsBackground = true };
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            // success is read right after the bounded wait, so a SetText that threw or has not
            // finished yields the failure message.
            t.Join(ClipboardTimeout);
            Logger.Debug($"[SystemPlugin] SetClipboard  len={text.Length}  success={success}", nameof(SetClipboard));
            return success ? $"剪贴板已设置，长度：{text.Length} 字符" : "[错误] 设置剪贴板失败";
        }

        // ================================================================
        //  ShowNotify
        // ================================================================

        [BrinotroFunction("ShowNotify")]
        [Description("通过系统托盘发送 Windows 通知气泡（Toast）。")]
        [return: Description("操作结果")]
        public string ShowNotify(
            [Description("通知标题（最多 64 字符）")]
            string title,
            [Description("通知内容（最多 256 字符）")]
            string message)
        {
            // 输入校验（防止畸形调用）
            if (title?.Length > 64)  title   = title[..64] + "…";
            // A 70-character title becomes its first 64 characters plus an ellipsis, 65 in all,
            // and messages are cut the same way at 256. Null passes these checks and becomes an
            // empty string below.
            if (message?.Length > 256) message = message[..256] + "…";

            try
            {
                // Shown for 5000 ms with the Info icon. Exceptions from the tray manager become an
                // error string.
                TrayIconManager.Instance.ShowToast(title ?? string.Empty, message ?? string.Empty, System.Windows.Forms.ToolTipIcon.Info, 5000);
                Logger.Debug($"[SystemPlugin] ShowNotify  title='{title}'", nameof(ShowNotify));
                return $"通知已发送：{title}";
            }
            catch (Exception ex)
            {
                return $"[错误] 通知发送失败：{ex.Message}";
            }
        }

        // ================================================================
        //  GetEnvInfo
        // ================================================================

        [BrinotroFunction("GetEnvInfo")]
        [Description("获取当前系统环境信息，包括 OS 版本、用户名、磁盘空间、内存使用等。")]
        [return: Description("系统环境信息（文本格式）")]
        public string GetEnvInfo()
        {
            var sb = new StringBuilder();

            AppendSafe(sb, "OS", () => Environment.OSVersion.ToString());
            AppendSafe(sb, "User", () => Environment.UserName);
            AppendSafe(sb, "Machine", () => Environment.MachineName);
            AppendSafe(sb, "CLR", () => Environment.Version.ToString());
            AppendSafe(sb, "64bit", () => Environment.Is64BitOperatingSystem.ToString());
            AppendSafe(sb, "CPU", () => $"{Environment.ProcessorCount} 核");

            AppendSafe(sb, "RAM", () =>
            {
                // Measures memory the GC considers available and this process's managed heap, not
                // system-wide usage, hence 估算. Values are floored to MiB, so 17,179,869,184 bytes
                // shows 16384MB.
                var total = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
                var used  = GC.GetTotalMemory(forceFullCollection: false);
                return total > 0
                    ? $"总 {total / 1_048_576L}MB  已用 {used / 1_048_576L}MB（估算）"
                    : "不可用";
            });

            AppendSafe(sb, "系统盘", () =>
            {
                // Root of the system folder, such as C:\. C:\ is used when no root comes back.
                var sysRoot = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System)) ?? "C:\\";
                var di = new DriveInfo(sysRoot);
                // Floored to whole GiB, so 500,107,862,016 bytes shows 465GB. A drive that is not
                // ready reports 不可用.
                return di.IsReady
                    ? $"总 {di.TotalSize / 1_073_741_824L}GB  " +
                      $"剩余 {di.AvailableFreeSpace / 1_073_741_824L}GB  ({sysRoot})"
                    : "不可用";
            });

            AppendSafe(sb, "时间", () => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

            return sb.ToString();
        }

        /// <summary>单项安全写入（取值异常时写入 [不可用]）</summary>
        private static void AppendSafe(System.Text.StringBuilder sb, string label, Func<string> getter)
        {
            try
            {
                // {label,-8} pads the label to 8 characters, so OS gets six trailing spaces. Any
                // exception from the getter turns the line into [不可用].
                sb.AppendLine($"{label,-8} {getter()}");
            }
            catch
            {
                sb.AppendLine($"{label,-8} [不可用]");
            }
        }
    }
}
