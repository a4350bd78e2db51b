/*
 * Elects one instance on the machine as Primary through a fixed named pipe, and has every later
 * instance register with it. StartAsync probes the pipe: if nobody answers, it creates the server
 * and starts an accept loop; otherwise it connects once as a client. Each message is one UTF-8
 * line holding a JSON envelope whose data field is itself a serialized JSON string. Both sides
 * publish discovery events on the shared TTNetEventBus. Accepted connections are handled on
 * tracked tasks so that DisposeAsync can cancel the loop and then await them.
 */
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using BRINOTRO.TrayTool.SpryClaw.Infrastructure;
using BRINOTRO.TrayTool.TTNet.Events;

namespace BRINOTRO.TrayTool.TTNet.Discovery;

/// <summary>
/// Station-level I/O: handles Named Pipe connections.
/// Primary: 接受 Secondary 连接 → 读 register → 发布事件 → 发 ack。
/// Secondary: 启动时立即连接 Primary → 发 register → 读 ack → 发布事件。
/// </summary>
public sealed class TTLocalPipeDiscovery : IAsyncDisposable
{
    private const string Tag = "[TTLocalPipeDiscovery]";
    private const string PipeName = "brinotro-ttnet-primary";
    /// <summary>
    /// Milliseconds. Bounds both the Secondary's connect and its wait for the ack.
    /// </summary>
    private const int ConnectTimeout = 2000;
    /// <summary>
    /// Caps how many server instances of the pipe may exist at once; with this many handlers still
    /// open, creating another instance throws and the accept loop retries.
    /// </summary>
    private const int MaxPipeInstances = 8;

    private readonly string _localTtid;
    private readonly int _localPort;

    /// <summary>
    /// Holds the instance waiting for the next client; set to null once a client is accepted,
    /// because the handler task then owns it.
    /// </summary>
    private NamedPipeServerStream? _serverPipe;
    private CancellationTokenSource? _cts;
    private Task? _serverLoopTask;
    /// <summary>
    /// Volatile because StartAsync sets it while other threads may read it.
    /// </summary>
    public volatile bool IsPrimary;

    /// <summary>Track accepted connections so Dispose can wait for them</summary>
    private readonly List<Task> _acceptedTasks = new();
    /// <summary>
    /// Guards _acceptedTasks, which the accept loop, the completion continuations and DisposeAsync
    /// all touch from different threads.
    /// </summary>
    private readonly object _acceptedLock = new();

    public TTLocalPipeDiscovery(string localTtid, int localPort)
    {
        _localTtid = localTtid;
        _localPort = localPort;
    }

