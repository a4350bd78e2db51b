using BRINOTRO.TrayTool.Config;
using BRINOTRO.TrayTool.Core;
using BRINOTRO.TrayTool.TTNet;
using BRINOTRO.TrayTool.TTNet.Config;
using BRINOTRO.TrayTool.TTNet.Facade;
using BRINOTRO.TrayTool.TTNet.Plus.Signal;
using BRINOTRO.TrayTool.TTNet.Pro;
using BRINOTRO.TrayTool.TTNet.Pro.Authority;
using BRINOTRO.TrayTool.TTNet.Pro.Connection;
using BRINOTRO.TrayTool.TTNet.Registry;
using BRINOTRO.TrayTool.TTNet.Social;
using BRINOTRO.TrayTool.TTNet.Sync;
using Xunit;

namespace BRINOTRO.Tests.TTNet;

/// <summary>
/// Two instances of the program on one machine, as a user runs them: each its own facade, config folder and
/// free loopback port, multicast, SSDP, UPnP, subnet scan and the local pipe off. A dials B on 127.0.0.1
/// before each test and leaves after it. A's TTID sorts first, so A leads the cohort.
/// </summary>
public sealed class TTNetTwoInstanceTests : IClassFixture<TTNetTwoInstanceTests.Pair>, IAsyncLifetime
{
    private const string TtidA = "a0000000-0000-0000-0000-00000000000a", TtidB = "b0000000-0000-0000-0000-00000000000b";
    private readonly Pair _p;
    public TTNetTwoInstanceTests(Pair p) => _p = p;

    public sealed class Pair : IAsyncLifetime
    {
        public readonly ProgramInstance A = new(), B = new();
        public int PortA, PortB;

        public async Task InitializeAsync()
        {
            PortA = await A.RunAsync(StartAsync, TtidA);
            PortB = await B.RunAsync(StartAsync, TtidB);
        }

        public async Task DisposeAsync()
        {
            await A.RunAsync(StopAsync, 0);
            await B.RunAsync(StopAsync, 0);
        }
    }

    public async Task InitializeAsync()
    {
        Assert.True(await _p.A.RunAsync(static async port =>
        {
            await F.ConnectAsync("b", "127.0.0.1", port).WaitAsync(TimeSpan.FromSeconds(10));
            return await Loopback.WaitUntilAsync(() => F.GetConnectedPeers().Contains(TtidB));
        }, _p.PortB));
        Assert.True(await _p.B.RunAsync(static _ => Loopback.WaitUntilAsync(() => F.GetConnectedPeers().Contains(TtidA)), 0));
    }

    public async Task DisposeAsync()
    {
        await _p.A.RunAsync(static async _ => { await F.DisconnectAsync(TtidB); return 0; }, 0);
        await _p.B.RunAsync(static _ => Loopback.WaitUntilAsync(() => F.GetConnectedPeers().Count == 0), 0);
    }

    [Fact]
    public async Task FirstStart_PassesItsConfigChecks_AndKeepsTheUserSettingOnRestart()
    {
        var (core03, core04, autoTrustAfterRestart) = await _p.B.RunAsync(static async _ =>
        {
            var report = await TTNetProSelfTest.Instance.RunAllAsync().WaitAsync(TimeSpan.FromSeconds(60));
            await TTNetConfigStore.Instance.ReloadAsync(); // what the next start loads
            return (report.Items.Single(i => i.TestId == "CORE-03").Passed, report.Items.Single(i => i.TestId == "CORE-04").Passed,
                (await TTNetConfigStore.Instance.GetAsync()).Security.AutoTrustLanPeers);
        }, 0);
        Assert.True(core03);
        Assert.True(core04);
        Assert.False(autoTrustAfterRestart);
    }

    [Fact]
    public async Task Session_RecordsTheDialledPort_AndTheAcceptingSideSeesTheDisconnect()
    {
        Assert.Equal(_p.PortB, await _p.A.RunAsync(static _ => Task.FromResult(TTPeerRegistry.Instance.GetByTtid(TtidB)!.Port), 0));

        await _p.A.RunAsync(static async _ => { await F.DisconnectAsync(TtidB); return 0; }, 0);
        // B drops the session and publishes PeerDisconnected, which takes A out of B's cohort.
        Assert.True(await _p.B.RunAsync(static _ => Loopback.WaitUntilAsync(() =>
            F.GetConnectedPeers().Count == 0 && F.GetCohortMemberCount() == 1), 0));
    }

