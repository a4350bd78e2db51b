/*
 * Checks an OcInstanceConfig before a connection is attempted and collects FieldDiagnostic
 * entries, each with a level, message and suggestion, into a ValidationReport. Validate runs the
 * label, URL, token and timeout checks for every config. It then adds mode-specific checks: TLS
 * and loopback checks for ActiveRemote when a URL is present, and SSH completeness plus tunnel URL
 * checks for ActiveTunneled. Every check appends to one shared list and none ends Validate early,
 * so a single call reports all problems found. Addresses are classified by substring and regex
 * matching on the URL text, not by parsing it.
 */
using System.Text.RegularExpressions;

namespace BRINOTRO.TrayTool.SpryClaw.MultiOc;

/// <summary>
/// 多实例接入参数合规验证器。
///
/// 在连接前对 OcInstanceConfig 进行结构化检查，输出分级诊断列表。
/// 诊断分为 Error / Warning 两级，每条附带修正建议（Suggestion）。
///
/// 所有方法均为静态方法，无状态依赖，线程安全。
/// </summary>
public static class OcInstanceValidator
{
    // ── 公开 API ─────────────────────────────────────────────────────

    /// <summary>
    /// 验证 OC 实例配置的合规性。
    /// </summary>
    /// <param name="cfg">待验证的实例配置。</param>
    /// <returns>包含诊断列表的报告。</returns>
    public static ValidationReport Validate(OcInstanceConfig cfg)
    {
        // One list is shared by every check, and the report keeps entries in the order the checks
        // below add them.
        var diags = new List<FieldDiagnostic>();

        // These four checks run whatever the mode, so an empty URL gets its Error from CheckWsUrl
        // even in tunneled mode.
        CheckLabel(cfg, diags);
        CheckWsUrl(cfg, diags);
        CheckToken(cfg, diags);
        CheckTimeout(cfg, diags);

        // 按连接模式追加专项检查
        switch (cfg.ConnectionMode)
        {
            // Modes not listed here, such as Active or Passive, get only the four common checks.
            case OcConnectionMode.ActiveRemote:
                // Without a URL the remote checks are skipped, because both read WsUrl as a
                // non-null string; CheckWsUrl has already reported the empty URL as an Error.
                if (string.IsNullOrWhiteSpace(cfg.WsUrl)) break;
                CheckTlsForRemote(cfg, diags);
                CheckRemoteUrlIsPublic(cfg, diags);
                break;

            // There is no empty-URL guard here: CheckTunnelWsUrl tests for an empty URL itself,
            // and CheckSshConfig never reads WsUrl.
            case OcConnectionMode.ActiveTunneled:
                CheckSshConfig(cfg, diags);
                CheckTunnelWsUrl(cfg, diags);
                break;
        }

        return new ValidationReport(diags);
    }

    // ── 各项检查方法 ─────────────────────────────────────────────────

    /// <summary>检查实例名称（给出友好建议）。</summary>
    private static void CheckLabel(OcInstanceConfig cfg, List<FieldDiagnostic> diags)
    {
        // An empty name or the literal default label gives only a Warning. MapToConfig in
        // OcProbeImporter fills in this same default string when a node file has no label, so such
        // imported nodes are flagged here.
        if (string.IsNullOrWhiteSpace(cfg.Label) || cfg.Label == "OC 实例")
        {
            diags.Add(new FieldDiagnostic
            {
                Field     = "Label",
                Level     = ComplianceLevel.Warning,
                Message   = "建议设置有意义的实例名称",
                Suggestion = "例如：\"生产服务器-北京\" 或 \"dev-gpu-worker\"",
            });
        }
    }

    /// <summary>检查 WebSocket 地址格式。</summary>
    private static void CheckWsUrl(OcInstanceConfig cfg, List<FieldDiagnostic> diags)
    {
        if (string.IsNullOrWhiteSpace(cfg.WsUrl))
        {
            diags.Add(new FieldDiagnostic
            {
                Field     = "WsUrl",
                Level     = ComplianceLevel.Error,
                Message   = "WebSocket 地址不能为空",
                Suggestion = "格式：ws://IP:端口 或 wss://域名/（TLS 加密）",
            });
            // Returning keeps the scheme and loopback tests off an empty string, so an empty URL
            // produces exactly one WsUrl diagnostic.
            return;
        }

        var isWs  = cfg.WsUrl.StartsWith("ws://",  StringComparison.OrdinalIgnoreCase);
        var isWss = cfg.WsUrl.StartsWith("wss://", StringComparison.OrdinalIgnoreCase);

        if (!isWs && !isWss)
        {
            diags.Add(new FieldDiagnostic
            {
                Field     = "WsUrl",
                Level     = ComplianceLevel.Error,
                Message   = "地址格式错误（须以 ws:// 或 wss:// 开头）",
                Suggestion = "示例：ws://192.168.1.100:18789  或  wss://oc.example.com",
            });
            return;
        }

        // ActiveRemote 模式下 URL 不应是 localhost（直接连远程时必须用公网/内网 IP）
        if (cfg.ConnectionMode == OcConnectionMode.ActiveRemote)
        {
            if (cfg.WsUrl.Contains("localhost") || cfg.WsUrl.Contains("127.0.0.1"))
            {
                diags.Add(new FieldDiagnostic
                {
                    Field     = "WsUrl",
                    Level     = ComplianceLevel.Error,
                    Message   = "ActiveRemote 模式不应使用 127.0.0.1 地址",
                    Suggestion = "远程直连请填写服务器公网/内网 IP。若服务器 OC 仅监听 127.0.0.1，请改用「SSH 隧道」模式（ActiveTunneled）。",
                });
            }
        }
    }

