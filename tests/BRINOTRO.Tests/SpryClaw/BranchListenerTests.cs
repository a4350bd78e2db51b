using System.Net;
using System.Net.WebSockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using BRINOTRO.TrayTool.SpryClaw.MultiOc;
using Xunit;

namespace BRINOTRO.Tests.SpryClaw;

/// <summary>
/// The branch listener's connection handling, with the instance registered in OcBranchManager as
/// BRINOTROTrayApp registers it. OcBranchListener.StartAsync adds "http://+:{port}/branch/" and
/// "http://localhost:{port}/branch/": http.sys (Windows) serves both, but the managed HttpListener
/// on Linux binds one socket per address and the second bind fails (EADDRINUSE). So the test accepts
/// on 127.0.0.1 itself and hands each context to the listener's own per-connection handler, as the
/// accept loop does.
/// </summary>
public class BranchListenerTests
{
    private static JsonObject Hello(string instanceId, string secret)
    {
        var msg = new JsonObject
        {
            ["_ts"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            ["data"] = new JsonObject { ["instance_id"] = instanceId },
            ["type"] = "branch.hello",
        };
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret));
        // The HMAC key is the UTF-8 bytes of the secret. The hash is taken over the JSON before
        // _sig is added, so it covers only _ts, data and type, and the digest is written as
        // lower-case hex.
        msg["_sig"] = Convert.ToHexStringLower(hmac.ComputeHash(Encoding.UTF8.GetBytes(msg.ToJsonString())));
        return msg;
    }

    private static async Task<ClientWebSocket> ConnectAsync(int port, JsonObject hello)
    {
        var ws = new ClientWebSocket();
        await ws.ConnectAsync(new Uri($"ws://127.0.0.1:{port}/branch/"), CancellationToken.None);
        // The hello goes out as one complete text frame right after the handshake, before anything
        // is read.
        await ws.SendAsync(Encoding.UTF8.GetBytes(hello.ToJsonString()), WebSocketMessageType.Text, true, CancellationToken.None);
        return ws;
    }

    [Fact]
    public async Task SignedHelloConnectsTheSession_BadSignatureIsRefusedAndLeavesItConnected()
    {
        var cfg = OcInstanceConfig.TemplateBranchReverse("lab", "s3cret");
        await OcBranchManager.Instance.RegisterInstanceAsync(cfg);
        var session = OcBranchManager.Instance.GetSession(cfg.InstanceId)!;

        int port = Loopback.FreePort();
        var branchListener = new OcBranchListener(port, OcBranchManager.Instance);
        // The handler is private, so it is fetched by reflection and later invoked with the
        // context and a cancellation token.
        var handle = typeof(OcBranchListener).GetMethod("_HandleConnectionAsync", BindingFlags.NonPublic | BindingFlags.Instance)!;
        using var cts = new CancellationTokenSource();
        using var http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{port}/branch/");
        http.Start();
        // This list is filled by the accept loop and read in the finally block, so every access
        // takes its lock.
        var handlers = new List<Task>();
        var accept = Task.Run(async () =>
        {
            while (http.IsListening)
            {
                HttpListenerContext ctx;
                // GetContextAsync throws once http.Close runs in the finally block, which ends the
                // loop.
                try { ctx = await http.GetContextAsync(); } catch { return; }
                // Each handler task is stored without being awaited, so several connections are
                // served at once.
                lock (handlers) handlers.Add((Task)handle.Invoke(branchListener, new object[] { ctx, cts.Token })!);
            }
        });

        using var good = await ConnectAsync(port, Hello(cfg.InstanceId, "s3cret"));
        try
        {
            Assert.True(await Loopback.WaitUntilAsync(() => session.Status == BranchConnectionStatus.Connected, 10_000));

            using var forged = await ConnectAsync(port, Hello(cfg.InstanceId, "guess"));
            // The forged connection's first received frame should be a close, and 256 bytes is
            // enough to read it.
            var r = await forged.ReceiveAsync(new byte[256], CancellationToken.None);
            Assert.Equal(WebSocketMessageType.Close, r.MessageType);
            Assert.Equal("auth_failed", forged.CloseStatusDescription);
            await forged.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
            // The delay gives the handler time to finish with the refused connection before the
            // session status is checked.
            await Task.Delay(300);

            // The refused connection does not take the live one's place: commands still reach it.
            Assert.Equal(BranchConnectionStatus.Connected, session.Status);
            var cmdId = await OcBranchManager.Instance.SendCommandAsync(cfg.InstanceId, "probe");
            Assert.NotNull(cmdId);
            var buf = new byte[4096];
            var got = await good.ReceiveAsync(buf, CancellationToken.None);
            // The command id returned by SendCommandAsync comes back in data.cmd_id of the frame
            // the live socket receives.
            var cmd = JsonNode.Parse(Encoding.UTF8.GetString(buf, 0, got.Count))!;
            Assert.Equal("branch.command", (string?)cmd["type"]);
            Assert.Equal(cmdId, (string?)cmd["data"]!["cmd_id"]);

            // The live connection closing does mark the session disconnected.
            await good.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
            Assert.True(await Loopback.WaitUntilAsync(() => session.Status == BranchConnectionStatus.Disconnected, 10_000));
        }
        finally
        {
            // Cancelling first lets running handlers see the token, and closing the listener then
            // unblocks the accept loop.
            cts.Cancel();
            http.Close();
            await accept;
            Task[] all; lock (handlers) all = handlers.ToArray();
            // The wait is bounded at 5 s so that a handler that never finishes cannot stall
            // teardown.
            await Task.WhenAny(Task.WhenAll(all), Task.Delay(5000));
            await OcBranchManager.Instance.UnregisterInstanceAsync(cfg.InstanceId);
        }
    }
}
