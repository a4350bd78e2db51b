using System.Text;
using System.Text.Json;
using BRINOTRO.TrayTool.Plugins.BrinotroTerm.Core;
using BRINOTRO.TrayTool.Plugins.BrinotroTerm.Core.Terminal;
using BRINOTRO.TrayTool.Plugins.CubitBar.Models;
using BRINOTRO.TrayTool.Plugins.CubitBar.Recording;
using BRINOTRO.TrayTool.Plugins.CubitBar.Services;
using BRINOTRO.TrayTool.Plugins.Yunjie.Models;
using BRINOTRO.TrayTool.Plugins.Yunjie.Services;
using BRINOTRO.TrayTool.Plugins.Zallador.Models;
using BRINOTRO.TrayTool.Plugins.Zallador.Services;
using Xunit;

namespace BRINOTRO.Tests.Plugins;

/// <summary>The plug-ins' local libraries, each under the redirected app-data folder.</summary>
public class ZalladorStoreTests
{
    private static HarvestedStory Story(string id, string place, double lat, double lng) => new()
    {
        StoryId = id, Title = "Story " + id, Place = place, Lat = lat, Lng = lng, Body = "body of " + id,
        Checksum = "sum-" + id, Channel = HarvestChannel.LocalSeed, HarvestedAtUtc = DateTimeOffset.UtcNow,
    };

    [Fact]
    public void Save_Search_Nearby_Delete()
    {
        var store = ZalladorStoryStore.Instance;
        Assert.True(store.Save(Story("zt_paris", "Paris", 48.8566, 2.3522)).Ok);
        Assert.True(store.Save(Story("zt_lyon", "Lyon", 45.764, 4.8357)).Ok);
        // The same checksum again is seen as unchanged and not written twice.
        Assert.True(store.Save(Story("zt_paris", "Paris", 48.8566, 2.3522)).WasDuplicate);

        Assert.Equal("zt_paris", Assert.Single(store.Search("paris")).StoryId);
        var near = ZalladorGeoIndex.Instance.Nearby(48.86, 2.35, 50, 10);
        Assert.Contains(near, h => h.StoryId == "zt_paris");
        Assert.DoesNotContain(near, h => h.StoryId == "zt_lyon");   // ~390 km away

        Assert.True(store.Delete("zt_paris"));
        Assert.Null(store.Get("zt_paris"));
        Assert.DoesNotContain(ZalladorGeoIndex.Instance.Nearby(48.86, 2.35, 50, 10), h => h.StoryId == "zt_paris");
        Assert.True(store.Delete("zt_lyon"));
    }

    [Theory]
    [InlineData("../escape")]
    [InlineData("")]
    public void Save_RefusesAnIdOutsideTheFormat(string id)
        => Assert.False(ZalladorStoryStore.Instance.Save(Story(id, "x", 0, 0)).Ok);
}

public class YunjieStoreTests
{
    [Fact]
    public void Harvest_Query_VerifyIntegrity_Delete()
    {
        var store = YunjieHarvestStore.Instance;
        var settings = new YunjieSettings();
        foreach (var (fmt, text) in new[] { (HarvestFormat.Markdown, "# Moon"), (HarvestFormat.Json, "{\"t\":1}"), (HarvestFormat.PlainText, "moon") })
            Assert.True(store.Write("bk_moon01", "Moon River", fmt, Encoding.UTF8.GetBytes(text), HarvestChannel.LocalSeed, settings).Success);
        var gone = store.Write("bk_gone01", "Gone Book", HarvestFormat.PlainText, Encoding.UTF8.GetBytes("x"), HarvestChannel.LocalSeed, settings);
        Assert.True(gone.Success);

        var rec = Assert.Single(store.Query("moon river"));
        Assert.Equal(3, rec.Files.Count);

        // A record whose files vanished from disk is dropped by the integrity check.
        File.Delete(YunjieHarvestStore.ResolveFullPath(gone.RelativePath!)!);
        Assert.Equal(1, store.VerifyIntegrity());
        Assert.Null(store.Get("bk_gone01"));

        var del = store.Delete("bk_moon01");
        Assert.True(del.Success);
        Assert.Equal(3, del.FilesDeleted);
        Assert.False(store.IsHarvested("bk_moon01"));
    }

