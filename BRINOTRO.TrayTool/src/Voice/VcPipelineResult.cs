namespace BRINOTRO.TrayTool.Voice;

public enum VcSemanticStatus { Success, Unavailable, Timeout, Failed }
/// <summary>
/// None is the first member and the default, meaning no match category.
/// </summary>
public enum VcMatchCategory { None, L1, L2Force, L3Tui }
public enum VcMatchMode { Contains, Exact, StartsWith, EndsWith, Regex }
public enum VcConfirmAction { Confirm, Cancel, Timeout }

public enum VcRouteCategory
{
    /// <summary>
    /// Discard and PendingConfirm sit outside the three levels and are both outcomes that execute
    /// nothing immediately.
    /// </summary>
    L1Command,      // fixed action - direct execution
    L2Inject,       // external content - inject to current TUI
    L3Tui,          // native AI - open new TUI
    Discard,        // discard too short
    PendingConfirm, // pending-confirm countdown
}
