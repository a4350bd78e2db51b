/*
 * Models self-test results and turns them into a Markdown report. ProTestItem holds one test's
 * outcome plus display labels and colours. ProTestReport bundles the items with pass and fail
 * totals. Those totals are supplied by the caller rather than counted from Items. ToMarkdown
 * prints a new group heading each time GroupName differs from the previous item's, so a group
 * split across two runs gets two headings.
 */
using System.Text;

namespace BRINOTRO.TrayTool.TTNet.Pro;

/// <summary>
/// Pro 功能测试单项结果
/// </summary>
public sealed class ProTestItem
{
    public string TestId    { get; init; } = string.Empty;
    public string GroupName { get; init; } = string.Empty;
    public string Name      { get; init; } = string.Empty;
    public bool   Passed    { get; init; }
    public string Message   { get; init; } = string.Empty;
    public string? Detail   { get; init; }
    public long   ElapsedMs { get; init; }
    public DateTime TestedAt { get; init; } = DateTime.UtcNow;

    /// <summary>
    /// A passed test with a non-empty Detail shows PASS* instead of PASS, while a failure shows
    /// FAIL whatever Detail holds.
    /// </summary>
    public string StatusLabel => Passed ? (string.IsNullOrEmpty(Detail) ? "PASS" : "PASS*") : "FAIL";
    public string StatusColor => Passed ? "#FF4CAF50" : "#FFF44336";
    /// <summary>
    /// Under one second shows whole milliseconds. Otherwise it shows seconds with one decimal, e.g.
    /// 1530 gives 1.5s.
    /// </summary>
    public string ElapsedLabel => ElapsedMs < 1000
        ? $"{ElapsedMs}ms"
        : $"{ElapsedMs / 1000.0:F1}s";
}

/// <summary>
/// 完整测试报告（汇总 + 条目列表）
/// </summary>
public sealed class ProTestReport
{
    public DateTime StartedAt { get; init; } = DateTime.UtcNow;
    public long     TotalMs   { get; init; }
    public int      Passed    { get; init; }
    public int      Failed    { get; init; }
    public IReadOnlyList<ProTestItem> Items { get; init; } = Array.Empty<ProTestItem>();

    /// <summary>
    /// Uses the stored counts, e.g. Failed 2 and Passed 5 give "2 FAIL / 5 PASS".
    /// </summary>
    public string OverallLabel => Failed == 0
        ? "ALL PASS"
        : $"{Failed} FAIL / {Passed} PASS";
    public string OverallColor => Failed == 0 ? "#FF4CAF50" : "#FFF44336";

    /// <summary>导出为 Markdown 字符串，供剪贴板/文件使用</summary>
    public string ToMarkdown()
    {
        var sb = new StringBuilder();
        sb.AppendLine($"## TTNet Pro Self-Test Report");
        sb.AppendLine($"> Generated: {StartedAt:u}  |  Duration: {TotalMs}ms  |  Result: **{OverallLabel}**");
        sb.AppendLine();

        // Starts as null so the first item's group heading is printed.
        string? currentGroup = null;
        foreach (var item in Items)
        {
            if (item.GroupName != currentGroup)
            {
                sb.AppendLine($"### {item.GroupName}");
                currentGroup = item.GroupName;
            }

            string icon = item.Passed ? "✅" : "❌";
            sb.AppendLine($"- {icon} `{item.TestId}` **{item.Name}** — {item.Message} `({item.ElapsedMs}ms)`");
            // Detail is added as an indented italic sub-bullet only when it is non-empty.
            if (!string.IsNullOrEmpty(item.Detail))
                sb.AppendLine($"  - _{item.Detail}_");
        }

        return sb.ToString();
    }
}
