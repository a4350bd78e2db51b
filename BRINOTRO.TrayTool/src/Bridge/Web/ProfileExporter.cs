/*
 * Writes profile cards from the profile store into a password-protected binary file and reads such
 * files back into the store. Export writes an 8-byte header (magic, version 5, block count), then
 * one block per profile. Each block holds the profile as JSON, encrypted with AES-GCM under a key
 * that PBKDF2-SHA256 derives from the password and a fresh random salt. Import checks the magic
 * and version, then decrypts each block with the reader for that version: v5 reads a salt per
 * block, v4 uses the magic bytes as salt, and v3 uses CBC. It then raises old schemas to 4,
 * resolves name clashes by the chosen mode and saves. A block that fails to decrypt or parse is
 * counted as skipped instead of ending the import.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BRINOTRO.TrayTool.Core;
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.Bridge.Web;

/// <summary>
/// 档案导出/导入器（V5：新格式 0x46454150 FEAP + GCM + PBKDF2 密钥派生，每块随机 salt）。
///
/// 导出格式：
///   Magic (4B): FEAP = 0x46454150
///   FormatVer (2B): 5
///   Count (2B): 档案数量
///   [for each] EncryptedBlock:
///     Salt (16B) | Nonce (12B) | Tag (16B) | Length (4B) | Ciphertext (Length B)
///   密钥：PBKDF2(password, salt, 310K 次迭代, SHA-256) → AES-256 Key
///
/// 从 ProfileCardStore 读取档案。
/// 密码保护（PBKDF2 派生密钥 + AES-256 GCM）；导入兼容 v4（GCM，块内无 salt，salt=magic）与 v3（CBC）。
/// </summary>
public sealed class ProfileExporter
{
    private static readonly byte[] Magic = { (byte)'F', (byte)'E', (byte)'A', (byte)'P' };  // 新格式 FEAP = 0x46454150
    private const ushort FormatV3 = 3;  // 旧格式 CBC（导入兼容）
    private const ushort FormatV4 = 4;  // GCM，salt=magic（导入兼容）
    private const ushort FormatV5 = 5;  // 新格式 GCM，每块随机 salt
    private const int SaltBytes = 16;
    /// <summary>
    /// Every format version derives its key with this count, so changing it makes files already
    /// written impossible to decrypt.
    /// </summary>
    internal const int Pbkdf2Iterations = 310_000;
    /// <summary>
    /// 32 bytes gives an AES-256 key.
    /// </summary>
    private const int AesKeyBytes = 32;
    private const int GcmNonceBytes = 12;
    /// <summary>
    /// Used both to build AesGcm and to size the tag read from and written to each block.
    /// </summary>
    private const int GcmTagBytes = 16;
    private const int CbcIvBytes = 16;  // 仅导入兼容 v3
    private const int MinPasswordLength = 8;  // NIST SP 800-63B 最低口令长度

    /// <summary>
    /// ExecutionAndPublication makes concurrent first calls to Instance share one constructed
    /// object.
    /// </summary>
    private static readonly Lazy<ProfileExporter> _lazy =
        new(() => new ProfileExporter(), System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);
    public static ProfileExporter Instance => _lazy.Value;
    private ProfileExporter() { }

    #region 导出

    public async Task<ProfileExportResult> ExportProfileAsync(
        string profileId, string password, string outputPath, CancellationToken ct = default)
    {
        if (password.Length < MinPasswordLength)
            return new ProfileExportResult(false, 0, outputPath, $"密码至少需要 {MinPasswordLength} 个字符");

        var store = ProfileCardStore.Instance;
        // A null or empty id falls back to the active profile.
        var profile = string.IsNullOrEmpty(profileId) ? store.ActiveProfile : store.GetProfile(profileId);
        if (profile == null)
            return new ProfileExportResult(false, 0, outputPath, "找不到指定档案");

        try
        {
            // FileMode.Create truncates any file already at the path.
            await using var fs = new FileStream(outputPath, FileMode.Create, FileAccess.Write);
            // leaveOpen keeps the writer's disposal from closing the stream. The writer is
            // disposed first, then the stream is disposed asynchronously.
            using var bw = new BinaryWriter(fs, Encoding.UTF8, leaveOpen: true);
            // The header count of 1 must match the single block written next, because import reads
            // exactly that many blocks.
            WriteHeaderV5(bw, 1);
            EncryptAndWriteBlockGcm(bw, profile, password);
            Logger.Info($"[ProfileExporter] GCM 导出成功: {profile.ProfileName} → {outputPath}",
                nameof(ExportProfileAsync));
            return new ProfileExportResult(true, 1, outputPath);
        }
        catch (Exception ex)
        {
            Logger.Warning($"[ProfileExporter] 导出失败: {ex.Message}", nameof(ExportProfileAsync));
            return new ProfileExportResult(false, 0, outputPath, ex.Message);
        }
    }

    public async Task<ProfileExportResult> ExportAllAsync(
        string password, string outputPath, CancellationToken ct = default)
    {
        if (password.Length < MinPasswordLength)
            return new ProfileExportResult(false, 0, outputPath, $"密码至少需要 {MinPasswordLength} 个字符");

        var profiles = await ProfileCardStore.Instance.GetAllProfilesAsync(ct);
        if (profiles.Count == 0)
            return new ProfileExportResult(false, 0, outputPath, "没有可导出的档案");

        // The header stores the count as a ushort, so without this check the cast below would
        // wrap; 65536 profiles would be written as 0.
        if (profiles.Count > 65535)
            return new ProfileExportResult(false, 0, outputPath, $"档案数量 {profiles.Count} 超出单文件限制（65535），请分批导出");

        try
        {
            await using var fs = new FileStream(outputPath, FileMode.Create, FileAccess.Write);
            using var bw = new BinaryWriter(fs, Encoding.UTF8, leaveOpen: true);
            WriteHeaderV5(bw, (ushort)profiles.Count);
            // Each block gets its own salt, so PBKDF2 runs once per profile and export time grows
            // linearly with the count.
            foreach (var profile in profiles)
                EncryptAndWriteBlockGcm(bw, profile, password);
            Logger.Info($"[ProfileExporter] GCM 批量导出: {profiles.Count} 个档案 → {outputPath}",
                nameof(ExportAllAsync));
            return new ProfileExportResult(true, profiles.Count, outputPath);
        }
        catch (Exception ex)
        {
            Logger.Warning($"[ProfileExporter] 批量导出失败: {ex.Message}", nameof(ExportAllAsync));
            return new ProfileExportResult(false, 0, outputPath, ex.Message);
        }
    }

    #endregion

    #region 导入

    public async Task<ProfileImportResult> ImportProfileAsync(
        string filePath, string password,
        ImportConflictMode conflictMode = ImportConflictMode.Skip,
        CancellationToken ct = default)
    {
        if (!File.Exists(filePath))
            return new ProfileImportResult(false, 0, 0, 0, "文件不存在");

        // Declared outside the try so a failure result still reports the counts reached before the
        // exception.
        int imported = 0, skipped = 0, overwritten = 0;
        try
        {
            await using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read);
            using var br = new BinaryReader(fs, Encoding.UTF8, leaveOpen: true);

            // On a file shorter than 4 bytes ReadBytes returns fewer bytes, SequenceEqual fails
            // and the file is rejected.
            var fileMagic = br.ReadBytes(4);
            if (!fileMagic.SequenceEqual(Magic))
                return new ProfileImportResult(false, 0, 0, 0, "文件格式无效（非 FEAP 格式）");

            // BinaryReader and BinaryWriter both use little-endian, so version and count
            // round-trip.
            var formatVer = br.ReadUInt16();
            if (formatVer != FormatV5 && formatVer != FormatV4 && formatVer != FormatV3)
                return new ProfileImportResult(false, 0, 0, 0, $"文件版本不兼容（v{formatVer}，支持 v3/v4/v5）");

            // Any declared count above 10,000 is rejected before a single block is decrypted.
            int count = br.ReadUInt16();
            if (count > 10_000)
                return new ProfileImportResult(false, 0, 0, 0, $"文件可能已损坏（声明档案数 {count} 超出合理范围）");

            var store = ProfileCardStore.Instance;
            for (int i = 0; i < count; i++)
            {
                ct.ThrowIfCancellationRequested();
                var p = formatVer != FormatV3 ? TryDecryptBlockGcm(br, password, formatVer) : TryDecryptBlockCbc(br, password);
                // A wrong password makes every block return null, so the import still reports
                // success with zero imported and every block skipped.
                if (p == null) { skipped++; continue; }

                // schema 迁移：旧 schema 档案自动升级到 v4（导入侧）
                if (p.SchemaVersion < 4)
                {
                    var fromVer = p.SchemaVersion;
                    p.SchemaVersion = 4;
                    AgentEventEmitter.Instance.Emit<WebProfileSchemaMigratedPayload>("web_profile_schema_migrated",
                        new WebProfileSchemaMigratedPayload(p.ProfileId, fromVer, 4));
                    Logger.Info($"[ProfileExporter] 档案 schema 迁移: {p.ProfileName} " +
                               $"v{fromVer} → v{4}", nameof(ImportProfileAsync));
                }

                // Clashes are found by profile name, not by id.
                var existing = store.FindProfileByName(p.ProfileName);
                if (existing != null)
                {
                    switch (conflictMode)
                    {
                        // Skipped clashes and failed blocks go into the same skipped count.
                        case ImportConflictMode.Skip: skipped++; continue;
                        case ImportConflictMode.Overwrite:
                            // Reusing the existing id makes the save target that record, and it
                            // counts as overwritten, not imported.
                            p.ProfileId = existing.ProfileId;
                            await store.SaveProfileAsync(p, ct);
                            overwritten++;
                            continue;
                        case ImportConflictMode.Rename:
                            // "N" gives 32 hex digits without hyphens. The suffixed name is not
                            // checked again for a clash, and the break falls through to the common
                            // save below.
                            p.ProfileId = Guid.NewGuid().ToString("N");
                            p.ProfileName = p.ProfileName + "（导入）";
                            break;
                    }
                }
                await store.SaveProfileAsync(p, ct);
                imported++;
            }

            Logger.Info($"[ProfileExporter] 导入完成(v{formatVer}): imported={imported} skipped={skipped} overwritten={overwritten}",
                nameof(ImportProfileAsync));
            return new ProfileImportResult(true, imported, skipped, overwritten);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // Cancellation is rethrown by the catch above, so only other exceptions reach here and
            // become a failure result with partial counts.
            Logger.Warning($"[ProfileExporter] 导入失败: {ex.Message}", nameof(ImportProfileAsync));
            return new ProfileImportResult(false, imported, skipped, overwritten, ex.Message);
        }
    }

    #endregion

    #region 格式 V5（GCM + PBKDF2，每块随机 salt）

    private static void WriteHeaderV5(BinaryWriter bw, ushort count)
    {
        // Magic (4 bytes), version (2) and count (2) must be written in the same order that import
        // reads them.
        bw.Write(Magic);
        bw.Write(FormatV5);
        bw.Write(count);
    }

    /// <summary>GCM 加密块：Salt(16) | Nonce(12) | Tag(16) | Length(4) | Ciphertext(N)。</summary>
    private static void EncryptAndWriteBlockGcm(BinaryWriter bw, ProfileCard profile, string password)
    {
        // Import deserializes with the same JsonOptions.Default, which keeps field names
        // consistent in both directions.
        var json = JsonSerializer.Serialize(profile, JsonOptions.Default);
        var plaintext = Encoding.UTF8.GetBytes(json);

        var nonce = new byte[GcmNonceBytes];
        var tag = new byte[GcmTagBytes];
        // GCM ciphertext is exactly as long as the plaintext. The authentication tag is kept apart
        // in its own buffer.
        var ciphertext = new byte[plaintext.Length];

        var salt = new byte[SaltBytes];
        // Salt and nonce are random for every block, so two blocks under the same password use
        // different keys.
        using var rng = RandomNumberGenerator.Create();
        rng.GetBytes(salt);
        rng.GetBytes(nonce);

        // The derived key is zeroed in the finally block once encryption ends, whether or not it
        // succeeds.
        var key = DeriveKey(password, salt);
        try
        {
            using var gcm = new AesGcm(key, GcmTagBytes);
            gcm.Encrypt(nonce, plaintext, ciphertext, tag);
        }
        finally { CryptographicOperations.ZeroMemory(key); }

        bw.Write(salt);
        bw.Write(nonce);
        bw.Write(tag);
        // This uint length prefix tells the reader how many ciphertext bytes follow.
        bw.Write((uint)ciphertext.Length);
        bw.Write(ciphertext);
    }

    /// <summary>GCM 解密块：[Salt(16)，仅 v5] | Nonce(12) | Tag(16) | Length(4) | Ciphertext(N)，解密失败返回 null。</summary>
    private static ProfileCard? TryDecryptBlockGcm(BinaryReader br, string password, ushort formatVer)
    {
        try
        {
            // v4 blocks carry no salt field. For them the 4 magic bytes act as the salt, so the
            // block starts directly at the nonce.
            var salt = formatVer == FormatV5 ? br.ReadBytes(SaltBytes) : Magic;
            var nonce = br.ReadBytes(GcmNonceBytes);
            var tag = br.ReadBytes(GcmTagBytes);
            var length = br.ReadUInt32();
            var ciphertext = br.ReadBytes((int)length);
            var plaintext = new byte[ciphertext.Length];

            var key = DeriveKey(password, salt);
            try
            {
                using var gcm = new AesGcm(key, GcmTagBytes);
                // Decrypt throws when the tag does not match, whether from a wrong password or
                // altered bytes. The outer catch turns that into null.
                gcm.Decrypt(nonce, ciphertext, tag, plaintext);
            }
            finally { CryptographicOperations.ZeroMemory(key); }
            // A JSON literal null also yields null here, which import treats like a failed block.
            return JsonSerializer.Deserialize<ProfileCard>(Encoding.UTF8.GetString(plaintext), JsonOptions.Default);
        }
        catch { return null; }
    }

    private static ProfileCard? TryDecryptBlockCbc(BinaryReader br, string password)
    {
        try
        {
            // A v3 block is IV (16) | Length (4) | data, with no salt, nonce or tag. Its key uses
            // the magic bytes as salt.
            var iv = br.ReadBytes(CbcIvBytes);
            var length = br.ReadUInt32();
            var encrypted = br.ReadBytes((int)length);
            var key = DeriveKey(password, Magic);
            byte[] decrypted;
            try
            {
                using var aes = Aes.Create();
                aes.Key = key; aes.IV = iv;
                aes.Mode = CipherMode.CBC; aes.Padding = PaddingMode.PKCS7;
                using var dec = aes.CreateDecryptor();
                // PKCS7 unpadding or the JSON parse after it typically fails under a wrong key,
                // and both paths end in null.
                decrypted = dec.TransformFinalBlock(encrypted, 0, encrypted.Length);
            }
            finally { CryptographicOperations.ZeroMemory(key); }
            return JsonSerializer.Deserialize<ProfileCard>(Encoding.UTF8.GetString(decrypted), JsonOptions.Default);
        }
        catch { return null; }
    }

    /// <summary>PBKDF2 密钥派生（310K 次, SHA-256）。</summary>
    private static byte[] DeriveKey(string password, byte[] salt)
    {
        // PBKDF2 with HMAC-SHA256 produces the 32 key bytes that AesGcm and Aes need.
        using var pbkdf2 = new Rfc2898DeriveBytes(password, salt, Pbkdf2Iterations, HashAlgorithmName.SHA256);
        return pbkdf2.GetBytes(AesKeyBytes);
    }

    #endregion

    /// <summary>推荐导出文件路径（Downloads 目录优先）。</summary>
    public static string SuggestExportPath(string? profileName = null)
    {
        // Local time to the second forms the name's timestamp.
        var ts = DateTime.Now.ToString("yyyyMMdd_HHmmss");
        // The profile name is inserted into the file name exactly as given.
        var fileName = profileName != null
            ? $"brinotro_{profileName}_{ts}.feaiaprofile"
            : $"brinotro_profiles_{ts}.feaiaprofile";
        // The Downloads folder under the user profile is used when it exists. Otherwise the path
        // falls back to the Desktop.
        var dlPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        return Path.Combine(Directory.Exists(dlPath) ? dlPath :
            Environment.GetFolderPath(Environment.SpecialFolder.Desktop), fileName);
    }
}
