using System.Text;
using System.Text.Json;

namespace BRINOTRO.TrayTool.Core;

/// <summary>
/// One frame of the tray ↔ character-app IPC: <c>{"type":"...","data":{...}}</c>.
/// Data holds the JSON text of the "data" member, so a payload serialized once can be sent as it is.
/// </summary>
public sealed class IpcMessage
{
    public string Type { get; set; } = string.Empty;

    /// <summary>JSON text of the payload ("{}" when the message carries none).</summary>
    public string? Data { get; set; }

    public static IpcMessage Create(string type) => new() { Type = type, Data = "{}" };

    public static IpcMessage Create<T>(string type, T payload)
        => new() { Type = type, Data = JsonSerializer.Serialize(payload, JsonOptions.Default) };

    /// <summary>The payload read as T; null when the message has no data.</summary>
    public T? GetData<T>() where T : class
        => string.IsNullOrWhiteSpace(Data) ? null : JsonSerializer.Deserialize<T>(Data, JsonOptions.Default);

    public string Serialize()
    {
        using var ms = new MemoryStream();
        using (var w = new Utf8JsonWriter(ms))
        {
            w.WriteStartObject();
            w.WriteString("type", Type);
            w.WritePropertyName("data");
            w.WriteRawValue(string.IsNullOrWhiteSpace(Data) ? "{}" : Data);
            w.WriteEndObject();
        }
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    /// <summary>Parses one frame; null when it has no "type". A string "data" is taken as JSON text.</summary>
    public static IpcMessage? Deserialize(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("type", out var type) || type.ValueKind != JsonValueKind.String)
            return null;
        string? data = null;
        if (root.TryGetProperty("data", out var d))
            data = d.ValueKind == JsonValueKind.String ? d.GetString() : d.GetRawText();
        return new IpcMessage { Type = type.GetString()!, Data = data };
    }
}
