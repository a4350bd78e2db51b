using System.Text.Json.Serialization;

namespace BRINOTRO.TrayTool.Auth.Lfv;

// ===============================================================
// YP-054 | K_lfv 密钥 Bundle（P2A-3 的容器类，解密后返回）
// ===============================================================

/// <summary>
/// K_lfv 密钥 Bundle（内部使用）。
/// 包含派生好的 K_lfv 及原始 DeviceSalt，
/// 调用方必须在 using 块中使用以确保内存清零。
/// </summary>
internal sealed class LfvKeyBundle : IDisposable
{
    /// <summary>
    /// Empty by default, so Dispose on a bundle that was never filled does nothing.
    /// </summary>
    internal byte[] KLfv { get; set; } = [];
    internal byte[] DeviceSalt { get; set; } = [];
    private bool _disposed;

    public void Dispose()
    {
        // Calling Dispose again does nothing; it does not throw.
        if (_disposed) return;
        _disposed = true;
        // The arrays are zeroed in place, so any copy of the references held elsewhere sees zeros
        // after this runs.
        if (KLfv.Length > 0)
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(KLfv);
        if (DeviceSalt.Length > 0)
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(DeviceSalt);
    }
}

// ===============================================================
// P2A-11 | LFV 初始化材料（从 TTSP 响应中解析）
// ===============================================================

/// <summary>
/// TTSP 激活响应中 lfvExtension 字段的内存表示。
///
/// JSON 字段映射（驼峰命名，与规范一致）：
/// <code>
/// {
///   "lfvSeedKey":     "base64(32bytes)",
///   "lfvDeviceSalt":  "base64(32bytes)",
///   "licenseId":      "brinotro-ci-jwt-xxxx",
///   "lfvAnchorTimestamp": 1748563200000,
///   "editionCode":    0,
///   "graceConfigDays": 7
/// }
/// </code>
/// </summary>
public sealed class LfvInitMaterials
{
    /// <summary>TTSP 下发的种子密钥（Base64 编码的 32 字节原始值）。</summary>
    [System.Text.Json.Serialization.JsonPropertyName("lfvSeedKey")]
    public string SeedKeyBase64 { get; set; } = string.Empty;

    /// <summary>HKDF 设备盐（Base64 编码的 32 字节原始值）。</summary>
    [System.Text.Json.Serialization.JsonPropertyName("lfvDeviceSalt")]
    public string DeviceSaltBase64 { get; set; } = string.Empty;

    /// <summary>CI-JWT 许可证 ID（JWT 头部提取的 kid 或 jti）。</summary>
    [System.Text.Json.Serialization.JsonPropertyName("licenseId")]
    public string LicenseId { get; set; } = string.Empty;

    /// <summary>锚点时间戳（UTC 毫秒，由 TTSP 服务器精确下发）。</summary>
    [System.Text.Json.Serialization.JsonPropertyName("lfvAnchorTimestamp")]
    public long AnchorTimestamp { get; set; }

    /// <summary>版本代码（0=Standard, 1=Tactical, 2=Promo/Evaluation）。</summary>
    [System.Text.Json.Serialization.JsonPropertyName("editionCode")]
    public byte EditionCode { get; set; }

    /// <summary>
    /// 服务器锁定的宽限期天数（YP-028 Rev2-009）。
    /// 0=Promo 无限；7=Standard/Tactical 默认。
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("graceConfigDays")]
    public ushort GraceConfigDays { get; set; }

    /// <summary>将 Base64 字段解码为原始 seedKey 字节。</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public byte[] SeedKeyBytes => Convert.FromBase64String(SeedKeyBase64);

    /// <summary>将 Base64 字段解码为原始 deviceSalt 字节。</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public byte[] DeviceSaltBytes => Convert.FromBase64String(DeviceSaltBase64);

    /// <summary>将 <see cref="EditionCode"/> 解析为版本枚举。</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public LfvEdition Edition => (LfvEdition)EditionCode;

    /// <summary>
    /// 基础合法性验证：核心字段非空，且锚点时间戳为正。
    /// 返回 <c>false</c> 时调用方应拒绝初始化。
    /// </summary>
    public bool IsValid()
    {
        // Only checks that the fields are present; Base64 format and 32-byte lengths are not
        // checked, so SeedKeyBytes can still throw or give a different length.
        return !string.IsNullOrWhiteSpace(SeedKeyBase64) &&
               !string.IsNullOrWhiteSpace(DeviceSaltBase64) &&
               !string.IsNullOrWhiteSpace(LicenseId) &&
               AnchorTimestamp > 0;
    }
}
