namespace BRINOTRO.TrayTool.TTNet.Pro.Co;

/// <summary>State of one member of the Pro co-cohort.</summary>
public enum CohortMemberState { Joining, Active, Degraded, Left }
