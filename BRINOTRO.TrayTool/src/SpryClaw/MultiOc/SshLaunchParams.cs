namespace BRINOTRO.TrayTool.SpryClaw.MultiOc;

/// <summary>SSH 会话启动参数（所有后端共用）</summary>
public sealed class SshLaunchParams
{
    /// <summary>目标主机 IP / 域名</summary>
    public string Host { get; init; } = "";

    /// <summary>SSH 端口（通常 22）</summary>
    public int SshPort { get; init; } = 22;

    /// <summary>SSH 用户名</summary>
    public string User { get; init; } = "";

    /// <summary>认证方式：密码 或 私钥文件</summary>
    public SshAuthType AuthType { get; init; } = SshAuthType.Password;

    /// <summary>密码（AuthType=Password 时有效）</summary>
    public string? Password { get; init; }

    /// <summary>私钥路径（AuthType=PrivateKey 时有效）</summary>
    public string? KeyPath { get; init; }

    /// <summary>代理端口</summary>
    public int AgentPort { get; init; } = 18881;

    /// <summary>本地端口：agent 侧暴露给 PC 访问的端口</summary>
    public int LocalPort { get; init; }

    /// <summary>后端探测超时（毫秒）</summary>
    public int ProbeTimeoutMs { get; init; } = 12000;

    /// <summary>代理存活探测超时（毫秒）</summary>
    public int AgentProbeTimeoutMs { get; init; } = 20000;
}
