using System.Text.Json;
using BRINOTRO.TrayTool.CLI.Contracts;
using BRINOTRO.TrayTool.CLI.Core;
using Xunit;

namespace BRINOTRO.Tests.Cli;

/// <summary>The command registry as the program fills it: CliBootstrap, then command lines.</summary>
[Collection("Cli")]
public sealed class CliRegistryTests : IDisposable
{
    /// <summary>
    /// A random alias name keeps this test clear of aliases other runs left behind; Dispose removes
    /// it.
    /// </summary>
    private readonly string _alias = "t" + Guid.NewGuid().ToString("N")[..8];
    private static CliCommandRegistry Reg => CliCommandRegistry.Instance;

    public CliRegistryTests() => CliBootstrap.Initialize(appVersion: null);

    public void Dispose() => CliAliasStore.Instance.Remove(_alias);

    private static Task<CliResult> Run(string line, CliSource src = CliSource.Pipe) => Reg.ExecuteAsync(line, src);

    [Fact]
    public async Task Schema_lists_registered_commands_with_their_parameters()
    {
        // The command word and the flag form must produce the same schema JSON.
        foreach (var word in new[] { "schema", "--export-schema" })
        {
            var r = await Run(word);
            Assert.True(r.Success);
            using var doc = JsonDocument.Parse(r.Message);
            var tools = doc.RootElement.GetProperty("tools").EnumerateArray().ToList();
            var add = tools.Single(t => t.GetProperty("id").GetString() == "alias.add");
            // Parameter order follows the command's declaration: name, steps, desc.
            Assert.Equal(new[] { "name", "steps", "desc" }, add.GetProperty("parameters").EnumerateArray().Select(p => p.GetProperty("name").GetString()));
            Assert.Contains(tools, t => t.GetProperty("id").GetString() == "batch" && t.GetProperty("risk").GetString() == "Mid");
        }
    }

    [Fact]
    public async Task Parser_errors_come_back_as_codes()
    {
        Assert.Equal(CliCode.UnknownCommand, (await Run("nosuch.command")).Code);
        var missing = await Run("alias.show");
        Assert.Equal(CliCode.MissingParam, missing.Code);
        // The missing-parameter message names the parameter in angle brackets.
        Assert.Contains("<name>", missing.Message);
        Assert.Equal(CliCode.InvalidParam, (await Run("alias.show x --bogus 1")).Code);
    }

    [Fact]
    public async Task Dryrun_previews_without_running_and_json_keeps_wire_names()
    {
        // The batch is only planned, so the alias "zz" it would add must not exist afterwards.
        var r = await Run("batch \"alias.add zz alias.list\" --dryrun");
        Assert.True(r.Success && r.DryRun);
        Assert.Contains(r.Plan!, l => l.Contains("alias.add zz alias.list"));
        Assert.Null(CliAliasStore.Instance.Resolve("zz"));

        // The JSON form uses the camelCase wire names "ok", "dryRun" and "command".
        using var doc = JsonDocument.Parse(r.ToJson());
        Assert.True(doc.RootElement.GetProperty("ok").GetBoolean());
        Assert.True(doc.RootElement.GetProperty("dryRun").GetBoolean());
        Assert.Equal("batch", doc.RootElement.GetProperty("command").GetString());
    }

    [Fact]
    public async Task Gate_refuses_mid_risk_without_confirmation_and_audits_the_denial()
    {
        // From the pipe source without --yes, the gate asks for confirmation instead of running.
        var noYes = await Run("batch \"alias.list\"");
        Assert.False(noYes.Success);
        Assert.Equal(CliCode.ConfirmRequired, noYes.Code);
        // --yes only counts from the in-app source; from the pipe the automatic provider still refuses.
        Assert.Equal(CliCode.ConfirmRejected, (await Run("batch \"alias.list\" --yes")).Code);
        Assert.True((await Run("batch \"alias.list\" --yes", CliSource.Internal)).Success);

        // The refusal must reach the audit log with phase Denied.
        var last = CliAuditLogger.Instance.ReadRecent(50);
        Assert.Contains(last, l => l.Contains("\"phase\":\"Denied\"") && l.Contains("\"cmd\":\"batch\""));
    }

    [Fact]
    public async Task Batch_stops_at_the_first_failure_unless_continue()
    {
        // Both runs return 400 because a step failed. "executed" counts the steps run: 1 when
        // stopping, 2 with --continue.
        var stop = await Run("batch \"nosuch.x; alias.list\" --yes", CliSource.Internal);
        var cont = await Run("batch \"nosuch.x; alias.list\" --continue --yes", CliSource.Internal);
        Assert.Equal(400, stop.Code);
        Assert.Equal(400, cont.Code);
        Assert.Equal(1, Executed(stop));
        Assert.Equal(2, Executed(cont));
        // 33 steps are refused as InvalidParam, and a batch inside a batch is refused as
        // PermissionDenied.
        Assert.Equal(CliCode.InvalidParam, (await Run("batch \"" + string.Join(";", Enumerable.Repeat("alias.list", 33)) + "\" --yes", CliSource.Internal)).Code);
        Assert.Equal(CliCode.PermissionDenied, (await Run("batch \"batch x\" --yes", CliSource.Internal)).Code);

        static int Executed(CliResult r) => JsonDocument.Parse(JsonSerializer.Serialize(r.Data)).RootElement.GetProperty("executed").GetInt32();
    }

    [Fact]
    public async Task Alias_templates_are_stored_run_as_batch_and_removed()
    {
        Assert.True((await Run($"alias.add {_alias} \"alias.list; alias.show health\" --desc demo")).Success);
        var run = await Run($"alias.run {_alias} --yes", CliSource.Internal);
        Assert.True(run.Success, run.Message);
        Assert.StartsWith($"模板 {_alias}", run.Message);
        Assert.True((await Run($"alias.remove {_alias}")).Success);
        // Once removed, the alias name is reported as an invalid parameter.
        Assert.Equal(CliCode.InvalidParam, (await Run($"alias.run {_alias} --yes", CliSource.Internal)).Code);

        // A template that calls alias.run is refused, so templates cannot chain aliases. Removing
        // "health" fails, and a name with a space is rejected.
        Assert.Equal(CliCode.PermissionDenied, (await Run($"alias.add {_alias} \"alias.run health\"")).Code);
        Assert.False((await Run("alias.remove health")).Success);
        Assert.False((await Run("alias.add \"bad name\" alias.list")).Success);
    }
}
