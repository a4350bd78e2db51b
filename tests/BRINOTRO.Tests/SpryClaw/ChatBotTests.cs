using System.Collections.Concurrent;
using System.Reflection;
using System.Text.Json.Nodes;
using BRINOTRO.Stubs.OcGateway;
using BRINOTRO.TrayTool.Config;
using BRINOTRO.TrayTool.SpryClaw;
using BRINOTRO.TrayTool.SpryClaw.Channel;
using BRINOTRO.TrayTool.SpryClaw.Config;
using BRINOTRO.TrayTool.SpryClaw.Hub;
using BRINOTRO.TrayTool.SpryClaw.MultiOc;
using BRINOTRO.TrayTool.SpryClaw.Orchestration;
using BRINOTRO.TrayTool.SpryClaw.Protocol;
using BRINOTRO.TrayTool.SpryClaw.Session;
using BRINOTRO.TrayTool.SpryClaw.Transport;
using Xunit;

namespace BRINOTRO.Tests.SpryClaw;

/// <summary>The kernel started against the stand-in gateway (empty token, see KernelTests): the chat bot
/// answers channel users through chat.send, the channel monitor and history loader read the gateway.</summary>
public class ChatBotTests
{
    internal static async Task StartKernelAsync(OcGatewayStub gw, int maxPerSecond = 10)
    {
        ConfigurationManager.Instance.Current.SpryClawX = new SpryClawXConfig
        { Enabled = true, OcWsUrl = gw.WsUrl, MaxMessagesPerSecondPerChannel = maxPerSecond };
        await SpryClawXOrchestrator.Instance.StartAsync();
        Assert.True(await Loopback.WaitUntilAsync(() => OCWebSocketTransport.Instance.IsConnected, 20_000));
    }

    private static List<string> Replies(OcGatewayStub gw, string key)
        => gw.History(key).Where(m => (string?)m["role"] == "assistant").Select(m => (string?)m["content"] ?? "").ToList();

    [Fact]
    public async Task ChatBot_AnswersHelpAndStatus_AndDropsMessagesOverThePerSessionLimit()
    {
        await using var gw = new OcGatewayStub("");
        await StartKernelAsync(gw, maxPerSecond: 1);
        try
        {
            string a = SessionManager.BuildSessionKey("telegram", "alice"), b = SessionManager.BuildSessionKey("telegram", "bob");
            await gw.InboundAsync(a, "/help");
            Assert.True(await Loopback.WaitUntilAsync(() => Replies(gw, a).Count == 1));
            Assert.Contains("/status", Replies(gw, a)[0]);

            await Task.Delay(1100);
            await gw.InboundAsync(a, "/status");
            Assert.True(await Loopback.WaitUntilAsync(() => Replies(gw, a).Count == 2));
            Assert.Contains($"`{SpryClawXStatus.Connected}`", Replies(gw, a)[1]);

            // One message a second per session: the second one within the second is dropped, another
            // session is counted on its own.
            await Task.Delay(1100);
            await gw.InboundAsync(a, "/help");
            await gw.InboundAsync(a, "/status");
            await gw.InboundAsync(b, "/status");
            Assert.True(await Loopback.WaitUntilAsync(() => Replies(gw, a).Count == 3 && Replies(gw, b).Count == 1));
            await Task.Delay(1000);
            Assert.Equal(3, Replies(gw, a).Count);
            Assert.Contains("/status", Replies(gw, a)[2]);

            // /history is answered once from the session's history; /confirm, which nothing here handles, is answered so.
            await gw.InboundAsync(b, "/history");
            Assert.True(await Loopback.WaitUntilAsync(() => Replies(gw, b).Count == 2));
            Assert.Contains("会话历史摘要", Replies(gw, b)[1]);
            await Task.Delay(1100);
            await gw.InboundAsync(b, "/confirm");
            Assert.True(await Loopback.WaitUntilAsync(() => Replies(gw, b).Count == 3));
            Assert.Contains("暂无能力", Replies(gw, b)[2]);
        }
        finally { await SpryClawXOrchestrator.Instance.StopAsync(); }
    }

