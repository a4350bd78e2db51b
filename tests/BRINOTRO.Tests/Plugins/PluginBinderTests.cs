using BRINOTRO.TrayTool.CLI.Contracts;
using BRINOTRO.TrayTool.CLI.Core;
using BRINOTRO.TrayTool.Plugins;
using Xunit;

namespace BRINOTRO.Tests.Plugins;

/// <summary>
/// The binder is what PluginRegistry runs when a plug-in turns Active (Bind) or leaves Active (Unbind);
/// PluginRegistry.Register itself dispatches through WPF, which does not exist on Linux.
/// </summary>
public class PluginBinderTests
{
    /// <summary>
    /// Always succeeds, so any failed test below comes from binding, not from running the command.
    /// </summary>
    private sealed class Cmd(string id) : CliCapabilityBase
    {
        public override string CommandId => id;
        public override string Summary => id;
        public override Task<CliResult> InvokeAsync(CliInvocation invocation, CancellationToken ct = default)
            => Task.FromResult(CliResult.Ok(CommandId, "ran"));
    }

    /// <summary>
    /// The ids need not start with the namespace, so a test can hand over commands outside the
    /// plug-in's own surface.
    /// </summary>
    private sealed class Provider(string ns, params string[] ids) : IPluginCapabilityProvider
    {
        public string CapabilityNamespace => ns;
        public IReadOnlyList<ICliCapability> GetCapabilities() => ids.Select(i => (ICliCapability)new Cmd(i)).ToList();
    }

    [Fact]
    public async Task Bind_RegistersOwnedCommands_AndUnbindTakesThemOff()
    {
        var r = PluginCapabilityBinder.Bind("test-echo", new Provider("echotest", "echotest.ping", "echotest.pong"));
        Assert.True(r.Success, r.Error);
        Assert.Equal(2, r.Count);
        Assert.Equal("test-echo", CliCommandRegistry.Instance.GetOwner("echotest.ping"));
        Assert.True((await CliCommandRegistry.Instance.ExecuteAsync("echotest.ping")).Success);

        // A second Active notification binds nothing twice.
        Assert.Equal(2, PluginCapabilityBinder.Bind("test-echo", new Provider("echotest", "echotest.ping", "echotest.pong")).Count);

        // Unbind returns how many commands it took off; 2 here also shows the repeated Bind above
        // added no duplicates.
        Assert.Equal(2, PluginCapabilityBinder.Unbind("test-echo"));
        Assert.False(CliCommandRegistry.Instance.Contains("echotest.ping"));
        Assert.Empty(PluginCapabilityBinder.CommandsOf("test-echo"));
    }

    [Theory]
    [InlineData("outside", "outside.ok", "other.sneak")]   // a command outside the plug-in's namespace
    [InlineData("plugin", "plugin.list2")]                 // a host-reserved namespace
    [InlineData("Bad Ns!", "bad.x")]                       // a namespace the pattern refuses
    [InlineData("dup", "dup.a", "DUP.A")]                  // the same command twice in one batch
    public void Bind_RefusesBadCapabilitySurfaces_AndRegistersNothing(string ns, params string[] ids)
    {
        var r = PluginCapabilityBinder.Bind("test-bad-" + ns, new Provider(ns, ids));
        Assert.False(r.Success);
        Assert.Empty(PluginCapabilityBinder.CommandsOf("test-bad-" + ns));
        // Fails only for an id that is both registered and owned by this plug-in; an id held by
        // another owner, or absent, passes.
        Assert.DoesNotContain(ids, i => CliCommandRegistry.Instance.Contains(i) && CliCommandRegistry.Instance.GetOwner(i) == "test-bad-" + ns);
    }

    [Fact]
    public void Bind_RefusesACommandAnotherPluginOwns()
    {
        Assert.True(PluginCapabilityBinder.Bind("test-owner-a", new Provider("shared", "shared.one")).Success);
        // The finally frees "shared.one" again, because the registry is a singleton shared with
        // every other test.
        try
        {
            var r = PluginCapabilityBinder.Bind("test-owner-b", new Provider("shared", "shared.one", "shared.two"));
            Assert.False(r.Success);
            Assert.Equal("test-owner-a", CliCommandRegistry.Instance.GetOwner("shared.one"));
            // The clash on shared.one refuses the whole batch, so shared.two, which clashed with
            // nothing, is not registered either.
            Assert.False(CliCommandRegistry.Instance.Contains("shared.two"));
        }
        finally { PluginCapabilityBinder.Unbind("test-owner-a"); }
    }
}
