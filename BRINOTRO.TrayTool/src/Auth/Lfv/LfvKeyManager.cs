/*
 * Keeps the derived LFV key on disk as a DPAPI CurrentUser blob, with fixed entropy, in a folder
 * under roaming AppData, along with the 32-byte device salt in plain form. DeriveAndPersist runs
 * HKDF-SHA256 over the caller's master key and salt, and writes both files through a temp-file
 * replace. TryLoad decrypts them into a disposable bundle. A revoked-marker file overrides
 * everything: CheckState, ProbeCorrupted and TryLoad treat its presence as revocation.
 * DeriveAndPersist removes the marker before writing new key material. Revoke and FullReset
 * overwrite the key files with random bytes before deleting them.
 */
using System.Security.Cryptography;
using System.Text;
using BRINOTRO.TrayTool.Utils;
using Logger = BRINOTRO.TrayTool.Utils.Logger;

using Security = System.Security.Cryptography;

namespace BRINOTRO.TrayTool.Auth.Lfv;

/// <summary>
/// LFV 对称密钥生命周期管理器
///
/// 职责：
///   1. K_lfv 的磁盘存储与加载（使用 Windows DPAPI 用户级加密保护）
///   2. 密钥状态查询（Missing / Present / Corrupted / Revoked）
///   3. 密钥吊销（原子删除 + 吊销标记）
///   4. 安全清除（覆写随机数据后删除）
///
/// DPAPI 使用说明：
///   使用 CurrentUser 作用域，仅允许相同用户账户访问，跨账户自动失效。
///   额外使用 DPAPI Entropy 参数进一步绑定到本应用（不同应用无法互相解密）。
/// </summary>
public static class LfvKeyManager
{
    // ---------------------------------------------------------------
    // 路径定义
    // ---------------------------------------------------------------

