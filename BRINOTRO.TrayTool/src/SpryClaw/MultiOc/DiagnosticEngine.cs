/*
 * Turns failed connection attempts into diagnostic reports. Analyse walks each failed tier of a
 * ConnectionResult and picks an error code. It first scans the tier's raw stderr against an
 * ordered regex table through InferFromStderr. If that finds nothing, it falls back to keywords in
 * the tier summary. BuildFinding then pairs each code with the summary, root cause and suggestions
 * from a static knowledge base. The findings, the request's identity fields and the tier list are
 * packed into a DiagnosticReport. All state is static and read-only after type initialisation.
 */
using System.Text.RegularExpressions;
using BRINOTRO.TrayTool.Contracts;
using BRINOTRO.TrayTool.SpryClaw.Infrastructure;

namespace BRINOTRO.TrayTool.SpryClaw.MultiOc;

/// <summary>
/// Translates raw SSH/connection failures into structured, actionable diagnostic reports.
/// </summary>
public static class DiagnosticEngine
{
    /// <summary>
    /// Prefix passed to the logger by Analyse so this class's debug lines can be told apart.
    /// </summary>
    private const string LogTag = "[DiagEngine]";

    // ── Stderr pattern table ─────────────────────────────────────────────
    // SSH stderr uses canonical English strings across OpenSSH versions.

    private static readonly (Regex Pattern, ConnectionErrorCode Code)[] _stderrPatterns =
    {
        (Re(@"permission denied|authentication failed|too many auth"), ConnectionErrorCode.AuthFailed),
        // channel open failed (connection refused) — local Agent service not running on remote.
        // MUST be checked BEFORE the generic "connection refused" pattern so the
        // message degrades gracefully to AgentApiNoResponse instead of generic network error.
        (Re(@"channel open failed.*connection refused|connect failed.*connection refused"),
                                                                       ConnectionErrorCode.AgentApiNoResponse),
        (Re(@"connection refused|connection reset"),                   ConnectionErrorCode.NetworkUnreachable),
        (Re(@"operation timed out|connection timed out|timed out"),    ConnectionErrorCode.ConnectionTimeout),
        (Re(@"host key verification failed|host key mismatch|changed.*key"), ConnectionErrorCode.HostKeyMismatch),
        (Re(@"could not resolve hostname|name or service not known"),  ConnectionErrorCode.DnsResolutionFailed),
        // "bad local forwarding specification" / "bad local port number" means the -L spec has an invalid port.
        // This is distinct from PortForwardDenied (server-side restriction) — it's a CLIENT-side config error.
        (Re(@"bad local forwarding specification|bad.*forwarding.*spec"),
                                                                        ConnectionErrorCode.InvalidPortConfig),
        // "Open failed: administratively prohibited" is the OpenSSH message when the user does not have
        // port-forwarding permission (AllowTcpForwarding / PermitOpen restrictions).
        (Re(@"open failed|administratively prohibited|forwarding denied"),
                                                                        ConnectionErrorCode.PortForwardDenied),
        (Re(@"no route to host|network unreachable|network is unreachable"), ConnectionErrorCode.NetworkUnreachable),
        (Re(@"certificate.*verify|ssl.*error|tls.*error"),             ConnectionErrorCode.CertificateError),
        (Re(@"permission denied.*publickey|invalid key|key_load"),     ConnectionErrorCode.AuthFailed),
        (Re(@"bind.*address.*use|already in use"),                     ConnectionErrorCode.LocalPortConflict),
        (Re(@"proxy.*jump|bastion.*failed|jump.*host"),                ConnectionErrorCode.JumpHostFailed),
        (Re(@"password.*timeout|timed out.*password"),                 ConnectionErrorCode.PasswordInjectTimeout),
        // SSH process exited abnormally — kept at the bottom so it acts only as a fallback.
        (Re(@"process exited.*code [1-9]|abnormal.*exit"),            ConnectionErrorCode.SshProcessCrashed),
    };

    // ── Public API ───────────────────────────────────────────────────

