/*
 * A frame-based IPC transport that connects to an endpoint, sends and receives string frames and
 * closes, plus a three-state connection enum.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace BRINOTRO.TrayTool.IPC;

/// <summary>
/// Internal, so it is visible only inside this assembly.
/// </summary>
internal interface IIpcTransport : IAsyncDisposable
{
    Task ConnectAsync(string endpoint, CancellationToken ct);

    Task SendFrameAsync(string frame, CancellationToken ct);

    Task<string> ReceiveFrameAsync(CancellationToken ct);

    Task CloseAsync();
}

public enum IpcConnectionState
{
    Disconnected = 0,
    Connecting = 1,
    Connected = 2,
}