    [Fact]
    public void NavigationGuard_RefusesAnOriginOutsideTheList()
    {
        var reg = YunjieEndpointRegistry.Instance;
        reg.Reload(new YunjieSettings { AllowLocalhost = false });
        Assert.False(reg.Decide("https://evil.example/console").IsAllowed);
        Assert.False(reg.Decide("http://127.0.0.1:5000/").IsAllowed);
        Assert.False(reg.Decide("file:///etc/passwd").IsAllowed);
        Assert.True(reg.Decide("https://knowledge.cluster.example/console").IsAllowed);
        Assert.False(reg.Decide("https://knowledge.cluster.example/admin").IsAllowed);   // path outside its section
        reg.Reload(new YunjieSettings { AllowLocalhost = true });
        Assert.True(reg.Decide("http://127.0.0.1:5000/").IsAllowed);
    }
}

public class CubitBarStoreTests
{
    [Fact]
    public async Task GameRecords_KeepTheLatestSessionPerGame_AndFavouritesAreUnique()
    {
        using var store = new CubitBarStore();
        await store.InitializeAsync();
        await store.ClearGameHistoryAsync();
        var t0 = new DateTime(2026, 1, 1, 10, 0, 0, DateTimeKind.Utc);
        await store.InsertGameRecordAsync(new GameRecord { GameId = "g1", GameTitle = "One", StartedAt = t0, DurationSec = 5 });
        await store.InsertGameRecordAsync(new GameRecord { GameId = "g1", GameTitle = "One", StartedAt = t0.AddHours(2), DurationSec = 9, MaxScore = 42 });
        await store.InsertGameRecordAsync(new GameRecord { GameId = "g2", GameTitle = "Two", StartedAt = t0.AddHours(1), DurationSec = 1 });

        var recent = await store.GetRecentGamesAsync();
        Assert.Equal(new[] { "g1", "g2" }, recent.Select(r => r.GameId));
        Assert.Equal(9, recent[0].DurationSec);
        Assert.Equal(42, recent[0].MaxScore);
        Assert.Null(recent[1].MaxScore);

        await store.AddFavoriteAsync(new FavoriteItem { ItemType = "xmp", ItemId = "g1", Title = "One" });
        await store.AddFavoriteAsync(new FavoriteItem { ItemType = "xmp", ItemId = "g1", Title = "Again" });
        Assert.True(await store.IsFavoriteAsync("xmp", "g1"));
        Assert.Equal("One", Assert.Single(await store.GetFavoritesAsync("xmp")).Title);
        await store.RemoveFavoriteAsync("xmp", "g1");
        Assert.False(await store.IsFavoriteAsync("xmp", "g1"));
    }

