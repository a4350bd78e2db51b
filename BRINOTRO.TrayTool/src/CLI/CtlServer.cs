/*
 * Hosts the control pipe. A background loop keeps creating server instances, waits for a client,
 * and hands each connected pipe to its own task before looping to accept the next one. Each
 * connection reads exactly one line, passes it to CommandRouter, flattens the response to one line
 * with EncodeLine, writes it and closes. Start must be called before anything listens. Dispose
 * cancels the shared token, which ends the accept loop and the reads of open connections.
 */
using System.IO.Pipes;
using System.Text;
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.CLI;

/// <summary>
/// CtlServer — Named Pipe 控制服务端。
///
/// 协议：
///   → 客户端写一行文本命令\n
///   ← 服务端回复一行文本响应\n
///   换行符\n 用转义 \n（literal）传输，反斜杠写作 \\，接收后还原
///   支持 \r\n 输入
///   支持 UTF-8 BOM 前缀（PowerShell 发送时附带）
///
/// 并发：每个连接独立 Task，互不阻塞。
/// </summary>
public sealed class CtlServer : IDisposable
{
    /// <summary>
    /// This token is shared by the accept loop and every connection task, so one Cancel stops all
    /// of them.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();

    public void Start()
    {
        // The loop is not awaited, so Start returns at once. Listen errors are logged inside the
        // loop instead of reaching the caller.
        _ = Task.Run(() => ListenLoopAsync(_cts.Token));
        Logger.Info("[CTL] 控制管道服务器已启动: brinotro-traytool-ctl", nameof(Start));
    }

    private async Task ListenLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            NamedPipeServerStream? pipe = null;
            try
            {
                // MaxAllowedServerInstances lets a fresh instance be created while earlier
                // connections are still being served. Clients are therefore not refused while a
                // slow command runs.
                pipe = new NamedPipeServerStream(
                    pipeName: "brinotro-traytool-ctl",
                    direction: PipeDirection.InOut,
                    maxNumberOfServerInstances: NamedPipeServerStream.MaxAllowedServerInstances,
                    transmissionMode: PipeTransmissionMode.Byte,
                    options: PipeOptions.Asynchronous);

                await pipe.WaitForConnectionAsync(ct).ConfigureAwait(false);

                var captured = pipe;
                pipe = null; // 转移所有权给 HandleConnectionAsync，避免 finally 双重释放
                // The handler is not awaited, so a slow command does not delay accepting the next
                // client.
                _ = Task.Run(() => HandleConnectionAsync(captured, ct), ct);
            }
            catch (OperationCanceledException)
            {
                // Cancellation from Dispose, usually raised while waiting for a connection, ends
                // the loop.
                break;
            }
            catch (Exception ex)
            {
                Logger.Warning($"[CTL] 管道监听异常: {ex.Message}", nameof(ListenLoopAsync));
                // The 500 ms pause keeps the loop from spinning when pipe creation or waiting
                // fails repeatedly.
                await Task.Delay(500, ct).ConfigureAwait(false);
            }
            finally
            {
                // 仅在 pipe 未被转移时才释放（连接建立失败时的防护）
                try { pipe?.Dispose(); } catch { }
            }
        }
    }

    private async Task HandleConnectionAsync(NamedPipeServerStream pipe, CancellationToken ct)
    {
        try
        {
            var encoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
            using var reader = new StreamReader(pipe, encoding, detectEncodingFromByteOrderMarks: true, bufferSize: -1, leaveOpen: true);
            using var writer = new StreamWriter(pipe, encoding, bufferSize: -1, leaveOpen: true) { AutoFlush = true };

            // Only one line is read: each connection carries exactly one command and one reply.
            var rawLine = await reader.ReadLineAsync(ct).ConfigureAwait(false);
            if (rawLine is null)
                return; // 客户端断开

            // 去除 BOM 残留 + 前后空白
            var command = rawLine.TrimStart('\uFEFF').Trim();
            // A blank or BOM-only line gets no reply, so the client's read returns null.
            if (command.Length == 0)
                return;

            Logger.Debug($"[CTL] 收到命令: {command}", nameof(HandleConnectionAsync));

            var rawResponse = await CommandRouter.ExecuteAsync(command).ConfigureAwait(false);
            // The router's output may span several lines. EncodeLine escapes backslashes and
            // newlines and drops carriage returns, so the reply is a single line that
            // CtlClient.DecodeLine can reverse.
            var encoded = EncodeLine(rawResponse);

            await writer.WriteLineAsync(encoded).ConfigureAwait(false);
            await writer.FlushAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Logger.Warning($"[CTL] 命令处理异常: {ex.Message}", nameof(HandleConnectionAsync));
        }
        finally
        {
            // The handler owns the pipe and disposes it after the one exchange, which closes the
            // client's end.
            try { pipe.Dispose(); } catch { }
        }
    }

    /// <summary>
    /// 单行传输编码：先将反斜杠转义为 \\，再将换行符转义为 \n（literal 两字符）。
    /// 由 HandleConnectionAsync 编码，CtlClient.DecodeLine 解码。
    /// </summary>
    internal static string EncodeLine(string payload) =>
        (payload ?? string.Empty).Replace("\\", "\\\\").Replace("\r", "").Replace("\n", "\\n");

    public void Dispose()
    {
        // Cancel runs before Dispose so the loop and the handlers see the cancellation request.
        _cts.Cancel();
        _cts.Dispose();
    }
}
