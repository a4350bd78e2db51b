/*
 * Imports a .brinotro_node file and turns it into a registered, persisted OcInstanceConfig.
 * ImportAsync reads the outer JSON envelope, checks its magic string, reverses the XOR transform
 * on the payload with the caller's key when the file is marked encrypted, compares a short
 * checksum, and deserializes the payload DTO. MapToConfig then fills the config with defaults for
 * missing values, decrypts and re-stores the token, builds SSH settings for tunneled mode and may
 * rewrite the URL to the local tunnel port. The config is handed to MultiOcManager first and
 * written to the saved configuration second. Every outcome is reported through ImportResult rather
 * than by throwing.
 */
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using BRINOTRO.TrayTool.SpryClaw.Infrastructure;

namespace BRINOTRO.TrayTool.SpryClaw.MultiOc;

// ═══════════════════════════════════════════════════════════════════════
// 导入结果
// ═══════════════════════════════════════════════════════════════════════

/// <summary>brinotro_probe.py 节点文件导入结果。</summary>
public sealed class ImportResult
{
    /// <summary>是否成功。</summary>
    public bool Success { get; init; }

    /// <summary>成功时分配的 InstanceId。</summary>
    public string InstanceId { get; init; }

    /// <summary>成功时的实例标签（来自导入文件）。</summary>
    public string Label { get; init; }

    /// <summary>失败时为错误描述；成功时为摘要。</summary>
    public string Message { get; init; } = string.Empty;

    /// <summary>接入就绪摘要文本（用于 UI 提示）。</summary>
    public string ReadinessSummary { get; init; } = string.Empty;

    /// <summary>待补的清单参数列表。</summary>
    public IReadOnlyList<string> MissingParams { get; init; } = Array.Empty<string>();

    /// <summary>工厂方法：成功。</summary>
    public static ImportResult Ok(string instanceId, string label, string msg,
                                   string readiness = "", IReadOnlyList<string>? missing = null)
        => new() { Success = true, InstanceId = instanceId, Label = label, Message = msg,
                    ReadinessSummary = readiness, MissingParams = missing ?? Array.Empty<string>() };

    /// <summary>工厂方法：失败。</summary>
    public static ImportResult Fail(string msg) => new() { Success = false, Message = msg };
}

// ═══════════════════════════════════════════════════════════════════════
// .brinotro_node 文件 DTO
// ═══════════════════════════════════════════════════════════════════════

/// <summary>
/// .brinotro_node 顶层容器 DTO（与 brinotro_probe.py 输出格式一致）。
/// </summary>
internal sealed class BrinotroNodeFile
{
    /// <summary>
    /// Magic must equal ExpectedMagic exactly, or the import stops before the payload is touched.
    /// </summary>
    [JsonPropertyName("magic")]   public string Magic    { get; set; } = string.Empty;
    [JsonPropertyName("schema")]  public string Schema   { get; set; } = "2.0";
    [JsonPropertyName("encrypted")] public bool Encrypted { get; set; }
    /// <summary>
    /// Compared without regard to case against MakeChecksum of the decoded payload JSON. An empty
    /// value skips the comparison.
    /// </summary>
    [JsonPropertyName("checksum") ] public string Checksum { get; set; } = string.Empty;
    [JsonPropertyName("payload")] public string Payload  { get; set; } = string.Empty;
}

/// <summary>
/// .brinotro_node payload 内部 DTO。
/// </summary>
internal sealed class BrinotroNodePayload
{
    // ── 文件级元数据 ──────────────────────────────────────────────────
    [JsonPropertyName("schema_version")] public string SchemaVersion  { get; set; } = "2.0";
    [JsonPropertyName("generated_at")]   public string GeneratedAt    { get; set; } = string.Empty;
    [JsonPropertyName("probe_tool_version")] public string ToolVersion { get; set; } = string.Empty;