    [Fact]
    public async Task Pairing_MovesPeersThroughTheirStates_AndExactlyOneInstanceIsPrimary()
    {
        Assert.True(await _p.A.RunAsync(static _ => F.InitiatePairingAsync(TtidB, "B"), 0));
        Assert.True(await _p.A.RunAsync(static _ => Loopback.WaitUntilAsync(() => State(TtidB) == TTNodeState.Pairing), 0));
        Assert.True(await _p.B.RunAsync(static _ => Loopback.WaitUntilAsync(() => State(TtidA) == TTNodeState.Pairing), 0));

        // Each side saves the session key with DPAPI (Windows only) and then marks the peer Paired, as done here.
        var onlineAndPrimary = new List<(bool, bool)>();
        foreach (var (side, peer) in new[] { (_p.A, TtidB), (_p.B, TtidA) })
            onlineAndPrimary.Add(await side.RunAsync(static async peer =>
            {
                await TTPeerRegistry.Instance.TransitionStateAsync(peer, TTNodeState.Paired, "pairing complete");
                return (await Loopback.WaitUntilAsync(() => State(peer) == TTNodeState.Online), EnvironmentParamSyncService.Instance.IAmPrimary());
            }, peer));
        Assert.Equal(new[] { (true, true), (true, false) }, onlineAndPrimary);

        await _p.A.RunAsync(static async _ => { await F.DisconnectAsync(TtidB); return 0; }, 0);
        Assert.True(await _p.A.RunAsync(static _ => Loopback.WaitUntilAsync(() => State(TtidB) == TTNodeState.Offline), 0));
        Assert.True(await _p.B.RunAsync(static _ => Loopback.WaitUntilAsync(() =>
            State(TtidA) == TTNodeState.Offline && EnvironmentParamSyncService.Instance.IAmPrimary()), 0));
    }

    [Fact]
    public async Task Cohort_AuthorityLockOnA_IsSeenOnB_AndReleased()
    {
        await _p.A.RunAsync(static async _ =>
        {
            Assert.True(await Loopback.WaitUntilAsync(() => F.GetCohortMemberCount() == 2));
            TTAuthorityManager.Instance.ManualLock();
            return 0;
        }, 0);
        Assert.True(await _p.B.RunAsync(static _ => Loopback.WaitUntilAsync(() => TTAuthorityManager.Instance.Current.AuthorityTtid == TtidA), 0));

        await _p.A.RunAsync(static _ => { TTAuthorityManager.Instance.ReleaseAuthority(); return Task.FromResult(0); }, 0);
        Assert.True(await _p.B.RunAsync(static _ => Loopback.WaitUntilAsync(() => string.IsNullOrEmpty(TTAuthorityManager.Instance.Current.AuthorityTtid)), 0));
    }

    [Fact]
    public async Task CohortParamSync_ClickThroughSetOnA_IsAppliedOnB()
    {
        await _p.A.RunAsync(static async _ =>
        {
            Assert.True(await Loopback.WaitUntilAsync(() => F.IsCohortActive));
            await Task.Delay(1000); // past the full syncs both sides send half a second after joining
            // As the settings window does: the config changes, then the cohort is told.
            ConfigurationManager.Instance.Current.UnityUserSettings.GlobalClickThrough = true;
            TTNetCohortParamSyncService.Instance.NotifyClickThroughChanged(true);
            return 0;
        }, 0);
        Assert.True(await _p.B.RunAsync(static _ => Loopback.WaitUntilAsync(() =>
            ConfigurationManager.Instance.Current.UnityUserSettings.GlobalClickThrough), 0));
    }

    [Fact]
    public async Task ProServices_PathHealthProbesThePeer_AndTheFollowerJoinsTheLeadersHub()
    {
        Assert.True(await _p.B.RunAsync(static port => Loopback.WaitUntilAsync(() =>
            TTNetSignalHub.Instance.ClientIsConnected && TTNetSignalHub.Instance.ClientLeaderPort == port + 1), _p.PortA));
        Assert.True(await _p.A.RunAsync(static _ => Loopback.WaitUntilAsync(() =>
            TTNetSignalHub.Instance.Role == SignalHubRole.Server && TTNetSignalHub.Instance.ServerClientCount == 1), 0));
        // The monitor probes after its 15 s warm-up.
        Assert.True(await _p.A.RunAsync(static _ => Loopback.WaitUntilAsync(() =>
            TTNetProPathHealthMonitor.Instance.GetSnapshot(TtidB)?.LastRttMs >= 0, 30_000), 0));
    }

    private static TTNetFacade F => TTNetFacade.Instance;

    private static TTNodeState? State(string ttid) => TTPeerRegistry.Instance.GetByTtid(ttid)?.State;

    /// <summary>A first start: the config file is created, set as the user would, and the facade started.</summary>
    private static async Task<int> StartAsync(string ttid)
    {
        _ = Constants.AppDataDir; // this instance's folders are resolved now, while they are the process's
        await TTNetConfigStore.Instance.UpdateAsync(c =>
        {
            c.LocalTtid = ttid;
            TTNetFacadeTests.KeepToLoopback(c);
            c.Pro.Health.HealthProbeIntervalMs = 1000;
        });
        await F.StartAsync();
        Assert.Equal(TTNetStatus.Ready, F.Status);
        return F.ListenPort;
    }

    private static async Task<int> StopAsync(int _)
    {
        await F.StopAsync();
        return 0;
    }
}
