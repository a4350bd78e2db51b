/*
 * Event kinds for a process crash, a restart attempt, a successful restart and giving up.
 */
namespace BRINOTRO.TrayTool.Guardian;

public enum GuardianEventType
{
    ProcessCrashed = 0,
    RestartAttempt = 1,
    RestartSuccess = 2,
    GaveUp = 3,
}
