using System.Text.Json;
using BRINOTRO.TrayTool.Config;
using BRINOTRO.TrayTool.Core;
using Xunit;

namespace BRINOTRO.Tests.Foundation;

/// <summary>ConfigurationManager on the config file the app names (Constants.ConfigFile), as the config.* commands use it.</summary>
[Collection("Foundation")]
public sealed class ConfigTests
{
    private static ConfigurationManager Cm => ConfigurationManager.Instance;

    /// <summary>
    /// Writes to the app's real config file and reloads it. The "Foundation" collection runs these
    /// tests one at a time.
    /// </summary>
    private static async Task LoadFrom(string json)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Constants.ConfigFile)!);
        await File.WriteAllTextAsync(Constants.ConfigFile, json);
        await Cm.LoadAsync();
    }

    private static JsonElement Saved() => JsonDocument.Parse(File.ReadAllText(Constants.ConfigFile)).RootElement;

    [Fact]
    public async Task An_old_file_is_migrated_and_written_back()
    {
        // A 2.6 file is migrated to 3.4. Sections added by later steps appear, and the existing
        // values are kept.
        await LoadFrom("""{ "version": "2.6", "voice": { "enable": false }, "general": { "language": "zh-CN" } }""");

        Assert.Equal("3.4", Cm.Current.Version);
        Assert.False(Cm.Current.Voice.Enable);          // steps up to 2.6 do not run again
        Assert.NotNull(Cm.Current.SpryClawX);
        Assert.NotNull(Cm.Current.Connectors);
        Assert.Equal("zh-CN", Cm.Current.General.Language);
        // The migrated config is written back to disk, not only held in memory.
        Assert.Equal("3.4", Saved().GetProperty("version").GetString());
    }

    [Fact]
    public async Task Invalid_values_are_repaired_and_an_unreadable_file_is_replaced_by_defaults()
    {
        // Each invalid value falls back: port 8000 to 7890, named pipe off, language "auto",
        // template "standard", restart attempts 20.
        await LoadFrom("""{ "version": "3.4", "unity": { "ipcPort": 8000, "useNamedPipe": true }, "general": { "language": "xx-YY", "template": "nosuch" }, "guardian": { "maxRestartAttempts": 99 } }""");
        Assert.Equal(7890, Cm.Current.Unity.IpcPort);
        Assert.False(Cm.Current.Unity.UseNamedPipe);
        Assert.Equal("auto", Cm.Current.General.Language);
        Assert.Equal("standard", Cm.Current.General.Template);
        Assert.Equal(20, Cm.Current.Guardian.MaxRestartAttempts);

        // An unparsable file is replaced by defaults and rewritten, so the saved version matches
        // the current one.
        await LoadFrom("{ this is not json");
        Assert.Equal("standard", Cm.Current.General.Template);
        Assert.Equal(Cm.Current.Version, Saved().GetProperty("version").GetString());
    }

    [Fact]
    public async Task Update_export_import_and_templates_keep_what_they_promise()
    {
        // Every update is saved to the file at once.
        await LoadFrom("""{ "version": "3.4" }""");
        await Cm.UpdateAsync(c => c.General.Language = "ja-JP");
        Assert.Equal("ja-JP", Saved().GetProperty("general").GetProperty("language").GetString());

        // The export is taken before BossKey changes, so importing it restores "Ctrl+Alt+F".
        var exported = await Cm.ExportJsonAsync();
        await Cm.UpdateAsync(c => c.Hotkeys.BossKey = "Ctrl+Alt+Q");
        await Assert.ThrowsAnyAsync<JsonException>(() => Cm.ImportJsonAsync("{ broken"));
        Assert.Equal("Ctrl+Alt+Q", Cm.Current.Hotkeys.BossKey);   // a failed import leaves the config alone
        await Cm.ImportJsonAsync(exported);
        Assert.Equal("Ctrl+Alt+F", Cm.Current.Hotkeys.BossKey);

        await Cm.ApplyTemplateAsync("developer");
        Assert.Equal("developer", Saved().GetProperty("general").GetProperty("template").GetString());
        Assert.Equal("ja-JP", Cm.Current.General.Language);        // language survives a template
    }
}
