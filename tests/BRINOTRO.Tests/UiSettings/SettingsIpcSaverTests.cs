using System.Text.Json;
using BRINOTRO.TrayTool.Core;
using BRINOTRO.TrayTool.UI;
using BRINOTRO.TrayTool.Voice.Tts;
using Xunit;

namespace BRINOTRO.Tests.UiSettings;

// The Settings TTS page saves each control through SettingsIpcSaver; tts_config.json is shared with the Voice tests.
[Collection("Voice")]
public class SettingsIpcSaverTests
{
    [Fact]
    public async Task Tts_page_patch_lands_in_the_store_and_on_disk_by_json_name()
    {
        await TtsConfigStore.Instance.LoadAsync();
        var before = TtsConfigStore.Instance.Current;

        // Keys are matched by JSON name; an unknown key is ignored. Flipping EnableStreaming makes
        // the change visible whatever its starting value.
        await SettingsIpcSaver.PatchTtsConfigAsync(new { defaultVoiceId = "zh-CN-YunyangNeural", cacheSize = 7, enableStreaming = !before.EnableStreaming, notAField = 1 });

        var now = TtsConfigStore.Instance.Current;
        Assert.Equal("zh-CN-YunyangNeural", now.DefaultVoiceId);
        Assert.Equal(7, now.CacheSize);
        Assert.Equal(!before.EnableStreaming, now.EnableStreaming);
        Assert.Equal(before.PrimaryEngine, now.PrimaryEngine);   // untouched keys keep their value
        // This reads the file, not the store, to prove the patch was persisted.
        var onDisk = JsonSerializer.Deserialize<TtsConfig>(File.ReadAllText(Path.Combine(Constants.AppDataDir, "tts_config.json")))!;
        Assert.Equal(7, onDisk.CacheSize);
    }
}
