/*
 * External connector contract: capability flags, a status with alias names, and an interface to
 * connect, disconnect, check health and stream chat chunks. StatusChanged passes the new
 * ConnectorStatus value.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace BRINOTRO.TrayTool.Connectors;

/// <summary>
/// The flags are bits that combine with OR; no value for all of them is defined.
/// </summary>
[Flags]
public enum ConnectorCaps
{
    None = 0,
    Chat = 1,
    Streaming = 2,
    AvatarControl = 4,
    Tts = 8,
    TaskEvents = 16,
    VrmAssets = 32,
    MultiDevice = 64,
}

/// <summary>
/// Connected equals Ready, and Live and Streaming both equal Active, so a check against any alias
/// matches the same underlying state.
/// </summary>
public enum ConnectorStatus
{
    Disabled = 0,
    Connecting = 1,
    Ready = 2,
    Active = 3,
    Error = 4,
    // The names AppState and ConnectorRegistry read for the states the connectors set.
    Connected = Ready,
    Live = Active,
    Streaming = Active,
}

public interface IExternalConnector : IAsyncDisposable
{
    string ConnectorId { get; }

    string DisplayName { get; }

    ConnectorStatus Status { get; }

    ConnectorCaps Capabilities { get; }

    string LastError { get; }

    event Action<ConnectorStatus> StatusChanged;

    Task ConnectAsync();

    Task DisconnectAsync();

    /// <summary>
    /// timeoutMs defaults to 5000.
    /// </summary>
    Task<bool> CheckHealthAsync(int timeoutMs = 5000);

    IAsyncEnumerable<ExternalChatChunk> StreamChatAsync(ExternalChatRequest request, CancellationToken ct = default);
}
