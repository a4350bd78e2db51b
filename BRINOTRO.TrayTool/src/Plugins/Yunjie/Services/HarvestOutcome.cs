/*
 * Carries a harvest result. Ok sets Success with a relative path and no error, and Fail sets only
 * the error message.
 */
namespace BRINOTRO.TrayTool.Plugins.Yunjie.Services;

// ==================== 收口 ====================

/// <summary>
/// 收口结果。
/// </summary>
internal readonly record struct HarvestOutcome(bool Success, string? RelativePath, string? Error)
{
    public static HarvestOutcome Ok(string rel) => new(true, rel, null);
    public static HarvestOutcome Fail(string err) => new(false, null, err);
}