    [Fact]
    public async Task ChannelSnapshotsFollowTheGateway_AndHistoryMergesLocalUserMessages()
    {
        await using var gw = new OcGatewayStub("");
        gw.Accounts.Add(new JsonObject { ["channelType"] = "telegram", ["accountId"] = "t1", ["connected"] = true });
        gw.Accounts.Add(new JsonObject { ["channelType"] = "discord", ["accountId"] = "d1", ["running"] = true, ["lastError"] = "401" });
        await StartKernelAsync(gw);
        try
        {
            var monitor = ChannelMonitor.Instance;
            await monitor.RefreshAsync();
            Assert.True(await Loopback.WaitUntilAsync(() => monitor.GetSnapshot().Count == 2));
            Assert.Equal(new[] { "discord", "telegram" }, monitor.GetSnapshot().Select(g => g.ChannelType));
            Assert.Equal((2, 1), monitor.GetCountSummary());
            Assert.Equal(OcChannelConnectionStatus.Error, monitor.GetAccount("DISCORD", "d1")!.DerivedStatus);

            // A full refresh replaces the cache: an account gone from the gateway leaves it.
            gw.Accounts.RemoveAt(1);
            await Task.Delay(3100);
            Assert.True(await monitor.RefreshAsync() || monitor.GetSnapshot().Count == 1);
            Assert.Equal("telegram", Assert.Single(monitor.GetSnapshot()).ChannelType);
            Assert.False(await monitor.RefreshAsync());   // within 3 s of the last refresh

            // History: server messages in order, a local user message not on the server put in by its
            // time, a local-only assistant message dropped; while a run is live the newest local user
            // message stays last.
            string key = SessionManager.BuildSessionKey("telegram", "carol");
            var send = new JsonObject { ["sessionKey"] = key, ["message"] = "first" };
            Assert.True((await OCWebSocketTransport.Instance.CallAsync("chat.send", send)).IsSuccess);
            await Task.Delay(50);
            Assert.True((await OCWebSocketTransport.Instance.CallAsync("chat.send", new JsonObject { ["sessionKey"] = key, ["message"] = "second" })).IsSuccess);
            var session = SessionManager.Instance.GetOrCreate("telegram", "carol");
            Assert.True(await Loopback.WaitUntilAsync(() => session.MessageCount == 2));
            long t1 = (long)gw.History(key)[1]["timestamp"]!, t2 = (long)gw.History(key)[2]["timestamp"]!;
            session.AppendMessage(new OcRawMessage { Role = OcChatRole.User, Content = "between", Timestamp = (t1 + t2) / 2 });
            session.AppendMessage(new OcRawMessage { Id = "local-only", Role = OcChatRole.Assistant, Content = "gone", Timestamp = t2 });
            session.OnRunStarted("run-x");
            session.AppendMessage(new OcRawMessage { Role = OcChatRole.User, Content = "just sent", Timestamp = 1 });

            Assert.True(await HistoryLoader.Instance.LoadAsync(key, forceRefresh: true));
            Assert.Equal(new[] { "first", "echo: first", "between", "second", "echo: second", "just sent" }, session.GetHistory().Select(m => m.Content as string));
            Assert.False(await HistoryLoader.Instance.LoadAsync(key));   // within 4 s
        }
        finally { await SpryClawXOrchestrator.Instance.StopAsync(); }
    }

