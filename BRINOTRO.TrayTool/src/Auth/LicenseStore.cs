/*
 * Persists one licence entry per Windows user as DPAPI-encrypted JSON in a single file under the
 * roaming application-data folder. Save maps the record to a mutable DTO, serializes it, protects
 * it with CurrentUser scope plus a fixed entropy value and overwrites the file, while Load
 * reverses these steps and turns any failure into null. Decryption needs the same user scope and
 * the same entropy bytes, so a file that cannot be decrypted loads as null.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BRINOTRO.TrayTool.Auth;

/// <summary>许可证本地存储条目（不可变快照）</summary>
public sealed record LicenseEntry(
    string Token,           // EdDSA JWT
    string Edition,         // "promo" | "standard"
    string CharacterId,     // "JardePerio" | ""
    string? DeviceFpHash,   // 本机设备指纹 (fp_hmac)
    DateTime SavedAt        // 保存时间 UTC
)
{
    /// <summary>是否为免费做题版</summary>
    public bool IsPromo => Edition == "promo";

    /// <summary>是否为高级伴侣版</summary>
    public bool IsStandard => Edition == "standard";
}

/// <summary>
/// 许可证本地加密存储 — DPAPI (CurrentUser) 加密
/// <para>
/// 存储路径: %APPDATA%\BRINOTRO\license.dat
/// </para>
/// <para>
/// 使用 ProtectedData.Protect/Unprotect (DataProtectionScope.CurrentUser)，
/// 加密后的 JSON 写入单一 .dat 文件。
/// 解密前先校验文件是否存在。
/// </para>
/// </summary>
public static class LicenseStore
{
    /// <summary>
    /// Resolved once when the type initializes.
    /// </summary>
    private static readonly string StorePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "BRINOTRO", "license.dat");

    /// <summary>
    /// Decryption needs these exact bytes, so changing them makes existing files unreadable and
    /// Load returns null.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("brinotro.license.v1");

    /// <summary>反序列化用的中间 DTO</summary>
    private sealed class LicenseStorageDto
    {
        public string Token { get; set; } = "";
        public string Edition { get; set; } = "promo";
        public string CharacterId { get; set; } = "";
        public string? DeviceFpHash { get; set; }
        /// <summary>
        /// Defaults apply when the JSON lacks a property; a missing SavedAt becomes the time of
        /// loading.
        /// </summary>
        public DateTime SavedAt { get; set; } = DateTime.UtcNow;
    }

    /// <summary>
    /// 从本地存储读取许可证条目（自动解密）
    /// </summary>
    /// <returns>已保存的许可证条目，不存在或解密失败返回 null</returns>
    public static LicenseEntry? Load()
    {
        try
        {
            if (!File.Exists(StorePath))
                return null;

            var encrypted = File.ReadAllBytes(StorePath);
            var plainBytes = ProtectedData.Unprotect(encrypted, Entropy, DataProtectionScope.CurrentUser);
            var json = Encoding.UTF8.GetString(plainBytes);

            var dto = JsonSerializer.Deserialize<LicenseStorageDto>(json);
            // A blank token counts as no licence, the same as a missing file.
            if (dto is null || string.IsNullOrWhiteSpace(dto.Token))
                return null;

            // The ?? fallbacks cover an explicit JSON null, which replaces the property defaults
            // during deserialization.
            return new LicenseEntry(
                dto.Token,
                dto.Edition ?? "promo",
                dto.CharacterId ?? "",
                dto.DeviceFpHash,
                dto.SavedAt);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[LicenseStore] 读取失败: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// 将许可证条目加密保存到本地
    /// </summary>
    /// <exception cref="IOException">磁盘写入失败</exception>
    public static void Save(LicenseEntry entry)
    {
        try
        {
            // Creates the folder first so that the write does not fail on first use; an existing
            // folder is left as is.
            Directory.CreateDirectory(Path.GetDirectoryName(StorePath)!);

            var dto = new LicenseStorageDto
            {
                Token = entry.Token,
                Edition = entry.Edition,
                CharacterId = entry.CharacterId,
                DeviceFpHash = entry.DeviceFpHash,
                SavedAt = entry.SavedAt
            };

            var json = JsonSerializer.Serialize(dto);
            var plainBytes = Encoding.UTF8.GetBytes(json);
            var encrypted = ProtectedData.Protect(plainBytes, Entropy, DataProtectionScope.CurrentUser);

            // Replaces the entire file contents with the new ciphertext.
            File.WriteAllBytes(StorePath, encrypted);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[LicenseStore] 保存失败: {ex.Message}");
            // Unlike Load, failures are rethrown after logging, so ActivateAsync sees them.
            throw;
        }
    }

    /// <summary>用户登出时清除本地许可证</summary>
    public static void Clear()
    {
        try
        {
            // Errors are swallowed, so the file may still be present afterwards.
            if (File.Exists(StorePath))
                File.Delete(StorePath);
        }
        catch
        {
            // 静默失败
        }
    }

    /// <summary>检查本地是否有已保存的许可证</summary>
    public static bool Exists() => File.Exists(StorePath);
}
