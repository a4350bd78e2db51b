/*
 * Sends one text command over the local control pipe and returns the server's one-line reply, with
 * escaped newlines and backslashes restored by DecodeLine. A single timeout covers both connecting
 * and reading. Any failure comes back as localized error text, so callers always get a string and
 * never an exception.
 */
using System.IO.Pipes;
using System.Text;
using BRINOTRO.TrayTool.I18n;

namespace BRINOTRO.TrayTool.CLI;

/// <summary>
/// CLI 客户端 — 使用 .NET Named Pipe。
///
/// 协议：
///   → 写一行命令\n
///   ← 读一行响应\n（\n 已在服务端转义，客户端需 DecodeLine 还原）
/// </summary>
public static class CtlClient
{
    /// <summary>
    /// 发送命令到 TrayTool 控制端，返回命令响应字符串。
    /// </summary>
    public static async Task<string> SendAsync(string command, int timeoutMs = 3000)
    {
        try
        {
            // "." is the local machine, and the pipe name must match the one CtlServer listens on.
            using var pipe = new NamedPipeClientStream(
                serverName: ".",
                pipeName: "brinotro-traytool-ctl",
                direction: PipeDirection.InOut,
                options: PipeOptions.Asynchronous);

            // The token source starts its countdown here, so timeoutMs covers connect and read
            // together. With the default of 3000 ms, a connect that takes 2500 ms leaves only 500
            // ms for the reply.
            using var cts = new CancellationTokenSource(timeoutMs);
            await pipe.ConnectAsync(cts.Token).ConfigureAwait(false);

            // The encoding emits no BOM, so the server's first line is not prefixed with U+FEFF.
            var encoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
            using var writer = new StreamWriter(pipe, encoding, bufferSize: -1, leaveOpen: true) { AutoFlush = true };
            using var reader = new StreamReader(pipe, encoding, detectEncodingFromByteOrderMarks: true, bufferSize: -1, leaveOpen: true);

            // WriteLineAsync adds the trailing newline that ends the server's ReadLineAsync.
            await writer.WriteLineAsync(command).ConfigureAwait(false);
            await writer.FlushAsync().ConfigureAwait(false);

            var response = await reader.ReadLineAsync(cts.Token).ConfigureAwait(false);
            // A null reply means the server closed without writing anything, for example after a
            // blank command. That case is reported as the localized ok text.
            return response is null ? L10n.T("ctl.ok") : DecodeLine(response);
        }
        catch (Exception ex)
        {
            // Timeout cancellation and pipe errors both end up here as localized error text that
            // carries the exception message.
            return L10n.T("ctl.error", ex.Message);
        }
    }

    /// <summary>将传输行中的 \n（literal）还原为真实换行符，\\ 还原为反斜杠。</summary>
    internal static string DecodeLine(string line) =>
        System.Text.RegularExpressions.Regex.Replace(line, @"\\([\\n])", m => m.Groups[1].Value == "n" ? "\n" : "\\");
}
