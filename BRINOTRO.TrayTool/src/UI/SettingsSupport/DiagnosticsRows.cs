using System.Windows.Media;
using BRINOTRO.TrayTool.TTNet.Diagnostics;

namespace BRINOTRO.TrayTool.UI;

// Rows of the Diagnostics window's lists and grids, with the members its pieces fill.

internal sealed class SpryChannelRowVm
{
    public string ChannelType { get; init; } = "";
    public string AccountId { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public string StatusText { get; init; } = "";
    public Brush? StatusColor { get; init; }
    public override string ToString() => $"{ChannelType}  {DisplayName}  {AccountId}  {StatusText}";
}

internal sealed class SprySessionRowVm
{
    public string SessionKey { get; init; } = "";
    public string StateText { get; init; } = "";
    public string MessageCount { get; init; } = "";
    public string IdleTime { get; init; } = "";
    public override string ToString() => $"{SessionKey}  {StateText}  {MessageCount}  {IdleTime}";
}

internal sealed class SpryAdapterRowVm
{
    public string Name { get; init; } = "";
    public string Priority { get; init; } = "";
    public string Stats { get; init; } = "";
    public string StatusText { get; init; } = "";
    public Brush? StatusColor { get; init; }
    public override string ToString() => $"{Name}  {Priority}  {Stats}  {StatusText}";
}

internal sealed class CandidatePoolRowVm
{
    public string TtidShort { get; init; } = "";
    public string IpAddress { get; init; } = "";
    public int Port { get; init; }
    public string Source { get; init; } = "";
    public int Priority { get; init; }
    public string LatencyLabel { get; init; } = "";
    public string DiscoveredAt { get; init; } = "";
}

internal sealed class CohortMemberVm
{
    public string DisplayName { get; init; } = "";
    public string StateLabel { get; init; } = "";
    public string LatencyMs { get; init; } = "";
    public string IsLocalLabel { get; init; } = "";
    public string TtidShort { get; init; } = "";
}

internal sealed class CohortPeerStatsVm
{
    public string DisplayName { get; init; } = "";
    public string TtidShort { get; init; } = "";
    public string StateLabel { get; init; } = "";
    public string IsLeaderStr { get; init; } = "";
    public string LatencyMs { get; init; } = "";
    public string ReceivedBroadcastCount { get; init; } = "";
    public string LastSeenAgo { get; init; } = "";
}

internal sealed class AuthHistoryVm
{
    public string TimeStr { get; init; } = "";
    public string TtidShort { get; init; } = "";
    public long Epoch { get; init; }
    public string ReasonStr { get; init; } = "";
    public string IsLocalStr { get; init; } = "";
    public string ClaimerAlias { get; init; } = "";
}

internal sealed class TTNetPeerRowVm
{
    public string TtidShort { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public string StateText { get; init; } = "";
    public string IpAddress { get; init; } = "";
    public string Port { get; init; } = "";
    public string LatencyText { get; init; } = "";
    public string LastSeenText { get; init; } = "";
}

internal sealed class TTNetConnEventRowVm
{
    public string TimeText { get; init; } = "";
    public string PeerLabel { get; init; } = "";
    public string EventTypeText { get; init; } = "";
    public string LatencyText { get; init; } = "";
    public string Detail { get; init; } = "";
}

/// <summary>One subsystem's log level: reads the logger's effective level, sets an override.</summary>
internal sealed class TTNetSubsystemLevelVm(TTNetTag tag)
{
    public TTNetTag Tag { get; } = tag;
    public TTNetLogLevel Level
    {
        get => TTNetLogger.Instance.GetEffectiveLevel(Tag);
        set => TTNetLogger.Instance.SetSubsystemLevel(Tag, value);
    }
    public override string ToString() => $"{Tag}: {Level}";
}
