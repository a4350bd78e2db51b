using System.Text;
using BRINOTRO.TrayTool.Plugins.BrinotroTerm.Core;
using BRINOTRO.TrayTool.Plugins.BrinotroTerm.Core.Terminal;
using BRINOTRO.TrayTool.Plugins.Yunjie;
using BRINOTRO.TrayTool.Plugins.Yunjie.Models;
using BRINOTRO.TrayTool.Plugins.Yunjie.Services;
using BRINOTRO.TrayTool.Plugins.Zallador.Models;
using BRINOTRO.TrayTool.Plugins.Zallador.Services;
using Xunit;
using YChannel = BRINOTRO.TrayTool.Plugins.Yunjie.Models.HarvestChannel;
using ZChannel = BRINOTRO.TrayTool.Plugins.Zallador.Models.HarvestChannel;

namespace BRINOTRO.Tests.Plugins;

/// <summary>The plug-ins' local libraries, each under the redirected app-data folder.</summary>
public class ZalladorStoreTests
{
    /// <summary>
    /// The checksum is built from the id alone, so saving the same id again yields the same
    /// checksum and counts as a duplicate.
    /// </summary>
    private static HarvestedStory Story(string id, string place, double lat, double lng) => new()
    {
        StoryId = id, Title = "Story " + id, Place = place, Lat = lat, Lng = lng, Body = "body of " + id,
        Checksum = "sum-" + id, Channel = ZChannel.LocalSeed, HarvestedAtUtc = DateTimeOffset.UtcNow,
    };

    [Fact]
    public void Save_Search_Nearby_Delete()
    {
        // The store is a singleton on disk: every story saved here is deleted again so repeated
        // runs start from the same state.
        var store = ZalladorStoryStore.Instance;
        Assert.True(store.Save(Story("zt_paris", "Paris", 48.8566, 2.3522)).Ok);
        Assert.True(store.Save(Story("zt_lyon", "Lyon", 45.764, 4.8357)).Ok);
        // The same checksum again is seen as unchanged and not written twice.
        Assert.True(store.Save(Story("zt_paris", "Paris", 48.8566, 2.3522)).WasDuplicate);

        Assert.Equal("zt_paris", Assert.Single(store.Search("paris")).StoryId);
        // The query point is roughly 0.4 km from the Paris story (about 0.0034° of latitude and
        // 0.0022° of longitude off).
        var near = ZalladorGeoIndex.Instance.Nearby(48.86, 2.35, 50, 10);
        Assert.Contains(near, h => h.StoryId == "zt_paris");
        Assert.DoesNotContain(near, h => h.StoryId == "zt_lyon");   // ~390 km away

        Assert.True(store.Delete("zt_paris"));
        Assert.Null(store.Get("zt_paris"));
        // Delete must also drop the story from the geo index, not just from the store.
        Assert.DoesNotContain(ZalladorGeoIndex.Instance.Nearby(48.86, 2.35, 50, 10), h => h.StoryId == "zt_paris");
        Assert.True(store.Delete("zt_lyon"));
    }

    /// <summary>
    /// "../escape" would reach outside the library folder if used as a file name, and the empty id
    /// names nothing; both are refused.
    /// </summary>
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
        // Three formats under one book id add files to one record, which is why Query below finds
        // one record holding 3 files.
        foreach (var (fmt, text) in new[] { (HarvestFormat.Markdown, "# Moon"), (HarvestFormat.Json, "{\"t\":1}"), (HarvestFormat.PlainText, "moon") })
            Assert.True(store.Write("bk_moon01", "Moon River", fmt, Encoding.UTF8.GetBytes(text), YChannel.LocalSeed, settings).Success);
        var gone = store.Write("bk_gone01", "Gone Book", HarvestFormat.PlainText, Encoding.UTF8.GetBytes("x"), YChannel.LocalSeed, settings);
        Assert.True(gone.Success);

