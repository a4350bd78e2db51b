/*
 * Drives the process-wide TT-Net facade against a loopback WebSocket peer that plays a second
 * instance. Before each test, InitializeAsync starts the facade once (kept to loopback), starts
 * the peer's listener, dials it and answers the facade's Hello so the peer's ttid becomes a
 * connected session. After each test, DisposeAsync drops that session and closes the peer. Frames
 * are matched by their numeric "type": the peer records every JSON document it receives, and
 * WaitForAsync takes out the first one of a given type. The facade, event bus, registry and config
 * store are singletons, so authority, active preset and config changes made by one test stay in
 * place for the tests after it.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BRINOTRO.TrayTool.TTNet;
using BRINOTRO.TrayTool.TTNet.Config;
using BRINOTRO.TrayTool.TTNet.Discovery;
using BRINOTRO.TrayTool.TTNet.Events;
using BRINOTRO.TrayTool.TTNet.Facade;
using BRINOTRO.TrayTool.TTNet.Pro;
using BRINOTRO.TrayTool.TTNet.Pro.Authority;
using BRINOTRO.TrayTool.TTNet.Pro.Co;
using BRINOTRO.TrayTool.TTNet.Pro.Discovery;
using BRINOTRO.TrayTool.TTNet.Registry;
using BRINOTRO.TrayTool.TTNet.Security;
using BRINOTRO.TrayTool.TTNet.Social;
using Xunit;

namespace BRINOTRO.Tests.TTNet;

/// <summary>
/// The facade and the services it joins are process-wide singletons, so the second instance is played
/// by <see cref="LoopbackPeer"/>: a WebSocket endpoint on 127.0.0.1 speaking the TT-Net wire format.
/// The facade keeps its config in the test run's config folder (TestEnvironment) and listens on a free loopback port.
/// </summary>
public sealed class TTNetFacadeTests : IAsyncLifetime
{
    /// <summary>
    /// Fixed ttid for the peer; the environment test depends on it sorting after the facade's own
    /// ttid.
    /// </summary>
    private const string PeerTtid = "peer-b-0000-0000-0000-000000000001";
    /// <summary>
    /// xUnit builds a new class instance for each test, so every test gets a fresh peer with its
    /// own listener and port.
    /// </summary>
    private readonly LoopbackPeer _peer = new(PeerTtid);
    private static TTNetFacade F => TTNetFacade.Instance;

    public async Task InitializeAsync()
    {
        // The facade stays Ready across tests, so only the first test in the run writes the
        // loopback config and starts it; later tests reuse that port and config.
        if (F.Status != TTNetStatus.Ready)
        {
            // AQC evaluates each second (its shortest period), so its test waits seconds, not tens of seconds.
            await TTNetConfigStore.Instance.UpdateAsync(c => { KeepToLoopback(c); c.Pro.Aqc.EvaluationIntervalMs = 1000; }).WaitAsync(TimeSpan.FromSeconds(10));
            // WaitAsync turns a hung start into a TimeoutException after 10 s, so the test fails
            // instead of blocking the run.
            await F.StartAsync().WaitAsync(TimeSpan.FromSeconds(10));
        }
        Assert.Equal(TTNetStatus.Ready, F.Status);
        _peer.Start();
        // The peer's listener only answers under the /ttnet/ path, so this succeeds only if the
        // facade dials that path on the given host and port.
        await F.ConnectAsync("probe-b", "127.0.0.1", _peer.Port).WaitAsync(TimeSpan.FromSeconds(10));
        // Type 1 is the facade's Hello; its srcTtid must carry the facade's own LocalTtid.
        var hello = await _peer.WaitForAsync(1);
        Assert.Equal(F.LocalTtid, hello.GetProperty("srcTtid").GetString());
        // Type 2 answers the Hello with the peer's ttid, display name and port; this reply is what
        // registers the peer with the facade.
        await _peer.SendAsync(2, new { ttid = PeerTtid, displayName = "Peer B", ttNetPort = _peer.Port, ttNetVer = 1 });
        // Polls at most 50 × 50 ms = 2.5 s without asserting; a test that needs the session fails
        // at its own first assertion instead.
        for (int i = 0; i < 50 && !F.GetConnectedPeers().Contains(PeerTtid); i++) await Task.Delay(50);
    }

    /// <summary>A free loopback port; LAN discovery off. Pro parts start, but none sends multicast/SSDP or scans a subnet; the self-test races a closed loopback port.</summary>
    internal static void KeepToLoopback(TTNetConfig c)
    {
        // A new free port on each start keeps the listener off any port already bound in this
        // process.
        c.Advanced.ListenPort = Loopback.FreePort();
        c.Discovery.MdnsEnabled = false;
        c.Discovery.LocalPipeEnabled = false;
        c.Security.AutoTrustLanPeers = false;
        c.Pro.Connection.UpnpMappingEnabled = false;
        // The self-test's "unreachable" target is a loopback port that was free when it was
        // picked, so the race ends locally without touching any other host.
        c.Pro.Connection.SelfTestUnreachableIp = "127.0.0.1";
        c.Pro.Connection.SelfTestUnreachablePort = Loopback.FreePort();
        c.Pro.Discovery.SsdpEnabled = false;
        c.Pro.Discovery.AdaptiveScanEnabled = false;
    }

    public async Task DisposeAsync()
    {
        // Disconnecting before the peer is disposed lets the facade close its side while the
        // peer's socket still exists.
        await F.DisconnectAsync(PeerTtid);
        await _peer.DisposeAsync();
    }

    [Fact]
    public async Task ManualPeer_Connects_ReceivesDirectMessage_AndDisconnects()
    {
        Assert.Contains(PeerTtid, F.GetConnectedPeers());
        // The display name comes from the peer's Hello reply sent during InitializeAsync.
        Assert.Equal("Peer B", BRINOTRO.TrayTool.TTNet.Registry.TTPeerRegistry.Instance.GetByTtid(PeerTtid)?.DisplayName);

        // Type 70 carries an arbitrary body; the facade passes the serialized string through, and
        // the peer reads the body as it was built here.
        await F.SendDirectAsync(PeerTtid, JsonSerializer.Serialize(new { type = 70, srcTtid = F.LocalTtid, body = new { hi = "there" } }));
        var direct = await _peer.WaitForAsync(70);
        Assert.Equal("there", direct.GetProperty("body").GetProperty("hi").GetString());

        // Peer B says Hello, listing a virtual adapter's address beside its own: the address the session runs on is kept.
        await _peer.SendAsync(1, new { ttid = PeerTtid, displayName = "Peer B", ttNetPort = _peer.Port, ipAddresses = new[] { "10.0.4.211", "127.0.0.1" } });
        await _peer.WaitForAsync(2); // HelloAck
        // Of the two addresses listed, the one the WebSocket session actually uses is the one the
        // registry keeps.
        Assert.Equal("127.0.0.1", BRINOTRO.TrayTool.TTNet.Registry.TTPeerRegistry.Instance.GetByTtid(PeerTtid)?.IpAddress);

        await F.DisconnectAsync(PeerTtid);
        await _peer.WaitForAsync(3); // Goodbye
        Assert.DoesNotContain(PeerTtid, F.GetConnectedPeers());
        // Once the session is gone, sending to that ttid throws InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => F.SendDirectAsync(PeerTtid, "{}"));
    }

    [Fact]
    public async Task Connect_ToClosedPort_Fails()
    {
        // Nothing listens on a freshly picked free port, so the refused connect surfaces as
        // IOException and no session is left under the name.
        await Assert.ThrowsAsync<IOException>(() => F.ConnectAsync("closed", "127.0.0.1", Loopback.FreePort()));
        Assert.DoesNotContain("closed", F.GetConnectedPeers());
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Pairing_ConfirmsWithRightPin_RejectsWrongPin_AndFailsWhenNoCompleteComes(bool rightPin)
    {
        var failed = new TaskCompletionSource<PairingFailedEvent>();
        // Subscribing before the pairing starts means the failure event cannot be missed;
        // TrySetResult keeps only the first event, and disposing the subscription ends it with the
        // test.
        using var sub = TTNetEventBus.Instance.Subscribe<PairingFailedEvent>(e => failed.TrySetResult(e));

        var pin = await StartPairingAndAnswerPinAsync();
        // Any six-digit value different from the real PIN serves as the wrong one; for example, a
        // PIN of "000000" gives "111111".
        var typed = rightPin ? pin : (pin == "000000" ? "111111" : "000000");
        await F.ConfirmPairingAsync(PeerTtid, true, typed);
        // Type 32 is the confirm frame; it is sent with either PIN, and its confirmed flag tells
        // whether the typed PIN matched.
        var confirm = (await _peer.WaitForAsync(32)).GetProperty("body");
        Assert.Equal(rightPin, confirm.GetProperty("confirmed").GetBoolean());
        // Peer B never sends PairingComplete: 10 s after the accepted confirm, that pairing fails too.
        var reason = (await failed.Task.WaitAsync(TimeSpan.FromSeconds(rightPin ? 15 : 5))).ReasonCode;
        Assert.Equal(rightPin ? "TIMEOUT" : "USER_REJECTED", reason);
    }

    [Fact]
    public async Task Pairing_RefusedAfterTheSessionDropped_StillFails_AndThePeerIsDiscoveredAgain()
    {
        var failed = new TaskCompletionSource<PairingFailedEvent>();
        using var sub = TTNetEventBus.Instance.Subscribe<PairingFailedEvent>(e => failed.TrySetResult(e));

        await StartPairingAndAnswerPinAsync();
        await F.DisconnectAsync(PeerTtid); // the refusal below can no longer be sent
        // The refusal is still published as a failure even though the frame has no session to go
        // out on.
        await F.ConfirmPairingAsync(PeerTtid, false);
        Assert.Equal("USER_REJECTED", (await failed.Task.WaitAsync(TimeSpan.FromSeconds(5))).ReasonCode);
        // A failed pairing puts the peer's registry state back to Discovered.
        Assert.True(await Loopback.WaitUntilAsync(() => TTPeerRegistry.Instance.GetByTtid(PeerTtid)?.State == TTNodeState.Discovered));
    }

    /// <summary>The facade starts a pairing and peer B answers; returns the PIN the facade shows.</summary>
    private async Task<string> StartPairingAndAnswerPinAsync()
    {
        Assert.True(await F.InitiatePairingAsync(PeerTtid, "Peer B"));
        // Type 30 is the pairing request; it carries the facade's ephemeral ECDH public key.
        var request = (await _peer.WaitForAsync(30)).GetProperty("body");

        // Peer B answers as a responder does: ECDH, then the PIN hash under the shared key.
        using var keys = TTKeyExchange.CreateEphemeralKeyPair();
        using var remote = TTKeyExchange.ImportRemoteEcdh(request.GetProperty("pubKeyBase64").GetString()!);
        // The peer's side of the ECDH; the PIN and the pin hash below both come from this key, so
        // they match the facade's only if both sides derive the same key.
        var sessionKey = TTKeyExchange.DeriveSessionKey(keys, remote.PublicKey, PeerTtid, F.LocalTtid);
        using var hmac = new HMACSHA256(sessionKey);
        // An HMAC over a fixed label and both ttids; the facade can recompute it to check that the
        // peer holds the same session key.
        var pinHash = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes($"brinotro-pin-verify|{PeerTtid}|{F.LocalTtid}")));
        // Type 31 is the responder's answer: its public key, a nonce and the pin hash.
        await _peer.SendAsync(31, new { responderTtid = PeerTtid, pubKeyBase64 = TTKeyExchange.ExportPublicKeyBase64(keys), nonce = "n", pinHash });

        var pin = TTKeyExchange.DerivePin(sessionKey);
        // The facade shows its PIN after handling the answer, so this polls up to 50 × 20 ms = 1 s
        // for it.
        for (int i = 0; i < 50 && TTPairingService.Instance.GetDisplayPin(PeerTtid) == null; i++) await Task.Delay(20);
        Assert.Equal(pin, TTPairingService.Instance.GetDisplayPin(PeerTtid));
        return pin;
    }

    [Fact]
    public async Task Pairing_LeftUnanswered_FailsAfterItsTimeout_AndThePeerIsDiscoveredAgain()
    {
        var failed = new TaskCompletionSource<PairingFailedEvent>();
        using var sub = TTNetEventBus.Instance.Subscribe<PairingFailedEvent>(e => failed.TrySetResult(e));

        Assert.True(await F.InitiatePairingAsync(PeerTtid, "Peer B"));
        // The request is consumed, and nothing is sent back, so the pairing stays in the Pairing
        // state.
        await _peer.WaitForAsync(30); // Peer B never sends its PIN
        Assert.Equal(TTNodeState.Pairing, TTPeerRegistry.Instance.GetByTtid(PeerTtid)?.State);

        // 40 s covers the 30 s wait for the PIN plus some scheduling slack.
        Assert.Equal("TIMEOUT", (await failed.Task.WaitAsync(TimeSpan.FromSeconds(40))).ReasonCode); // 30 s to get the PIN
        Assert.True(await Loopback.WaitUntilAsync(() => TTPeerRegistry.Instance.GetByTtid(PeerTtid)?.State == TTNodeState.Discovered));
    }

    [Fact]
    public async Task ParamSync_FromPeer_IsPublishedWithItsValues()
    {
        var got = new TaskCompletionSource<ParamSyncReceivedEvent>();
        using var sub = TTNetEventBus.Instance.Subscribe<ParamSyncReceivedEvent>(e => { if (e.SrcTtid == PeerTtid) got.TrySetResult(e); });

        // Type 102 is ParamSync; a JSON number such as 0.25 arrives in Params as a double, which
        // is why it equals 0.25 below.
        await _peer.SendAsync(102, new { scope = "mandatory", items = new { env_background = "beach", posX = 0.25 } });

        var e = await got.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal("mandatory", e.SyncMode);
        Assert.Equal("beach", e.Params["env_background"]);
        Assert.Equal(0.25, e.Params["posX"]);
    }

    [Fact]
    public async Task ScenePresets_EightBuiltinsLoad_UserPresetIsSavedAndApplied()
    {
        var store = ScenePresetStore.Instance;
        await store.EnsureLoadedAsync();
        // Exactly eight built-in presets, all flagged built-in; saving one as a user preset throws
        // ArgumentException.
        Assert.Equal(8, store.GetBuiltins().Count);
        Assert.All(store.GetBuiltins(), p => Assert.True(p.IsBuiltin));
        await Assert.ThrowsAsync<ArgumentException>(() => store.SaveUserPresetAsync(store.GetBuiltins()[0]));

        // As the preset window does: clone a built-in, edit it, save. One slot per instance already online,
        // so applying it neither launches nor shuts down an instance.
        var preset = store.GetBuiltins()[0].DeepClone("Mine");
        preset.Environment.Background = "beach";
        // The local instance plus each peer that is Online or Paired; with the connected peer this
        // is normally 2 slots.
        int online = 1 + BRINOTRO.TrayTool.TTNet.Registry.TTPeerRegistry.Instance.GetAll()
            .Count(n => n.State is TTNodeState.Online or TTNodeState.Paired);
        preset.Positions = Enumerable.Range(0, online).Select(_ => new PositionSlotPreset()).ToList();
        Assert.True(await store.SaveUserPresetAsync(preset));
        // User presets are written to scene_presets.json in the app data folder.
        Assert.Contains("Mine", await File.ReadAllTextAsync(Path.Combine(BRINOTRO.TrayTool.Core.Constants.AppDataDir, "scene_presets.json")));

        // Applied as the tray menu does: the peer is told, the environment goes out, the preset becomes active.
        Assert.True(await MultiInstanceLauncher.Instance.ActivatePresetAsync(preset.Id));
        Assert.Equal(preset.Id, (await _peer.WaitForAsync(72)).GetProperty("body").GetProperty("presetId").GetString());
        var env = EnvironmentParamSyncService.Instance;
        // The primary broadcasts the environment as a ParamSync (102); a secondary sends it to the
        // primary as a change request (73).
        var bg = env.IAmPrimary()
            ? (await _peer.WaitForAsync(102)).GetProperty("body").GetProperty("items").GetProperty(EnvironmentParamSyncService.KeyBackground)
            : (await _peer.WaitForAsync(73)).GetProperty("body").GetProperty("Background");
        Assert.Equal("beach", bg.GetString());
        // The store records the applied preset as active, and that stays in place for later tests.
        Assert.Equal(preset.Id, store.ActivePresetId);
    }

    [Fact]
    public async Task EnvChangeRequest_FromSecondary_IsAppliedAndBroadcastByThePrimary()
    {
        var env = EnvironmentParamSyncService.Instance;
        // The facade is primary here because it holds the lower ttid.
        Assert.True(env.IAmPrimary()); // the lowest ttid leads; the peer's "peer-b-..." sorts after a hex id
        // Type 73 is the environment change request a secondary sends to the primary.
        await _peer.SendAsync(73, new { Background = "forest", TimeOfDay = "night", WeatherEffect = "rain", RequesterTtid = PeerTtid, RequestId = "r1" });
        var items = (await _peer.WaitForAsync(102)).GetProperty("body").GetProperty("items");
        Assert.Equal("forest", items.GetProperty(EnvironmentParamSyncService.KeyBackground).GetString());
        // The primary applies the request locally as well as broadcasting it.
        Assert.Equal(("forest", "night", "rain"), (env.GetCurrent().Background, env.GetCurrent().TimeOfDay, env.GetCurrent().WeatherEffect));
    }

    [Fact]
    public async Task Authority_LocalLock_YieldsToNewerPeerClaim_AndClearsOnPeerRelease()
    {
        var auth = TTAuthorityManager.Instance;
        // ManualLock makes the facade the authority; its epoch is captured so the peer's claim can
        // be newer.
        auth.ManualLock();
        Assert.True(auth.IsLocalAuthority);
        long epoch = auth.Current.Epoch;

        // A claim at epoch + 1 is newer than the local lock, so the local side yields to the peer.
        await SendClaimAsync(1, new AuthorityClaimBody { AuthorityTtid = PeerTtid, Epoch = epoch + 1, Reason = (int)AuthReason.ManualLock });
        for (int i = 0; i < 50 && auth.Current.AuthorityTtid != PeerTtid; i++) await Task.Delay(20);
        Assert.Equal(PeerTtid, auth.Current.AuthorityTtid);
        Assert.False(auth.IsLocalAuthority);

        // The same epoch with no reason and the "release" hint clears the authority instead of
        // moving it.
        await SendClaimAsync(2, new AuthorityClaimBody { AuthorityTtid = PeerTtid, Epoch = epoch + 1, Reason = (int)AuthReason.None, Hint = "release" });
        for (int i = 0; i < 50 && auth.Current.AuthorityTtid == PeerTtid; i++) await Task.Delay(20);
        Assert.True(string.IsNullOrEmpty(auth.Current.AuthorityTtid));
    }

    [Fact]
    public async Task Migration_ProposeReadySnapshotCommit_Completes()
    {
        var done = new TaskCompletionSource<MigrationCompletedEvent>();
        using var sub = TTNetEventBus.Instance.Subscribe<MigrationCompletedEvent>(e => done.TrySetResult(e));
        // The collector as TTNetIpcBridge sets it: the last snapshot Unity pushed.
        F.UnitySnapshotCollector = () => Task.FromResult<StateSnapshotBody?>(new() { CharacterName = "Rin", Params = { ["scale"] = 1.25 } });
        try
        {
            var migId = await F.MigrateCharacterToAsync(PeerTtid, 1, 0.25f, 0.75f, "walk");
            // Type 40 is the proposal; it carries the id returned by the call and the target
            // screen index passed as the second argument.
            var proposal = (await _peer.WaitForAsync(40)).GetProperty("body");
            Assert.Equal(migId, proposal.GetProperty("migId").GetString());
            Assert.Equal(1, proposal.GetProperty("dstScreenIdx").GetInt32());

            // Type 41 is the ready ack; receiving it makes the facade send its state snapshot as
            // type 43.
            await _peer.SendAsync(41, new MigrationReadyAckBody { MigrationId = migId!, DstTtid = PeerTtid });
            var snap = JsonSerializer.Deserialize<StateSnapshotBody>((await _peer.WaitForAsync(43)).GetProperty("body").GetRawText())!;
            Assert.Equal("Rin", snap.CharacterName);
            // The receiver verifies the checksum over the params as it got them.
            var sum = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(snap.Params)))).ToLowerInvariant()[..16];
            Assert.Equal(sum, snap.Checksum);

            // Type 44 is the commit; it completes the migration and publishes the success event
            // with both ttids.
            await _peer.SendAsync(44, new MigrationCommitBody { MigrationId = migId!, DstTtid = PeerTtid });
            var completed = await done.Task.WaitAsync(TimeSpan.FromSeconds(5));
            Assert.True(completed.Success);
            Assert.Equal((F.LocalTtid, PeerTtid), (completed.SrcTtid, completed.DstTtid));
        }
        finally { F.UnitySnapshotCollector = null; }
    }

    [Fact]
    public async Task LanTest_ReportsTheConnectedPeerOnLoopback()
    {
        // The report is a Markdown table with one row per peer; the connected peer's row shows its
        // name, loopback address, port and a check mark.
        var report = await TTLanTestService.Instance.RunTestAsync().WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Contains($"| Peer B | 127.0.0.1:{_peer.Port} | ✅ |", report);
    }

    [Fact]
    public async Task ProSelfTest_ReturnsItsReport()
    {
        var report = await TTNetProSelfTest.Instance.RunAllAsync().WaitAsync(TimeSpan.FromSeconds(60));
        // The self-test yields 18 items, and the report's Passed count equals the items marked
        // passed.
        Assert.Equal(18, report.Items.Count);
        Assert.Equal(report.Items.Count(i => i.Passed), report.Passed);
        // The loopback probe reaches the facade's own listener; the RTT window keeps its rules.
        Assert.Contains("connected=True", report.Items.Single(i => i.TestId == "S2-03").Detail);
        Assert.True(report.Items.Single(i => i.TestId == "S3-02").Passed);
        Assert.True(report.Items.Single(i => i.TestId == "S2-06").Passed); // the loopback candidate wins the race
    }

    [Fact]
    public async Task Aqc_ThrottlesTheRelayWhileQualityIsPoor_AndPutsTheUserLimitsBackWhenItRecovers()
    {
        var aqc = TTNetAqcService.Instance;
        // The peer status service publishes the session's own level too, so the test tells its level again while it waits.
        bool At(PeerStatusLevel level, bool throttled)
        {
            // Publishing again on each poll outweighs the session's own status updates, which
            // could otherwise set the level back.
            TTNetEventBus.Instance.Publish(new TTNetPeerStatusChangedEvent(1, level, level.ToString()));
            return aqc.IsRelayThrottled == throttled;
        }
        async Task<(int, int)> Limits() { var r = (await TTNetConfigStore.Instance.GetAsync()).Pro.Relay; return (r.RelayBandwidthLimitMbps, r.MaxConcurrentSessions); }

        Assert.True(await Loopback.WaitUntilAsync(() => At(PeerStatusLevel.Excellent, false)));
        // Sets the user limits to 50 Mbps and 8 sessions, and the limits AQC applies while
        // throttling to 5 and 2.
        await TTNetConfigStore.Instance.UpdateAsync(c => (c.Pro.Relay.RelayBandwidthLimitMbps, c.Pro.Relay.MaxConcurrentSessions,
            c.Pro.Relay.AqcBandwidthLimitMbps, c.Pro.Relay.AqcMaxSessionsOverride) = (50, 8, 5, 2));
        Assert.True(await Loopback.WaitUntilAsync(() => At(PeerStatusLevel.Poor, true)));
        // While throttled, the relay config holds the AQC values in place of the user's.
        Assert.Equal((5, 2), await Limits());
        Assert.True(await Loopback.WaitUntilAsync(() => At(PeerStatusLevel.Excellent, false)));
        Assert.Equal((50, 8), await Limits());
        // Sets the AQC values back to zero so tests that run later do not start with them set.
        await TTNetConfigStore.Instance.UpdateAsync(c => (c.Pro.Relay.AqcBandwidthLimitMbps, c.Pro.Relay.AqcMaxSessionsOverride) = (0, 0));
    }

    [Fact]
    public async Task ProDiscoveryEngine_StartedWithTheFacade_TakesDiscoveredPeers()
    {
        // As mDNS hands on a peer it found; the session already exists, so the facade does not dial it again.
        TTNetEventBus.Instance.Publish(new NodeDiscoveredEvent(PeerTtid, "Peer B", "mDNS", "127.0.0.1", _peer.Port));
        // Polls up to 50 × 20 ms = 1 s for the engine to record the candidate.
        for (int i = 0; i < 50 && !TTNetProDiscoveryEngine.Instance.GetCandidates(PeerTtid).Any(c => c.Port == _peer.Port); i++)
            await Task.Delay(20);
        Assert.Contains(TTNetProDiscoveryEngine.Instance.GetCandidates(PeerTtid), c => c.IpAddress == "127.0.0.1" && c.Port == _peer.Port);
    }

    /// <summary>An authority claim as the peer's cohort sync sends it: a ParamSync whose one value is the delta body.</summary>
    private Task SendClaimAsync(long seqNo, AuthorityClaimBody claim) => _peer.SendAsync(102, new Dictionary<string, string>
    {
        [TTNetProCoCohortSyncBroadcaster.ParamKey] = JsonSerializer.Serialize(new CohortStateDeltaBody { SrcTtid = PeerTtid, SeqNo = seqNo, Authority = claim }),
    });


    /// <summary>The other instance: accepts the facade's WebSocket on 127.0.0.1 and records what it sends.</summary>
    private sealed class LoopbackPeer : IAsyncDisposable
    {
        private readonly string _ttid;
        private readonly HttpListener _http = new();
        /// <summary>
        /// Written by the receive loop and read by WaitForAsync on other threads, so every access
        /// is under a lock on the list.
        /// </summary>
        private readonly List<JsonElement> _seen = new();
        private WebSocket? _ws;
        public int Port { get; private set; }

        public LoopbackPeer(string ttid) => _ttid = ttid;

        public void Start()
        {
            // The port is taken just before listening: the facade's own start binds free ports too.
            Port = Loopback.FreePort();
            _http.Prefixes.Add($"http://127.0.0.1:{Port}/ttnet/");
            _http.Start();
            // The background loop accepts one connection only and ends on a close frame or any
            // receive error.
            _ = Task.Run(async () =>
            {
                var ctx = await _http.GetContextAsync();
                _ws = (await ctx.AcceptWebSocketAsync(null)).WebSocket;
                // A message larger than 64 KiB arrives over several receives, and the chunks are
                // joined until EndOfMessage.
                var buf = new byte[65536];
                while (_ws.State == WebSocketState.Open)
                {
                    var sb = new StringBuilder();
                    WebSocketReceiveResult r;
                    do
                    {
                        try { r = await _ws.ReceiveAsync(buf, CancellationToken.None); } catch { return; }
                        if (r.MessageType == WebSocketMessageType.Close) return;
                        sb.Append(Encoding.UTF8.GetString(buf, 0, r.Count));
                    } while (!r.EndOfMessage);
                    // One WebSocket message may hold several newline-separated JSON documents, and
                    // each is recorded as its own frame.
                    foreach (var line in sb.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries))
                        lock (_seen) _seen.Add(JsonDocument.Parse(line).RootElement.Clone());
                }
            });
        }

        /// <summary>
        /// Polls up to 100 × 50 ms = 5 s; the match is removed so the same frame is never returned
        /// twice, while frames of other types stay queued.
        /// </summary>
        public async Task<JsonElement> WaitForAsync(int type)
        {
            for (int i = 0; i < 100; i++)
            {
                lock (_seen)
                {
                    int idx = _seen.FindIndex(e => e.TryGetProperty("type", out var t) && t.GetInt32() == type);
                    if (idx >= 0) { var e = _seen[idx]; _seen.RemoveAt(idx); return e; }
                }
                await Task.Delay(50);
            }
            throw new TimeoutException($"peer never received type {type}");
        }

        public Task SendAsync(int type, object body)
        {
            // The TT-Net envelope: version 1, the type, a 12-character message id, the peer's ttid
            // as sender, ts 0 and the body.
            var json = JsonSerializer.Serialize(new { v = 1, type, msgId = Guid.NewGuid().ToString("N")[..12], srcTtid = _ttid, ts = 0L, body });
            // The facade must already have connected, since the socket is set only once the
            // connection is accepted.
            return _ws!.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, CancellationToken.None);
        }

        public async ValueTask DisposeAsync()
        {
            // Errors are ignored so disposal also works when the listener never accepted a
            // connection.
            try { _ws?.Abort(); } catch { }
            try { _http.Close(); } catch { }
            await Task.CompletedTask;
        }
    }
}
