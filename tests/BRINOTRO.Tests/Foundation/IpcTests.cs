/*
 * Drives the tray's IPC client through reflection: its internal WebSocketTransport, its private
 * send and receive loops, its private ProcessLine, its _outbound queue and its State setter. One
 * test runs two sessions on a fresh client against a loopback WebSocket server, another sends over
 * a named pipe, and the third toggles the singleton's state to check that the settings bridge
 * holds pushes while offline and handles acks and snapshots. They share AppState and the
 * singleton, so the Foundation collection turns off parallel runs.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Net.WebSockets;
using System.Reflection;
using System.Text.Json;
using BRINOTRO.TrayTool.Config;
using BRINOTRO.TrayTool.Core;
using BRINOTRO.TrayTool.IPC;
using Xunit;

namespace BRINOTRO.Tests.Foundation;

/// <summary>
/// DisableParallelization makes xUnit run this collection's tests alone, not beside other
/// collections.
/// </summary>
[CollectionDefinition("Foundation", DisableParallelization = true)]
public sealed class FoundationCollection;

/// <summary>
/// The tray ↔ character-app IPC. IpcClient dials only ports 7890/7891 and tests use free ports, so a session
/// is run the way LifecycleLoopAsync runs one: the client's own WebSocketTransport connects to a loopback
/// server (playing the character app) and the client's own send and receive loops run on it.
/// </summary>
[Collection("Foundation")]
public sealed class IpcTests
{
    private const BindingFlags Priv = BindingFlags.NonPublic | BindingFlags.Instance;

    /// <summary>
    /// The transport type is not public, so it is built and connected by reflection and returned as
    /// object.
    /// </summary>
    private static async Task<object> Connect(string endpoint)
    {
        var t = Activator.CreateInstance(typeof(IpcClient).Assembly.GetType("BRINOTRO.TrayTool.IPC.WebSocketTransport")!, nonPublic: true)!;
        await (Task)t.GetType().GetMethod("ConnectAsync")!.Invoke(t, [endpoint, CancellationToken.None])!;
        return t;
    }

    /// <summary>
    /// The loop's Task is returned unawaited so the send and receive loops run while the test acts.
    /// </summary>
    private static Task Loop(IpcClient c, string name, object transport, CancellationToken ct)
        => (Task)typeof(IpcClient).GetMethod(name, Priv)!.Invoke(c, [transport, ct])!;

    /// <summary>
    /// Feeds one raw frame to the client as if it had come from the character app, with no
    /// transport.
    /// </summary>
    private static void FromUnity(IpcClient c, string frame) => typeof(IpcClient).GetMethod("ProcessLine", Priv)!.Invoke(c, [frame]);

    /// <summary>
    /// Polls every 20 ms for up to 5 s, then asserts once more so a timeout fails on the condition.
    /// </summary>
    private static async Task Until(Func<bool> cond)
    {
        for (var end = DateTime.UtcNow.AddSeconds(5); !cond() && DateTime.UtcNow < end;) await Task.Delay(20);
        Assert.True(cond());
    }

    [Fact]
    public async Task A_session_sends_and_receives_ends_when_the_server_drops_and_a_new_one_connects()
    {
        await using var server = new LoopbackWsServer();
        // A private new instance rather than the singleton; its handler is added once, so got
        // collects messages from both rounds.
        var client = (IpcClient)Activator.CreateInstance(typeof(IpcClient), nonPublic: true)!;
        var got = new ConcurrentQueue<IpcMessage>();
        client.MessageReceived += got.Enqueue;

        for (int round = 1; round <= 2; round++)   // round 2 is the reconnect after the drop
        {
            var transport = await Connect(server.Endpoint);
            var ws = await server.NextClientAsync();
            using var cts = new CancellationTokenSource();
            var send = Loop(client, "SendLoopAsync", transport, cts.Token);
            var recv = Loop(client, "ReceiveLoopAsync", transport, cts.Token);

            client.Send("emotion", new EmotionPayload { Tag = "happy", Intensity = 0.8f });
            using (var doc = JsonDocument.Parse((await LoopbackWsServer.ReceiveAsync(ws))!))
            {
                Assert.Equal("emotion", doc.RootElement.GetProperty("type").GetString());
                Assert.Equal("happy", doc.RootElement.GetProperty("data").GetProperty("tag").GetString());
            }

            // One frame may carry several newline-separated messages.
            await LoopbackWsServer.SendAsync(ws, $$$"""{"type":"volume_state","data":{"muted":true,"volume":{{{30 + round}}}}}""" + "\n" +
                                                 """{"type":"skin_changed","data":{"id":"blue_fox","name":"Blue Fox"}}""");
            // Counts are cumulative: 2 after round 1, 4 after round 2.
            await Until(() => got.Count == 2 * round);
            Assert.Equal(new[] { "volume_state", "skin_changed" }, got.Skip(2 * round - 2).Select(m => m.Type));
            Assert.Equal(30 + round, AppState.Instance.Volume);
            Assert.Equal("Blue Fox", AppState.Instance.CurrentSkinName);

            // Closing the server's output half is the drop; only the receive loop sees it, so the
            // send loop is cancelled below.
            await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "drop", CancellationToken.None);
            Assert.Same(recv, await Task.WhenAny(recv, Task.Delay(5000)));   // the drop ends the session
            cts.Cancel();
            // WhenAny waits for the cancelled loop without rethrowing its exception.
            await Task.WhenAny(send);
            // Disposed so round 2 starts on a fresh transport.
            await ((IAsyncDisposable)transport).DisposeAsync();
        }
    }

    [Fact]
    public async Task A_named_pipe_session_sends_each_message_as_one_line()
    {
        // A random pipe name per run keeps concurrent runs from meeting.
        string name = "brinotro-test-" + Guid.NewGuid().ToString("N")[..8];
        await using var server = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        // Accepting starts before the client connects and completes once it has.
        var accept = server.WaitForConnectionAsync();
        await using var transport = new NamedPipeTransport();
        await transport.ConnectAsync(name, CancellationToken.None);
        await accept;
        var client = (IpcClient)Activator.CreateInstance(typeof(IpcClient), nonPublic: true)!;
        using var cts = new CancellationTokenSource();
        var send = Loop(client, "SendLoopAsync", transport, cts.Token);

        client.Send("emotion", new EmotionPayload { Tag = "happy", Intensity = 0.8f });
        client.Send("ping");
        // Reading line by line proves each message ends in a newline; each read gets 5 s.
        using var reader = new StreamReader(server);
        foreach (var type in new[] { "emotion", "ping" })
        {
            var line = reader.ReadLineAsync();
            Assert.Same(line, await Task.WhenAny(line, Task.Delay(5000)));
            using var doc = JsonDocument.Parse((await line)!);
            Assert.Equal(type, doc.RootElement.GetProperty("type").GetString());
        }
        cts.Cancel();
        await Task.WhenAny(send);
    }

    [Fact]
    public async Task The_settings_bridge_holds_pushes_while_offline_sends_them_on_connect_and_handles_acks_and_snapshots()
    {
        var ipc = IpcClient.Instance;
        var outbound = (ConcurrentQueue<IpcMessage>)typeof(IpcClient).GetField("_outbound", Priv)!.GetValue(ipc)!;
        // The setter is not public; State is flipped alone, with no transport, and the assertions
        // below show the bridge reacting to it.
        void SetState(IpcConnectionState s) => typeof(IpcClient).GetProperty(nameof(IpcClient.State))!.SetValue(ipc, s);
        string[] bridgeTypes = ["settings_push", "gateway_config_push", "settings_request", "gateway_status_request"];
        try
        {
            SetState(IpcConnectionState.Disconnected);
            outbound.Clear();
            var bridge = UnitySettingsBridge.Instance;
            await ConfigurationManager.Instance.UpdateAsync(c => c.UnityUserSettings.WindowOpacity = 0.5f);

            bridge.PushUserSettings("test");
            Assert.Empty(outbound);                        // offline: held by the bridge, not lost

            SetState(IpcConnectionState.Connected);        // connect: held push first, then the reconnect round
            // Only the bridge's types are kept, since other messages queued on connect are not
            // part of this check.
            var sent = outbound.Where(m => bridgeTypes.Contains(m.Type)).ToList();
            Assert.Equal(new[] { "settings_push", "settings_push", "gateway_config_push", "settings_request", "gateway_status_request" },
                         sent.Select(m => m.Type));
            var held = sent[0].GetData<SettingsPushPayload>()!;
            Assert.Equal("test", held.Source);
            Assert.Equal(0.5f, JsonSerializer.Deserialize<UnityUserSettings>(held.Settings, JsonOptions.Default)!.WindowOpacity);

            SettingsAckPayload? acked = null;
            bridge.SettingsAcknowledged += (_, a) => acked = a;
            FromUnity(ipc, """{"type":"settings_ack","data":{"ok":true,"ts":1}}""");
            Assert.True(bridge.IsAcknowledged);
            Assert.True(acked!.Ok);
            FromUnity(ipc, """{"type":"settings_ack","data":{"ok":false,"message":"rejected"}}""");
            Assert.False(bridge.IsAcknowledged);

            // A snapshot older than the last push is ignored; a newer one is merged into the config.
            string Snapshot(long ts) => IpcMessage.Create("settings_snapshot", new SettingsSnapshotPayload
                { Source = "unity", Ts = ts, Settings = """{"windowOpacity":0.9}""" }).Serialize();
            // A ts of 1 ms after the epoch is older than the push, so opacity stays 0.5; a ts a
            // minute ahead wins and is merged, checked with Until.
            FromUnity(ipc, Snapshot(1));
            Assert.Equal(0.5f, ConfigurationManager.Instance.Current.UnityUserSettings.WindowOpacity);
            FromUnity(ipc, Snapshot(DateTimeOffset.UtcNow.AddMinutes(1).ToUnixTimeMilliseconds()));
            await Until(() => ConfigurationManager.Instance.Current.UnityUserSettings.WindowOpacity == 0.9f);
        }
        finally
        {
            // Restores offline and an empty queue so the singleton leaks nothing to other tests.
            SetState(IpcConnectionState.Disconnected);
            outbound.Clear();
        }
    }
}
