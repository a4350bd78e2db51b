/*
 * Lists seven tones numbered 0 to 6 in order; default(TtTone) is Neutral.
 */
namespace BRINOTRO.TrayTool.UI.Design
{
    public enum TtTone
    {
        Neutral,
        Busy,
        Positive,
        Info,
        Caution,
        Negative,
        Disabled
    }
}
