using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using BRINOTRO.Stubs.OcGateway;
using BRINOTRO.Tests.SpryClaw;
using BRINOTRO.TrayTool.SpryClaw.MultiOc;
using BRINOTRO.TrayTool.SpryClaw.Orchestration;
using BRINOTRO.TrayTool.SpryClaw.Protocol;
using BRINOTRO.TrayTool.SpryClaw.Session;
using BRINOTRO.TrayTool.SpryClaw.Transport;
using BRINOTRO.TrayTool.UI.Canvas;
using Xunit;

namespace BRINOTRO.Tests.UiCanvas;

/// <summary>The OC canvas: routing by edge conditions, undo/redo, document export/import (one collection: the view model is a singleton).</summary>
[Collection("UiCanvas")]
public sealed class CanvasTests
{
    private static readonly OcCanvasViewModel Vm = OcCanvasViewModel.Instance;

    private static CanvasNodeVm Node(string channel, string account) => new()
    {
        NodeId = SessionManager.BuildSessionKey(channel, account), NodeType = CanvasNodeType.ChannelAccount,
        ChannelType = channel, AccountId = account, DisplayName = account,
    };

    private static OcCanvasEdge Route(string src, string dst, RouteConditionSpec cond) =>
        new() { EdgeType = EdgeType.Route, SourceNodeId = src, TargetNodeId = dst, Condition = cond };