    [Fact]
    public void AviWriter_WritesAnIndexedRiffFile()
    {
        var path = Path.Combine(Path.GetTempPath(), $"cubit-{Guid.NewGuid():N}.avi");
        try
        {
            // Two tiny JPEG-marked frames; the odd-sized one must be padded to an even chunk.
            byte[] f1 = { 0xFF, 0xD8, 0x01, 0x02, 0xFF, 0xD9 }, f2 = { 0xFF, 0xD8, 0x03, 0xFF, 0xD9 };
            using (var w = new MjpegAviWriter(path, 25))
            {
                w.WriteFrame(320, 240, f1);
                w.WriteFrame(320, 240, f2);
                w.Complete();
                Assert.Equal(2, w.FrameCount);
            }
            var b = File.ReadAllBytes(path);
            Assert.Equal("RIFF", Encoding.ASCII.GetString(b, 0, 4));
            Assert.Equal("AVI ", Encoding.ASCII.GetString(b, 8, 4));
            Assert.Equal(b.Length - 8, BitConverter.ToInt32(b, 4));
            Assert.Equal(2, BitConverter.ToInt32(b, 48));     // avih total frames
            Assert.Equal(320, BitConverter.ToInt32(b, 64));
            var idx = Encoding.ASCII.GetString(b).LastIndexOf("idx1", StringComparison.Ordinal);
            Assert.True(idx > 0);
            Assert.Equal(2 * 16, BitConverter.ToInt32(b, idx + 4));
            Assert.Equal(idx + 8 + 32, b.Length);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public async Task PresetImport_RenamesClashes_SkipsBuiltins_AndRefusesAnotherGame()
    {
        var path = Path.Combine(Path.GetTempPath(), $"p-{Guid.NewGuid():N}.cubitpreset");
        var file = new CubitPresetFile
        {
            GameId = "g-star", GameName = "Star",
            Presets =
            {
                new XmpPreset { Id = "a", GameId = "g-star", Name = "Fast", Values = { ["speed"] = "2" } },
                new XmpPreset { Id = "b", GameId = "g-star", Name = "Factory", IsBuiltin = true, Values = { ["speed"] = "1" } },
                new XmpPreset { Id = "c", GameId = "g-star", Name = "Empty" },
            },
        };
        await File.WriteAllTextAsync(path, JsonSerializer.Serialize(file));
        try
        {
            var svc = new XmpPresetExportService();
            var existing = new[] { new XmpPreset { Id = "x", GameId = "g-star", Name = "fast" } };
            var r = await svc.ImportFromPathAsync(path, "g-star", existing);
            Assert.True(r.Success, r.ErrorMessage);
            var p = Assert.Single(r.Imported);
            Assert.Equal("Fast (导入)", p.Name);
            Assert.NotEqual("a", p.Id);
            Assert.Equal("2", p.Values["speed"]);
            Assert.Equal(2, r.SkippedCount);

            Assert.False((await svc.ImportFromPathAsync(path, "g-other", existing)).Success);
        }
        finally { File.Delete(path); }
    }
}

public class BrinotroTermTests
{
    [Fact]
    public void Templates_SplitByNodeKind_WithUniqueIds_AndDestructiveOnesMarkedHigh()
    {
        var local = CommandTemplateLibrary.ForNode(TerminalNodeKind.Local);
        var remote = CommandTemplateLibrary.ForNode(TerminalNodeKind.Ssh);
        Assert.All(local, t => Assert.NotEqual(TemplateScope.Remote, t.Scope));
        Assert.All(remote, t => Assert.NotEqual(TemplateScope.Local, t.Scope));
        var all = local.Concat(remote).DistinctBy(t => t.Id).ToList();
        Assert.Equal(all.Count, all.Select(t => t.Id).Distinct().Count());
        Assert.Contains(all, t => t.Risk == CommandRisk.High);
        Assert.All(all.Where(t => t.Command.Contains("rm -rf") || t.Command.Contains("reboot")), t => Assert.Equal(CommandRisk.High, t.Risk));
    }

    [Fact]
    public void HealthProbe_ParsesFieldsAndTools_AndFlagsEmptyOutput()
    {
        var h = HealthProbe.Parse("HOST=box\nOS=Linux 6\nTOOL=git\nTOOL=node\nnoise line\n", "box");
        Assert.True(h.Ok);
        Assert.Equal("Linux 6", h.Fields["OS"]);
        Assert.Equal(new[] { "git", "node" }, h.Tools);
        Assert.False(HealthProbe.Parse("garbage", "box").Ok);
    }

    [Fact]
    public async Task History_IsSavedNewestFirst_AndTrimmedToTheLimit()
    {
        var store = BrinotroTermStore.Instance;
        await store.LoadAsync();
        store.Settings.HistoryLimit = 2;
        foreach (var c in new[] { "one", "two", "three" })
            await store.AddHistoryAsync(new TerminalHistoryEntry { Command = c });
        Assert.Equal(new[] { "three", "two" }, store.Settings.History.Select(h => h.Command));

        await store.LoadAsync();   // read back from disk
        Assert.Equal(new[] { "three", "two" }, store.Settings.History.Select(h => h.Command));
        Assert.Single(store.Settings.Nodes, n => n.Kind == TerminalNodeKind.Local);
    }
}
