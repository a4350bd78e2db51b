/*
 * Client end of a line-framed IPC channel over a local named pipe. ConnectAsync must run first: it
 * waits for the pipe server until the caller's token or an 8-second limit fires, then puts a UTF-8
 * reader and writer over the one shared stream. Each frame is one text line. Send does nothing and
 * receive returns null while the pipe is not connected. CloseAsync disposes only the pipe, while
 * DisposeAsync disposes the reader, writer and pipe and clears all three fields.
 */
using System.IO.Pipes;
using System.Text;

namespace BRINOTRO.TrayTool.IPC;

/// <summary>
/// Named Pipe IPC 传输层。
/// 作为客户端连接 localhost 的 Named Pipe 服务端，消息格式与 WebSocket 相同，仅传输管道不同。
/// </summary>
internal sealed class NamedPipeTransport : IIpcTransport, IAsyncDisposable
{
    private NamedPipeClientStream? _pipe;
    private StreamReader? _reader;
    private StreamWriter? _writer;

    public async Task ConnectAsync(string endpoint, CancellationToken ct)
    {
        _pipe = new NamedPipeClientStream(".", endpoint, PipeDirection.InOut, PipeOptions.WriteThrough | PipeOptions.Asynchronous);
        using var toCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The linked source fires on whichever comes first, the caller's cancellation or 8
        // seconds, so an absent server ends in OperationCanceledException instead of an endless
        // wait.
        toCts.CancelAfter(TimeSpan.FromSeconds(8));
        await _pipe.ConnectAsync(toCts.Token);
        _reader = new StreamReader(_pipe, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, bufferSize: -1, leaveOpen: true);
        // UTF8Encoding(false) keeps a byte-order mark out of the first frame, and AutoFlush sends
        // each line as soon as it is written.
        _writer = new StreamWriter(_pipe, new UTF8Encoding(false), bufferSize: -1, leaveOpen: true) { AutoFlush = true };
    }

    public async Task SendFrameAsync(string frame, CancellationToken ct)
    {
        if (_writer == null || !(_pipe?.IsConnected ?? false)) return;
        // One line is one frame, as the receiving side reads by line.
        await _writer.WriteLineAsync(frame.AsMemory(), ct);
    }

    public async Task<string?> ReceiveFrameAsync(CancellationToken ct)
    {
        if (_reader == null || !(_pipe?.IsConnected ?? false)) return null;
        // ReadLineAsync returns null when the server closes its end, which callers see as the same
        // null as a pipe that was never connected.
        return await _reader.ReadLineAsync(ct);
    }

    public Task CloseAsync()
    {
        try { _pipe?.Dispose(); }
        catch { }
        return Task.CompletedTask;
    }

    public ValueTask DisposeAsync()
    {
        try
        {
            _reader?.Dispose();
            _writer?.Dispose();
            _pipe?.Dispose();
        }
        catch { }
        _reader = null;
        _writer = null;
        _pipe = null;
        return ValueTask.CompletedTask;
    }
}
