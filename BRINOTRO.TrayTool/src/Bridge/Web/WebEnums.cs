/*
 * Web automation enums: archive sources, cron task states, form fill outcome, form kinds, import
 * conflict handling and how a field was matched.
 */
namespace BRINOTRO.TrayTool.Bridge.Web;

public enum ArchiveSource
{
    CronTask = 0,
    UserManual = 1,
    RemoteCommand = 2,
    FormResult = 3,
}

/// <summary>
/// Active is an alias with the same value as Scheduled (0), so the two compare equal, and ToString
/// of that value may print either name.
/// </summary>
public enum CronTaskStatus
{
    Scheduled = 0,
    Running = 1,
    Paused = 2,
    Suspended = 3,
    Deleted = 4,
    // The dashboard's name for a task waiting on its schedule.
    Active = Scheduled,
}

public enum FillExecutionLevel
{
    Full = 0,
    Partial = 1,
    Failed = 2,
}

public enum FormType
{
    Registration = 0,
    PersonalInfo = 1,
    Survey = 2,
    Application = 3,
    Comment = 4,
    Search = 5,
    Payment = 6,
    Unknown = 7,
}

public enum ImportConflictMode
{
    Skip = 0,
    Overwrite = 1,
    Rename = 2,
}

public enum MatchMethod
{
    Rule = 0,
    HistoryLearning = 1,
    Llm = 2,
    UserOverride = 3,
    NotMatched = 4,
}
