/*
 * Carries the outcome of an SSH session launch as init-only values: whether it succeeded, which
 * backend ran, the local port, failure details and elapsed time.
 */
namespace BRINOTRO.TrayTool.SpryClaw.MultiOc;

/// <summary>SSH 会话启动结果（纯数据，无 UI 依赖）</summary>
public sealed record SshLaunchResult
{
    /// <summary>
    /// Defaults to false, so a result built without setting it reads as a failure.
    /// </summary>
    public bool Success { get; init; }

    /// <summary>实际使用的后端类型</summary>
    public SshBackendKind Backend { get; init; }

    /// <summary>后端显示名称（供日志）</summary>
    public string BackendLabel { get; init; } = "";

    /// <summary>本地端口（配置阶段回显或会话建立后填充）</summary>
    public int LocalPort { get; init; }

    /// <summary>失败原因（Success=false 时有效）</summary>
    public string FailReason { get; init; } = "";

    /// <summary>原始诊断输出（调试用）</summary>
    public string RawDiagnostics { get; init; } = "";

    public int ElapsedMs { get; init; }
}