    /// <summary>检查 Admin Token。</summary>
    private static void CheckToken(OcInstanceConfig cfg, List<FieldDiagnostic> diags)
    {
        // Either stored form of the token satisfies the check. IsNullOrEmpty treats a
        // whitespace-only value as present.
        var hasEncrypted = !string.IsNullOrEmpty(cfg.TokenEncrypted);
        var hasPlaintext = !string.IsNullOrEmpty(cfg.TokenPlaintext);

        if (!hasEncrypted && !hasPlaintext)
        {
            diags.Add(new FieldDiagnostic
            {
                Field     = "Token",
                Level     = ComplianceLevel.Error,
                Message   = "Token 未填写（连接时将被拒绝认证）",
                Suggestion = "在服务器端执行：\n" +
                             "  python brinotro_oc_probe.py --create-token --token <当前admin-token>\n" +
                             "或在 OC 管理界面手动创建 operator.admin 权限的 Token。",
            });
        }
    }

    /// <summary>检查超时配置。</summary>
    private static void CheckTimeout(OcInstanceConfig cfg, List<FieldDiagnostic> diags)
    {
        // Only 1 to 9 seconds warn. For example, 5 warns, while 10 and 0 do not. Zero or negative
        // values pass this check untouched.
        if (cfg.ConnectTimeoutSec > 0 && cfg.ConnectTimeoutSec < 10)
        {
            diags.Add(new FieldDiagnostic
            {
                Field     = "ConnectTimeoutSec",
                Level     = ComplianceLevel.Warning,
                Message   = $"连接超时 {cfg.ConnectTimeoutSec}s 偏短（建议 ≥ 15s）",
                Suggestion = "远程连接建议设置 15–30 秒，SSH 隧道场景建议 30 秒。",
            });
        }
    }

    /// <summary>检查 TLS 模式（公网直连应启用 TLS）。</summary>
    private static void CheckTlsForRemote(OcInstanceConfig cfg, List<FieldDiagnostic> diags)
    {
        var isPrivate = IsPrivateAddress(cfg.WsUrl);
        var isTls     = cfg.WsUrl.StartsWith("wss://", StringComparison.OrdinalIgnoreCase);

        if (!isPrivate && !isTls)
        {
            diags.Add(new FieldDiagnostic
            {
                Field     = "WsUrl",
                Level     = ComplianceLevel.Warning,
                Message   = "公网连接建议启用 TLS（wss://）",
                Suggestion = "通过公网传输未加密的 Token 和 AI 对话内容存在安全风险。\n" +
                             "建议在 OC 服务器配置 TLS 证书，或通过 SSH 隧道加密传输。",
            });
        }
    }

    /// <summary>检查 ActiveRemote 模式下的 URL 是否确实为公网/可路由地址。</summary>
    private static void CheckRemoteUrlIsPublic(OcInstanceConfig cfg, List<FieldDiagnostic> diags)
    {
        // IsLoopbackAddress also matches ::1, which the Error in CheckWsUrl does not look for, so
        // an IPv6 loopback URL gets only this Warning.
        if (IsLoopbackAddress(cfg.WsUrl))
        {
            diags.Add(new FieldDiagnostic
            {
                Field     = "ConnectionMode",
                Level     = ComplianceLevel.Warning,
                Message   = "检测到本地回环地址，可能应使用 SSH 隧道模式",
                Suggestion = "若服务器 OC 仅绑定 127.0.0.1，桌面端直连 ActiveRemote 将失败。\n" +
                             "请切换为 ActiveTunneled 模式并配置 SSH 跳板参数。",
            });
        }
    }

