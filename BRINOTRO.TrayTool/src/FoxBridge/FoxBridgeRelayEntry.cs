using System.IO.Pipes;

namespace BRINOTRO.TrayTool.FoxBridge;

/// <summary>
/// Chrome 中继模式检测与执行入口。
///
/// 当 Chrome 以命令行参数形式启动本 exe 时（参数以 chrome-extension:// 开头，或带 --foxbridge-mode），
/// 本 exe 不启动 UI，而是作为 stdin/stdout ↔ Named Pipe 的中继进程运行，
/// 将 Native Messaging 帧转发给主实例。
/// </summary>
public static class FoxBridgeRelayEntry
{
    // Chrome 扩展的 origin 前缀
    private const string ChromeOriginPrefix = "chrome-extension://";

    /// <summary>
    /// 检测是否应进入中继模式。
    /// </summary>
    /// <param name="args">命令行参数</param>
    /// <returns>true = 中继模式；false = 主 GUI 模式</returns>
    public static bool IsRelayMode(string[] args)
    {
        // Either marker anywhere in args selects relay mode; the browser passes the extension
        // origin as an argument when it launches this exe.
        bool isRelay = Array.Exists(args, a =>
            a.Equals("--foxbridge-mode", StringComparison.OrdinalIgnoreCase) ||
            a.StartsWith(ChromeOriginPrefix, StringComparison.OrdinalIgnoreCase));
        return isRelay;
    }

    /// <summary>
    /// 以中继模式运行：连接主实例的 Named Pipe，
    /// 在 stdin/stdout 与 pipe 之间双向转发 Native Messaging 帧。
    /// </summary>
    /// <param name="ct">取消令牌</param>
    /// <param name="chromeInput">Chrome 侧输入流（默认 stdin）</param>
    /// <param name="chromeOutput">Chrome 侧输出流（默认 stdout）</param>
    /// <returns>进程退出码（0 = 正常结束）</returns>
    public static async Task<int> RunRelayAsync(CancellationToken ct = default, Stream? chromeInput = null, Stream? chromeOutput = null)
    {
        Log("中继进程启动，连接主实例...");

        // 设置标准流为 UTF-8 编码
        try
        {
            // The relay copies raw bytes through the stream objects, so this encoding setting does
            // not affect forwarded frames; a failure here is therefore ignored.
            Console.InputEncoding = System.Text.Encoding.UTF8;
            Console.OutputEncoding = System.Text.Encoding.UTF8;
        }
        catch
        {
            // 某些环境可能不支持设置编码（如重定向的环境），忽略
        }

        // 连接主实例的 Named Pipe
        NamedPipeClientStream? pipe = null;
        try
        {
            pipe = new NamedPipeClientStream(
                serverName: ".",
                pipeName: "fox-bridge-ipc",
                direction: PipeDirection.InOut,
                options: PipeOptions.Asynchronous);

            using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Combined with the caller's token, the connect gives up after 30 s, so a relay
            // started while no main instance is listening exits with code 1 instead of waiting
            // forever.
            connectCts.CancelAfter(TimeSpan.FromSeconds(30));

            await pipe.ConnectAsync(connectCts.Token).ConfigureAwait(false);
            Log("已连接到主实例 pipe=fox-bridge-ipc");
        }
        catch (OperationCanceledException)
        {
            // This message is logged for any cancellation, including one from the caller's token,
            // not only the 30 s timeout.
            Log("连接主实例超时（30s），退出");
            pipe?.Dispose();
            return 1;
        }
        catch (Exception ex)
        {
            Log($"连接主实例失败: {ex.Message}");
            pipe?.Dispose();
            return 1;
        }

        // Chrome stdin/stdout
        Stream? chromeIn  = chromeInput ?? Console.OpenStandardInput();
        Stream? chromeOut = chromeOutput ?? Console.OpenStandardOutput();

        // 双流双向中继：stdin->pipe 和 pipe->stdout
        using var relayCts = CancellationTokenSource.CreateLinkedTokenSource(ct);

        var directionA = RelayFramesAsync(chromeIn, pipe, "Chrome→Main", relayCts, Log);
        var directionB = RelayFramesAsync(pipe, chromeOut, "Main→Chrome", relayCts, Log);

        // As soon as either direction ends, the other is cancelled; the browser closing stdin
        // therefore tears down the pipe side too.
        await Task.WhenAny(directionA, directionB).ConfigureAwait(false);

        // 一方退出直接中断整体
        relayCts.Cancel();
        // Only the pipe side is awaited after cancellation: the stdin read does not honour the cancel, so
        // awaiting it would keep a relay whose main instance stopped alive until the extension's next frame.
        try { await directionB.ConfigureAwait(false); }
        catch { /* 忽略二次异常 */ }

        pipe.Dispose();
        Log("中继进程正常退出");
        return 0;
    }