    private static readonly string LfvDir =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "BRINOTRO", "lfv");

    /// <summary>
    /// Both this file and the salt file must exist for TryLoad to succeed, although CheckState
    /// looks only at this one.
    /// </summary>
    private static readonly string KeyPath     = Path.Combine(LfvDir, "lfv_key.bin");
    private static readonly string SaltPath    = Path.Combine(LfvDir, "lfv_salt.bin");
    /// <summary>
    /// The file's presence alone marks revocation; its timestamp content is never read back here.
    /// </summary>
    private static readonly string RevokedPath = Path.Combine(LfvDir, "lfv_revoked");

    // DPAPI 熵值（固定配置件，保证跨版本一致性；绑定本应用的"身份"）
    private static readonly byte[] DpapiEntropy =
        Encoding.UTF8.GetBytes("brinotro.lfv.klfv.v1");

    /// <summary>
    /// Changing this info string or the entropy above changes the derived key or makes the stored
    /// blob undecryptable.
    /// </summary>
    private const string HkdfInfo   = "BRINOTRO-LFV-v1";
    private const int    KLfvSize   = 32; // 256 bit

    // ---------------------------------------------------------------
    // 状态查询
    // ---------------------------------------------------------------

    /// <summary>
    /// 快速检查 K_lfv 的存储状态（不解密，仅文件存在性）。
    /// </summary>
    public static LfvKeyState CheckState()
    {
        // The marker is checked first, so a key file left beside it still reports Revoked.
        if (File.Exists(RevokedPath))
            return LfvKeyState.Revoked;

        if (!File.Exists(KeyPath))
            return LfvKeyState.Missing;

        // Present here means only that the file exists; ProbeCorrupted is needed to learn whether
        // it still decrypts.
        return LfvKeyState.Present;
    }

    /// <summary>
    /// 尝试加载并验证 K_lfv 文件完整性（解密成功即认为健全）。
    /// 返回 Missing/Corrupted/Revoked/Present。
    /// </summary>
    public static LfvKeyState ProbeCorrupted()
    {
        LfvKeyState state = CheckState();
        if (state != LfvKeyState.Present)
            return state;

        try
        {
            byte[] encrypted = File.ReadAllBytes(KeyPath);
            // The decrypted key is only used to prove that decryption works, and it is wiped
            // straight away.
            byte[] _         = Security.ProtectedData.Unprotect(encrypted, DpapiEntropy,
                                                    Security.DataProtectionScope.CurrentUser);
            CryptographicOperations.ZeroMemory(_);
            return LfvKeyState.Present;
        }
        catch
        {
            // DPAPI 失败（如跨账户迁移）或文件格式异常
            return LfvKeyState.Corrupted;
        }
    }

    // ---------------------------------------------------------------
    // 密钥派生与持久化
    // ---------------------------------------------------------------

    /// <summary>
    /// 从 K_master 派生 K_lfv 并持久化到磁盘（DPAPI 加密）。
    ///
    /// HKDF 参数：
    ///   - IKM = kMaster（32字节）
    ///   - Salt = deviceSalt（32字节，TTSP 服务器下发）
    ///   - Info = "BRINOTRO-LFV-v1"（闭合字符串，永久不变）
    ///   - Length = 32（256位 AES 密钥）
    /// </summary>
    public static void DeriveAndPersist(byte[] kMaster, byte[] deviceSalt)
    {
        // Both inputs must be exactly 32 bytes; any other length throws before any file is
        // touched.
        if (kMaster.Length != KLfvSize)
            throw new ArgumentException("K_master 必须为 32 字节", nameof(kMaster));
        if (deviceSalt.Length != KLfvSize)
            throw new ArgumentException("DeviceSalt 必须为 32 字节", nameof(deviceSalt));

        // The marker is removed only after both length checks pass, so a rejected call leaves an
        // earlier revocation in place.
        EnsureDirectory();

        // 若之前已吊销，清除吊销标记（重新初始化场景）
        if (File.Exists(RevokedPath))
            File.Delete(RevokedPath);

        byte[] infoBytes = Encoding.UTF8.GetBytes(HkdfInfo);
        // HKDF-SHA256 gives 32 bytes bound to this salt, so the same master key with a different
        // salt gives a different key.
        byte[] kLfv      = Security.HKDF.DeriveKey(HashAlgorithmName.SHA256, kMaster,
                                                    KLfvSize, deviceSalt, infoBytes);
        try
        {
            byte[] encrypted = Security.ProtectedData.Protect(kLfv, DpapiEntropy,
                                                Security.DataProtectionScope.CurrentUser);
            // The key is written before the salt; if the salt write throws, the new key file stays
            // on disk next to the earlier salt file, if one exists.
            AtomicWrite(KeyPath, encrypted);
            // deviceSalt 无需 DPAPI 保护（公开参数），但持久化以支持离线校验
            AtomicWrite(SaltPath, deviceSalt);
            Logger.Info("[LfvKeyManager] K_lfv 已派生并持久化", nameof(DeriveAndPersist));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(kLfv);
            // The caller's kMaster array is wiped even on failure, so callers must not use it
            // again after this call.
            CryptographicOperations.ZeroMemory(kMaster);
        }
    }

    // ---------------------------------------------------------------
    // 密钥加载（供 LocalVerifier 和 LfvEngine 内部使用）
    // ---------------------------------------------------------------

    /// <summary>
    /// 尝试加载 K_lfv 与 DeviceSalt（解密失败或文件损坏时返回 null）。
    /// 此方法为内部实现，调用方需在 using 块中确保内存及时清零。
    /// </summary>
    internal static LfvKeyBundle? TryLoad()
    {
        // Revocation wins even when both key files are present.
        if (File.Exists(RevokedPath))
        {
            Logger.Warning("[LfvKeyManager] 密钥已吊销，拒绝加载", nameof(TryLoad));
            return null;
        }

        if (!File.Exists(KeyPath) || !File.Exists(SaltPath))
        {
            Logger.Debug("[LfvKeyManager] 密钥文件不存在（首次安装或已重置）", nameof(TryLoad));
            return null;
        }

        try
        {
            byte[] encrypted = File.ReadAllBytes(KeyPath);
            byte[] kLfv      = Security.ProtectedData.Unprotect(encrypted, DpapiEntropy,
                                                    Security.DataProtectionScope.CurrentUser);
            byte[] salt      = File.ReadAllBytes(SaltPath);

            // A wrong length after decryption is treated as corruption and gives null rather than
            // a bundle.
            if (kLfv.Length != KLfvSize || salt.Length != KLfvSize)
            {
                Logger.Error("[LfvKeyManager] 密钥长度异常，判定为损坏", nameof(TryLoad));
                return null;
            }

            // The bundle now owns both arrays; disposing it wipes them, so callers should dispose
            // it once done.
            return new LfvKeyBundle { KLfv = kLfv, DeviceSalt = salt };
        }
        catch (CryptographicException ex)
        {
            // A DPAPI failure, such as the blob being read under a different user account, is
            // reported separately from other errors but also gives null.
            Logger.Error($"[LfvKeyManager] DPAPI 解密失败（账户迁移？）: {ex.Message}", nameof(TryLoad));
            return null;
        }
        catch (Exception ex)
        {
            Logger.Error($"[LfvKeyManager] 密钥加载异常: {ex.Message}", nameof(TryLoad));
            return null;
        }
    }

    // ---------------------------------------------------------------
    // 吊销与重置
    // ---------------------------------------------------------------

    /// <summary>
    /// 吊销当前 K_lfv：原子清除密钥文件，写入吊销标记。
    /// 吊销后需通过 OTA 新激活流程获取 K_master 并重新派生。
    /// </summary>
    public static void Revoke()
    {
        EnsureDirectory();
        // Key files are removed before the marker is written, so a failure part way through can
        // leave no key and no marker, which reads as Missing.
        SecureDelete(KeyPath);
        SecureDelete(SaltPath);
        File.WriteAllText(RevokedPath, $"revoked_at={DateTime.UtcNow:O}");
        Logger.Warning("[LfvKeyManager] LFV 密钥已吊销", nameof(Revoke));
    }

    /// <summary>
    /// 完全重置：删除所有 LFV 密钥和吊销标记（供测试或企业未授权吊销使用）。
    /// </summary>
    public static void FullReset()
    {
        SecureDelete(KeyPath);
        SecureDelete(SaltPath);
        // Unlike Revoke, this also removes the marker, so the next state is Missing rather than
        // Revoked.
        try { if (File.Exists(RevokedPath)) File.Delete(RevokedPath); }
        catch { /* 忽略 */ }
        // 同步擦除 CD-KEY 存储（离线存储 — P2A-6 确认，原型盲区补充）
        LfvCdKeyStore.Clear();
        Logger.Warning("[LfvKeyManager] LFV 密钥完全重置（FullReset）", nameof(FullReset));
    }

    // ---------------------------------------------------------------
    // 内部 I/O 辅助
    // ---------------------------------------------------------------

    private static void EnsureDirectory()
    {
        if (!Directory.Exists(LfvDir))
            Directory.CreateDirectory(LfvDir);
    }

    private static void AtomicWrite(string targetPath, byte[] data)
    {
        // Writing to a side file and then moving it over the target means readers see either the
        // old content or the new content in full.
        string tmp = targetPath + ".tmp";
        File.WriteAllBytes(tmp, data);
        File.Move(tmp, targetPath, overwrite: true);
    }

    /// <summary>
    /// 覆写随机数据后删除文件，防止磁盘碎片中泄漏密钥内容。（P2A-17）
    /// </summary>
    private static void SecureDelete(string path)
    {
        try
        {
            if (!File.Exists(path)) return;
            long size = new FileInfo(path).Length;
            // Files of 1MB or more, and empty files, are not overwritten and are only deleted.
            if (size > 0 && size < 1 << 20) // 只处理 < 1MB 的小密钥文件
            {
                byte[] noise = new byte[size];
                RandomNumberGenerator.Fill(noise);
                File.WriteAllBytes(path, noise);
            }
            File.Delete(path);
        }
        catch (Exception ex)
        {
            // If the overwrite fails, a plain delete is still tried so the key does not stay
            // readable.
            Logger.Warning($"[LfvKeyManager] SecureDelete 失败（{path}）: {ex.Message}",
                nameof(SecureDelete));
            // 降级：直接删除
            try { File.Delete(path); } catch { /* 忽略 */ }
        }
    }

    /// <summary>
    /// The Settings licence tab's CD-key check: the verdict is LfvCdKeyVerifier's. The verifier reports no
    /// product, wisdom amount or term, so those stay empty.
    /// </summary>
    public static async Task<LfvKeyVerifyResult> VerifyKeyAsync(string input)
    {
        var r = await LfvCdKeyVerifier.VerifyAsync(input).ConfigureAwait(false);
        // A successful check gives IsValid true with no error; otherwise ErrorMessage is the
        // verifier status name, and the product, amount and term fields are always empty or zero.
        return new LfvKeyVerifyResult(r.IsActivated, "", 0, false, 0, r.IsActivated ? null : r.Status.ToString());
    }
}

/// <summary>What <see cref="LfvKeyManager.VerifyKeyAsync"/> tells the Settings window.</summary>
public sealed record LfvKeyVerifyResult(bool IsValid, string ProductName, long WisdomAmount, bool IsPermanent,
    int RemainingDays, string? ErrorMessage);