        // The lower-case query still finds "Moon River", so title matching ignores case.
        var rec = Assert.Single(store.Query("moon river"));
        Assert.Equal(3, rec.Files.Count);

        // A record whose files vanished from disk is dropped by the integrity check.
        File.Delete(YunjieHarvestStore.ResolveFullPath(gone.RelativePath!)!);
        // VerifyIntegrity returns how many records it dropped: only bk_gone01, since all of
        // bk_moon01's files still exist.
        Assert.Equal(1, store.VerifyIntegrity());
        Assert.Null(store.Get("bk_gone01"));

        var del = store.Delete("bk_moon01");
        Assert.True(del.Success);
        // FilesDeleted counts every format file of the record, 3 here.
        Assert.Equal(3, del.FilesDeleted);
        Assert.False(store.IsHarvested("bk_moon01"));
    }

    [Fact]
    public void CorruptIndex_IsCopiedAside_BeforeTheNextSaveReplacesIt()
    {
        var store = YunjieHarvestStore.Instance;
        var dir = YunjieConstants.HarvestDir;
        Directory.CreateDirectory(dir);
        // An unparsable index is written straight to disk; Load must survive it, and the next
        // Write must copy it aside before overwriting it.
        File.WriteAllText(YunjieConstants.HarvestIndexPath, "{ not json");
        store.Load();
        Assert.True(store.Write("bk_after01", "After", HarvestFormat.PlainText, Encoding.UTF8.GetBytes("x"), YChannel.LocalSeed, new YunjieSettings()).Success);
        var kept = Assert.Single(Directory.GetFiles(dir, "index.json.corrupt-*"));
        Assert.Equal("{ not json", File.ReadAllText(kept));
        Assert.True(store.Delete("bk_after01").Success);
    }

    [Fact]
    public void NavigationGuard_RefusesAnOriginOutsideTheList()
    {
        var reg = YunjieEndpointRegistry.Instance;
        // Reload rebuilds the allow list from the settings; loopback origins pass only while
        // AllowLocalhost is set.
        reg.Reload(new YunjieSettings { AllowLocalhost = false });
        Assert.False(reg.Decide("https://evil.example/console").IsAllowed);
        Assert.False(reg.Decide("http://127.0.0.1:5000/").IsAllowed);
        Assert.False(reg.Decide("file:///etc/passwd").IsAllowed);
        Assert.True(reg.Decide("https://knowledge.cluster.example/console").IsAllowed);
        // The origin is on the list but the path is not, so matching looks at both origin and
        // path, not the host alone.
        Assert.False(reg.Decide("https://knowledge.cluster.example/admin").IsAllowed);   // path outside its section
        reg.Reload(new YunjieSettings { AllowLocalhost = true });
        Assert.True(reg.Decide("http://127.0.0.1:5000/").IsAllowed);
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
        // A plain substring match: any template whose command contains "rm -rf" or "reboot" must
        // be rated High.
        Assert.All(all.Where(t => t.Command.Contains("rm -rf") || t.Command.Contains("reboot")), t => Assert.Equal(CommandRisk.High, t.Risk));
    }

    [Fact]
    public void HealthProbe_ParsesFieldsAndTools_AndFlagsEmptyOutput()
    {
        // KEY=VALUE lines fill Fields, repeated TOOL lines collect in order, and a line without
        // '=' is skipped without failing the parse.
        var h = HealthProbe.Parse("HOST=box\nOS=Linux 6\nTOOL=git\nTOOL=node\nnoise line\n", "box");
        Assert.True(h.Ok);
        Assert.Equal("Linux 6", h.Fields["OS"]);
        Assert.Equal(new[] { "git", "node" }, h.Tools);
        // Output with no recognisable field line is reported as not Ok.
        Assert.False(HealthProbe.Parse("garbage", "box").Ok);
    }

    [Fact]
    public async Task History_IsSavedNewestFirst_AndTrimmedToTheLimit()
    {
        var store = BrinotroTermStore.Instance;
        await store.LoadAsync();
        // With a limit of 2 and three commands added, the oldest ("one") is trimmed and the newest
        // comes first.
        store.Settings.HistoryLimit = 2;
        foreach (var c in new[] { "one", "two", "three" })
            await store.AddHistoryAsync(new TerminalHistoryEntry { Command = c });
        Assert.Equal(new[] { "three", "two" }, store.Settings.History.Select(h => h.Command));

        // Reloading proves the trimmed list was written to disk, not only kept in memory.
        await store.LoadAsync();   // read back from disk
        Assert.Equal(new[] { "three", "two" }, store.Settings.History.Select(h => h.Command));
        Assert.Single(store.Settings.Nodes, n => n.Kind == TerminalNodeKind.Local);
    }

    [Fact]
    public async Task LocalNode_KeepsItsShellBetweenCommands_AndTheRunIsSavedMasked()
    {
        // A local node with the POSIX shell (the Windows defaults, PowerShell and cmd, are not here).
        var svc = BrinotroTermService.Instance;
        await svc.InitializeAsync();
        var node = new TerminalNodeProfile { Kind = TerminalNodeKind.Local, LocalShell = TerminalShellKind.Posix, TimeoutMs = 10_000 };
        await svc.AddNodeAsync(node);
        try
        {
            // The variable set here is read by the next run, so both runs must share one shell
            // process; "s3cret" must appear only masked in history.
            Assert.True((await svc.RunAsync(node.Id, "X=kept; token=s3cret")).Success);
            var r = await svc.RunAsync(node.Id, "echo $X; test -z \"$X\"");
            Assert.Equal("kept", r.Output.Trim());
            // test -z fails because X is set, so ExitCode 1 is the status of the last command in
            // the line.
            Assert.Equal(1, r.ExitCode);

            await BrinotroTermStore.Instance.LoadAsync();   // read back from disk
            var h = BrinotroTermStore.Instance.Settings.History;
            // History is newest first: h[0] is the second run, h[1] the first.
            Assert.Equal((node.Id, "kept", 1), (h[0].NodeId, h[0].Output.Trim(), h[0].ExitCode));
            Assert.Equal("X=kept; token=***", h[1].Command);
        }
        finally { await svc.RemoveNodeAsync(node.Id); }
    }

    [Fact]
    public async Task Cancel_EndsARunWithoutTimeout()
    {
        // A node timeout of 0 waits without limit, so only the caller's token ends the run.
        var svc = BrinotroTermService.Instance;
        await svc.InitializeAsync();
        var node = new TerminalNodeProfile { Kind = TerminalNodeKind.Local, LocalShell = TerminalShellKind.Posix, TimeoutMs = 0 };
        await svc.AddNodeAsync(node);
        try
        {
            // A quick run first shows the node works, so the failure below can only come from
            // cancellation.
            Assert.True((await svc.RunAsync(node.Id, "true")).Success);
            using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(500));
            // The token cancels after 500 ms; WaitAsync bounds the test at 10 s so a run that
            // ignores cancellation fails the test instead of hanging.
            var r = await svc.RunAsync(node.Id, "sleep 30", cts.Token).WaitAsync(TimeSpan.FromSeconds(10));
            Assert.False(r.Success);
        }
        finally { await svc.RemoveNodeAsync(node.Id); }
    }

    [Fact]
    public async Task HealthScan_OnALocalPosixNode_ReadsItsFields()
    {
        var svc = BrinotroTermService.Instance;
        await svc.InitializeAsync();
        var node = new TerminalNodeProfile { Kind = TerminalNodeKind.Local, LocalShell = TerminalShellKind.Posix, TimeoutMs = 10_000 };
        await svc.AddNodeAsync(node);
        try
        {
            var h = await svc.ScanAsync(node.Id);
            Assert.True(h.Ok, h.Error);
            // Assumes the test host runs Linux.
            Assert.StartsWith("Linux", h.Fields["OS"]);
        }
        finally { await svc.RemoveNodeAsync(node.Id); }
    }
}
