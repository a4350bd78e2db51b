/*
 * Persists two pieces of LFV state under the user's roaming application-data folder: a 32-byte
 * CDKey HMAC encrypted with DPAPI for the current user, and a rate-limit state object stored as
 * plain JSON. Both writers write a temp file and then move it over the target with overwrite. Both
 * readers turn a missing or unreadable file into an empty result, null or a fresh state, instead
 * of throwing.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BRINOTRO.TrayTool.Auth.Lfv
{
    /// <summary>
    /// CDKey HMAC 绑定持久化 + 速率限制状态持久化。
    /// HMAC 值：DPAPI CurrentUser 加密，不含明文 CDKey。
    /// 速率限制状态：明文 JSON。
    /// </summary>
    internal static class LfvCdKeyStore
    {
        internal static readonly string LfvDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BRINOTRO", "lfv");

        private static readonly string HmacPath =
            Path.Combine(LfvDir, "lfv_cdkey_hmac.bin");
        private static readonly string RateLimitPath =
            Path.Combine(LfvDir, "lfv_cdkey_ratelimit.json");

        /// <summary>
        /// Passed identically to Protect and Unprotect, so changing it makes previously saved HMAC
        /// files fail to decrypt, which TryLoadCdKeyHmac reports as null.
        /// </summary>
        private static readonly byte[] DpapiEntropy = Encoding.UTF8.GetBytes("brinotro.lfv.cdkey.hmac.v1");
        private static readonly JsonSerializerOptions _jsonOpts = new() { WriteIndented = false };

        // ── HMAC 存储 ──────────────────────────────────────────────────────────────

        internal static void SaveCdKeyHmac(byte[] hmac32)
        {
            // The 32-byte length matches the HMAC-SHA256 output that LfvAuthority.InitializeAsync
            // computes and passes here.
            if (hmac32 == null || hmac32.Length != 32)
                throw new ArgumentException("HMAC 必须为 32 字节", nameof(hmac32));

            EnsureDirectory();
            byte[] enc = ProtectedData.Protect(hmac32, DpapiEntropy, DataProtectionScope.CurrentUser);
            AtomicWrite(HmacPath, enc);
        }

        internal static byte[]? TryLoadCdKeyHmac()
        {
            if (!File.Exists(HmacPath)) return null;
            // Any read or decryption failure yields null, including a file protected under a
            // different Windows account, so callers cannot tell a corrupt file from a missing one.
            try   { return ProtectedData.Unprotect(File.ReadAllBytes(HmacPath), DpapiEntropy, DataProtectionScope.CurrentUser); }
            catch { return null; }
        }

        /// <summary>
        /// Checks existence only, so it can return true while TryLoadCdKeyHmac returns null.
        /// </summary>
        internal static bool HasCdKeyHmac() => File.Exists(HmacPath);

        // ── 速率限制状态存储 ────────────────────────────────────────────────────────

        internal static CdKeyRateLimitState LoadRateLimit()
        {
            try
            {
                if (!File.Exists(RateLimitPath)) return new CdKeyRateLimitState();
                // 读 JSON（非加密）
                var json = File.ReadAllText(RateLimitPath, Encoding.UTF8);
                // A JSON literal null deserializes to null and is replaced by a default state.
                return JsonSerializer.Deserialize<CdKeyRateLimitState>(json, _jsonOpts) ?? new CdKeyRateLimitState();
            }
            catch { return new CdKeyRateLimitState(); }
        }

        internal static void SaveRateLimit(CdKeyRateLimitState state)
        {
            EnsureDirectory();
            var json  = JsonSerializer.Serialize(state, _jsonOpts);
            var tmp   = RateLimitPath + ".tmp";
            File.WriteAllText(tmp, json, Encoding.UTF8);
            // Writing a .tmp sibling first and then moving it over the target means a reader sees
            // either the old file or the complete new one, never a partial write.
            File.Move(tmp, RateLimitPath, overwrite: true);
        }

        // ── 清除（调试/重置用）───────────────────────────────────────────────────

        internal static void Clear()
        {
            try { if (File.Exists(HmacPath))       File.Delete(HmacPath); }      catch { }
            try { if (File.Exists(RateLimitPath))  File.Delete(RateLimitPath); } catch { }
        }

        // ── 辅助 ──────────────────────────────────────────────────────────────────

        private static void EnsureDirectory()
        {
            if (!Directory.Exists(LfvDir)) Directory.CreateDirectory(LfvDir);
        }

        private static void AtomicWrite(string path, byte[] data)
        {
            var tmp = path + ".tmp";
            File.WriteAllBytes(tmp, data);
            File.Move(tmp, path, overwrite: true);
        }
    }
}
