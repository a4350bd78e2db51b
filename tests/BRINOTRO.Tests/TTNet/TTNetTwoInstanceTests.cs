using BRINOTRO.TrayTool.Config;
using BRINOTRO.TrayTool.Core;
using BRINOTRO.TrayTool.TTNet;
using BRINOTRO.TrayTool.TTNet.Config;
using BRINOTRO.TrayTool.TTNet.Events;
using BRINOTRO.TrayTool.TTNet.Facade;
using BRINOTRO.TrayTool.TTNet.Plus.Relay;
using BRINOTRO.TrayTool.TTNet.Plus.Signal;
using BRINOTRO.TrayTool.TTNet.Pro;
using BRINOTRO.TrayTool.TTNet.Pro.Authority;
using BRINOTRO.TrayTool.TTNet.Pro.Connection;
using BRINOTRO.TrayTool.TTNet.Registry;
using BRINOTRO.TrayTool.TTNet.Security;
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
            PortA = await A.RunAsync(StartAsync, (TtidA, false));
            PortB = await B.RunAsync(StartAsync, (TtidB, false));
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
    public async Task FirstStart_PassesItsConfigChecks_TheLeaderRunsTheRelay_AndKeepsTheUserSettingOnRestart()
    {
        var (core03, core04, relayOnLeader, autoTrustAfterRestart) = await _p.A.RunAsync(static async _ =>
        {
            Assert.True(await Loopback.WaitUntilAsync(() => F.IsLocalSessionLeader && F.GetCohortMemberCount() == 2));
            var report = await TTNetProSelfTest.Instance.RunAllAsync().WaitAsync(TimeSpan.FromSeconds(60));
            await TTNetConfigStore.Instance.ReloadAsync(); // what the next start loads
            bool Passed(string id) => report.Items.Single(i => i.TestId == id).Passed;
            return (Passed("CORE-03"), Passed("CORE-04"), Passed("S2-05"), (await TTNetConfigStore.Instance.GetAsync()).Security.AutoTrustLanPeers);
        }, 0);
        Assert.True(core03);
        Assert.True(core04);
        Assert.True(relayOnLeader); // elected after start, the leader starts its relay server
        Assert.False(autoTrustAfterRestart);
    }

    [Fact]
    public async Task Session_RecordsTheDialledPort_AndTheAcceptingSideSeesTheDisconnect_TheRelayServerFollowsTheLead()
    {
        Assert.Equal(_p.PortB, await _p.A.RunAsync(static _ => Task.FromResult(TTPeerRegistry.Instance.GetByTtid(TtidB)!.Port), 0));

        await _p.A.RunAsync(static async _ => { await F.DisconnectAsync(TtidB); return 0; }, 0);
        // B drops the session and publishes PeerDisconnected, which takes A out of B's cohort: alone, B leads.
        Assert.True(await _p.B.RunAsync(static _ => Loopback.WaitUntilAsync(() =>
            F.GetConnectedPeers().Count == 0 && F.GetCohortMemberCount() == 1 && TTNetRelayService.Instance.IsRelayServerRunning), 0));
        await InitializeAsync(); // A is back and leads again
        Assert.True(await _p.B.RunAsync(static _ => Loopback.WaitUntilAsync(() =>
            F.SessionLeaderTtid == TtidA && !TTNetRelayService.Instance.IsRelayServerRunning), 0));
    }

    [Fact]
    public async Task Pairing_MovesPeersThroughTheirStates_AndExactlyOneInstanceIsPrimary()
    {
        // A wrong PIN typed on A ends the first pairing: each side takes the other back to Discovered.
        Assert.True(await _p.A.RunAsync(static async _ =>
        {
            var asked = new TaskCompletionSource();
            using var sub = TTNetEventBus.Instance.Subscribe<PairingRequestedEvent>(e => asked.TrySetResult());
            Assert.True(await F.InitiatePairingAsync(TtidB, "B"));
            await asked.Task.WaitAsync(TimeSpan.FromSeconds(10)); // A shows the PIN and waits for the user
            var pin = TTPairingService.Instance.GetDisplayPin(TtidB);
            await F.ConfirmPairingAsync(TtidB, true, pin == "000000" ? "111111" : "000000");
            return await Loopback.WaitUntilAsync(() => State(TtidB) == TTNodeState.Discovered);
        }, 0));
        Assert.True(await _p.B.RunAsync(static _ => Loopback.WaitUntilAsync(() => State(TtidA) == TTNodeState.Discovered), 0));

        // B's user turns the request down, then A's user types the right PIN: B refuses, and A is told so.
        await _p.A.RunAsync(static async _ =>
        {
            var asked = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            using var sub = TTNetEventBus.Instance.Subscribe<PairingRequestedEvent>(e => asked.TrySetResult());
            Assert.True(await F.InitiatePairingAsync(TtidB, "B"));
            await asked.Task.WaitAsync(TimeSpan.FromSeconds(10));
            return 0;
        }, 0);
        await _p.B.RunAsync(static async _ => { await F.ConfirmPairingAsync(TtidA, false); return 0; }, 0);
        Assert.Equal("REMOTE_REJECTED", await _p.A.RunAsync(static async _ =>
        {
            var failed = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            using var sub = TTNetEventBus.Instance.Subscribe<PairingFailedEvent>(e => failed.TrySetResult(e.ReasonCode));
            await F.ConfirmPairingAsync(TtidB, true, TTPairingService.Instance.GetDisplayPin(TtidB));
            return await failed.Task.WaitAsync(TimeSpan.FromSeconds(30));
        }, 0));
        Assert.True(await _p.A.RunAsync(static _ => Loopback.WaitUntilAsync(() => State(TtidB) == TTNodeState.Discovered), 0));
        Assert.True(await _p.B.RunAsync(static _ => Loopback.WaitUntilAsync(() => State(TtidA) == TTNodeState.Discovered), 0));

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

        // Under the majority policy, in a cohort of two, A's change is the one vote there is.
        var policy = await _p.B.RunAsync(static policy =>
        {
            var old = ConfigurationManager.Instance.Current.CohortSync.SyncPolicy;
            ConfigurationManager.Instance.Current.CohortSync.SyncPolicy = policy;
            return Task.FromResult(old);
        }, "majority");
        await _p.A.RunAsync(static _ =>
        {
            ConfigurationManager.Instance.Current.UnityUserSettings.GlobalClickThrough = false;
            TTNetCohortParamSyncService.Instance.NotifyClickThroughChanged(false);
            return Task.FromResult(0);
        }, 0);
        bool appliedByMajority = await _p.B.RunAsync(static _ => Loopback.WaitUntilAsync(() =>
            !ConfigurationManager.Instance.Current.UnityUserSettings.GlobalClickThrough, 5000), 0);
        await _p.B.RunAsync(static policy => { ConfigurationManager.Instance.Current.CohortSync.SyncPolicy = policy; return Task.FromResult(0); }, policy);
        Assert.True(appliedByMajority);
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

    [Fact]
    public async Task LocalPipe_TheInstanceStartedSecond_DialsTheFirst()
    {
        // Two more instances with the local pipe on (a socket under this run's temp folder) and every other discovery off.
        var (c, d) = (new ProgramInstance(), new ProgramInstance());
        try
        {
            await c.RunAsync(StartAsync, (TtidA, true));
            await d.RunAsync(StartAsync, (TtidB, true));
            Assert.True(await d.RunAsync(static _ => Loopback.WaitUntilAsync(() => F.GetConnectedPeers().Contains(TtidA)), 0));
            Assert.True(await c.RunAsync(static _ => Loopback.WaitUntilAsync(() => F.GetConnectedPeers().Contains(TtidB)), 0));
        }
        finally
        {
            await d.RunAsync(StopAsync, 0);
            await c.RunAsync(StopAsync, 0);
        }
    }

    [Fact]
    public async Task ConfigFile_WhoseUpgradeCannotBeWritten_KeepsItsTtidForTheNextStart()
    {
        Assert.Equal(TtidA, await new ProgramInstance().RunAsync(static async _ =>
        {
            // An older file, as an earlier version left it; its upgrade is written back, and that write fails once.
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BRINOTRO", "TrayTool", "ttnet_config.json");
            Directory.CreateDirectory(path + ".tmp");
            await File.WriteAllTextAsync(path, $$"""{ "configVersion": "1.0", "localTtid": "{{TtidA}}" }""");
            await Assert.ThrowsAnyAsync<Exception>(() => TTNetConfigStore.Instance.GetAsync());
            Directory.Delete(path + ".tmp");
            return (await TTNetConfigStore.Instance.GetAsync()).LocalTtid;
        }, 0));
    }

    private static TTNetFacade F => TTNetFacade.Instance;

    private static TTNodeState? State(string ttid) => TTPeerRegistry.Instance.GetByTtid(ttid)?.State;

    /// <summary>A first start: the config file is created, set as the user would, and the facade started.</summary>
    private static async Task<int> StartAsync((string Ttid, bool LocalPipe) me)
    {
        _ = Constants.AppDataDir; // this instance's folders are resolved now, while they are the process's
        await TTNetConfigStore.Instance.UpdateAsync(c =>
        {
            c.LocalTtid = me.Ttid;
            TTNetFacadeTests.KeepToLoopback(c);
            c.Discovery.LocalPipeEnabled = me.LocalPipe;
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
