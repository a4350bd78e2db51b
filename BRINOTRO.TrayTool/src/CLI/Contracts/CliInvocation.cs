/*
 * Carries one command request: the command id, typed arguments, entry source, the dry-run, JSON,
 * confirm-skip, quiet and timeout switches, and the raw text.
 */
namespace BRINOTRO.TrayTool.CLI.Contracts;

/// <summary>
/// CLI 调用请求。来源(CliSource)区分入口，同一能力从多个入口进入时，
/// 首版只允许 Source 不同，不允许能力逻辑分叉。
/// </summary>
public sealed class CliInvocation
{
    public required string CommandId { get; init; }
    public CliArgs Args { get; init; } = CliArgs.Empty;
    public CliSource Source { get; init; }
    public bool DryRun { get; init; }
    public bool Json { get; init; }
    public bool AssumeYes { get; init; }
    public bool Quiet { get; init; }
    public int TimeoutMs { get; init; }
    public string RawInput { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to the first 12 hex digits of a fresh GUID.
    /// </summary>
    public string RequestId { get; init; } = Guid.NewGuid().ToString("N")[..12];
}