    // ── OC 实例基本信息 ──────────────────────────────────────────────
    [JsonPropertyName("instance_id")]    public string InstanceId     { get; set; } = string.Empty;
    /// <summary>
    /// The default equals the label that OcInstanceValidator.CheckLabel warns about.
    /// </summary>
    [JsonPropertyName("label")]          public string Label          { get; set; } = "OC 实例";
    [JsonPropertyName("description")]    public string? Description   { get; set; }
    [JsonPropertyName("color_tag")]      public string ColorTag       { get; set; } = "#1B6B9E";

    // ── 连接参数 ─────────────────────────────────────────────────────
    [JsonPropertyName("ws_url")]              public string  WsUrl          { get; set; } = string.Empty;
    /// <summary>
    /// The value is treated as XOR text only when TokenEncrypted is true and ImportAsync received a
    /// key; otherwise it is used as plaintext.
    /// </summary>
    [JsonPropertyName("token")]               public string  Token          { get; set; } = string.Empty;
    [JsonPropertyName("token_encrypted")]     public bool    TokenEncrypted  { get; set; }
    /// <summary>
    /// MapToConfig replaces a value of 0 or below with 15.
    /// </summary>
    [JsonPropertyName("connect_timeout_sec")] public int     ConnectTimeout { get; set; } = 15;
    /// <summary>
    /// Parsed by exact, case-sensitive name, and unknown values fall back to ActiveRemote.
    /// </summary>
    [JsonPropertyName("connection_mode")]     public string  ConnectionMode { get; set; } = "ActiveRemote";
    /// <summary>
    /// Read twice: as a gate on UseTls, and through ParseTlsMode, where everything except
    /// Permissive, the default None included, becomes Strict.
    /// </summary>
    [JsonPropertyName("tls_mode")]            public string  TlsMode        { get; set; } = "None";
    [JsonPropertyName("tls_cert_path")]       public string  TlsCertPath    { get; set; } = string.Empty;

    // ── SSH 隧道参数 ─────────────────────────────────────────────────
    [JsonPropertyName("ssh_host")]             public string  SshHost          { get; set; } = string.Empty;
    [JsonPropertyName("ssh_port")]             public int     SshPort          { get; set; } = 22;
    [JsonPropertyName("ssh_user")]             public string  SshUser          { get; set; } = string.Empty;
    [JsonPropertyName("ssh_key_path")]         public string  SshKeyPath       { get; set; } = string.Empty;
    [JsonPropertyName("ssh_auth_type")]        public string  SshAuthType      { get; set; } = "PrivateKey";
    /// <summary>
    /// Zero means not given, and MapToConfig then derives the port from WsUrl.
    /// </summary>
    [JsonPropertyName("ssh_local_bind_port")]  public int     SshLocalBindPort { get; set; }
    [JsonPropertyName("ssh_remote_oc_host")]   public string  SshRemoteOcHost  { get; set; } = "127.0.0.1";
    [JsonPropertyName("ssh_remote_oc_port")]   public int     SshRemoteOcPort  { get; set; } = 18789;

    // ── FRP 穿透参数 ─────────────────────────────────────────────────
    [JsonPropertyName("frp_server_addr")]   public string  FrpServerAddr { get; set; } = string.Empty;
    [JsonPropertyName("frp_server_port")]   public int     FrpServerPort { get; set; }
    [JsonPropertyName("frp_token")]         public string  FrpToken       { get; set; } = string.Empty;
    [JsonPropertyName("frp_remote_port")]   public int     FrpRemotePort { get; set; }

    // ── 探测时 OC 基本信息 ───────────────────────────────────────────
    [JsonPropertyName("oc_version")]       public string  OcVersion      { get; set; } = string.Empty;
    [JsonPropertyName("oc_health")]        public string  OcHealth       { get; set; } = string.Empty;
    /// <summary>
    /// Only the first four entries reach the description.
    /// </summary>
    [JsonPropertyName("oc_capabilities")]  public List<string> OcCapabilities { get; set; } = new();
    [JsonPropertyName("oc_channels_count")] public int     OcChannelsCount { get; set; }
    [JsonPropertyName("local_ip")]         public string  LocalIp        { get; set; } = string.Empty;
    [JsonPropertyName("public_ip")]        public string  PublicIp       { get; set; } = string.Empty;
    [JsonPropertyName("ssh_available")]    public bool    SshAvailable   { get; set; }

