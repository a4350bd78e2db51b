global using OcMessageRole = BRINOTRO.TrayTool.SpryClaw.Protocol.OcChatRole;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using BRINOTRO.TrayTool.SpryClaw.Orchestration;

namespace BRINOTRO.TrayTool.SpryClaw.Protocol;

// OC gateway protocol v3 wire layer: frames {"type":"req"|"res"|"event", ...}.

/// <summary>Serializer options for OC frames: camelCase names, enums as lenient strings.</summary>
public static class JsonRpcSerializer
{
    /// <summary>
    /// Web defaults give camelCase names, case-insensitive property reads and numbers quoted as
    /// strings. Null properties are left out when writing.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new LenientEnumConverterFactory() },
    };

    /// <summary>Reads an enum from its name, ignoring case and '_'/'-'; unknown names give the default value.</summary>
    private sealed class LenientEnumConverterFactory : JsonConverterFactory
    {
        /// <summary>
        /// Applies to every enum that has no converter of its own.
        /// </summary>
        public override bool CanConvert(Type t) => t.IsEnum;
        public override JsonConverter CreateConverter(Type t, JsonSerializerOptions o)
            => (JsonConverter)Activator.CreateInstance(typeof(LenientEnumConverter<>).MakeGenericType(t))!;
    }

    private sealed class LenientEnumConverter<T> : JsonConverter<T> where T : struct, Enum
    {
        public override T Read(ref Utf8JsonReader r, Type t, JsonSerializerOptions o)
        {
            // A numeric token maps straight to the underlying value without validation. Example: 7
            // on a four-member enum stays 7.
            if (r.TokenType == JsonTokenType.Number) return (T)Enum.ToObject(typeof(T), r.GetInt32());
            // Example: "tool_call" and "tool-call" both become "toolcall", which matches ToolCall
            // ignoring case. A boolean or object token makes GetString throw.
            var s = r.GetString()?.Replace("_", "").Replace("-", "");
            // An unknown or null name gives value 0: OcChatRole.User, OcContentBlockType.Unknown,
            // StreamingState.Idle.
            return Enum.TryParse<T>(s, true, out var v) ? v : default;
        }
        public override void Write(Utf8JsonWriter w, T v, JsonSerializerOptions o)
            => w.WriteStringValue(JsonNamingPolicy.CamelCase.ConvertName(v.ToString()));
    }
}

public static class RpcIdGenerator
{
    private static long _seq;
    /// <summary>
    /// The counter keeps ids unique within the process. The 8-hex-character GUID prefix separates
    /// ids across restarts, as in "spry-42-3f2a9c1b".
    /// </summary>
    public static string Next() => $"spry-{Interlocked.Increment(ref _seq)}-{Guid.NewGuid().ToString("N")[..8]}";
}

/// <summary>First look at a frame: its type, id and event name.</summary>
public sealed class OcFrameEnvelope
{
    public string? Type { get; set; }
    public string? Id { get; set; }
    public string? Event { get; set; }
    /// <summary>
    /// The type is compared case-sensitively.
    /// </summary>
    public bool IsRes => Type == "res";
    public bool IsEvent => Type == "event";
}

public sealed class OcErrorShape
{
    public string? Code { get; set; }
    public string? Message { get; set; }
}

/// <summary>{type:"res", id, ok, payload | error}.</summary>
public sealed class OcResFrame
{
    public string? Id { get; set; }
    public bool Ok { get; set; }
    public JsonNode? Payload { get; set; }
    public OcErrorShape? Error { get; set; }
    /// <summary>
    /// JSON-RPC style alias for Payload. JsonIgnore keeps it off the wire.
    /// </summary>
    [JsonIgnore] public JsonNode? Result => Payload;
}

/// <summary>{type:"event", event, payload} (older gateways send "data").</summary>
public sealed class OcEventFrame
{
    public string? Event { get; set; }
    public JsonNode? Payload { get; set; }
    public JsonNode? Data { get; set; }
    public long? Seq { get; set; }
    /// <summary>
    /// Payload wins when a frame carries both fields.
    /// </summary>
    [JsonIgnore] public JsonNode? EventData => Payload ?? Data;
}

public sealed class JsonRpcError
{
    public int Code { get; set; }
    public string Message { get; set; } = string.Empty;
}

public sealed class JsonRpcResponse
{
    public string? Id { get; set; }
    public JsonNode? Result { get; set; }
    public JsonRpcError? Error { get; set; }
}

