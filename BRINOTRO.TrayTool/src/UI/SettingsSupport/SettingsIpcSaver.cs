using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using BRINOTRO.TrayTool.Voice.Tts;

namespace BRINOTRO.TrayTool.UI;

/// <summary>
/// Saves one change of the Settings TTS page: the patch's properties are named as in tts_config.json,
/// and each is written to the matching TtsConfig property through TtsConfigStore, which persists it.
/// </summary>
public static class SettingsIpcSaver
{
    public static Task PatchTtsConfigAsync(object patch) => TtsConfigStore.Instance.UpdateAsync(cfg =>
    {
        foreach (var (key, value) in JsonSerializer.SerializeToNode(patch)!.AsObject())
        {
            var prop = typeof(TtsConfig).GetProperties()
                .FirstOrDefault(p => p.GetCustomAttribute<JsonPropertyNameAttribute>()?.Name == key);
            if (prop != null && value != null) prop.SetValue(cfg, value.Deserialize(prop.PropertyType));
        }
    });
}