    // ── 合规检查摘要（用于导入后展示，不影响连接参数）────────────────
    [JsonPropertyName("compliance_pass")] public int  CompliancePass { get; set; }
    [JsonPropertyName("compliance_warn")] public int  ComplianceWarn { get; set; }
    [JsonPropertyName("compliance_fail")] public int  ComplianceFail { get; set; }

    // ── 接入就绪度报告（导入后直接阅读，无需再次 Diagnose）────────────
    /// <summary>需要用户额外提供的参数清单（除 ws_url / token 外）。</summary>
    [JsonPropertyName("missing_params")]
    public List<string> MissingParams { get; set; } = new();

    /// <summary>就绪度摘要文本（供 UI 展示）。</summary>
    [JsonPropertyName("readiness_summary")]
    public string ReadinessSummary { get; set; } = string.Empty;
}

// ═══════════════════════════════════════════════════════════════════════
// .brinotro_node 节点文件解析器（单向导入，仅需 Deserialize）
// ═══════════════════════════════════════════════════════════════════════

/// <summary>
/// 解析 brinotro_probe.py 生成的 <c>.brinotro_node</c> 节点文件并将其转换为 <see cref="OcInstanceConfig"/>。
/// </summary>
public static class OcProbeImporter
{
    private const string Tag          = "[OcProbeImporter]";
    /// <summary>
    /// Compared ordinally, so case must match exactly.
    /// </summary>
    private const string ExpectedMagic = "BRINOTRO_NODE_V2";

    // ── 主入口 ──────────────────────────────────────────────────────

