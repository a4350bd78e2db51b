/*
 * Holds the outcome of one diagnosed connection attempt and turns it into text. RenderText writes
 * a header, connection details, a per-tier section and a findings section into one string.
 * ExportToFileAsync writes that string to a file on the desktop and returns its path. The
 * properties are init-only, so a report does not change after it is built, except that RenderText
 * reads the assembly version each time it runs.
 */
using System.Reflection;
using System.Text;
using BRINOTRO.TrayTool.Contracts;
using BRINOTRO.TrayTool.SpryClaw.Infrastructure;

namespace BRINOTRO.TrayTool.SpryClaw.MultiOc;

/// <summary>
/// Structured result of the diagnostic pipeline for one connection attempt,
/// renderable as plain text and exportable to the desktop.
/// </summary>
public sealed class DiagnosticReport
{
    /// <summary>
    /// The first 8 hex characters of a fresh GUID with no dashes (format "N"), for example
    /// "3f2a9c01". The value appears in both the rendered header and the export file name.
    /// </summary>
    public string SessionId { get; init; } = Guid.NewGuid().ToString("N").Substring(0, 8);
    /// <summary>
    /// Local time including its offset. The header prints the offset via "zzz", while the file name
    /// uses only the date and time.
    /// </summary>
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.Now;
    public string Host { get; init; } = "";
    /// <summary>
    /// Defaults to the standard SSH port when the builder does not set one.
    /// </summary>
    public int SshPort { get; init; } = 22;
    public string User { get; init; } = "";
    public SshAuthType AuthType { get; init; }
    public ConnectionOutcome Outcome { get; init; }
    public long TotalElapsedMs { get; init; }
    public IReadOnlyList<DiagnosticFinding> Findings { get; init; } = Array.Empty<DiagnosticFinding>();
    public IReadOnlyList<TierAttemptDiagnostic> TierDetails { get; init; } = Array.Empty<TierAttemptDiagnostic>();

    /// <summary>The most severe finding, or null when there are none.</summary>
    public DiagnosticFinding? PrimaryFinding =>
        Findings.OrderByDescending(f => f.Severity).FirstOrDefault();

    /// <summary>
    /// Output always has the header, the connection block and the footer. The tier and findings
    /// sections are added only when their lists are non-empty.
    /// </summary>
    public string RenderText()
    {
        var sb = new StringBuilder();
        sb.AppendLine("═══════════════════════════════════════════════════════");
        sb.AppendLine("  BRINOTRO RemoteNode-FBS 连接诊断报告");
        sb.AppendLine($"  会话 ID: {SessionId}");
        sb.AppendLine($"  时间:    {CreatedAt:yyyy-MM-dd HH:mm:ss zzz}");
        sb.AppendLine("═══════════════════════════════════════════════════════");
        sb.AppendLine();
        sb.AppendLine("【连接信息】");
        sb.AppendLine($"  目标:    {User}@{Host}:{SshPort}");
        sb.AppendLine($"  认证:    {AuthType}");
        sb.AppendLine($"  结果:    {Outcome}");
        sb.AppendLine($"  耗时:    {TotalElapsedMs}ms");
        sb.AppendLine();

        if (TierDetails.Any())
        {
            sb.AppendLine("【连接层诊断】");
            foreach (TierAttemptDiagnostic tier in TierDetails)
            {
                string mark = tier.Succeeded ? "✅" : "❌";
                // The tier name is left-aligned in 12 columns and elapsed milliseconds are
                // right-aligned in 6, so rows line up when names are short.
                sb.AppendLine($"  {mark} {tier.Tier,-12} {tier.ElapsedMs,6}ms  {tier.Summary}");
                if (!string.IsNullOrEmpty(tier.RawOutput))
                {
                    // Only the first 10 lines of raw output are shown. Trim also strips the
                    // trailing '\r' left by splitting CRLF output on '\n'.
                    foreach (string line in tier.RawOutput.Split('\n').Take(10))
                        sb.AppendLine($"       > {line.Trim()}");
                }
            }
            sb.AppendLine();
        }

        if (Findings.Any())
        {
            sb.AppendLine("【诊断发现】");
            foreach (DiagnosticFinding finding in Findings)
            {
                sb.AppendLine($"  [{finding.CodeLabel}] {finding.Severity} — {finding.Summary}");
                if (!string.IsNullOrEmpty(finding.RootCause))
                    sb.AppendLine($"  原因: {finding.RootCause}");
                if (finding.Suggestions.Any())
                {
                    sb.AppendLine("  建议:");
                    // Suggestions are numbered from 1 for display.
                    for (int i = 0; i < finding.Suggestions.Count; i++)
                        sb.AppendLine($"    {i + 1}. {finding.Suggestions[i]}");
                }
                if (!string.IsNullOrEmpty(finding.TechnicalDetail))
                    sb.AppendLine($"  技术: {finding.TechnicalDetail}");
                sb.AppendLine();
            }
        }

        sb.AppendLine("───────────────────────────────────────────────────────");
        // The version is read from whichever assembly contains this class at render time.
        sb.AppendLine($"  BRINOTRO TrayTool v{Assembly.GetExecutingAssembly().GetName().Version}");
        sb.AppendLine("  如需支持，请将此报告发送给 BRINOTRO 技术支持团队。");
        return sb.ToString();
    }

    /// <summary>Writes the rendered report to the desktop; returns the file path, or null on failure.</summary>
    public async Task<string?> ExportToFileAsync()
    {
        try
        {
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            // The name combines a fixed prefix, the session id and CreatedAt as yyyyMMdd_HHmmss,
            // so two exports of the same report overwrite the same file.
            string fileName = $"BRINOTRO_Diag_{SessionId}_{CreatedAt:yyyyMMdd_HHmmss}.txt";
            string path = Path.Combine(desktop, fileName);
            // Written as UTF-8 without a byte-order mark, keeping the Chinese text and emoji marks
            // intact.
            await File.WriteAllTextAsync(path, RenderText(), new UTF8Encoding(false)).ConfigureAwait(false);
            return path;
        }
        catch (Exception ex)
        {
            // Any failure, such as a missing desktop folder or a write error, is logged and
            // reported to the caller as a null path rather than thrown.
            SpryLogger.Instance.Warn("[Diag]", "Export failed: " + ex.Message);
            return null;
        }
    }
}
