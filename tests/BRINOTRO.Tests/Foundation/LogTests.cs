using BRINOTRO.TrayTool.Core;
using BRINOTRO.TrayTool.Utils;
using Xunit;

namespace BRINOTRO.Tests.Foundation;

/// <summary>Logger, its channels and milestones writing to the log file the app names (Constants.LogFile).</summary>
[Collection("Foundation")]
public sealed class LogTests
{
    /// <summary>
    /// Unique tags let each assertion find this test's own lines in the shared log file.
    /// </summary>
    private static string Tag() => "t" + Guid.NewGuid().ToString("N")[..10];

    private static string LogText()
    {
        // Shared ReadWrite and Delete access, because the logger may still hold the file open.
        using var fs = new FileStream(Constants.LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return new StreamReader(fs).ReadToEnd();
    }

    /// <summary>
    /// The minimum level is Info, so the Debug line below must not appear.
    /// </summary>
    public LogTests() => Logger.Initialize(Constants.LogFile, LogLevel.Info);

    [Fact]
    public void Lines_carry_level_and_source_and_respect_the_minimum_level()
    {
        string info = Tag(), debug = Tag(), inner = Tag();
        Logger.Info(info, source: "MySource");
        Logger.Debug(debug);
        // The inner exception's type and message are written too.
        Logger.Exception(new InvalidOperationException("outer", new ArgumentException(inner)), "ctx");

        var log = LogText();
        Assert.Contains($"[Info   ] [MySource] {info}", log);
        Assert.DoesNotContain(debug, log);
        Assert.Contains($"ArgumentException: {inner}", log);
    }

    [Fact]
    public void A_switched_off_channel_drops_info_but_still_writes_errors()
    {
        string quiet = Tag(), loud = Tag();
        try
        {
            // With all channels off, Info is dropped but Error is still written with the channel
            // name.
            TtLogChannel.SetAll(false);
            TtLogChannel.Cli.Info(quiet);
            TtLogChannel.Cli.Error(loud);
        }
        finally { TtLogChannel.SetAll(true); }

        var log = LogText();
        Assert.DoesNotContain(quiet, log);
        Assert.Contains($"[Cli] {loud}", log);
    }

    [Fact]
    public void A_milestone_scope_left_open_is_logged_as_failed()
    {
        string node = Tag();
        using (var ok = TtMilestone.Begin(TtLogChannelId.Plugin, node + "a")) ok.Ok("fine");
        // Disposed without Ok: logged as XX at Error level, and the snapshot holds two lines for
        // this node.
        using (TtMilestone.Begin(TtLogChannelId.Plugin, node + "b")) { }

        var log = LogText();
        Assert.Matches($@"\[MS#\d+\] OK Plugin/{node}a \(\d+ms\) — fine", log);
        Assert.Matches($@"\[Error  \].*\[MS#\d+\] XX Plugin/{node}b", log);
        Assert.Equal(2, TtMilestone.Snapshot().Count(l => l.Contains($"Plugin/{node}b")));
    }
}
