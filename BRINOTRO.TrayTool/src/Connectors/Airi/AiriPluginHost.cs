/*
 * Describes the JSON shape of a module:announce message. The message is a type tag plus a data
 * object holding a name, a nested identity (id, kind, and a plugin block with an id and an
 * optional version) and a list of event names. The fixed JsonPropertyName keys keep the wire names
 * independent of the serializer's naming options, and the init-only properties can be set only
 * through object initializers.
 */
using System.Net.Http;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using BRINOTRO.TrayTool.Connectors;

namespace BRINOTRO.TrayTool.Connectors.Airi;

internal sealed class AiriAnnouncePayload
{
    [JsonPropertyName("type")]
    public string Type { get; init; } = "module:announce";

    [JsonPropertyName("data")]
    public AiriAnnounceData Data { get; init; } = new();
}

internal sealed class AiriAnnounceData
{
    [JsonPropertyName("name")]
    public string Name { get; init; } = string.Empty;

    [JsonPropertyName("identity")]
    public AiriModuleIdentity Identity { get; init; } = new();

    [JsonPropertyName("possibleEvents")]
    public string[] PossibleEvents { get; init; } = System.Array.Empty<string>();
}

internal sealed class AiriModuleIdentity
{
    [JsonPropertyName("id")]
    public string Id { get; init; } = string.Empty;

    [JsonPropertyName("kind")]
    public string Kind { get; init; } = "plugin";

    [JsonPropertyName("plugin")]
    public AiriPluginIdentity Plugin { get; init; } = new();
}

internal sealed class AiriPluginIdentity
{
    [JsonPropertyName("id")]
    public string Id { get; init; } = string.Empty;

    [JsonPropertyName("version")]
    public string? Version { get; init; }
}
