using System.Text.Json.Serialization;

namespace BRINOTRO.TrayTool.SpryClaw.MultiOc;

/// <summary>OcSshConfig — SSH 自动隧道配置。</summary>
public sealed class OcSshConfig
{
    /// <summary>SSH 服务器地址。</summary>
    [JsonPropertyName("sshHost")] public string SshHost { get; set; } = string.Empty;

    /// <summary>SSH 端口，默认 22。</summary>
    [JsonPropertyName("sshPort")] public int SshPort { get; set; } = 22;

    /// <summary>SSH 用户名。</summary>
    [JsonPropertyName("sshUser")] public string SshUser { get; set; } = string.Empty;

    /// <summary>认证方式。</summary>
    [JsonPropertyName("authType")] public SshAuthType AuthType { get; set; }

    /// <summary>私钥文件路径（支持 %USERPROFILE% 等环境变量）。</summary>
    [JsonPropertyName("keyPath")] public string? SshKeyPath { get; set; }

    /// <summary>SSH 账号密码（DPAPI 加密）。</summary>
    [JsonPropertyName("passEncrypted")] public string? SshPassEncrypted { get; set; }

    /// <summary>本地监听端口，默认 19789。</summary>
    [JsonPropertyName("localPort")] public int LocalBindPort { get; set; } = 19789;

    /// <summary>OpenClaw Gateway 远端主机，默认 127.0.0.1。</summary>
    [JsonPropertyName("remoteHost")] public string RemoteOcHost { get; set; } = "127.0.0.1";

    /// <summary>OpenClaw Gateway 远端端口，默认 18789。</summary>
    [JsonPropertyName("remotePort")] public int RemoteOcPort { get; set; } = 18789;

    /// <summary>跳过主机密钥验证（仅调试用）。</summary>
    [JsonPropertyName("skipHostCheck")] public bool SkipHostKeyCheck { get; set; }

    /// <summary>SSH 保活心跳间隔（秒）。</summary>
    [JsonPropertyName("keepaliveInterval")] public int KeepaliveInterval { get; set; } = 30;

    /// <summary>隧道建立后等待稳定时间（毫秒），建议 1000-1500ms。</summary>
    [JsonPropertyName("stabilizeMs")] public int StabilizeMs { get; set; } = 1200;

    /// <summary>TCP Probe 间隔（秒）。</summary>
    [JsonPropertyName("probeIntervalSec")] public int ProbeIntervalSec { get; set; } = 20;

    /// <summary>明文密码（仅运行时使用，不持久化）。</summary>
    [JsonIgnore] public string? SshPassPlaintext { get; set; }

    /// <summary>已有有效 SSH 配置。</summary>
    [JsonIgnore] public bool IsConfigured => !string.IsNullOrWhiteSpace(SshHost) && !string.IsNullOrWhiteSpace(SshUser);

    /// <summary>展开后的完整私钥路径。</summary>
    [JsonIgnore] public string? ExpandedKeyPath =>
        !string.IsNullOrEmpty(SshKeyPath)
            ? System.Environment.ExpandEnvironmentVariables(SshKeyPath)
            : null;

    /// <summary>加密密码并清空明文（写入前调用）。</summary>
    public void EncryptAndClearPassword()
    {
        // A null plaintext keeps the stored encrypted value. An empty plaintext stores an empty
        // string, not null, so a save after clearing the password wipes any previously encrypted
        // value. The plaintext is left as it was in those cases.
        if (SshPassPlaintext == null) return;
        if (SshPassPlaintext.Length == 0) { SshPassEncrypted = string.Empty; return; }
        // UTF-8 here must match the GetString call in DecryptPassword, or a round trip changes
        // non-ASCII passwords.
        var bytes = System.Text.Encoding.UTF8.GetBytes(SshPassPlaintext);
        // CurrentUser scope binds the blob to this Windows account, so a settings file copied to
        // another user or machine cannot be decrypted and DecryptPassword returns null.
        var encrypted = System.Security.Cryptography.ProtectedData.Protect(bytes, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
        // Base64 keeps the encrypted bytes valid as a JSON string value.
        SshPassEncrypted = System.Convert.ToBase64String(encrypted);
        // The plaintext is cleared only after the encrypted value is set, so a failed Protect call
        // leaves the old ciphertext and the plaintext both in place.
        SshPassPlaintext = null;
    }

    /// <summary>解密已加密的密码。</summary>
    public string? DecryptPassword()
    {
        // Both null and empty mean no stored password, which callers see as null.
        if (string.IsNullOrEmpty(SshPassEncrypted)) return null;
        try
        {
            // Bad Base64, a blob from another user, or corrupt data all fall into the catch and
            // come back as null, the same as no password.
            var bytes = System.Convert.FromBase64String(SshPassEncrypted);
            var plain = System.Security.Cryptography.ProtectedData.Unprotect(bytes, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
            return System.Text.Encoding.UTF8.GetString(plain);
        }
        catch { return null; }
    }

    /// <summary>等效 ssh -L 命令（用于日志/诊断）。</summary>
    public string ToDisplayString() =>
        $"ssh -L {LocalBindPort}:{RemoteOcHost}:{RemoteOcPort} {SshUser}@{SshHost}:{SshPort}";
}
