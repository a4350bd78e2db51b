/*
 * Builds the single response object every command returns and renders it either as JSON or as a
 * short human-readable message. The factory methods fix the combination of fields for each
 * outcome: plain success, failure with a code, an accepted async task, a dry-run plan, and an
 * undoable success. Optional fields are left out of the JSON when null, and dryRun appears only
 * when true.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using BRINOTRO.TrayTool.Core;

namespace BRINOTRO.TrayTool.CLI.Contracts;

/// <summary>
/// 统一 CLI 响应包体（Agent 可解析的统一出口）。
///
/// JSON wire 字段名保持为小写 "ok"，CLR 属性名为 <see cref="Success"/>。
/// </summary>
public sealed class CliResult
{
    [JsonPropertyName("ok")]
    public bool Success { get; init; }
    [JsonPropertyName("code")]
    public int Code { get; init; }
    [JsonPropertyName("command")]
    public string Command { get; init; } = string.Empty;
    [JsonPropertyName("message")]
    public string Message { get; init; } = string.Empty;
    [JsonPropertyName("data")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public object? Data { get; init; }
    [JsonPropertyName("taskId")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? TaskId { get; init; }
    [JsonPropertyName("dryRun")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool DryRun { get; init; }
    [JsonPropertyName("plan")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? Plan { get; init; }
    [JsonPropertyName("undoToken")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? UndoToken { get; init; }
    [JsonPropertyName("ts")]
    public long Ts { get; init; } = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    public static CliResult Ok(string command, string message = "ok", object? data = null)
        => new() { Success = true, Code = 0, Command = command, Message = message, Data = data };

    /// <summary>
    /// The code is up to the caller; every other factory uses 0 with Success set to true.
    /// </summary>
    public static CliResult Fail(int code, string command, string message)
        => new() { Success = false, Code = code, Command = command, Message = message };

    public static CliResult Async(string command, string taskId, string message = "任务已提交")
        => new() { Success = true, Code = 0, Command = command, Message = message, TaskId = taskId };

    public static CliResult DryRunResult(string command, IReadOnlyList<string> plan, string message = "干跑预览")
        => new() { Success = true, Code = 0, Command = command, Message = message, DryRun = true, Plan = plan };

    public static CliResult Undoable(string command, string undoToken, string message, object? data = null)
        => new()
        {
            Success = true,
            Code = 0,
            Command = command,
            Message = message,
            UndoToken = undoToken,
            Data = data,
        };

    /// <summary>
    /// Uses the shared JsonOptions.Pretty settings; the attribute names above decide the keys that
    /// are written.
    /// </summary>
    public string ToJson() => JsonSerializer.Serialize(this, JsonOptions.Pretty);

    public string ToHuman()
    {
        // Example: Fail(2, "x", "bad") renders as "error[2] bad"; an empty Message adds nothing.
        var prefix = Success ? "ok" : $"error[{Code}]";
        var msg = string.IsNullOrEmpty(Message) ? "" : $" {Message}";
        var task = TaskId != null ? $" [taskId={TaskId}]" : "";
        var undo = UndoToken != null ? $" [undo={UndoToken}]" : "";
        // A dry run with a non-empty plan prints one indented bullet line per step, and the undo
        // token is not shown in this form.
        if (DryRun && Plan is { Count: > 0 })
            return prefix + msg + task + "\n" + string.Join("\n", Plan.Select(p => "  · " + p));
        return prefix + msg + task + undo;
    }
}
