namespace BRINOTRO.TrayTool.Plugins.Zallador.Models;

/// <summary>
/// The plugin-shared player contract: one immutable answer to "what is being played, from where, how
/// far".
/// </summary>
internal sealed record ZalladorPlayerSnapshot
{
    public PlayerPhase Phase { get; init; }
    public PlayerSource Source { get; init; }
    public string? StoryId { get; init; }
    public string? Title { get; init; }
    public double? Lat { get; init; }
    public double? Lng { get; init; }
    public long PositionMs { get; init; }
    public long DurationMs { get; init; }
    /// <summary>
    /// Volume defaults to 1, so an Empty snapshot reports full volume.
    /// </summary>
    public double Volume { get; init; } = 1d;
    public string? ErrorReason { get; init; }
    public DateTimeOffset LastCommandAtUtc { get; init; }
    public DateTimeOffset LastSyncAtUtc { get; init; }

    /// <summary>The idle answer: "nothing is playing" is itself a snapshot, never a null.</summary>
    public static readonly ZalladorPlayerSnapshot Empty = new();

    /// <summary>True only while actually playing.</summary>
    public bool IsAudible => Phase == PlayerPhase.Playing;

    /// <summary>
    /// Only a Paused player can resume. A Stopped or Error snapshot cannot.
    /// </summary>
    public bool CanResume => Phase == PlayerPhase.Paused;

    /// <summary>0..1 over the real duration; 0 when duration is not yet known (never divides by zero).</summary>
    public double Progress => DurationMs <= 0
        ? 0d
        : Math.Clamp((double)PositionMs / DurationMs, 0d, 1d);

    /// <summary>Compact single-line answer for the status API and the tray: "▶标题 00:43/09:12".</summary>
    public string ToStatusLine()
    {
        // Idle and Stopped give the same text, so the status line cannot tell the two apart.
        if (Phase is PlayerPhase.Idle or PlayerPhase.Stopped) return "未播放";
        if (Phase == PlayerPhase.Error) return "⚠ 播放出错";
        // Phases other than Playing and Paused that reach this point show the "◌" mark.
        var mark = Phase switch
        {
            PlayerPhase.Playing => "▶",
            PlayerPhase.Paused => "⏸",
            _ => "◌",
        };
        var title = string.IsNullOrEmpty(Title) ? "(未命名)" : Title;
        // A title longer than 18 characters is cut to its first 18 characters plus "…".
        if (title.Length > 18) title = title[..18] + "…";
        // When the duration is unknown (zero or less), the times are left out, showing only the
        // mark and title.
        return DurationMs <= 0
            ? $"{mark}{title}"
            : $"{mark}{title} {Fmt(PositionMs)}/{Fmt(DurationMs)}";
    }

    internal static string Fmt(long ms)
    {
        // Zero or negative milliseconds show as "00:00".
        if (ms <= 0) return "00:00";
        var t = TimeSpan.FromMilliseconds(ms);
        // Hours are not zero-padded. For example, 3,723,000 ms gives "1:02:03" and 552,000 ms
        // gives "09:12".
        return t.TotalHours >= 1
            ? $"{(int)t.TotalHours}:{t.Minutes:D2}:{t.Seconds:D2}"
            : $"{t.Minutes:D2}:{t.Seconds:D2}";
    }
}
