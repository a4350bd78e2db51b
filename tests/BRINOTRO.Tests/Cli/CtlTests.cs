using System.Text.Json;
using BRINOTRO.TrayTool.CLI;
using BRINOTRO.TrayTool.CLI.Contracts;
using BRINOTRO.TrayTool.CLI.Core;
using BRINOTRO.TrayTool.Config;
using BRINOTRO.TrayTool.Core;
using BRINOTRO.TrayTool.I18n;
using Xunit;

namespace BRINOTRO.Tests.Cli;

/// <summary>
/// `--ctl`: a CtlServer started as BRINOTROTrayApp starts it, answered by CommandRouter, and the
/// commands the tray registers through CliBootstrap (status, config.get/set, diag.report).
/// </summary>
[Collection("Cli")]
public sealed class CtlTests : IDisposable
{
    private readonly string _alias = "c" + Guid.NewGuid().ToString("N")[..8];

    public CtlTests()
    {
        CliBootstrap.Initialize(appVersion: null);
    }

    public void Dispose()
    {
        CliAliasStore.Instance.Remove(_alias);
        // On Linux the pipe is a Unix socket that outlives the server.
        try { File.Delete(Path.Combine(Path.GetTempPath(), "CoreFxPipe_brinotro-traytool-ctl")); } catch { }
    }

    private static Task<CliResult> Run(string line) => CliCommandRegistry.Instance.ExecuteAsync(line, CliSource.Internal);

    private static JsonElement Data(CliResult r) => JsonDocument.Parse(JsonSerializer.Serialize(r.Data)).RootElement;

    [Fact]
    public async Task Ctl_client_gets_status_commands_unknown_and_alias_round_trip()
    {
        // The class's only server: one started right after another's dispose may take over that one's listening
        // socket while it closes, whose file Dispose deletes, and then no client reaches it.
        using var server = new CtlServer();
        server.Start();
        using var status = JsonDocument.Parse(await CtlClient.SendAsync("status", 10000));
        Assert.True(status.RootElement.GetProperty("ok").GetBoolean());
        Assert.Equal(ConfigurationManager.Instance.Current.General.Template,
            status.RootElement.GetProperty("data").GetProperty("template").GetString());

        var commands = (await CtlClient.SendAsync("commands")).Split('\n');
        Assert.Contains("config.set", commands);
        Assert.Contains("diag.report", commands);

        Assert.Equal(L10n.T("ctl.unknown_cmd", "nosuch"), await CtlClient.SendAsync("nosuch"));
        // A backslash in the reply comes back as sent, even before an n (a Windows folder name).
        Assert.Equal(L10n.T("ctl.unknown_cmd", @"c:\new"), await CtlClient.SendAsync(@"C:\new"));

        Assert.StartsWith("ok", await CtlClient.SendAsync($"alias.add {_alias} \"status ipc\""));
        // alias.run is Mid risk and the pipe is not an in-app source: the gate asks for confirmation.
        Assert.StartsWith($"error[{CliCode.ConfirmRequired}]", await CtlClient.SendAsync($"alias.run {_alias}"));
        Assert.StartsWith("ok", await CtlClient.SendAsync($"alias.remove {_alias}"));
        Assert.Null(CliAliasStore.Instance.Resolve(_alias));
    }

    [Fact]
    public async Task Config_set_persists_and_config_get_reads_it_back()
    {
        var g = ConfigurationManager.Instance.Current.General;
        var (before, level) = (g.CheckUpdates, g.LogLevel);
        try
        {
            var set = await Run($"config.set checkupdates {(before ? "off" : "on")} --yes");
            Assert.True(set.Success, set.Message);
            Assert.Equal(!before, Data(await Run("config.get checkupdates")).GetProperty("checkUpdates").GetBoolean());
            Assert.Contains($"\"checkUpdates\": {(!before).ToString().ToLowerInvariant()}", File.ReadAllText(Constants.ConfigFile));

            Assert.Equal("logLevel=Warning", (await Run("config.set loglevel WARNING --yes")).Message);
            Assert.Equal(CliCode.InvalidParam, (await Run("config.set language xx-XX --yes")).Code);
            Assert.Equal(CliCode.InvalidParam, (await Run("config.set autostart maybe --yes")).Code);
        }
        finally { await ConfigurationManager.Instance.UpdateAsync(c => (c.General.CheckUpdates, c.General.LogLevel) = (before, level)); }
    }

    [Fact]
    public async Task Diag_report_and_status_all_read_the_running_state()
    {
        var diag = await Run("diag.report");
        Assert.True(diag.Success);
        Assert.Equal(CliCommandRegistry.Instance.Count, Data(diag).GetProperty("commands").GetInt32());
        Assert.Contains(BuildInfo.Version, diag.Message);

        var all = Data(await Run("status all"));
        Assert.Equal(AppState.Instance.RunState.ToString(), all.GetProperty("runState").GetString());
        Assert.Equal(ConfigurationManager.Instance.Current.General.Language, all.GetProperty("language").GetString());
        Assert.False(Data(await Run("status ipc")).TryGetProperty("language", out _));
        Assert.Equal(CliCode.InvalidParam, (await Run("status disk")).Code);
    }
}