    [Fact]
    public async Task BridgeRules_RelayAWholeMessageOnce_AndUserOnlyRulesRelayOnlyUserMessages()
    {
        await using var gw = new OcGatewayStub("");
        await StartKernelAsync(gw);
        await MultiOcManager.Instance.InitializeAsync(ConfigurationManager.Instance.Current.SpryClawX!);
        string from = SessionManager.BuildSessionKey("telegram", "dave"), to = SessionManager.BuildSessionKey("discord", "erin"),
               userTo = SessionManager.BuildSessionKey("discord", "gina");
        var rule = new BridgeRule { SourceInstanceId = MultiOcManager.PrimaryInstanceId, SessionKeyPattern = $"^{from}$",
                                    TargetInstanceId = MultiOcManager.PrimaryInstanceId, TargetSessionKey = to };
        var userRule = new BridgeRule { SourceInstanceId = MultiOcManager.PrimaryInstanceId, SessionKeyPattern = $"^{from}$",
                                        TargetInstanceId = MultiOcManager.PrimaryInstanceId, TargetSessionKey = userTo, UserMessagesOnly = true };
        Assert.True(OcSessionBridge.Instance.AddRule(rule, out var error), error);
        Assert.True(OcSessionBridge.Instance.AddRule(userRule, out error), error);
        List<string> Sent(string key) => gw.History(key).Where(m => (string?)m["role"] == "user").Select(m => (string?)m["content"] ?? "").ToList();
        try
        {
            // chat.message_received carries the user's whole message, its content a plain string.
            await gw.InboundAsync(from, "relay this whole message");
            Assert.True(await Loopback.WaitUntilAsync(() => Sent(to).Contains("relay this whole message") && Sent(userTo).Count == 1));

            // A reply streams a delta chunk, then its whole final message: relayed once, and not by the user-only rule.
            Assert.True((await OCWebSocketTransport.Instance.CallAsync("chat.send", new JsonObject { ["sessionKey"] = from, ["message"] = "reply to gina" })).IsSuccess);
            Assert.True(await Loopback.WaitUntilAsync(() => Sent(to).Contains("echo: reply to gina")));
            await Task.Delay(1000);
            Assert.Single(Sent(to), "echo: reply to gina");
            Assert.Equal(new[] { "relay this whole message" }, Sent(userTo));
        }
        finally
        {
            OcSessionBridge.Instance.RemoveRule(rule.RuleId); OcSessionBridge.Instance.RemoveRule(userRule.RuleId);
            await SpryClawXOrchestrator.Instance.StopAsync();
        }
    }

    [Fact]
    public async Task Bridge_LetsGoOfARunsChunksWhenItEnds_MatchedOrNot_AndWhenStopped()
    {
        await using var gw = new OcGatewayStub("");
        await StartKernelAsync(gw);
        string from = SessionManager.BuildSessionKey("telegram", "hank");
        var rule = new BridgeRule { SourceInstanceId = MultiOcManager.PrimaryInstanceId, SessionKeyPattern = $"^{from}$",
                                    TargetInstanceId = MultiOcManager.PrimaryInstanceId, TargetSessionKey = SessionManager.BuildSessionKey("discord", "ivan") };
        Assert.True(OcSessionBridge.Instance.AddRule(rule, out var error), error);
        // The chunks the bridge keeps are private to it: read by reflection.
        var chunks = (ConcurrentDictionary<string, string>)typeof(OcSessionBridge)
            .GetField("_runChunks", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(OcSessionBridge.Instance)!;
        // Handlers run in subscription order on the transport's thread: this one sees a delta after the bridge kept it.
        var ended = new TaskCompletionSource<string>();
        Action onDelta = () => OcSessionBridge.Instance.ToggleRule(rule.RuleId, false);
        var token = EventBus.Instance.Subscribe<OcChatMessageEvent>(e =>
        {
            if (e.SessionKey != from) return;
            if (e.State == "delta") onDelta();
            if (e.IsComplete) ended.TrySetResult(e.RunId!);
        });
        async Task<string> RunAsync()
        {
            Assert.True((await OCWebSocketTransport.Instance.CallAsync("chat.send", new JsonObject { ["sessionKey"] = from, ["message"] = "hi" })).IsSuccess);
            return await ended.Task.WaitAsync(TimeSpan.FromSeconds(20));
        }
        try
        {
            // The run streams while the rule is on and ends after it is switched off.
            var run = await RunAsync();
            Assert.DoesNotContain($"{MultiOcManager.PrimaryInstanceId}/{run}", chunks.Keys);

            // The bridge stops while a run is streaming: that run never ends for it.
            ended = new TaskCompletionSource<string>();
            OcSessionBridge.Instance.ToggleRule(rule.RuleId, true);
            onDelta = OcSessionBridge.Instance.Stop;
            await RunAsync();
            Assert.Empty(chunks);
        }
        finally
        {
            EventBus.Instance.Unsubscribe(token);
            OcSessionBridge.Instance.RemoveRule(rule.RuleId);
            await SpryClawXOrchestrator.Instance.StopAsync();
        }
    }
}