    /// <summary>检查 SSH 隧道配置的完整性。</summary>
    private static void CheckSshConfig(OcInstanceConfig cfg, List<FieldDiagnostic> diags)
    {
        // A null SshConfig returns after a single Error. MapToConfig in OcProbeImporter does not
        // assign SshConfig for tunneled nodes whose ssh_host is empty, so those imports arrive
        // here.
        var ssh = cfg.SshConfig;

        if (ssh == null)
        {
            diags.Add(new FieldDiagnostic
            {
                Field     = "SshConfig",
                Level     = ComplianceLevel.Error,
                Message   = "SSH 隧道模式缺少 SSH 配置",
                Suggestion = "请填写 SSH 跳板机地址、端口、用户名，并选择认证方式（私钥/密码/SSH Agent）。",
            });
            return;
        }

        // The field checks below are independent of each other, so every missing SSH field is
        // reported in the same pass.
        if (string.IsNullOrWhiteSpace(ssh.SshHost))
        {
            diags.Add(new FieldDiagnostic
            {
                Field     = "SshHost",
                Level     = ComplianceLevel.Error,
                Message   = "SSH 跳板机地址不能为空",
                Suggestion = "填写服务器的公网 IP 地址或域名，例如：203.0.113.5 或 srv.example.com",
            });
        }

        if (string.IsNullOrWhiteSpace(ssh.SshUser))
        {
            diags.Add(new FieldDiagnostic
            {
                Field     = "SshUser",
                Level     = ComplianceLevel.Error,
                Message   = "SSH 用户名不能为空",
                Suggestion = "填写 Linux 登录用户名，常见值：ubuntu、root、ec2-user、admin",
            });
        }

        // Accepts the TCP port range 1 to 65535; zero and negative values are Errors.
        if (ssh.SshPort <= 0 || ssh.SshPort > 65535)
        {
            diags.Add(new FieldDiagnostic
            {
                Field     = "SshPort",
                Level     = ComplianceLevel.Error,
                Message   = $"SSH 端口无效（当前值 {ssh.SshPort}）",
                Suggestion = "标准 SSH 端口为 22；部分云服务商修改为 2222 或其他端口，请查阅服务器配置。",
            });
        }

        // A key path is required only for PrivateKey and a password only for Password, so SshAgent
        // needs neither.
        if (ssh.AuthType == SshAuthType.PrivateKey && string.IsNullOrWhiteSpace(ssh.SshKeyPath))
        {
            diags.Add(new FieldDiagnostic
            {
                Field     = "SshKeyPath",
                Level     = ComplianceLevel.Error,
                Message   = "私钥模式下密钥文件路径不能为空",
                Suggestion = "Windows 默认路径：%USERPROFILE%\\.ssh\\id_rsa\n" +
                             "请确保本地存在对应私钥，且服务器 authorized_keys 已添加对应公钥。",
            });
        }

        // Presence is judged by SshPassEncrypted alone.
        if (ssh.AuthType == SshAuthType.Password && string.IsNullOrEmpty(ssh.SshPassEncrypted))
        {
            diags.Add(new FieldDiagnostic
            {
                Field     = "SshPassword",
                Level     = ComplianceLevel.Error,
                Message   = "密码模式下 SSH 密码不能为空",
                Suggestion = "在 SSH 密码框中输入服务器登录密码（DPAPI 加密存储，不写入明文）。",
            });
        }

        // A local port below 1024 draws a Warning, not an Error. Zero, the DTO default when
        // ssh_local_bind_port is absent, would warn here, but MapToConfig derives a port first.
        if (ssh.LocalBindPort < 1024 || ssh.LocalBindPort > 65535)
        {
            diags.Add(new FieldDiagnostic
            {
                Field     = "SshLocalBindPort",
                Level     = ComplianceLevel.Warning,
                Message   = $"本地绑定端口 {ssh.LocalBindPort} 异常（建议 1024–65535）",
                Suggestion = "建议使用 28789（= OC端口 + 10000），或其他未被占用的端口。",
            });
        }
    }

    /// <summary>检查 SSH 隧道模式下 WsUrl 是否正确指向本地绑定端口。</summary>
    private static void CheckTunnelWsUrl(OcInstanceConfig cfg, List<FieldDiagnostic> diags)
    {
        if (!string.IsNullOrEmpty(cfg.WsUrl) &&
            !cfg.WsUrl.Contains("127.0.0.1") && !cfg.WsUrl.Contains("localhost"))
        {
            diags.Add(new FieldDiagnostic
            {
                Field     = "WsUrl",
                Level     = ComplianceLevel.Warning,
                Message   = "SSH 隧道模式下 WsUrl 通常应为 ws://127.0.0.1:{本地端口}",
                Suggestion = "SSH 隧道会将远程 OC 端口转发到本地。BRINOTRO 连接本地端口即可，地址格式：ws://127.0.0.1:28789",
            });
        }
    }

    // ── 地址分类工具 ─────────────────────────────────────────────────

    private static bool IsLoopbackAddress(string wsUrl) =>
        wsUrl.Contains("127.0.0.1") || wsUrl.Contains("localhost") || wsUrl.Contains("::1");

    private static bool IsPrivateAddress(string wsUrl)
    {
        if (IsLoopbackAddress(wsUrl)) return true;
        return wsUrl.Contains("://10.") ||
               Regex.IsMatch(wsUrl, @"://172\.(1[6-9]|2\d|3[01])\.") ||
               wsUrl.Contains("://192.168.");
    }
}
