using System.Text.Json;
using BRINOTRO.TrayTool.CLI.Contracts;
using BRINOTRO.TrayTool.CLI.Core;
using BRINOTRO.TrayTool.Plugins;
using BRINOTRO.TrayTool.UI.Design;
using BRINOTRO.TrayTool.UI.Library;
using BRINOTRO.TrayTool.UI.Sprite;
using Xunit;

namespace BRINOTRO.Tests.UiOther;

/// <summary>The plugin library behind library.list, its entries' status rules, and the sprite over the command registry.</summary>
[Collection("Cli")]
public sealed class LibraryAndSpriteTests
{
    /// <summary>
    /// The order matters: these must be the last entries of library.list, with the first one at
    /// index Count − 7.
    /// </summary>
    private static readonly string[] CatalogIds =
        { "olobay-shop", "sample-shortdrama", "sample-nightsound", "sample-clipvault", "sample-apilab", "sample-teamsignal", "sample-assetdesk" };

    /// <summary>
    /// The collection runs these tests one after another with the other tests that share the
    /// command registry.
    /// </summary>
    public LibraryAndSpriteTests() => CliBootstrap.Initialize(appVersion: null);

    private static async Task<List<JsonElement>> ListAsync(string filter)
    {
        var r = await CliCommandRegistry.Instance.ExecuteAsync("library.list --filter " + filter, CliSource.Pipe);
        Assert.True(r.Success, r.Message);
        // Data is round-tripped through JSON so it can be read by property name; Clone keeps the
        // elements valid after the document is disposed.
        using var doc = JsonDocument.Parse(JsonSerializer.Serialize(r.Data));
        return doc.RootElement.GetProperty("entries").EnumerateArray().Select(e => e.Clone()).ToList();
    }

    [Fact]
    public async Task Library_list_shows_the_catalog_as_planned_and_filters_by_ownership()
    {
        var all = await ListAsync("all");
        foreach (var id in CatalogIds)
        {
            var e = all.Single(x => x.GetProperty("Id").GetString() == id);
            Assert.Equal("Planned", e.GetProperty("ownership").GetString());
            Assert.True(e.GetProperty("isPlaceholder").GetBoolean());
        }
        // Installed plugins come before the catalog entries.
        Assert.True(all.FindIndex(x => x.GetProperty("Id").GetString() == CatalogIds[0]) == all.Count - CatalogIds.Length);
        var owned = await ListAsync("owned");
        // The "owned" filter leaves out every catalog entry.
        Assert.DoesNotContain(owned, x => CatalogIds.Contains(x.GetProperty("Id").GetString()));
        Assert.All(owned, x => Assert.Equal("Owned", x.GetProperty("ownership").GetString()));
    }

    [Fact]
    public void Entry_status_and_action_follow_ownership_before_runtime_state()
    {
        var active = new LibraryEntry { Ownership = OwnershipState.Owned, RuntimeStatus = PluginStatus.Active };
        Assert.Equal("✦", active.StatusGlyph);
        Assert.Equal(TtStatusTokens.ColorOf(TtTone.Positive), active.StatusColor);
        Assert.True(active.IsPrimaryActionEnabled);
        Assert.Equal("", active.PrimaryActionDisabledReason);

        var busy = new LibraryEntry { Ownership = OwnershipState.Owned, RuntimeStatus = PluginStatus.Activating };
        Assert.False(busy.IsPrimaryActionEnabled);
        Assert.NotEqual("", busy.PrimaryActionDisabledReason);

        // Not owned wins over a running plugin; an owned entry with no runtime state reads as stopped.
        var notOwned = new LibraryEntry { Ownership = OwnershipState.NotOwned, RuntimeStatus = PluginStatus.Active };
        Assert.Equal(TtStatusTokens.NotInstalled.Glyph, notOwned.StatusGlyph);
        Assert.False(notOwned.IsPrimaryActionEnabled);
        var stopped = new LibraryEntry { Ownership = OwnershipState.Owned };
        Assert.Equal(TtStatusTokens.Stopped.Glyph, stopped.StatusGlyph);
        Assert.True(stopped.IsPrimaryActionEnabled);

        Assert.NotEqual(new LibraryEntry { Origin = OriginKind.Builtin }.OriginLabel, new LibraryEntry { Origin = OriginKind.External }.OriginLabel);
    }

    [Fact]
    public async Task Sprite_triages_a_sentence_to_commands_and_dry_runs_the_first()
    {
        var found = SpriteEngine.Triage("alias.list 全部");
        // Text naming a command exactly matches by rule, at Rule confidence.
        Assert.Equal(("alias.list", SpriteConfidence.Rule), (found[0].CommandId, found[0].Confidence));
        var loose = SpriteEngine.Triage("alias");
        Assert.NotEmpty(loose);
        // A bare domain word gives template matches, and the first two are commands of that
        // domain.
        Assert.All(loose.Take(2), c => Assert.True(c.Confidence == SpriteConfidence.Template && c.CommandId.StartsWith("alias.")));

        var r = await SpriteEngine.ExecuteAsync(found[0], dryRun: true);
        Assert.True(r.Success && r.DryRun, r.Message);

        // Text that matches nothing yields an empty list and no guess.
        Assert.Empty(SpriteEngine.Triage("qqzzxx wwvv"));
        // A null candidate returns code 103 instead of throwing.
        Assert.Equal(103, (await SpriteEngine.ExecuteAsync(null!, dryRun: true)).Code);

        var caps = SpriteEngine.BuildCapabilityList();
        Assert.Contains(caps, c => c.CommandId == "alias.list" && c.Domain == "alias");
        // The capability list is sorted by domain, ignoring case.
        Assert.Equal(caps.OrderBy(c => c.Domain, StringComparer.OrdinalIgnoreCase).Select(c => c.Domain), caps.Select(c => c.Domain));
    }
}