    /// <summary>
    /// 从 <c>.brinotro_node</c> 文件路径异步导入节点配置。
    /// • 若文件 encrypted=true，需要提供 <paramref name="decryptKey"/>（XOR-32 密钥）。
    /// • 成功时返回包含 InstanceId 的 <see cref="ImportResult"/>，并已注册到 <see cref="MultiOcManager"/>。
    /// </summary>
    public static async System.Threading.Tasks.Task<ImportResult> ImportAsync(
        string filePath, string? decryptKey = null,
        System.Threading.CancellationToken ct = default)
    {
        // The outer try turns cancellation and any unexpected exception into a failed
        // ImportResult, so callers need only check Success.
        try
        {
            if (!File.Exists(filePath))
                return ImportResult.Fail($"文件不存在: {filePath}");

            // 1) 读取外层 JSON
            string rawJson;
            BrinotroNodeFile? envelope;
            try
            {
                rawJson = await File.ReadAllTextAsync(filePath, Encoding.UTF8, ct).ConfigureAwait(false);
                // JSON null deserializes to null, and the exception raised for it sends that case
                // down the same parse-failure path.
                envelope = JsonSerializer.Deserialize<BrinotroNodeFile>(rawJson);
                if (envelope == null) throw new InvalidDataException("文件内容为空或无法解析");
            }
            catch (Exception ex)
            {
                return ImportResult.Fail($"文件解析失败: {ex.Message}");
            }

            // 2) 验证 magic
            if (!string.Equals(envelope.Magic, ExpectedMagic, StringComparison.Ordinal))
                return ImportResult.Fail(
                    $"文件格式不匹配（magic={envelope.Magic}，期望 {ExpectedMagic}）。" +
                    $"请确认此文件由 brinotro_oc_probe v2+ 生成。");

            // 3) 解密 payload
            string payloadJson;
            // An encrypted file needs a key. The same key is later passed to MapToConfig for the
            // token.
            if (envelope.Encrypted)
            {
                if (string.IsNullOrEmpty(decryptKey))
                    return ImportResult.Fail("该节点文件已加密，请提供解密密钥。");
                // A wrong key does not throw here: XOR over valid Base64 always succeeds, and
                // UTF-8 decoding replaces bad bytes. A wrong key therefore shows up as a checksum
                // Warning and a payload parse failure; only malformed Base64 fails at this step.
                try { payloadJson = XorObfuscate.Decrypt(envelope.Payload, decryptKey); }
                catch (Exception ex) { return ImportResult.Fail("解密失败（密钥可能不正确）: " + ex.Message); }
            }
            else
            {
                payloadJson = envelope.Payload;
            }

            // 4) 校验 checksum（防止文件损坏）
            var computedChecksum = XorObfuscate.MakeChecksum(payloadJson);
            // A mismatch only logs a Warning and the import continues. The hash covers the decoded
            // JSON, so with a wrong key this Warning is logged before parsing fails.
            if (!string.IsNullOrEmpty(envelope.Checksum) &&
                !string.Equals(envelope.Checksum, computedChecksum, StringComparison.OrdinalIgnoreCase))
            {
                SpryLogger.Instance.Warn(Tag,
                    $"Checksum 不匹配（期望={envelope.Checksum}，实际={computedChecksum}），继续导入但请注意文件完整性。");
            }

            // 5) 解析 payload
            BrinotroNodePayload payload;
            try
            {
                // Default serializer options are used, so JSON property names must match the
                // JsonPropertyName values exactly, including case.
                payload = JsonSerializer.Deserialize<BrinotroNodePayload>(payloadJson)
                          ?? throw new InvalidDataException("payload 为空");
            }
            catch (Exception ex)
            {
                return ImportResult.Fail("payload 解析失败: " + ex.Message);
            }

            // 6) 映射为 OcInstanceConfig
            var (cfg, mapErr) = MapToConfig(payload, decryptKey);
            // MapToConfig reports failure only when ws_url is empty or whitespace.
            if (cfg == null)
                return ImportResult.Fail("参数映射失败: " + mapErr);

            // 7) 注册到 MultiOcManager（立即可见）
            await MultiOcManager.Instance.GetOrCreateAsync(cfg, ct).ConfigureAwait(false);

            // 8) 持久化到配置文件 → 使下一次启动时能自动重建实例
            try
            {
                // Persistence runs after registration, and a failure here is only logged, so a
                // successful result can describe an instance that is in memory but not saved.
                // Entries with the same InstanceId are removed before the add. A node with a fixed
                // instance_id therefore replaces its old entry, while a node without one gets a
                // new Guid on each import and is added again.
                await BRINOTRO.TrayTool.Config.ConfigurationManager.Instance.UpdateAsync(config =>
                {
                    // 确保列表非空
                    config.SpryClawX.OcInstances ??= new();
                    // 替换同 InstanceId 的旧条目
                    config.SpryClawX.OcInstances.RemoveAll(i => i.InstanceId == cfg.InstanceId);
                    config.SpryClawX.OcInstances.Add(cfg);
                }).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                SpryLogger.Instance.Warn(Tag, "配置持久化失败（实例已注册到内存）: " + ex.Message);
            }

            // The same note goes into the log line and the success message; it is empty when no
            // checks failed.
            var complianceLabel = payload.ComplianceFail > 0
                ? $"（注意：{payload.ComplianceFail} 项合规检查未通过，建议检查服务端配置）"
                : string.Empty;

            SpryLogger.Instance.Info(Tag,
                $"节点导入成功: [{cfg.Label}] {cfg.WsUrl}  mode={cfg.ConnectionMode}{complianceLabel}");

            // An empty missing_params list is passed as null, which Ok turns into an empty array.
            return ImportResult.Ok(
                cfg.InstanceId, cfg.Label,
                $"节点「{cfg.Label}」已成功添加。{complianceLabel}",
                readiness:  payload.ReadinessSummary,
                missing:    payload.MissingParams.Count > 0 ? payload.MissingParams.ToArray() : null);
        }
        catch (OperationCanceledException)
        {
            // Cancellation from the file read and the persistence step is caught by their own
            // catch blocks, so a cancel that ends here comes from GetOrCreateAsync.
            return ImportResult.Fail("导入操作已取消。");
        }
        catch (Exception ex)
        {
            SpryLogger.Instance.Error(Tag, $"导入异常: {ex}");
            return ImportResult.Fail("导入时发生意外错误: " + ex.Message);
        }
    }

