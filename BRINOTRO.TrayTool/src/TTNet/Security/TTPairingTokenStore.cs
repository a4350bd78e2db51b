/*
 * Stores a 32-byte session key per TTID on disk, encrypted with Windows DPAPI for the current
 * user. Each save uses fresh random entropy, kept in a separate file beside the encrypted token. A
 * plaintext cache avoids decrypting again, and callers only ever get copies, so zeroing the cache
 * cannot corrupt a key a caller holds. A semaphore per TTID serializes saving, loading and
 * deleting for that TTID. Exists checks for the key without decrypting it, and ClearMemoryCache
 * zeroes every cached key.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using BRINOTRO.TrayTool.SpryClaw.Infrastructure;
namespace BRINOTRO.TrayTool.TTNet.Security;
public sealed class TTPairingTokenStore
{
    private const string Tag = "[TTPairingTokenStore]";
    private const string DirName = "ttnet_tokens";
    /// <summary>
    /// File names keep the first 12 characters of the TTID with hyphens removed. For example,
    /// "ab-cd-ef-gh-ij" becomes "ab-cd-ef-gh-" and then "abcdefgh".
    /// </summary>
    private const int TtidShort = 12;
    private const int EntropyBytes = 16;
    private static readonly Lazy<TTPairingTokenStore> _instance =
        new Lazy<TTPairingTokenStore>(() => new TTPairingTokenStore());
    public static TTPairingTokenStore Instance
    {
        get
        {
            return _instance.Value;
        }
    }
    /// <summary>
    /// Holds private plaintext copies of the keys. Every key returned to a caller is a separate
    /// array.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte[]> _cache =
        new ConcurrentDictionary<string, byte[]>();
    /// <summary>
    /// Semaphores are created on first use for each TTID and are kept for the life of the store.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _locks =
        new ConcurrentDictionary<string, SemaphoreSlim>();

    private static string TokenDir
    {
        get
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "BRINOTRO", "TrayTool", DirName);
        }
    }
    private static string TokenPath(string ttid) { return Path.Combine(TokenDir, Sanitize(ttid) + ".bin"); }
    private static string EntropyPath(string ttid) { return Path.Combine(TokenDir, Sanitize(ttid) + ".ent"); }

    private TTPairingTokenStore()
    {
    }
    /// <summary>加密保存 SessionKey（DPAPI CurrentUser + 獨立 Entropy）</summary>
    public async Task SaveAsync(string ttid, byte[] sessionKey, CancellationToken ct = default)
    {
        // Validation runs before the lock, so a key that is not 32 bytes throws ArgumentException
        // without touching any file.
        ValidateSessionKey(sessionKey);

        var sem = GetLock(ttid);
        await sem.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            EnsureDirectory();

            // 每個 token 獨立 Entropy，防止同 user 其他程式批次解密
            var entropy = RandomNumberGenerator.GetBytes(EntropyBytes);
            // Unprotect succeeds only for the same Windows user and with this exact entropy, so
            // the .ent file is required to read the token back.
            var encrypted = ProtectedData.Protect(sessionKey, entropy, DataProtectionScope.CurrentUser);

            var tokenPath = TokenPath(ttid);
            var entropyPath = EntropyPath(ttid);

            // 原子寫入：先寫 .tmp 再 Move（防斷電損壞）
            var tmpToken = tokenPath + ".tmp";
            var tmpEntropy = entropyPath + ".tmp";

            await File.WriteAllBytesAsync(tmpToken, encrypted, ct).ConfigureAwait(false);
            await File.WriteAllBytesAsync(tmpEntropy, entropy, ct).ConfigureAwait(false);

            // Each file is replaced by a move only after both temporary files have been fully
            // written, so a failed write leaves the previous files in place.
            File.Move(tmpToken, tokenPath, overwrite: true);
            File.Move(tmpEntropy, entropyPath, overwrite: true);

            // The cache is updated only after both moves succeed. It stores a copy, so the caller
            // may clear its own array.
            _cache[ttid] = CopyKey(sessionKey);

            SpryLogger.Instance.Debug(Tag, $"SessionKey saved for TTID {SafeShort(ttid)}…");
        }
        catch (Exception ex)
        {
            SpryLogger.Instance.Error(Tag, $"Failed to save SessionKey for {SafeShort(ttid)}…: {ex.Message}", null);
            // Save rethrows after logging, while Load and Delete swallow errors (Load returns
            // null).
            throw;
        }
        finally
        {
            sem.Release();
        }
    }
    /// <summary>載入並解密 SessionKey（優先快取）</summary>
    public async Task<byte[]?> LoadAsync(string ttid, CancellationToken ct = default)
    {
        // A cache hit returns a copy without taking the lock or touching the disk.
        if (_cache.TryGetValue(ttid, out var cached))
            return CopyKey(cached);

        var tokenPath = TokenPath(ttid);
        var entropyPath = EntropyPath(ttid);

        if (!File.Exists(tokenPath))
            return null;
        if (!File.Exists(entropyPath))
        {
            SpryLogger.Warning(Tag, $"Entropy file missing for {SafeShort(ttid)}…, token unusable.");
            return null;
        }

        var sem = GetLock(ttid);
        await sem.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Checked again under the lock because another caller may have loaded and cached the
            // key while this one waited.
            if (_cache.TryGetValue(ttid, out cached))
                return CopyKey(cached);

            var encrypted = await File.ReadAllBytesAsync(tokenPath, ct).ConfigureAwait(false);
            var entropy = await File.ReadAllBytesAsync(entropyPath, ct).ConfigureAwait(false);
            var decrypted = ProtectedData.Unprotect(encrypted, entropy, DataProtectionScope.CurrentUser);

            // A decrypted key of the wrong length throws ArgumentException, which the general
            // catch below turns into null.
            ValidateSessionKey(decrypted);
            _cache[ttid] = CopyKey(decrypted);

            SpryLogger.Instance.Debug(Tag, $"SessionKey loaded for TTID {SafeShort(ttid)}…");
            return decrypted;
        }
        catch (CryptographicException ex)
        {
            SpryLogger.Instance.Error(Tag, $"DPAPI decrypt failed for {SafeShort(ttid)}… " +
                $"(wrong user, corrupted, or entropy mismatch): {ex.Message}", null);
            return null;
        }
        catch (Exception ex)
        {
            SpryLogger.Instance.Error(Tag, $"Failed to load SessionKey for {SafeShort(ttid)}…: {ex.Message}", null);
            return null;
        }
        finally
        {
            sem.Release();
        }
    }
    /// <summary>刪除 SessionKey（kick 或 unpair 時呼叫）</summary>
    public async Task DeleteAsync(string ttid, CancellationToken ct = default)
    {
        var sem = GetLock(ttid);
        await sem.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // The cached key is zeroed before it is dropped. This is safe because no caller ever
            // holds the cached array itself.
            if (_cache.TryRemove(ttid, out var old))
            {
                CryptographicOperations.ZeroMemory(old); // 安全清零
            }
            // File deletion errors are logged inside TryDeleteFile rather than thrown, so both
            // files are always attempted.
            TryDeleteFile(TokenPath(ttid));
            TryDeleteFile(EntropyPath(ttid));

            SpryLogger.Instance.Info(Tag, $"SessionKey deleted for TTID {SafeShort(ttid)}…");
        }
        catch (Exception ex)
        {
            SpryLogger.Instance.Error(Tag, $"Failed to delete SessionKey for {SafeShort(ttid)}…: {ex.Message}", null);
        }
        finally
        {
            sem.Release();
        }
    }
    /// <summary>檢查 token 是否已存在（不載入明文）</summary>
    public bool Exists(string ttid)
    {
        // Takes no lock and decrypts nothing. A token on disk counts only when both its .bin and
        // .ent files exist.
        return _cache.ContainsKey(ttid) ||
               (File.Exists(TokenPath(ttid)) && File.Exists(EntropyPath(ttid)));
    }
    /// <summary>清空快取（測試用 / App 關閉前）</summary>
    public void ClearMemoryCache()
    {
        // Zeroes every cached key before clearing, so the plaintext does not stay in the dropped
        // arrays.
        foreach (var kvp in _cache)
        {
            CryptographicOperations.ZeroMemory(kvp.Value);
        }
        _cache.Clear();
        SpryLogger.Instance.Debug(Tag, "SessionKey memory cache cleared and zeroed.");
    }

    private SemaphoreSlim GetLock(string ttid)
    {
        return _locks.GetOrAdd(ttid, (Func<string, SemaphoreSlim>)((_) => new SemaphoreSlim(1, 1)));
    }
    private static void EnsureDirectory()
    {
        var dir = TokenDir;
        if (!Directory.Exists(dir))
            Directory.CreateDirectory(dir);
    }
    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch (Exception ex)
        {
            SpryLogger.Warning(Tag, $"Could not delete file {path}: {ex.Message}");
        }
    }
    private static string Sanitize(string ttid)
    {
        var safe = ttid.Length >= TtidShort ? ttid.Substring(0, TtidShort) : ttid;
        return safe.Replace("-", "", StringComparison.Ordinal);
    }
    private static string SafeShort(string ttid)
    {
        return ttid.Length >= 8 ? ttid.Substring(0, 8) : ttid;
    }
    private static void ValidateSessionKey(byte[]? key)
    {
        // The key length must be exactly 32 bytes. A null key is reported as length 0.
        if (key is null || key.Length != 32)
            throw new ArgumentException($"SessionKey must be exactly 32 bytes, got {key?.Length ?? 0}.");
    }
    private static byte[] CopyKey(byte[] src)
    {
        var copy = new byte[src.Length];
        Buffer.BlockCopy(src, 0, copy, 0, src.Length);
        return copy;
    }
}
