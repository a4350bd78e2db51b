/*
 * Three confidence values numbered 0 to 2 in order; default(SpriteConfidence) is Rule.
 */
namespace BRINOTRO.TrayTool.UI.Sprite
{
    public enum SpriteConfidence
    {
        Rule,
        Template,
        Inferred
    }
}
