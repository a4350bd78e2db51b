/*
 * Stores the local API key and the Hugging Face token as DPAPI-encrypted files in the secrets
 * directory, bound to the current user and a fixed entropy value. Reads decrypt the file and yield
 * null on any failure. Saves encrypt the value and write it through a temporary file.
 * GetOrCreateApiKey generates a random hex key whenever no readable key exists.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace BRINOTRO.LocMind.Core;

public static class SecretStore
{
    /// <summary>
    /// Unprotect needs the same entropy as Protect, so changing these bytes makes every file saved
    /// earlier undecryptable.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("BRINOTRO.LocalMind.v1");

    public static string ApiKeyPath => Path.Combine(LocMindPaths.SecretsDir, "api-key.bin");
    public static string HfTokenPath => Path.Combine(LocMindPaths.SecretsDir, "hf-token.bin");

    public static string GetOrCreateApiKey()
    {
        var existing = TryLoad(ApiKeyPath);
        if (!string.IsNullOrWhiteSpace(existing)) return existing;
        // 32 random bytes give a 64-character lowercase hex key. The save result is ignored: if
        // writing fails, this call still returns the key, but the next call generates a different
        // one.
        var key = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        TrySave(ApiKeyPath, key, out _);
        LmLog.Info("已生成本地推理 API Key（DPAPI 保护）");
        return key;
    }

    public static string? GetHfToken() => TryLoad(HfTokenPath);

    public static bool SaveHfToken(string? token)
    {
        // A blank token clears the stored one by deleting the file, and this also reports success
        // when no file was there.
        if (string.IsNullOrWhiteSpace(token)) return TryDelete(HfTokenPath);
        return TrySave(HfTokenPath, token.Trim(), out _);
    }

    public static bool TryLoad(string path, out string? value)
    {
        value = null;
        try
        {
            if (!File.Exists(path)) return false;
            var data = File.ReadAllBytes(path);
            var plain = ProtectedData.Unprotect(data, Entropy, DataProtectionScope.CurrentUser);
            value = Encoding.UTF8.GetString(plain);
            return true;
        }
        catch (Exception ex)
        {
            LmLog.Warn($"读取受保护密钥失败: {Path.GetFileName(path)}", ex);
            return false;
        }
    }

    /// <summary>
    /// Collapses every failure, whether a missing file, a read error or a failed decryption, into
    /// null.
    /// </summary>
    private static string? TryLoad(string path) => TryLoad(path, out var v) ? v : null;

    public static bool TrySave(string path, string value, out string error)
    {
        error = null!;
        try
        {
            Directory.CreateDirectory(LocMindPaths.SecretsDir);
            var data = Encoding.UTF8.GetBytes(value);
            var cipher = ProtectedData.Protect(data, Entropy, DataProtectionScope.CurrentUser);
            // The value is written to a .tmp sibling and then moved over the target, so a failed
            // write leaves the previous file intact instead of a truncated one.
            var tmp = path + ".tmp";
            File.WriteAllBytes(tmp, cipher);
            File.Move(tmp, path, overwrite: true);
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            LmLog.Warn($"保存受保护密钥失败: {Path.GetFileName(path)}", ex);
            return false;
        }
    }

    public static bool TryDelete(string path)
    {
        try
        {
            if (File.Exists(path)) File.Delete(path);
            return true;
        }
        catch (Exception ex)
        {
            LmLog.Warn($"删除受保护密钥失败: {Path.GetFileName(path)}", ex);
            return false;
        }
    }
}
