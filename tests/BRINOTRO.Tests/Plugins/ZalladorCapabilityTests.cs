using BRINOTRO.TrayTool.CLI.Core;
using BRINOTRO.TrayTool.Plugins;
using BRINOTRO.TrayTool.Plugins.Zallador;
using Xunit;

namespace BRINOTRO.Tests.Plugins;

public class ZalladorCapabilityTests
{
    [Fact]
    public void ZalladorAdapter_BindsItsThirteenCommands_UnderItsNamespace()
    {
        // A test-only owner id keeps this binding apart from the real plug-in's; the finally
        // unbinds all 13 so the registry is left as found.
        var r = PluginCapabilityBinder.Bind("zallador-atlas-test", ZalladorAtlasPluginAdapter.Instance);
        try
        {
            Assert.True(r.Success, r.Error);
            Assert.Equal(13, r.Count);
            foreach (var id in new[] { "zallador.where", "zallador.nearby", "zallador.template", "zallador.status", "zallador.selftest" })
                Assert.Equal("zallador-atlas-test", CliCommandRegistry.Instance.GetOwner(id));
        }
        finally { Assert.Equal(13, PluginCapabilityBinder.Unbind("zallador-atlas-test")); }
    }
}