/// <summary>A request waiting for its res frame; the caller's token cancels the wait.</summary>
public sealed class PendingRpcCall : IDisposable
{
    /// <summary>
    /// Continuations run asynchronously, so completing a call on the receive thread does not run
    /// the awaiting code inline there.
    /// </summary>
    private readonly TaskCompletionSource<JsonRpcResponse> _tcs = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly CancellationTokenRegistration _reg;

    public PendingRpcCall(string id, CancellationToken ct)
    {
        Id = id;
        // An already-cancelled token runs the callback at once, so Task is cancelled from
        // construction. Only the first of completion, failure or cancellation takes effect.
        _reg = ct.Register(() => _tcs.TrySetCanceled(ct));
    }

    public string Id { get; }
    public Task<JsonRpcResponse> Task => _tcs.Task;
    public void Complete(JsonRpcResponse response) => _tcs.TrySetResult(response);
    public void Fail(Exception ex) => _tcs.TrySetException(ex);
    /// <summary>
    /// Removes the token registration. Call it once the call is settled so the token does not keep
    /// this object alive.
    /// </summary>
    public void Dispose() => _reg.Dispose();
}

/// <summary>Outcome of one RPC call.</summary>
public sealed class RpcResult
{
    /// <summary>
    /// Both codes lie in the JSON-RPC implementation-defined server-error range, -32000 to -32099.
    /// </summary>
    public const int NotConnectedCode = -32000;
    public const int TimeoutCode = -32002;

    public RpcResult(JsonRpcResponse response)
    {
        Result = response.Result;
        ErrorCode = response.Error?.Code;
        ErrorMessage = response.Error?.Message;
    }

    private RpcResult(int code, string message) { ErrorCode = code; ErrorMessage = message; }

    /// <summary>
    /// Success means no error object. A response with a null Result and no error is still a
    /// success.
    /// </summary>
    public bool IsSuccess => ErrorCode == null;
    public JsonNode? Result { get; }
    public int? ErrorCode { get; }
    public string? ErrorMessage { get; }

    /// <summary>
    /// A null Result gives default(T) without calling the serializer.
    /// </summary>
    public T? GetResult<T>() => Result is null ? default : Result.Deserialize<T>(JsonRpcSerializer.Options);

    public static RpcResult NotConnected() => new(NotConnectedCode, "Transport not connected");
    public static RpcResult Timeout() => new(TimeoutCode, "RPC timeout");
}

public enum OcChatRole { User, Assistant, System, Tool }

public enum OcContentBlockType { Unknown, Text, Thinking, Image, ToolCall, ToolResult }

public enum StreamingState { Idle, Thinking, Typing, Error }

public enum OcChannelConnectionStatus { Unknown, Disconnected, Connecting, Connected, Error }

public sealed class OcContentBlock
{
    public OcContentBlockType Type { get; set; }
    public string? Text { get; set; }
    public string? Thinking { get; set; }
}

/// <summary>One chat message; Content is a string or an OcContentBlock[].</summary>
public sealed class OcRawMessage
{
    public string? Id { get; set; }
    public OcChatRole Role { get; set; }
    [JsonConverter(typeof(OcContentConverter))]
    public object? Content { get; set; }
    public long? Timestamp { get; set; }
    public string? Name { get; set; }
}

internal sealed class OcContentConverter : JsonConverter<object?>
{
    /// <summary>
    /// A string stays a string and an array becomes OcContentBlock[]. Any other token, including an
    /// object, is kept as a JsonNode.
    /// </summary>
    public override object? Read(ref Utf8JsonReader r, Type t, JsonSerializerOptions o) => r.TokenType switch
    {
        JsonTokenType.String => r.GetString(),
        JsonTokenType.StartArray => JsonSerializer.Deserialize<OcContentBlock[]>(ref r, o),
        _ => JsonSerializer.Deserialize<JsonNode>(ref r, o),
    };

    public override void Write(Utf8JsonWriter w, object? v, JsonSerializerOptions o)
        => JsonSerializer.Serialize(w, v, v?.GetType() ?? typeof(object), o);
}

/// <summary>A tool call the agent reports while a run is live.</summary>
public sealed class OcToolStatus
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public double? DurationMs { get; set; }
    public string? Summary { get; set; }
}

/// <summary>Result of chat.history.</summary>
public sealed class OcChatHistoryResult
{
    public string? SessionKey { get; set; }
    public List<OcRawMessage>? Messages { get; set; }
}