    // ── DTO → InstanceConfig 参数映射 ──────────────────────────────

    /// <summary>将解析后的 payload 映射为 <see cref="OcInstanceConfig"/>。</summary>
    private static (OcInstanceConfig? cfg, string? error) MapToConfig(BrinotroNodePayload p, string? xorKey)
    {
        // This is the only payload field whose absence fails the mapping.
        if (string.IsNullOrWhiteSpace(p.WsUrl))
            return (null, "ws_url 不能为空");

        var cfg = new OcInstanceConfig
        {
            InstanceId        = string.IsNullOrEmpty(p.InstanceId) ? Guid.NewGuid().ToString("N") : p.InstanceId,
            Label             = string.IsNullOrWhiteSpace(p.Label) ? "OC 实例" : p.Label,
            Description       = BuildDescription(p),
            WsUrl             = p.WsUrl,
            ColorTag          = string.IsNullOrWhiteSpace(p.ColorTag) ? "#1B6B9E" : p.ColorTag,
            ConnectTimeoutSec = p.ConnectTimeout > 0 ? p.ConnectTimeout : 15,
            ConnectionMode    = ParseConnectionMode(p.ConnectionMode),
            UseTls            = p.TlsMode != "None" && p.WsUrl.StartsWith("wss://", StringComparison.OrdinalIgnoreCase),
            TlsMode           = ParseTlsMode(p.TlsMode),
        };

        // Token 处理：若加密则先解密再存储（内部立即重新加密）
        if (!string.IsNullOrEmpty(p.Token))
        {
            string plainToken;
            // The token is decrypted only when the file marks it encrypted and a key was supplied;
            // without a key, the stored text is taken as plaintext as it is.
            if (p.TokenEncrypted && !string.IsNullOrEmpty(xorKey))
            {
                // On an exception the raw value is kept and a Warning is logged. As with the
                // payload, a wrong key on valid Base64 does not throw; it simply yields different
                // text.
                try { plainToken = XorObfuscate.Decrypt(p.Token, xorKey); }
                catch { plainToken = p.Token; SpryLogger.Instance.Warn(Tag, "Token XOR 解密失败，将原始值视为明文（请检查 --encrypt-key 是否一致）"); }
            }
            else
            {
                plainToken = p.Token;
            }

            // EncryptAndClearToken is called right after this assignment so that it acts on this
            // plaintext. The validator accepts either token field as present.
            cfg.TokenPlaintext = plainToken;
            cfg.EncryptAndClearToken();
        }

        // SSH 隧道参数（仅 ActiveTunneled 模式）
        if (cfg.ConnectionMode == OcConnectionMode.ActiveTunneled && !string.IsNullOrEmpty(p.SshHost))
        {
            // Built only for ActiveTunneled with an SSH host; otherwise SshConfig stays unassigned
            // and CheckSshConfig reports it as missing. The keepalive, stabilize and probe timings
            // are fixed here and are not read from the file. The default key path is kept as
            // literal text containing %USERPROFILE%.
            cfg.SshConfig = new OcSshConfig
            {
                SshHost          = p.SshHost,
                SshPort          = p.SshPort > 0 ? p.SshPort : 22,
                SshUser          = p.SshUser,
                AuthType         = ParseSshAuthType(p.SshAuthType),
                SshKeyPath       = string.IsNullOrEmpty(p.SshKeyPath)
                                       ? @"%USERPROFILE%\.ssh\id_rsa" : p.SshKeyPath,
                LocalBindPort    = p.SshLocalBindPort > 0 ? p.SshLocalBindPort
                                       : DeriveLocalBindPort(p),
                RemoteOcHost     = string.IsNullOrEmpty(p.SshRemoteOcHost) ? "127.0.0.1" : p.SshRemoteOcHost,
                RemoteOcPort     = p.SshRemoteOcPort > 0 ? p.SshRemoteOcPort : 18789,
                KeepaliveInterval = 30,
                StabilizeMs        = 1_200,
                ProbeIntervalSec   = 20,
            };

            // WsUrl 应指向本地隧道端口
            if (!p.WsUrl.Contains("127.0.0.1") && !p.WsUrl.Contains("localhost"))
            {
                cfg.WsUrl = $"ws://127.0.0.1:{cfg.SshConfig.LocalBindPort}";
                SpryLogger.Instance.Info(Tag,
                    $"SSH 隧道模式：WsUrl 已自动修正为 {cfg.WsUrl}");
            }
        }

        // FRP 参数（记录到实例描述，仅供参考）
        if (!string.IsNullOrEmpty(p.FrpServerAddr))
        {
            // When BuildDescription returned an empty string, the description starts with this
            // newline.
            cfg.Description += $"\nfrp: {p.FrpServerAddr}:{p.FrpServerPort} → remote:{p.FrpRemotePort}";
        }

        return (cfg, null);
    }