    /// <summary>
    /// The engine's constructor takes a WPF Dispatcher (WindowsBase, absent on Linux) that routing never uses,
    /// so the engine is created without it and given the fields its constructor and initializers set.
    /// </summary>
    private static CanvasRouteEngine NewEngine()
    {
        var engine = (CanvasRouteEngine)RuntimeHelpers.GetUninitializedObject(typeof(CanvasRouteEngine));
        void Set(string f, object v) => typeof(CanvasRouteEngine).GetField(f, BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(engine, v);
        Set("_vm", Vm);
        Set("_eventToken", -1);
        Set("_processedRunIds", new ConcurrentDictionary<string, long>(StringComparer.Ordinal));
        return engine;
    }

    [Fact]
    public async Task Route_engine_forwards_by_matching_conditions_only()
    {
        var tag = Guid.NewGuid().ToString("N")[..8];
        var src = Node("telegram", "src" + tag);
        var refund = Node("discord", "refund" + tag);
        var other = Node("slack", "all" + tag);
        Vm.SyncSpecialNodes(new[] { src, refund, other }, CanvasNodeType.ChannelAccount);
        var edges = new[]
        {
            // keyword AND sender: both must hold.
            Route(src.NodeId, refund.NodeId, new RouteConditionSpec
            {
                Priority = 10, Operator = RouteConditionOperator.And,
                Composite = [new() { Type = "keyword", Value = "REFUND" }, new() { Type = "sender", Value = "src" + tag }],
            }),
            Route(src.NodeId, other.NodeId, new RouteConditionSpec { Type = "always", Priority = 200 }),
        };
        foreach (var e in edges) Vm.AddEdge(e);

        var seen = new ConcurrentQueue<RouteExecutedEvent>();
        var done = new SemaphoreSlim(0);
        var token = EventBus.Instance.Subscribe<RouteExecutedEvent>(ev =>
        {
            if (ev.SourceNodeId != src.NodeId) return;
            seen.Enqueue(ev);
            // The always-edge comes last by priority, so its event closes one message.
            if (ev.TargetNodeId == other.NodeId) done.Release();
        });
        using var engine = NewEngine();
        engine.Start();
        try
        {
            EventBus.Instance.Publish(new OcChatMessageEvent(src.NodeId, "r1" + tag, "please refund my order", null, false, "started", null, null));
            Assert.True(await done.WaitAsync(5000));
            Assert.Equal(new[] { refund.NodeId, other.NodeId }, seen.Select(x => x.TargetNodeId));
            var hit = seen.First();
            Assert.Equal(edges[0].EdgeId, hit.MatchedEdgeId);
            // No gateway here: the forward is attempted and reported as failed.
            Assert.False(hit.Success);
            Assert.Equal("Transport not connected", hit.ErrorMessage);

            seen.Clear();
            EventBus.Instance.Publish(new OcChatMessageEvent(src.NodeId, "r2" + tag, "hello there", null, false, "started", null, null));
            Assert.True(await done.WaitAsync(5000));
            Assert.Equal(new[] { other.NodeId }, seen.Select(x => x.TargetNodeId));

            // A run without a RunId is keyed by its session: once that key is older than the 5-minute TTL, the
            // session's next run is routed again.
            var runIds = (ConcurrentDictionary<string, long>)typeof(CanvasRouteEngine).GetField("_processedRunIds", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(engine)!;
            runIds[src.NodeId] = Environment.TickCount64 - 300_001;
            seen.Clear();
            EventBus.Instance.Publish(new OcChatMessageEvent(src.NodeId, null, "hello again", null, false, "started", null, null));
            Assert.True(await done.WaitAsync(5000));
            Assert.Equal(new[] { other.NodeId }, seen.Select(x => x.TargetNodeId));
        }
        finally
        {
            EventBus.Instance.Unsubscribe(token);
            foreach (var e in edges) Vm.RemoveEdge(e.EdgeId);
            Vm.SyncSpecialNodes(Array.Empty<CanvasNodeVm>(), CanvasNodeType.ChannelAccount);
        }
    }

    [Fact]
    public async Task Route_engine_forwards_the_channel_users_message_but_no_run_without_text_nor_an_added_instances()
    {
        await using var gw = new OcGatewayStub("");
        await ChatBotTests.StartKernelAsync(gw);
        var tag = Guid.NewGuid().ToString("N")[..8];
        var src = Node("telegram", "alice" + tag);
        var desk = Node("slack", "desk" + tag);
        var ops = Node("discord", "ops" + tag);
        Vm.SyncSpecialNodes(new[] { src, desk, ops }, CanvasNodeType.ChannelAccount);
        var edges = new[]
        {
            Route(src.NodeId, desk.NodeId, new RouteConditionSpec { Type = "keyword", Value = "refund", Priority = 10 }),
            Route(src.NodeId, ops.NodeId, new RouteConditionSpec { Type = "always", Priority = 200 }),
        };
        foreach (var e in edges) Vm.AddEdge(e);
        List<string> Sent(CanvasNodeVm n) => gw.History(n.NodeId).Where(m => (string?)m["role"] == "user").Select(m => (string?)m["content"] ?? "").ToList();
        // An instance added as the program adds one. Its token can't be read here (DPAPI), so it never connects: its
        // gateway's events are handed to the connector as its transport hands them.
        var lab = await MultiOcManager.Instance.AddRemoteInstanceAsync(new OcInstanceConfig { InstanceId = "lab-" + tag, Label = "lab",
            WsUrl = $"ws://127.0.0.1:{Loopback.FreePort()}/", ConnectionMode = OcConnectionMode.ActiveRemote, ConnectTimeoutSec = 1 });
        void Lab(string method, JsonNode p) => typeof(OcInstanceConnector).GetMethod("OnRemoteNotificationReceived", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(lab, [lab.Transport, new InstanceTransportMessageArgs { InstanceId = lab.Config.InstanceId, Method = method, Params = p }]);
        // The stand-in sends plain-string content only: content blocks go through the dispatcher the kernel joins to the transport.
        var primary = new OcEventDispatcher(EventBus.Instance, false);
        JsonNode Received(JsonNode content) => new JsonObject { ["sessionKey"] = src.NodeId, ["message"] = new JsonObject { ["role"] = "user", ["content"] = content } };
        JsonNode Started(string run) => new JsonObject { ["sessionKey"] = src.NodeId, ["runId"] = run + tag, ["state"] = "started" };
        using var engine = NewEngine();
        engine.Start();
        try
        {
            // chat.message_received brings the user's message, then the run's "started" event, which holds no text.
            await gw.InboundAsync(src.NodeId, "I want a refund please");
            Assert.True(await Loopback.WaitUntilAsync(() => Sent(ops).Count == 1));
            // A message received as content blocks: its run has no text, and nothing is routed.
            primary.Dispatch("chat.message_received", Received(JsonNode.Parse("""[{"type":"text","text":"refund as a text block"}]""")!));
            primary.Dispatch("chat", Started("blocks"));
            // The added instance's telegram/alice, which shares the session key: its run is left to its own gateway.
            Lab("chat.message_received", Received("lab: refund my order"));
            Lab("chat", Started("lab"));
            await gw.InboundAsync(src.NodeId, "hello there");
            Assert.True(await Loopback.WaitUntilAsync(() => Sent(ops).Contains("hello there")));
            // Each run's routing runs on its own: time for any forward of the earlier runs to land.
            await Task.Delay(1000);
            Assert.Equal(new[] { "I want a refund please", "hello there" }, Sent(ops));
            Assert.Equal(new[] { "I want a refund please" }, Sent(desk));
        }
        finally
        {
            foreach (var e in edges) Vm.RemoveEdge(e.EdgeId);
            Vm.SyncSpecialNodes(Array.Empty<CanvasNodeVm>(), CanvasNodeType.ChannelAccount);
            await MultiOcManager.Instance.RemoveAsync(lab.Config.InstanceId);
            await SpryClawXOrchestrator.Instance.StopAsync();
        }
    }

    [Fact]
    public void Adding_and_removing_a_node_undoes_and_redoes()
    {
        var router = new CanvasNodeVm { NodeId = "router-" + Guid.NewGuid().ToString("N"), NodeType = CanvasNodeType.Router };
        bool Present() => Vm.GetNodes().Any(n => n.NodeId == router.NodeId);
        Vm.AddRouterNode(router);
        Assert.True(Vm.Undo());
        Assert.False(Present());
        Assert.True(Vm.Redo());
        Assert.True(Present());
        // A refresh from the channel monitors keeps the user's router.
        Vm.RefreshNodes();
        Assert.True(Present());

        Vm.RemoveNode(router.NodeId);
        Assert.False(Present());

        Assert.True(Vm.Undo());
        Assert.True(Present());
        Assert.True(Vm.CanRedo);
        Assert.True(Vm.Redo());
        Assert.False(Present());

        // A remote-instance node (placed as the window syncs them) comes back too.
        var remote = new CanvasNodeVm { NodeId = "remote-" + Guid.NewGuid().ToString("N"), NodeType = CanvasNodeType.RemoteOcInstance };
        try
        {
            Vm.SyncSpecialNodes(new[] { remote }, CanvasNodeType.RemoteOcInstance);
            Vm.RemoveNode(remote.NodeId);
            Assert.True(Vm.Undo());
            Assert.Contains(Vm.GetNodes(), n => n.NodeId == remote.NodeId);
        }
        finally
        {
            Vm.SyncSpecialNodes(Array.Empty<CanvasNodeVm>(), CanvasNodeType.RemoteOcInstance);
            Vm.ClearHistory();
        }
    }

    [Fact]
    public void Only_the_users_edge_edits_undo_and_redo()
    {
        Vm.ClearHistory();
        var edge = new OcCanvasEdge { EdgeType = EdgeType.DataFlow, SourceNodeId = "a" + Guid.NewGuid().ToString("N"), TargetNodeId = "b" };
        // The window's own edge, as a spawned session or the demo canvas adds it.
        var own = new OcCanvasEdge { EdgeType = EdgeType.BelongsTo, SourceNodeId = "c" + Guid.NewGuid().ToString("N"), TargetNodeId = "session-c" };
        bool Present(OcCanvasEdge e) => Vm.GetEdges().Any(x => x.EdgeId == e.EdgeId);
        try
        {
            Vm.AddEdge(edge, record: true);
            Vm.AddEdge(own);
            Assert.True(Vm.Undo());
            Assert.False(Present(edge));
            Assert.True(Present(own));
            Vm.RemoveEdge(own.EdgeId);
            Assert.True(Vm.Redo());
            Assert.True(Present(edge));

            Vm.RemoveEdge(edge.EdgeId, record: true);
            Assert.True(Vm.Undo());
            Assert.True(Present(edge));
            // Only the user's add is left to undo.
            Assert.True(Vm.Undo());
            Assert.False(Present(edge));
            Assert.False(Vm.CanUndo);
        }
        finally
        {
            Vm.RemoveEdge(edge.EdgeId);
            Vm.RemoveEdge(own.EdgeId);
            Vm.ClearHistory();
        }
    }

    [Fact]
    public async Task Exported_document_imports_as_the_same_graph()
    {
        var doc = new OcCanvasDocument { TranslateX = 12, TranslateY = -4, Scale = 1.5 };
        doc.Nodes["a"] = new CanvasNodeLayout { X = 60, Y = 190 };
        doc.Nodes["b"] = new CanvasNodeLayout { X = 260, Y = 60 };
        doc.Edges.Add(Route("a", "b", new RouteConditionSpec
        {
            Priority = 5, Operator = RouteConditionOperator.And,
            Composite = [new() { Type = "keyword_regex", Value = "^vip" }, new() { Type = "channel_type", Value = "telegram" }],
        }));
        doc.Edges.Add(new OcCanvasEdge { EdgeType = EdgeType.BelongsTo, SourceNodeId = "b", TargetNodeId = "a" });
        var path = Path.Combine(Path.GetTempPath(), "canvas-" + Guid.NewGuid().ToString("N") + ".occanvas");
        try
        {
            await CanvasImportExport.ExportAsync(doc, path);
            var result = await CanvasImportExport.ImportAsync(path);
            Assert.True(result.Success, result.ErrorMessage);
            Assert.Equal(3, result.SchemaVersion);
            Assert.Equal(JsonSerializer.Serialize(doc), JsonSerializer.Serialize(result.Document));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public async Task Import_reports_malformed_and_missing_files()
    {
        var path = Path.Combine(Path.GetTempPath(), "canvas-" + Guid.NewGuid().ToString("N") + ".occanvas");
        await File.WriteAllTextAsync(path, "{ \"schemaVersion\": 3, \"document\": { \"nodes\": [ ");
        try
        {
            var bad = await CanvasImportExport.ImportAsync(path);
            Assert.False(bad.Success);
            Assert.Null(bad.Document);
            Assert.Equal(0, bad.SchemaVersion);
            Assert.StartsWith("JSON 解析失败", bad.ErrorMessage);
        }
        finally { File.Delete(path); }

        var missing = await CanvasImportExport.ImportAsync(path);
        Assert.False(missing.Success);
        Assert.StartsWith("文件不存在", missing.ErrorMessage);
    }
}
