using BRINOTRO.TrayTool.I18n;

namespace BRINOTRO.TrayTool.Core;

/// <summary>
/// The live UI detail level (Simple / Professional / Connect). Stored in config as general.uiMode
/// ("simple" / "professional" / "connect"); anything else reads as Professional.
/// </summary>
public static class UiModeState
{
    private static UiMode _current = UiMode.Professional;

    public static UiMode Current => _current;

    /// <summary>Raised after Set changes the mode (the tray menu rebuilds on it).</summary>
    public static event Action<UiMode>? ModeChanged;

    public static UiMode ParseOrDefault(string? value) => value?.Trim().ToLowerInvariant() switch
    {
        "simple" => UiMode.Simple,
        "connect" => UiMode.Connect,
        _ => UiMode.Professional,
    };

    public static string ToConfigValue(UiMode mode) => mode switch
    {
        UiMode.Simple => "simple",
        UiMode.Connect => "connect",
        _ => "professional",
    };

    public static string DisplayName(UiMode mode) => L10n.T("uimode." + ToConfigValue(mode));

    /// <summary>Start-up: takes the saved value without raising ModeChanged.</summary>
    public static void InitializeFrom(string? configValue) => _current = ParseOrDefault(configValue);

    /// <summary>Switches the mode; returns false (and raises nothing) when it is already current.</summary>
    public static bool Set(UiMode mode)
    {
        if (_current == mode) return false;
        _current = mode;
        ModeChanged?.Invoke(mode);
        return true;
    }
}

/// <summary>Which optional tray-menu sections this build shows.</summary>
public static class TrayMenuProfile
{
    public enum Section { Sprite, Library }

    /// <summary>Both sections ship in this build, so both show in every UI mode.</summary>
    public static bool IsVisible(Section section) => true;
}
