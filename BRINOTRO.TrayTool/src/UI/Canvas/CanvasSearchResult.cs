/*
 * Holds one canvas search hit: the matched node, an integer score and three text fields, all set
 * through init accessors.
 */
namespace BRINOTRO.TrayTool.UI.Canvas;

public sealed class CanvasSearchResult
{
    public CanvasNodeVm Node { get; init; } = null!;
    public int Score { get; init; }
    public string HighlightText { get; init; } = string.Empty;
    public string SubText { get; init; } = string.Empty;
    public string TypeIcon { get; init; } = string.Empty;
}
