using BRINOTRO.TrayTool.I18n;
using Xunit;

namespace BRINOTRO.Tests.Foundation;

/// <summary>L10n over the embedded language packs (Resources/I18n/*.json).</summary>
[Collection("Foundation")]
public sealed class L10nTests : IDisposable
{
    private static LocalizationManager Lm => LocalizationManager.Instance;

    /// <summary>
    /// Restores en-US so later tests are not left in another language.
    /// </summary>
    public void Dispose() => Lm.SwitchLanguage("en-US");

    [Fact]
    public void The_selected_language_is_shown_and_switching_changes_it()
    {
        Lm.Initialize("ja-JP");
        Assert.Equal("ja-JP", Lm.CurrentLanguage);
        Assert.Equal("設定…", L10n.T("menu.settings"));

        int changed = 0;
        Action onChange = () => changed++;
        // The handler is attached after Initialize, so only the two SwitchLanguage calls are
        // counted.
        Lm.LanguageChanged += onChange;
        try
        {
            Lm.SwitchLanguage("zh");                   // short code → zh-CN
            Assert.Equal("zh-CN", Lm.CurrentLanguage);
            Assert.Equal("设置…", L10n.T("menu.settings"));
            // The argument is substituted into the pack's text.
            Assert.Equal("错误：boom", L10n.T("ctl.error", "boom"));

            Lm.SwitchLanguage("fr-FR");                // not offered → en-US
            Assert.Equal("Settings…", L10n.T("menu.settings"));
            Assert.Equal(2, changed);
        }
        finally { Lm.LanguageChanged -= onChange; }
    }

    [Fact]
    public void A_missing_key_comes_back_as_the_key_and_other_packs_can_be_read_without_switching()
    {
        Lm.Initialize("en-US");
        // A missing key: T returns the key itself, while TLang returns null.
        Assert.Equal("no.such.key", L10n.T("no.such.key"));
        Assert.Equal("静音", L10n.TLang("zh-CN", "menu.mute"));
        Assert.Null(L10n.TLang("ja-JP", "no.such.key"));
        Assert.Equal("en-US", Lm.CurrentLanguage);
    }
}
