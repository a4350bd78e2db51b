/*
 * Holds the settings for one OpenClaw instance, which System.Text.Json stores under the given
 * property names, together with runtime-only values marked JsonIgnore. The auth token lives in
 * TokenPlaintext while in use. EncryptAndClearToken must run before the object is written, turning
 * that plaintext into a DPAPI-protected Base64 string in TokenEncrypted, and DecryptToken turns it
 * back after loading. IsValid checks the fields a connection depends on. CloneRedacted builds an
 * export copy without secrets. The static templates preset the fields for each connection mode,
 * and OcBranchConfig holds the listener settings used only in reverse mode.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BRINOTRO.TrayTool.SpryClaw.MultiOc;

/// <summary>单个 OpenClaw 实例的完整配置。</summary>
public sealed class OcInstanceConfig
{
    /// <summary>内部唯一标识，创建时生成。</summary>
    [JsonPropertyName("instanceId")] public string InstanceId { get; set; } = Guid.NewGuid().ToString("N");

    /// <summary>用户可见名称。</summary>
    [JsonPropertyName("label")] public string Label { get; set; } = "OC 实例";

    /// <summary>实例说明。</summary>
    [JsonPropertyName("description")] public string? Description { get; set; }

    /// <summary>WebSocket 目标地址。</summary>
    [JsonPropertyName("wsUrl")] public string WsUrl { get; set; } = "ws://127.0.0.1:18789";

    /// <summary>认证 Token（加密存储，运行时解密）。</summary>
    [JsonPropertyName("tokenEncrypted")] public string TokenEncrypted { get; set; } = string.Empty;

    /// <summary>目标 OC 的 claw_port_service 版本协议标识。</summary>
    [JsonPropertyName("authProtocol")] public string AuthProtocol { get; set; } = "v1";

    /// <summary>连接方向。</summary>
    [JsonPropertyName("connectionMode")] public OcConnectionMode ConnectionMode { get; set; }

    /// <summary>是否启用 TLS（ws:// 或 wss://）。</summary>
    [JsonPropertyName("useTls")] public bool UseTls { get; set; }

    /// <summary>TLS 验证策略。</summary>
    [JsonPropertyName("tlsMode")] public OcTlsMode TlsMode { get; set; }

    /// <summary>WebSocket 握手超时（秒）。</summary>
    [JsonPropertyName("connectTimeoutSec")] public int ConnectTimeoutSec { get; set; } = 15;

    /// <summary>HTTP/SOCKS5 代理地址。</summary>
    [JsonPropertyName("proxyUrl")] public string? ProxyUrl { get; set; }

    /// <summary>连接前执行的本地脚本路径（.exe/.ps1/.bat）。</summary>
    [JsonPropertyName("preConnectScript")] public string? PreConnectScript { get; set; }

    /// <summary>断线后首次重连延迟（毫秒）。</summary>
    [JsonPropertyName("reconnectInitialDelayMs")] public int ReconnectInitialDelayMs { get; set; }

    /// <summary>指数退避最大间隔（毫秒）。</summary>
    [JsonPropertyName("reconnectMaxDelayMs")] public int ReconnectMaxDelayMs { get; set; }

    /// <summary>隧道心跳超时（秒）。</summary>
    [JsonPropertyName("heartbeatTimeoutSec")] public int HeartbeatTimeoutSec { get; set; }

    /// <summary>是否桥接本地 TrayTool Adapter（被动接受场景专用）。</summary>
    [JsonPropertyName("bridgeLocalAdapters")] public bool BridgeLocalAdapters { get; set; }

    /// <summary>被此 TrayTool 桥接的本地 Adapter ID 列表。</summary>
    [JsonPropertyName("bridgeAdapters")] public List<string> BridgeAdapters { get; set; } = new();

    /// <summary>优选场景：bestfor:code, fast, cheap 等。</summary>
    [JsonPropertyName("preferredForIntent")] public List<string> PreferredForIntent { get; set; } = new();

    /// <summary>是否为此 OC 分配独立的消息上下文。</summary>
    [JsonPropertyName("sessionIsolation")] public bool SessionIsolation { get; set; } = true;

    /// <summary>UI 色标（十六进制颜色）。</summary>
    [JsonPropertyName("colorTag")] public string ColorTag { get; set; } = "#1B6B9E";

    /// <summary>用户自定义标签列表。</summary>
    [JsonPropertyName("tags")] public List<string> Tags { get; set; } = new();

    /// <summary>是否为默认实例。</summary>
    [JsonPropertyName("isDefault")] public bool IsDefault { get; set; }

    /// <summary>排序权重（小 = 靠前）。</summary>
    [JsonPropertyName("sortOrder")] public int SortOrder { get; set; }

    /// <summary>SSH 隧道配置（ConnectionMode == ActiveTunneled 时有效）。</summary>
    [JsonPropertyName("sshConfig")] public OcSshConfig? SshConfig { get; set; }

    /// <summary>Branch 反向拨入配置（ConnectionMode == BranchReverse 时有效）。</summary>
    [JsonPropertyName("branchConfig")] public OcBranchConfig? BranchConfig { get; set; }

    /// <summary>最近一次探测到的通道数（-1 表示未探测）。</summary>
    [JsonPropertyName("lastChannelCount")] public int LastChannelCount { get; set; } = -1;

    /// <summary>最近一次探测到的活跃会话数（-1 表示未探测）。</summary>
    [JsonPropertyName("lastActiveSessionCount")] public int LastActiveSessionCount { get; set; } = -1;

    /// <summary>最后已知连接状态（持久化，避免重启后显示全空）。</summary>
    [JsonPropertyName("lastKnownStatus")] public OcConnectionStatus LastKnownStatus { get; set; }

    /// <summary>最后成功连通时间（UTC，持久化）。</summary>
    [JsonPropertyName("lastSeenAt")] public DateTime? LastSeenAt { get; set; }

    /// <summary>运行时明文 Token（仅用于发送消息，不持久化）。</summary>
    [JsonIgnore] public string? TokenPlaintext { get; set; }

    /// <summary>是否为远程场景（需要 token 认证）。</summary>
    [JsonIgnore] public bool IsRemote => ConnectionMode == OcConnectionMode.ActiveRemote
                                         || ConnectionMode == OcConnectionMode.ActiveTunneled
                                         || ConnectionMode == OcConnectionMode.BranchReverse;

    /// <summary>是否为反向连接（服务端主动拨入）。</summary>
    public bool IsBranchReverse => ConnectionMode == OcConnectionMode.BranchReverse;

    /// <summary>根据 WsUrl 是否以 wss:// 开头推断是否需要 TLS。</summary>
    [JsonIgnore] public bool EffectiveUseTls => UseTls || WsUrl.StartsWith("wss://", StringComparison.OrdinalIgnoreCase);

    // ── 方法 ──────────────────────────────────────────────────

    /// <summary>加密 Token 并清空明文（写入前调用）。</summary>
    public void EncryptAndClearToken()
    {
        // Null and empty plaintext are treated alike: both wipe any stored token. The plaintext is
        // nulled at the end, so TokenPlaintext must be set again before every call, or the next
        // save empties TokenEncrypted.
        if (string.IsNullOrEmpty(TokenPlaintext)) { TokenEncrypted = string.Empty; return; }
        // DPAPI works on bytes, so the token is first encoded as UTF-8; DecryptToken decodes with
        // the same encoding.
        var bytes = System.Text.Encoding.UTF8.GetBytes(TokenPlaintext);
        // The CurrentUser scope binds the ciphertext to the signed-in Windows account. A config
        // file copied to another user or machine therefore cannot be decrypted, and DecryptToken
        // returns null for it.
        var encrypted = System.Security.Cryptography.ProtectedData.Protect(bytes, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
        // Base64 turns the protected bytes into text that can sit in the JSON string field.
        TokenEncrypted = Convert.ToBase64String(encrypted);
        // After this line only the encrypted form remains on the object, so a serialized copy
        // never holds the clear token.
        TokenPlaintext = null;
    }

    /// <summary>解密已加密的 Token。</summary>
    public string? DecryptToken()
    {
        // An unset token returns null, the same result as a failed decryption, so callers cannot
        // tell the two cases apart.
        if (string.IsNullOrEmpty(TokenEncrypted)) return null;
        // Every failure is caught and becomes null. That covers invalid Base64, data protected by
        // another account, and the "<TOKEN_REDACTED>" marker from CloneRedacted, whose angle
        // brackets are not Base64 characters.
        try
        {
            var bytes = Convert.FromBase64String(TokenEncrypted);
            // The optional entropy is null, matching the call in EncryptAndClearToken; the two
            // calls must agree or Unprotect fails.
            var plain = System.Security.Cryptography.ProtectedData.Unprotect(bytes, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
            return System.Text.Encoding.UTF8.GetString(plain);
        }
        catch { return null; }
    }

    /// <summary>克隆额外脱敏（导出用）——Token 置为 "&lt;TOKEN_REDACTED&gt;"，SSH 密码清空。</summary>
    public OcInstanceConfig CloneRedacted()
    {
        // Builds a new object instead of copying this one, so anything not listed keeps the
        // constructor default. The clone gets a fresh null BranchConfig, -1 counts, the default
        // LastKnownStatus, a null LastSeenAt and no plaintext token. The lists are copied into new
        // List instances, so editing the clone's tags leaves the source unchanged. IsDefault is
        // forced to false, so an imported export cannot compete with the existing default. The SSH
        // block drops the encrypted password, and its plaintext password is never set.
        var clone = new OcInstanceConfig
        {
            InstanceId = InstanceId,
            Label = Label,
            Description = Description,
            WsUrl = WsUrl,
            TokenEncrypted = "<TOKEN_REDACTED>",
            ConnectionMode = ConnectionMode,
            AuthProtocol = AuthProtocol,
            UseTls = UseTls,
            TlsMode = TlsMode,
            ConnectTimeoutSec = ConnectTimeoutSec,
            ProxyUrl = ProxyUrl,
            PreConnectScript = null, // 不导出脚本路径
            ReconnectInitialDelayMs = ReconnectInitialDelayMs,
            ReconnectMaxDelayMs = ReconnectMaxDelayMs,
            HeartbeatTimeoutSec = HeartbeatTimeoutSec,
            BridgeLocalAdapters = BridgeLocalAdapters,
            BridgeAdapters = new(BridgeAdapters),
            PreferredForIntent = new(PreferredForIntent),
            IsDefault = false,
            SessionIsolation = SessionIsolation,
            ColorTag = ColorTag,
            SortOrder = SortOrder,
            Tags = new(Tags),
            SshConfig = SshConfig is not null ? new OcSshConfig
            {
                SshHost = SshConfig.SshHost,
                SshPort = SshConfig.SshPort,
                SshUser = SshConfig.SshUser,
                AuthType = SshConfig.AuthType,
                SshKeyPath = SshConfig.SshKeyPath,
                SshPassEncrypted = null,
                LocalBindPort = SshConfig.LocalBindPort,
                RemoteOcHost = SshConfig.RemoteOcHost,
                RemoteOcPort = SshConfig.RemoteOcPort,
                SkipHostKeyCheck = SshConfig.SkipHostKeyCheck,
                KeepaliveInterval = SshConfig.KeepaliveInterval,
                StabilizeMs = SshConfig.StabilizeMs,
                ProbeIntervalSec = SshConfig.ProbeIntervalSec
            } : null
        };
        // The clone is never validated here; its TokenEncrypted marker only tells readers that a
        // token existed.
        return clone;
    }

    /// <summary>验证配置合法性。</summary>
    public bool IsValid(out string? errorMsg)
    {
        // Checks run in a fixed order and stop at the first failure, so errorMsg always describes
        // exactly one problem.
        if (string.IsNullOrWhiteSpace(Label))
        {
            errorMsg = "实例名称不能为空"; return false;
        }
        if (string.IsNullOrWhiteSpace(WsUrl) || (!WsUrl.StartsWith("ws://", StringComparison.OrdinalIgnoreCase) && !WsUrl.StartsWith("wss://", StringComparison.OrdinalIgnoreCase)))
        {
            errorMsg = "WebSocket 地址格式无效（需以 ws:// 或 wss:// 开头）"; return false;
        }
        // A null or empty ProxyUrl means no proxy and skips the check.
        if (!string.IsNullOrEmpty(ProxyUrl))
        {
            if (!Uri.TryCreate(ProxyUrl, UriKind.Absolute, out var uri)
                || (uri.Scheme != "http" && uri.Scheme != "https" && uri.Scheme != "socks5"))
            {
                errorMsg = "代理地址格式无效（支持 http/https/socks5）"; return false;
            }
        }
        // The SSH checks apply only to tunneled mode with an SshConfig present. A tunneled
        // instance with a null SshConfig, as TemplateTunneledProxy creates, passes without them.
        // Other modes ignore any SshConfig they carry.
        if (ConnectionMode == OcConnectionMode.ActiveTunneled && SshConfig is not null)
        {
            if (string.IsNullOrWhiteSpace(SshConfig.SshHost)) { errorMsg = "SSH 主机地址不能为空"; return false; }
            if (string.IsNullOrWhiteSpace(SshConfig.SshUser)) { errorMsg = "SSH 用户名不能为空"; return false; }
            // Valid ports are 1–65535; for example, 0 and 70000 are both rejected.
            if (SshConfig.SshPort is < 1 or > 65535) { errorMsg = "SSH 端口无效（1-65535）"; return false; }
            // The local port must be 1024 or higher, so 80 fails and the template default 19789
            // passes.
            if (SshConfig.LocalBindPort is < 1024 or > 65535) { errorMsg = "SSH 本地监听端口无效（1024-65535）"; return false; }
            // Only private-key auth has an extra requirement. The path is checked for blank text
            // only, not for whether the file exists.
            if (SshConfig.AuthType == SshAuthType.PrivateKey && string.IsNullOrWhiteSpace(SshConfig.SshKeyPath))
            {
                errorMsg = "使用私钥认证时必须指定密钥文件路径"; return false;
            }
        }
        // errorMsg is assigned on every path, as the out parameter requires, and is null only on
        // success.
        errorMsg = null;
        return true;
    }

    // ── 工厂 ──────────────────────────────────────────────────

    /// <summary>局域网直连模板。</summary>
    public static OcInstanceConfig TemplateLan(string wsUrl, string label = "局域网 OC") => new()
    {
        Label = label,
        WsUrl = wsUrl,
        ConnectionMode = OcConnectionMode.ActiveRemote,
        UseTls = false,
        TlsMode = OcTlsMode.Strict,
        ConnectTimeoutSec = 10,
        ReconnectMaxDelayMs = 30000,
        ColorTag = "#4A90D9",
        SessionIsolation = true
    };

    /// <summary>公网 TLS 直连模板。</summary>
    public static OcInstanceConfig TemplateTls(string wsUrl, string label = "远程 OC（TLS）") => new()
    {
        Label = label,
        WsUrl = wsUrl,
        ConnectionMode = OcConnectionMode.ActiveRemote,
        UseTls = true,
        TlsMode = OcTlsMode.Strict,
        ConnectTimeoutSec = 20,
        ReconnectMaxDelayMs = 60000,
        ColorTag = "#5B8DD9",
        SessionIsolation = true
    };

    /// <summary>自签名证书模板（内网 HTTPS）。</summary>
    public static OcInstanceConfig TemplateSelfSigned(string wsUrl, string label = "内网 OC（自签名）") => new()
    {
        Label = label,
        WsUrl = wsUrl,
        ConnectionMode = OcConnectionMode.ActiveRemote,
        UseTls = true,
        TlsMode = OcTlsMode.Permissive,
        ConnectTimeoutSec = 15,
        ReconnectMaxDelayMs = 30000,
        ColorTag = "#D9A84A",
        SessionIsolation = true
    };

    /// <summary>SSH 隧道模板。</summary>
    /// <param name="localPort">本地绑定端口，默认 19789。</param>
    /// <param name="label">实例名称。</param>
    public static OcInstanceConfig TemplateSshTunnel(int localPort = 19789, string label = "SSH 隧道 OC") => new()
    {
        Label = label,
        WsUrl = $"ws://127.0.0.1:{localPort}/",
        ConnectionMode = OcConnectionMode.ActiveTunneled,
        UseTls = false,
        ConnectTimeoutSec = 30,
        ReconnectMaxDelayMs = 60_000,
        HeartbeatTimeoutSec = 20,
        Description = "SSH 隧道模式：TrayTool 自动维护 ssh.exe 进程，无需手动建立隧道。",
        ColorTag = "#7A6DD9",
        SessionIsolation = true,
        SshConfig = new OcSshConfig
        {
            LocalBindPort = localPort,
            RemoteOcHost = "127.0.0.1",
            RemoteOcPort = 18789,
            AuthType = SshAuthType.PrivateKey,
            SshKeyPath = @"%USERPROFILE%\.ssh\id_rsa",
            KeepaliveInterval = 30,
            StabilizeMs = 1200,
            ProbeIntervalSec = 20
        }
    };

    /// <summary>外部预建隧道（ConnectionMode=ActiveTunneled，无 SSH 配置）。</summary>
    public static OcInstanceConfig TemplateTunneledProxy(string wsUrl, string label = "穿透 OC") => new()
    {
        Label = label,
        WsUrl = wsUrl,
        ConnectionMode = OcConnectionMode.ActiveTunneled,
        UseTls = wsUrl.StartsWith("wss://", StringComparison.OrdinalIgnoreCase),
        TlsMode = OcTlsMode.Permissive,
        ConnectTimeoutSec = 20,
        ReconnectMaxDelayMs = 120000,
        HeartbeatTimeoutSec = 20,
        ColorTag = "#D96B4A",
        SessionIsolation = true
    };

    /// <summary>Branch 反向拨入模板（服务端主动拨入）。</summary>
    public static OcInstanceConfig TemplateBranchReverse(string label = "Branch 反向 OC", string secret = "") => new()
    {
        Label = label,
        WsUrl = "ws://pending",          // 反向连接，不需要预设地址
        ConnectionMode = OcConnectionMode.BranchReverse,
        UseTls = false,
        ConnectTimeoutSec = 0,
        ReconnectMaxDelayMs = 0,
        HeartbeatTimeoutSec = 30,
        Description = "Branch 反向连接：服务器端 brinotro_branch_service.py 主动拨入，适用于服务端在 NAT 后的场景。",
        ColorTag = "#4CAF50",
        SessionIsolation = true,
        BranchConfig = new OcBranchConfig { SharedSecret = secret, ListenPort = 18880, ProbeIntervalSec = 30, AlertThresholdSec = 90 }
    };
}

/// <summary>Branch 反向连接配置，描述本地监听参数及认证信息。</summary>
public sealed class OcBranchConfig
{
    /// <summary>共享密钥（Bearer Token，用于验证反向连接方身份）。</summary>
    [JsonPropertyName("sharedSecret")] public string SharedSecret { get; set; } = string.Empty;

    /// <summary>本地监听端口。</summary>
    [JsonPropertyName("listenPort")] public int ListenPort { get; set; } = 18880;

    /// <summary>WebSocket 路径，反向连接方必须匹配此路径。</summary>
    [JsonPropertyName("wsPath")] public string WsPath { get; set; } = "/branch";

    /// <summary>心跳间隔（秒，建议 30）。</summary>
    [JsonPropertyName("probeIntervalSec")] public int ProbeIntervalSec { get; set; } = 30;

    /// <summary>心跳超时（秒）→ 标记 Degraded（建议 90，即 3 个心跳周期）。</summary>
    [JsonPropertyName("alertThresholdSec")] public int AlertThresholdSec { get; set; } = 90;

    /// <summary>允许从 OC 端执行的远程命令白名单。</summary>
    [JsonPropertyName("allowedCommands")] public List<string> AllowedCommands { get; set; } =
        new() { "probe.force", "oc.status", "system.info" };

    /// <summary>反向连接方自报的部署位置（由 registered 事件填入）。</summary>
    [JsonPropertyName("serverLocation")] public string ServerLocation { get; set; } = string.Empty;

    /// <summary>反向连接方自报的操作系统（由 registered 事件填入）。</summary>
    [JsonPropertyName("serverOs")] public string ServerOs { get; set; } = string.Empty;

    /// <summary>服务端协议版本（由 registered/hello 事件填入）。</summary>
    [JsonPropertyName("serviceVersion")] public string ServiceVersion { get; set; } = string.Empty;
}

/// <summary>Branch 命令响应事件。</summary>
public sealed record BranchCommandResponseEvent(
    string InstanceId,
    string CmdId,
    string Command,
    bool Ok,
    string ResultJson,
    string Error) : Orchestration.SpryEvent;
