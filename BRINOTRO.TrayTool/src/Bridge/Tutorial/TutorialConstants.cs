/*
 * String names for tutorial demo actions and step validation kinds; they are plain constants, so
 * whatever reads them must match these exact lowercase literals.
 */
namespace BRINOTRO.TrayTool.Bridge.Tutorial;

public static class TutorialDemoType
{
    public const string Launch = "launch";
    public const string Click = "click";
    public const string Type = "type";
    public const string Shortcut = "shortcut";
    public const string Scroll = "scroll";
    public const string Drag = "drag";
    public const string Highlight = "highlight";
}

public static class TutorialValidationType
{
    public const string ElementExists = "element_exists";
    public const string TextMatches = "text_matches";
    public const string ScreenshotDiff = "screenshot_diff";
    public const string TimeoutAuto = "timeout_auto";
}
