using BRINOTRO.TrayTool.CLI.Contracts;
using BRINOTRO.TrayTool.CLI.Core;
using Xunit;

namespace BRINOTRO.Tests.Cli;

/// <summary>Recognised speech routed as the tray routes it: WtVoiceRouter → WtCliBridge → registry.</summary>
[Collection("Cli")]
public sealed class WtRoutingTests : IDisposable
{
    private readonly string _alias = "wt" + Guid.NewGuid().ToString("N")[..8];

    public WtRoutingTests()
    {
        CliBootstrap.Initialize(appVersion: null);
        // The alias is registered before each test so the exact and in-text cases have a target.
        Assert.True(CliAliasStore.Instance.Upsert(_alias, "alias.list", "").ok);
    }

    public void Dispose() => CliAliasStore.Instance.Remove(_alias);

    private static Task<WtRouteOutcome> Route(string text) => WtVoiceRouter.Instance.RouteVoiceTextAsync(text);

    [Fact]
    public async Task Direct_command_exact_alias_alias_in_text_and_fallback()
    {
        // The word before the command is dropped, and the "module action" form is passed on
        // unchanged.
        var direct = await Route("请 alias show health");
        Assert.Equal(("direct", "alias show health"), (direct.MatchedBy, direct.ResolvedCmd));
        Assert.True(direct.Result!.Success);

        // Upper case and trailing punctuation still give an exact alias match.
        var exact = await Route(_alias.ToUpperInvariant() + "!");
        Assert.Equal(("alias", "alias.run " + _alias), (exact.MatchedBy, exact.ResolvedCmd));
        // alias.run is Mid risk: speech is not a local source, so the gate holds it for confirmation.
        Assert.Equal(CliCode.ConfirmRequired, exact.Result!.Code);

        // An alias inside a sentence matches as a trigger. With one extra character it no longer
        // matches, so it must be a whole word.
        var inText = await Route($"please start {_alias} now");
        Assert.Equal(("trigger", "◆"), (inText.MatchedBy, inText.ConfidenceGlyph));
        Assert.Equal(WtRouteKind.NoMatch, (await Route($"please start {_alias}x now")).Kind);

        var none = await Route("今天天气怎么样");
        Assert.Equal(WtRouteKind.NoMatch, none.Kind);
        Assert.Null(none.Result);
        // Text starting with "wt exec" is not routed.
        Assert.Equal(WtRouteKind.NoMatch, (await Route("wt exec alias.list")).Kind);
    }
}