    /// <summary>描述构建（包含探测时的 OC 环境信息）。</summary>
    private static string BuildDescription(BrinotroNodePayload p)
    {
        // The user description goes on its own line, followed by one line of OC facts separated by
        // two spaces. Trim drops the trailing newline when only a description exists.
        var sb = new StringBuilder();
        if (!string.IsNullOrEmpty(p.Description)) sb.AppendLine(p.Description);
        if (!string.IsNullOrEmpty(p.OcVersion))   sb.Append($"OC {p.OcVersion}");
        if (!string.IsNullOrEmpty(p.OcHealth))    sb.Append($"  健康: {p.OcHealth}");
        if (p.OcChannelsCount > 0)                sb.Append($"  频道: {p.OcChannelsCount}");
        if (p.OcCapabilities.Count > 0)           sb.Append($"  能力: {string.Join("/", p.OcCapabilities.Take(4))}");
        if (p.ComplianceFail > 0)                 sb.Append($"  ⚠ 合规FAIL:{p.ComplianceFail}");
        return sb.ToString().Trim();
    }

    /// <summary>
    /// Exact, case-sensitive match, so an unknown or differently cased value such as activetunneled
    /// becomes ActiveRemote.
    /// </summary>
    private static OcConnectionMode ParseConnectionMode(string mode) => mode switch
    {
        "Active"          => OcConnectionMode.Active,
        "ActiveRemote"    => OcConnectionMode.ActiveRemote,
        "ActiveTunneled"  => OcConnectionMode.ActiveTunneled,
        "Passive"         => OcConnectionMode.Passive,
        _                 => OcConnectionMode.ActiveRemote,
    };

    /// <summary>
    /// None and unknown values both map to Strict; only UseTls reflects None.
    /// </summary>
    private static OcTlsMode ParseTlsMode(string mode) => mode switch
    {
        "Strict"     => OcTlsMode.Strict,
        "Permissive" => OcTlsMode.Permissive,
        _            => OcTlsMode.Strict,
    };

    /// <summary>
    /// Unknown values become PrivateKey, which CheckSshConfig then requires a key path for;
    /// MapToConfig supplies a default path.
    /// </summary>
    private static SshAuthType ParseSshAuthType(string auth) => auth switch
    {
        "Password"   => SshAuthType.Password,
        "SshAgent"   => SshAuthType.SshAgent,
        _            => SshAuthType.PrivateKey,
    };

    /// <summary>从 WsUrl 推导本地绑定端口（取端口 + 10000，无法解析时为 28789）。</summary>
    private static int DeriveLocalBindPort(BrinotroNodePayload p)
    {
        try
        {
            var uri = new Uri(p.WsUrl);
            return uri.Port > 0 ? uri.Port + 10000 : 28789;
        }
        catch { return 28789; }
    }
}