/// <summary>Live state of one channel account, as pushed by the gateway.</summary>
public class OcChannelRuntimeSnapshot
{
    public bool? Connected { get; set; }
    public bool? Linked { get; set; }
    public bool? Running { get; set; }
    public string? LastError { get; set; }
    public long? LastConnectedAt { get; set; }
    public long? LastInboundAt { get; set; }
    public long? LastOutboundAt { get; set; }
    public JsonNode? Probe { get; set; }
}

/// <summary>One channel account of channels.status.</summary>
public sealed class OcChannelAccountSnapshot : OcChannelRuntimeSnapshot
{
    public string ChannelType { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    public string? Name { get; set; }
    public string? Mode { get; set; }
    public string? AgentId { get; set; }
    /// <summary>
    /// Set locally when the snapshot is taken. It is never read from or written to the wire.
    /// </summary>
    [JsonIgnore] public DateTime SnapshotTime { get; set; }

    [JsonIgnore]
    public OcChannelConnectionStatus DerivedStatus =>
        Connected == true ? OcChannelConnectionStatus.Connected
        : !string.IsNullOrEmpty(LastError) ? OcChannelConnectionStatus.Error
        : Running == true ? OcChannelConnectionStatus.Connecting
        : OcChannelConnectionStatus.Disconnected;
}

/// <summary>Result of channels.status: {accounts:[...]}.</summary>
public sealed class OcChannelsStatusResult
{
    public List<OcChannelAccountSnapshot>? Accounts { get; set; }
}

public sealed class OcChannelGroupSnapshot
{
    public string ChannelType { get; set; } = string.Empty;
    public List<OcChannelAccountSnapshot> Accounts { get; set; } = new();
}

/// <summary>
/// Turns the transport's raw gateway events into domain events on the EventBus:
/// chat / chat.message_received → OcChatMessageEvent, agent → AgentPhaseEvent,
/// channel.status → OcChannelStatusEvent.
/// </summary>
public sealed class OcEventDispatcher
{
    private readonly EventBus _bus;
    private readonly bool _trace;
    private const string Tag = "[Dispatcher]";

    public OcEventDispatcher(EventBus bus, bool traceMessages)
    {
        _bus = bus;
        _trace = traceMessages;
    }

    public void Register(Transport.OCWebSocketTransport transport) => transport.NotificationReceived += OnNotification;
    public void Unregister(Transport.OCWebSocketTransport transport) => transport.NotificationReceived -= OnNotification;

    private void OnNotification(object? sender, Transport.TransportMessageArgs e) => Dispatch(e.Method, e.Params);

    public void Dispatch(string method, JsonNode? p)
    {
        if (_trace) Infrastructure.SpryLogger.Instance.Trace(Tag, $"{method}: {p?.ToJsonString()}");
        // Methods not listed here are dropped without logging beyond the trace.
        switch (method)
        {
            case "chat":
            case "chat.message_received":
            {
                var state = Str(p, "state");
                // Only a JSON object is read as a message. Any other shape gives null.
                var message = p?["message"] is JsonObject m ? m.Deserialize<OcRawMessage>(JsonRpcSerializer.Options) : null;
                var tools = p?["toolStatus"] is JsonArray ta
                    ? ta.Select(t => (object)t.Deserialize<OcToolStatus>(JsonRpcSerializer.Options)!).ToList()
                    : null;
                _bus.Publish(new OcChatMessageEvent(
                    Str(p, "sessionKey") ?? string.Empty, Str(p, "runId"), Str(p, "chunk"), message,
                    state is "final" or "aborted" or "error", state, Str(p, "errorMessage") ?? Str(p, "error"), tools));
                break;
            }
            case "agent":
            {
                var data = p?["data"];
                _bus.Publish(new AgentPhaseEvent(Str(p, "sessionKey") ?? string.Empty, Str(p, "runId") ?? string.Empty,
                    Str(data, "phase") ?? Str(p, "stream") ?? string.Empty,
                    data?["startedAt"] is JsonValue v && v.TryGetValue<long>(out var s) ? s : null));
                break;
            }
            case "channel.status":
            case "channels.status.changed":
            {
                // runtime stays null when the payload has no runtime object.
                var runtime = p?["runtime"] is JsonObject r ? r.Deserialize<OcChannelRuntimeSnapshot>(JsonRpcSerializer.Options) : null;
                _bus.Publish(new OcChannelStatusEvent(Str(p, "channelType") ?? string.Empty, Str(p, "accountId") ?? string.Empty, runtime));
                break;
            }
        }
    }

    private static string? Str(JsonNode? n, string key)
        => n?[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
}
