/*
 * Event argument types for a native messaging channel: one carries a state transition as old
 * state, new state and an optional reason, the other the raw JSON text of a received message.
 */
namespace BRINOTRO.TrayTool.FoxBridge;

using System;
using System.IO.Pipes;
using System.Text.Json;

public sealed class ChannelStateChangedEventArgs : EventArgs
{
    public NativeChannelState OldState { get; }
    public NativeChannelState NewState { get; }
    public string? Reason { get; }

    public ChannelStateChangedEventArgs(NativeChannelState oldState, NativeChannelState newState, string? reason = null)
    {
        OldState = oldState;
        NewState = newState;
        Reason = reason;
    }
}

public sealed class NativeMessageReceivedEventArgs : EventArgs
{
    public string Json { get; }
    public NativeMessageReceivedEventArgs(string json) => Json = json;
}
