using System.IO;
using BRINOTRO.LocMind.Core;
using Xunit;

namespace BRINOTRO.Tests.LocMind;

[Collection("LocMind")]
public sealed class LocMindConfigStoreTests
{
    [Fact]
    public async Task SaveThenLoad_RoundTripsAndNormalizes()
    {
        var cfg = LocMindConfigStore.CreateDefault();
        // Port 80 is below the accepted range and comes back as 1024.
        cfg.Port = 80;
        cfg.Persona = "assistant";
        // Case and a trailing slash are normalised on load: "Cloud-First" is read as
        // "cloud-first", and the endpoint loses its '/'.
        cfg.RouterPreference = "Cloud-First";
        cfg.HfEndpoint = "https://hf-mirror.com/";
        await LocMindConfigStore.SaveAsync(cfg);

        var loaded = await LocMindConfigStore.LoadOrCreateAsync();

        Assert.Equal(1024, loaded.Port);
        Assert.Equal("assistant", loaded.Persona);
        Assert.Equal("cloud-first", loaded.RouterPreference);
        Assert.Equal(35, loaded.RouterPriority);
        Assert.Equal("https://hf-mirror.com", loaded.HfEndpoint);
        Assert.Equal(LocMindPaths.ModelsDir, loaded.EffectiveModelsRoot);
    }

    [Fact]
    public async Task Load_CorruptFile_IsBackedUpAndReplacedWithDefaults()
    {
        LocMindPaths.Ensure();
        var dir = Path.GetDirectoryName(LocMindPaths.ConfigFile)!;
        // Backups left by earlier runs are removed so that Assert.Single sees only this run's
        // backup.
        foreach (var old in Directory.GetFiles(dir, "config.json.corrupt-*")) File.Delete(old);
        await File.WriteAllTextAsync(LocMindPaths.ConfigFile, "{ \"Port\": ");

        var loaded = await LocMindConfigStore.LoadOrCreateAsync();

        // 18231 is the default port. A second load returns the rewritten defaults as well.
        Assert.Equal(18231, loaded.Port);
        var backup = Assert.Single(Directory.GetFiles(dir, "config.json.corrupt-*"));
        Assert.Equal("{ \"Port\": ", await File.ReadAllTextAsync(backup));
        Assert.Equal(18231, (await LocMindConfigStore.LoadOrCreateAsync()).Port);
    }

    [Fact]
    public async Task Load_WhileAnotherProcessHoldsTheFile_KeepsTheUsersConfig()
    {
        var cfg = LocMindConfigStore.CreateDefault();
        cfg.Persona = "assistant";
        await LocMindConfigStore.SaveAsync(cfg);

        // FileShare.None makes the load unable to open the file. That failure must not overwrite
        // the user's saved config with defaults.
        using (new FileStream(LocMindPaths.ConfigFile, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            await LocMindConfigStore.LoadOrCreateAsync();

        Assert.Equal("assistant", (await LocMindConfigStore.LoadOrCreateAsync()).Persona);
    }
}
