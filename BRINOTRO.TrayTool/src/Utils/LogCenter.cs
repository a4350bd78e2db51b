namespace BRINOTRO.TrayTool.Utils;

/// <summary>Log severity.</summary>
public enum LogLevel { Debug, Info, Warning, Error }

/// <summary>Reusable subchannel identifiers.</summary>
public enum TtLogChannelId
{
    /// <summary>
    /// Host is the first member and the default channel; appending new channels keeps existing
    /// numeric values stable.
    /// </summary>
    Host,
    Cli,
    Sprite,
    Plugin,
    Edition,
    Interop,
    Ui,
    Package,
}

/// <summary>Milestone outcome state.</summary>
public enum TtMilestoneState { Begin, Ok, Degraded, Failed, Skipped }