    /// <summary>Infer a best-guess error code from raw SSH stderr.</summary>
    public static ConnectionErrorCode InferFromStderr(string stderr)
    {
        if (string.IsNullOrWhiteSpace(stderr)) return ConnectionErrorCode.Unknown;
        string lower = stderr.ToLowerInvariant();
        // The table is scanned top to bottom and the first matching entry wins, so order is
        // meaningful. For example, "channel 2: open failed: connect failed: Connection refused"
        // contains both "open failed" and "connection refused". It still resolves to
        // AgentApiNoResponse because that entry is reached before the PortForwardDenied and
        // NetworkUnreachable entries.
        foreach ((Regex pattern, ConnectionErrorCode code) in _stderrPatterns)
            if (pattern.IsMatch(lower)) return code;
        // No pattern matched. Analyse treats Unknown as the signal to try its summary-keyword
        // fallback instead.
        return ConnectionErrorCode.Unknown;
    }

    /// <summary>Infer error code from SSH process exit code.</summary>
    public static ConnectionErrorCode InferFromExitCode(int exitCode) => exitCode switch
    {
        0    => ConnectionErrorCode.Unknown,
        255  => ConnectionErrorCode.NetworkUnreachable,   // ssh exit 255 = connection error
        5    => ConnectionErrorCode.AuthFailed,            // ssh exit 5 = permission denied
        130  => ConnectionErrorCode.Unknown,               // SIGINT — user cancelled, not a network fail
        _    => ConnectionErrorCode.SshProcessCrashed,
    };

    /// <summary>
    /// Builds a <see cref="DiagnosticFinding"/> from an error code, pulling template
    /// content from Knowledge Base.
    /// </summary>
    public static DiagnosticFinding BuildFinding(
        ConnectionErrorCode code,
        DiagnosticSeverity  severity         = DiagnosticSeverity.Error,
        string?             technicalDetail  = null,
        ConnectionTierKind? tier             = null)
    {
        // Codes without their own entry borrow the Unknown entry's texts but keep the requested
        // code on the finding. The indexer here depends on the table containing an Unknown entry,
        // which it does.
        var kb = _knowledgeBase.TryGetValue(code, out KbEntry? entry) ? entry : _knowledgeBase[ConnectionErrorCode.Unknown];
        return new DiagnosticFinding
        {
            Code            = code,
            Severity        = severity,
            Summary         = kb.Summary,
            RootCause       = kb.RootCause,
            Suggestions     = kb.Suggestions,
            TechnicalDetail = technicalDetail,
            Tier            = tier,
        };
    }

    /// <summary>
    /// Analyses a <see cref="ConnectionResult"/> and produces a <see cref="DiagnosticReport"/>.
    /// This is the primary entry point for the diagnostic pipeline.
    /// </summary>
    public static DiagnosticReport Analyse(ConnectionRequest request, ConnectionResult result)
    {
        // One finding is added per failed tier. Tiers that succeeded contribute nothing here,
        // though they still appear in TierDetails.
        var findings = new List<DiagnosticFinding>();

        // For each failed tier attempt, attempt to infer error code from raw output
        foreach (TierAttemptDiagnostic tier in result.TierDiagnostics.Where(t => !t.Succeeded))
        {
            // Unknown doubles as "not yet classified", which is what triggers the summary fallback
            // below.
            ConnectionErrorCode code = ConnectionErrorCode.Unknown;

            // 1. Try parsing raw stderr
            if (!string.IsNullOrEmpty(tier.RawOutput))
                code = InferFromStderr(tier.RawOutput);

            // 2. Fall back to tier summary keywords if stderr inference failed
            if (code == ConnectionErrorCode.Unknown)
            {
                // Keywords are tested in this fixed order and the first hit wins. If none matches,
                // the code stays Unknown and the finding carries the generic Unknown
                // knowledge-base text.
                string s = tier.Summary.ToLowerInvariant();
                if (s.Contains("agent api"))
                    code = ConnectionErrorCode.AgentApiNoResponse;
                else if (s.Contains("ssh 客户端"))
                    code = ConnectionErrorCode.SshClientNotFound;
                else if (s.Contains("超时"))
                    code = ConnectionErrorCode.ConnectionTimeout;
                else if (s.Contains("stale"))
                    code = ConnectionErrorCode.ControlMasterStale;
                else if (s.Contains("mdns"))
                    code = ConnectionErrorCode.MdnsTimeout;
                else if (s.Contains("relay"))
                    code = ConnectionErrorCode.RelayUnreachable;
            }

            // The technical detail is capped at the first 400 characters of raw output. A
            // 1,000-character stderr keeps characters 0–399, while a 120-character one is kept
            // whole. With no raw output, the tier summary is used instead.
            string? tech = string.IsNullOrEmpty(tier.RawOutput)
                ? tier.Summary
                : tier.RawOutput[..Math.Min(400, tier.RawOutput.Length)];

            // Every failed-tier finding is recorded at Error severity and tagged with the tier it
            // came from, so the report can line findings up with tier rows.
            findings.Add(BuildFinding(code, DiagnosticSeverity.Error,
                technicalDetail: tech, tier: tier.Tier));
        }

        // Absolute failure with no tier-level diagnostics — general bucket
        if (findings.Count == 0 && result.Outcome != ConnectionOutcome.Connected)
        {
            // This only runs when no failed tier produced a finding and the outcome is not
            // Connected. That covers an empty TierDiagnostics list, or tiers that all succeeded
            // while the overall outcome still failed. A single Unknown finding then records the
            // outcome and elapsed time.
            findings.Add(BuildFinding(ConnectionErrorCode.Unknown, DiagnosticSeverity.Error,
                technicalDetail: $"Outcome={result.Outcome}  ElapsedMs={result.ElapsedMs}"));
        }

        // The log line carries the finding count, the request key and the outcome, not the finding
        // details.
        SpryLogger.Instance.Debug(LogTag,
            $"Diagnostic: {findings.Count} finding(s) for {request.Key}  outcome={result.Outcome}");

        // Host, port, user and auth type come from the request, and outcome, elapsed time and
        // tiers come from the result. SessionId and CreatedAt keep their DiagnosticReport
        // defaults, so each call gets a new session id.
        return new DiagnosticReport
        {
            Host           = request.Host,
            SshPort        = request.SshPort,
            User           = request.User,
            AuthType       = request.AuthType,
            Outcome        = result.Outcome,
            TotalElapsedMs = result.ElapsedMs,
            Findings       = findings,
            TierDetails    = result.TierDiagnostics,
        };
    }