    // -----------------------------------------------------------------------
    // 帧中继（u32 LE 长度前缀）
    // -----------------------------------------------------------------------

    /// <summary>
    /// 从 source 读取 4 字节 LE u32 长度前缀，再读取对应帧负载，原样转发至 dest。
    /// 任意一方关闭或出错则退出，通过 stopCts 通知另一方退出。
    /// </summary>
    private static async Task RelayFramesAsync(
        Stream source, Stream dest,
        string label,
        CancellationTokenSource stopCts,
        Action<string> log)
    {
        byte[] lenBuf = new byte[4];
        long count = 0;

        try
        {
            while (!stopCts.Token.IsCancellationRequested)
            {
                // 读 4B 长度
                int nLen = await ReadExactAsync(source, lenBuf, 4, stopCts.Token).ConfigureAwait(false);
                if (nLen == 0) { log($"[{label}] 源流 EOF，停止中继"); return; }
                if (nLen < 4) { log($"[{label}] 帧头不完整（{nLen} 字节），停止中继"); return; }

                // The length is read in machine byte order; on little-endian Windows this matches
                // the u32 LE prefix that Native Messaging uses.
                uint payloadLen = BitConverter.ToUInt32(lenBuf, 0);

                // 防御：拒绝过大帧
                if (payloadLen > 10 * 1024 * 1024) { log($"[{label}] 帧过大 {payloadLen} bytes，终止连接"); return; }

                // 读 N 字节负载
                byte[] payload = new byte[(int)payloadLen];
                if (payloadLen > 0)
                {
                    int nRead = await ReadExactAsync(source, payload, (int)payloadLen, stopCts.Token)
                        .ConfigureAwait(false);
                    if (nRead < (int)payloadLen) { log($"[{label}] 负载读取不完整，停止中继"); return; }
                }

                // 转发：写 4B 长度 + 负载，原样转发
                byte[] frame = new byte[4 + (int)payloadLen];
                // The original 4 header bytes are reused unchanged, so the frame is forwarded byte
                // for byte without re-encoding the length.
                Buffer.BlockCopy(lenBuf, 0, frame, 0, 4);
                Buffer.BlockCopy(payload, 0, frame, 4, (int)payloadLen);
                // Header and payload go out in one write, so the reader on the other side never
                // sees a header without its payload.
                await dest.WriteAsync(frame, stopCts.Token).ConfigureAwait(false);
                await dest.FlushAsync(stopCts.Token).ConfigureAwait(false);

                count++;
                log($"[{label}] 帧 #{count} 转发完成 len={payloadLen}");
            }
        }
        catch (OperationCanceledException) when (stopCts.Token.IsCancellationRequested)
        {
            log($"[{label}] 中继取消");
        }
        catch (IOException ioEx)
        {
            log($"[{label}] IO 错误: {ioEx.Message}");
        }
        catch (Exception ex)
        {
            log($"[{label}] 意外错误: {ex.Message}");
        }
        finally
        {
            // Cancelling the shared source in finally guarantees the opposite direction stops
            // however this one ends, even on EOF.
            try { stopCts.Cancel(); } catch { /* 忽略 */ }
            log($"[{label}] 中继退出，共转发 {count} 帧");
        }
    }

    /// <summary>从 stream 中精确读取 count 字节。返回实际读取数（EOF 时返回 0）。</summary>
    private static async Task<int> ReadExactAsync(
        Stream stream, byte[] buf, int count, CancellationToken ct)
    {
        int total = 0;
        while (total < count)
        {
            int n = await stream.ReadAsync(buf, total, count - total, ct).ConfigureAwait(false);
            // A short return means EOF mid-read: 0 for a clean close before any bytes, otherwise a
            // partial count that callers treat as a broken frame.
            if (n == 0) return total; // EOF
            total += n;
        }
        return total;
    }

    internal static void Log(string msg) =>
        Console.Error.WriteLine($"[FoxBridgeRelay] {DateTime.UtcNow:HH:mm:ss.fff} {msg}");
}