    public async Task StartAsync(CancellationToken ct = default)
    {
        // Linked so that either the caller's token or DisposeAsync's Cancel stops the loop, the
        // handlers and the client exchange.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var token = _cts.Token;

        if (await TryBecomePrimaryAsync(token).ConfigureAwait(false))
        {
            IsPrimary = true;
            SpryLogger.Instance.Info(Tag, $"Role=Primary. TTID={SafeShort(_localTtid)}… Port={_localPort}");

            // The loop runs in the background, so StartAsync returns as soon as the role is
            // settled.
            _serverLoopTask = Task.Run(() => RunPrimaryLoopAsync(token), token);

            TTNetEventBus.Instance.Publish(new TTNetStartedEvent(_localTtid, _localPort));
        }
        else
        {
            IsPrimary = false;
            SpryLogger.Instance.Info(Tag, $"Role=Secondary. TTID={SafeShort(_localTtid)}… Connecting to Primary…");
            // Awaited inline: for a Secondary, StartAsync finishes only after the register/ack
            // exchange ends, fails or times out.
            await ConnectAsPrimaryAsync(token).ConfigureAwait(false);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Cancel first, so WaitForConnectionAsync and any pending handler reads give up before
        // they are awaited.
        _cts?.Cancel();

        if (_serverLoopTask != null)
        {
            try { await _serverLoopTask.ConfigureAwait(false); }
            catch (OperationCanceledException) { }
            catch (Exception ex) { SpryLogger.Instance.Debug(Tag, $"Server loop exit: {ex.Message}"); }
        }

        // Wait for all secondary handling tasks to finish
        Task[] tasksToWait;
        // Taken only after the loop has exited, so no handler can be added after the snapshot; the
        // copy is needed because continuations remove entries concurrently.
        lock (_acceptedLock)
        {
            tasksToWait = _acceptedTasks.ToArray();
        }
        foreach (var t in tasksToWait)
        {
            try { await t.ConfigureAwait(false); } catch { }
        }

        // Releases the instance that was still waiting for a client when the loop stopped.
        _serverPipe?.Dispose();
        _cts?.Dispose();
    }

    // --- Primary Campaign ---

    private async Task<bool> TryBecomePrimaryAsync(CancellationToken ct)
    {
        try
        {
            await using var probe = new NamedPipeClientStream(
                ".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);

            // A successful connect within 500 ms means another process already serves the pipe.
            // The Primary accepts this probe like any other client, and the probe closes without
            // sending a registration line.
            await probe.ConnectAsync(500, ct).ConfigureAwait(false);
            return false;
        }
        catch (TimeoutException) { }
        catch (Exception) { }

        // Any failure of the probe, timeout or otherwise, is read as "no Primary yet", and this
        // instance tries to claim the role.
        try
        {
            _serverPipe = new NamedPipeServerStream(
                PipeName,
                PipeDirection.InOut,
                MaxPipeInstances,
                PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous);

            return true;
        }
        catch (IOException ex)
        {
            // Creation can fail when another process created the pipe between the probe and this
            // call; this instance then takes the Secondary path.
            SpryLogger.Instance.Debug(Tag, $"Pipe create failed (race?): {ex.Message}");
            return false;
        }
    }

    // --- Server Loop (Primary) ---

    private async Task RunPrimaryLoopAsync(CancellationToken ct)
    {
        SpryLogger.Instance.Debug(Tag, "Primary pipe server started.");

        while (!ct.IsCancellationRequested)
        {
            try
            {
                // On the first pass this reuses the instance from TryBecomePrimaryAsync; after
                // each accept it builds a fresh one for the next client.
                _serverPipe ??= new NamedPipeServerStream(
                    PipeName,
                    PipeDirection.InOut,
                    MaxPipeInstances,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous);

                await _serverPipe.WaitForConnectionAsync(ct).ConfigureAwait(false);

                // Take ownership of the accepted pipe; create a fresh one for next waiter
                var pipe = _serverPipe;
                _serverPipe = null;

                // Handling runs off the loop, so a slow Secondary does not block further accepts.
                var handlingTask = Task.Run(() => HandleSecondaryAsync(pipe, ct), ct);
                lock (_acceptedLock) { _acceptedTasks.Add(handlingTask); }
                // ExecuteSynchronously removes the task as soon as it completes, so the list holds
                // only in-flight handlers.
                handlingTask.ContinueWith(_ =>
                {
                    lock (_acceptedLock) { _acceptedTasks.Remove(handlingTask); }
                }, TaskContinuationOptions.ExecuteSynchronously);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                SpryLogger.Instance.Error(Tag, $"Primary accept error: {ex.Message}");
                // Back-off before retrying, for example when all MaxPipeInstances instances are
                // busy.
                await Task.Delay(500, ct).ConfigureAwait(false);
            }
        }

        SpryLogger.Instance.Debug(Tag, "Primary pipe server stopped.");
    }

    private async Task HandleSecondaryAsync(NamedPipeServerStream pipe, CancellationToken ct)
    {
        try
        {
            // The handler owns the accepted pipe and disposes it on every exit path; the reader
            // and writer use leaveOpen so they do not close it first.
            await using (pipe)
            {
                using var reader = new StreamReader(pipe, Encoding.UTF8, leaveOpen: true);
                using var writer = new StreamWriter(pipe, Encoding.UTF8, leaveOpen: true)
                    { AutoFlush = true };

                // Waits until a full line arrives, the client closes (null) or the token is
                // cancelled.
                var line = await reader.ReadLineAsync(ct).ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(line))
                {
                    SpryLogger.Warning(Tag, "Secondary sent empty registration.");
                    return;
                }

                SpryLogger.Instance.Debug(Tag, $"Secondary register: {line}");

                // Example of a line:
                // {"type":"tt.local.register","data":"{\"ttid\":\"…\",\"pid\":1234,\"port\":5000}"}.
                // Malformed JSON throws here and is logged by the outer catch.
                var envelope = JsonSerializer.Deserialize<PipeEnvelope>(line);
                if (envelope?.Type != "tt.local.register" || envelope.Data == null)
                {
                    SpryLogger.Warning(Tag, "Secondary register: invalid envelope.");
                    return;
                }

                var body = JsonSerializer.Deserialize<LocalRegisterBody>(envelope.Data);
                if (body is null || string.IsNullOrEmpty(body.Ttid))
                {
                    SpryLogger.Warning(Tag, "Secondary register: invalid body.");
                    return;
                }

                SpryLogger.Instance.Info(Tag,
                    $"Secondary discovered: TTID={SafeShort(body.Ttid)}… PID={body.Pid} Port={body.Port}");

                // IAmPrimary is true because this event is raised on the Primary side.
                TTNetEventBus.Instance.Publish(new LocalInstanceDiscoveredEvent(
                    body.Ttid, body.Pid, body.Port, IAmPrimary: true));

                // The ack nests its body the same way as the register: serialized first, then
                // wrapped as the envelope's data string.
                var ackBody = JsonSerializer.Serialize(new LocalAckBody(_localTtid, _localPort));
                var ack = JsonSerializer.Serialize(new PipeEnvelope("tt.local.ack", ackBody));
                await writer.WriteLineAsync(ack.AsMemory(), ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            SpryLogger.Instance.Error(Tag, $"HandleSecondary error: {ex.Message}");
        }
    }

    // --- Secondary Path ---

    private async Task ConnectAsPrimaryAsync(CancellationToken ct)
    {
        try
        {
            await using var pipe = new NamedPipeClientStream(
                ".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);

            // If no server accepts within ConnectTimeout, the TimeoutException below logs it, and
            // the instance stays Secondary with no retry.
            await pipe.ConnectAsync(ConnectTimeout, ct).ConfigureAwait(false);

            using var reader = new StreamReader(pipe, Encoding.UTF8, leaveOpen: true);
            using var writer = new StreamWriter(pipe, Encoding.UTF8, leaveOpen: true)
                { AutoFlush = true };

            // Sends this process's PID along with its TTID and port so the Primary can report it.
            var regBody = JsonSerializer.Serialize(new LocalRegisterBody(_localTtid, Environment.ProcessId, _localPort));
            var regMsg = JsonSerializer.Serialize(new PipeEnvelope("tt.local.register", regBody));
            await writer.WriteLineAsync(regMsg.AsMemory(), ct).ConfigureAwait(false);

            // Bounds the wait for the ack to ConnectTimeout; expiry surfaces as
            // OperationCanceledException and ends the method silently, like shutdown.
            using var timeoutCts = new CancellationTokenSource(ConnectTimeout);
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);

            var line = await reader.ReadLineAsync(linkedCts.Token).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(line))
            {
                SpryLogger.Warning(Tag, "Primary sent empty ack.");
                return;
            }

            var ackEnvelope = JsonSerializer.Deserialize<PipeEnvelope>(line);
            // A wrong type or missing data ends the exchange without logging or publishing.
            if (ackEnvelope?.Type != "tt.local.ack" || ackEnvelope.Data == null) return;

            var ackBody = JsonSerializer.Deserialize<LocalAckBody>(ackEnvelope.Data);
            if (ackBody is null) return;

            SpryLogger.Instance.Info(Tag,
                $"Registered with Primary. PrimaryTTID={SafeShort(ackBody.PrimaryTtid)}… Port={ackBody.PrimaryPort}");

            // Secondary 发布事件 (Station 级)
            TTNetEventBus.Instance.Publish(new LocalInstanceDiscoveredEvent(
                ackBody.PrimaryTtid, 0, ackBody.PrimaryPort, IAmPrimary: false));
        }
        catch (TimeoutException)
        {
            SpryLogger.Warning(Tag, "Connect to Primary timed out — no Primary available.");
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            SpryLogger.Instance.Error(Tag, $"ConnectAsPrimary error: {ex.Message}");
        }
    }

    /// <summary>
    /// Shortens an ID for logs: "abcdef123456" becomes "abcdef12", while "abc" stays "abc".
    /// </summary>
    private static string SafeShort(string ttid)
        => ttid.Length >= 8 ? ttid[..8] : ttid;

    // --- Format ---

    private sealed record PipeEnvelope(
        [property: JsonPropertyName("type")] string Type,
        [property: JsonPropertyName("data")] string Data);

    /// <summary>
    /// Body of "tt.local.register", sent by a Secondary.
    /// </summary>
    private sealed record LocalRegisterBody(
        [property: JsonPropertyName("ttid")] string Ttid,
        [property: JsonPropertyName("pid")] int Pid,
        [property: JsonPropertyName("port")] int Port);

    /// <summary>
    /// Body of "tt.local.ack", returned by the Primary.
    /// </summary>
    private sealed record LocalAckBody(
        [property: JsonPropertyName("primaryTtid")] string PrimaryTtid,
        [property: JsonPropertyName("primaryPort")] int PrimaryPort);
}
