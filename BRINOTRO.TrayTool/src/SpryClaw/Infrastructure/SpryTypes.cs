namespace BRINOTRO.TrayTool.SpryClaw.Infrastructure;

public enum SpryLogLevel { Trace, Debug, Info, Warn, Error, Fatal, None }

/// <summary>
/// Unknown is the zero value, so an unreported component reads as Unknown.
/// </summary>
public enum ComponentHealth { Unknown, Healthy, Degraded, Unhealthy }

/// <summary>Last health report of one component.</summary>
public sealed record ComponentSnapshot(string Name, ComponentHealth Health, string? Detail, DateTime UpdatedAt);