    // ── Knowledge Base ───────────────────────────────────────────────

    private static Regex Re(string pattern) => new(pattern, RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// One knowledge-base row. BuildFinding passes its three values through unchanged.
    /// </summary>
    private sealed record KbEntry(string Summary, string RootCause, IReadOnlyList<string> Suggestions);

    /// <summary>
    /// Static lookup from error code to user-facing texts, built once when the type initialises.
    /// Placeholders such as "{host}" or "{port}" inside suggestions are plain literal text.
    /// BuildFinding passes them along without substitution.
    /// </summary>
    private static readonly Dictionary<ConnectionErrorCode, KbEntry> _knowledgeBase = new()
    {
        [ConnectionErrorCode.SshClientNotFound] = new KbEntry(
            Summary:    "SSH 客户端未找到",
            RootCause:  "系统 PATH 中无 ssh.exe 或 plink.exe。Windows 10 1803+ 内置 OpenSSH 但可能未启用。",
            Suggestions: new[]
            {
                "打开「设置」→ 应用 → 可选功能 → 添加 OpenSSH 客户端",
                "或安装 PuTTY（含 plink.exe）：https://www.putty.org",
                "安装 Git for Windows（含 OpenSSH）：https://git-scm.com",
            }),

        [ConnectionErrorCode.AuthFailed] = new KbEntry(
            Summary:    "认证失败",
            RootCause:  "服务器拒绝了提供的密码或密钥。可能是密码错误、密钥权限问题，或服务器禁用了密码认证。",
            Suggestions: new[]
            {
                "确认密码/私钥路径正确",
                "检查服务器 /etc/ssh/sshd_config：PasswordAuthentication yes",
                "若使用私钥，确认 ~/.ssh/authorized_keys 已添加对应公钥",
                "检查私钥文件权限（Linux: chmod 600 ~/.ssh/id_rsa）",
            }),

        [ConnectionErrorCode.NetworkUnreachable] = new KbEntry(
            Summary:    "网络不可达",
            RootCause:  "目标主机的 SSH 端口不可访问。可能是防火墙阻断、IP 错误、服务未运行。",
            Suggestions: new[]
            {
                "确认目标 IP 和端口正确",
                "ping 目标主机，确认网络层连通性",
                $"检查服务器防火墙：sudo ufw allow 22/tcp 或 iptables -A INPUT -p tcp --dport 22 -j ACCEPT",
                "确认 sshd 正在运行：sudo systemctl status sshd",
            }),

        [ConnectionErrorCode.ConnectionTimeout] = new KbEntry(
            Summary:    "连接超时",
            RootCause:  "TCP 握手在超时窗口内未完成。常见原因：防火墙丢包（非拒绝）、路由问题、目标主机负载过高。",
            Suggestions: new[]
            {
                "尝试 telnet {host} {port} 确认端口是否接受 TCP 连接",
                "检查云服务器安全组/防火墙规则（入站 TCP 22）",
                "尝试更改 SSH 端口（如 2222、2200）规避 ISP 屏蔽",
                "若使用跳板机，先确认跳板机本身可连接",
            }),

        [ConnectionErrorCode.HostKeyMismatch] = new KbEntry(
            Summary:    "主机密钥不匹配",
            RootCause:  "服务器公钥与 known_hosts 中记录的不一致。可能是服务器重装，也可能是中间人攻击。",
            Suggestions: new[]
            {
                "确认目标 IP 确实是你信任的服务器",
                "如确认服务器重装，删除旧记录：ssh-keygen -R {host}",
                "查看 %USERPROFILE%\\.ssh\\known_hosts 文件，手动删除对应行",
                "⚠️ 若未重装服务器，请谨慎——可能是网络安全事件",
            }),

        [ConnectionErrorCode.DnsResolutionFailed] = new KbEntry(
            Summary:    "DNS 解析失败",
            RootCause:  "无法将主机名解析为 IP 地址。",
            Suggestions: new[]
            {
                "改用 IP 地址替代域名连接",
                "检查本机 DNS 设置（nslookup {host}）",
                "确认域名拼写正确",
            }),

        [ConnectionErrorCode.PortForwardDenied] = new KbEntry(
            Summary:    "端口转发被拒",
            RootCause:  "SSH 连接成功，但服务器拒绝端口转发请求。",
            Suggestions: new[]
            {
                "检查 sshd_config：AllowTcpForwarding yes",
                "检查 sshd_config：GatewayPorts（如需监听非 localhost）",
                "确认当前 SSH 账号有端口转发权限",
            }),

        [ConnectionErrorCode.AgentApiNoResponse] = new KbEntry(
            Summary:    "Agent API 无响应（FBS 未在远端运行）",
            RootCause:  "SSH 隧道建立成功，但远端的 FBS Agent API 端口（默认 18789）"
                      + "未有进程监听。最常见原因：FBS 服务未启动，或监听的端口"
                      + "与 TrayTool 配置的端口不一致。",
            Suggestions: new[]
            {
                "SSH 登录服务器，确认 FBS 进程存在：ps aux | grep brinotro",
                "确认 FBS Agent 端口实际监听：ss -tlnp | grep 18789（或 netstat -tlnp）",
                "在服务器本机测试 API：curl http://127.0.0.1:18789/v1/health",
                "查看 FBS 服务日志：journalctl -u brinotro-branch -n 100 --no-pager",
                "若 FBS 使用了不同端口（如 18881），在连接向导「FBS Agent 端口」字段中同步修改",
                "若 FBS 未安装或未启动，参考 BRINOTRO FBS 安装文档在服务器端部署服务",
            }),

        [ConnectionErrorCode.FbsVersionMismatch] = new KbEntry(
            Summary:    "FBS 版本不兼容",
            RootCause:  "检测到的 FBS 版本低于 TrayTool 最低兼容版本。",
            Suggestions: new[]
            {
                "更新 FBS：pip install --upgrade brinotro-branch-service",
                "或下载最新版脚本替换：brinotro_branch_service.py",
            }),

        [ConnectionErrorCode.ControlMasterStale] = new KbEntry(
            Summary:    "ControlMaster 会话失效",
            RootCause:  "SSH ControlMaster socket 文件存在，但服务器端会话已关闭（网络中断 / 服务器重启）。",
            Suggestions: new[]
            {
                "点击「重新连接」重建 ControlMaster",
                "自动恢复：TrayTool 检测到失效后会自动重建",
            }),

        [ConnectionErrorCode.JumpHostFailed] = new KbEntry(
            Summary:    "跳板机连接失败",
            RootCause:  "通过跳板机的多跳连接失败。",
            Suggestions: new[]
            {
                "先单独测试跳板机连接（不配置目标主机）",
                "确认跳板机上允许 AllowTcpForwarding",
                "确认跳板机账号有权限连接目标主机",
            }),

        [ConnectionErrorCode.PasswordInjectTimeout] = new KbEntry(
            Summary:    "密码注入超时",
            RootCause:  "等待 SSH 密码提示超时（10s 内未检测到 password: 提示）。可能是网络延迟过高或服务器响应慢。",
            Suggestions: new[]
            {
                "检查网络延迟（ping 目标 IP）",
                "尝试改用私钥认证（更可靠，无密码注入问题）",
                "若服务器响应慢，可联系管理员检查 sshd 负载",
            }),

        [ConnectionErrorCode.LocalPortConflict] = new KbEntry(
            Summary:    "本地端口冲突",
            RootCause:  "尝试绑定的本地端口已被其他程序占用。",
            Suggestions: new[]
            {
                "TrayTool 会自动选择可用端口，请稍等重试",
                "检查占用程序：netstat -ano | findstr :{port}",
            }),

        [ConnectionErrorCode.SshProcessCrashed] = new KbEntry(
            Summary:    "SSH 进程异常退出",
            RootCause:  "ssh.exe 在连接过程中意外退出（退出码非 0）。",
            Suggestions: new[]
            {
                "查看诊断输出了解具体原因",
                "尝试在命令行手动测试：ssh -v {user}@{host}",
                "确认 OpenSSH 版本：ssh -V",
            }),

        [ConnectionErrorCode.MdnsTimeout] = new KbEntry(
            Summary:    "mDNS 发现超时",
            RootCause:  "在局域网内未收到 FBS 的 mDNS 广播。",
            Suggestions: new[]
            {
                "确认 FBS 已安装 zeroconf：pip install zeroconf",
                "确认 FBS 配置了 mdns.enabled: true",
                "改用「🔍 HTTP 扫描」方式发现旧版 FBS",
                "确认本机与 FBS 服务器在同一子网",
            }),

        [ConnectionErrorCode.RelayUnreachable] = new KbEntry(
            Summary:    "BRINOTRO Relay 不可达",
            RootCause:  "BRINOTRO 中继服务器无响应。",
            Suggestions: new[]
            {
                "检查网络连接",
                "查看 BRINOTRO 服务状态页",
                "尝试直连 SSH 作为备选方案",
            }),

        [ConnectionErrorCode.RelayAuthFailed] = new KbEntry(
            Summary:    "Relay 认证失败",
            RootCause:  "BRINOTRO Relay 拒绝了 TrayTool 的 API Token。",
            Suggestions: new[]
            {
                "在「设置 → SpryClawX」中重新登录 BRINOTRO 账号",
                "确认账号订阅包含 RemoteNode 功能",
            }),

        [ConnectionErrorCode.CertificateError] = new KbEntry(
            Summary:    "TLS/SSL 证书错误",
            RootCause:  "HTTPS/WSS 连接中检测到证书问题。",
            Suggestions: new[]
            {
                "确认服务器 TLS 证书有效且未过期",
                "若是自签名证书，在 FBS 配置中设置 tls.verify: false（仅开发环境）",
            }),

        [ConnectionErrorCode.InsufficientPermission] = new KbEntry(
            Summary:    "本地权限不足",
            RootCause:  "操作被 Windows UAC 或系统策略拒绝。",
            Suggestions: new[]
            {
                "以管理员身份运行 TrayTool",
                "检查 Windows Defender 防火墙是否阻止了相关端口",
            }),

        [ConnectionErrorCode.Unknown] = new KbEntry(
            Summary:    "未知错误",
            RootCause:  "发生了一个无法自动分类的错误。",
            Suggestions: new[]
            {
                "导出诊断报告并联系 BRINOTRO 技术支持",
                "查看 %APPDATA%\\BRINOTRO\\Logs 中的详细日志",
            }),

        [ConnectionErrorCode.InvalidPortConfig] = new KbEntry(
            Summary:    "端口配置无效",
            RootCause:  "SSH 本地端口转发规格无效。通常由 Agent 端口字段填写超出合法范围（1–65535）的值导致，"
                      + "ssh.exe 在启动前直接报错退出。",
            Suggestions: new[]
            {
                "在连接向导「FBS Agent 端口」字段中确认填写了正确端口（默认 18789）",
                "有效 TCP 端口范围：1–65535，不可为 0 或 6 位数字",
                "若使用历史记录预填，删除该历史条目并重新输入正确端口",
                "检查 FBS 服务器实际监听端口：ss -tlnp | grep brinotro 或 netstat -tlnp | grep brinotro",
            }),
    };
}
