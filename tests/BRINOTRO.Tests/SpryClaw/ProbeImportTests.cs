using System.Text.Json.Nodes;
using BRINOTRO.TrayTool.Config;
using BRINOTRO.TrayTool.SpryClaw.Config;
using BRINOTRO.TrayTool.SpryClaw.MultiOc;
using Xunit;

namespace BRINOTRO.Tests.SpryClaw;

/// <summary>
/// A .brinotro_node file as the probe writes it (payload XOR-encrypted with a key, checksum over the
/// plain payload). No token in it: the importer keeps tokens with DPAPI, which is Windows only.
/// </summary>
public class ProbeImportTests
{
    private static string WriteNode(string payload, string? key, string magic = "BRINOTRO_NODE_V2")
    {
        var file = new JsonObject
        {
            ["magic"] = magic, ["schema"] = "2.0", ["encrypted"] = key != null,
            ["checksum"] = XorObfuscate.MakeChecksum(payload),
            ["payload"] = key is null ? payload : XorObfuscate.Encrypt(payload, key),
        };
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".brinotro_node");
        File.WriteAllText(path, file.ToJsonString());
        return path;
    }

    [Fact]
    public async Task Import_RegistersAndPersistsTheNode_AndRefusesUnreadableFiles()
    {
        ConfigurationManager.Instance.Current.SpryClawX ??= new SpryClawXConfig();
        var id = "probe-" + Guid.NewGuid().ToString("N");
        var payload = new JsonObject
        {
            ["instance_id"] = id, ["label"] = "lab node", ["ws_url"] = $"ws://127.0.0.1:{Loopback.FreePort()}/",
            ["connection_mode"] = "ActiveRemote", ["oc_version"] = "3.2", ["missing_params"] = new JsonArray("token"),
        }.ToJsonString();

        var r = await OcProbeImporter.ImportAsync(WriteNode(payload, "k3y"), "k3y");
        try
        {
            Assert.True(r.Success, r.Message);
            Assert.Equal(id, r.InstanceId);
            Assert.Equal(new[] { "token" }, r.MissingParams);
            var conn = MultiOcManager.Instance.GetConnector(id);
            Assert.NotNull(conn);
            Assert.Contains("OC 3.2", conn.Config.Description);
            Assert.Contains(ConfigurationManager.Instance.Current.SpryClawX!.OcInstances!, i => i.InstanceId == id && i.Label == "lab node");
        }
        finally
        {
            await MultiOcManager.Instance.RemoveAsync(id);
            await ConfigurationManager.Instance.UpdateAsync(c => c.SpryClawX!.OcInstances!.RemoveAll(i => i.InstanceId == id));
        }

        // Encrypted without a key, with the wrong key (the payload does not parse), or not a node file.
        Assert.False((await OcProbeImporter.ImportAsync(WriteNode(payload, "k3y"))).Success);
        Assert.False((await OcProbeImporter.ImportAsync(WriteNode(payload, "k3y"), "other")).Success);
        Assert.False((await OcProbeImporter.ImportAsync(WriteNode(payload, null, "BRINOTRO_NODE_V1"))).Success);
        Assert.Null(MultiOcManager.Instance.GetConnector(id));
    }
}
