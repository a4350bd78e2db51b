using System.Text.Encodings.Web;
using System.Text.Json;

namespace BRINOTRO.TrayTool.Core;

/// <summary>Shared serializer settings: camelCase names, case-insensitive reads, readable non-ASCII text.</summary>
public static class JsonOptions
{
    public static readonly JsonSerializerOptions Default = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public static readonly JsonSerializerOptions Pretty = new(Default) { WriteIndented = true };
}
