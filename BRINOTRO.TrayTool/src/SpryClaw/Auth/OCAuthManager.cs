/*
 * Keeps one access token encrypted on disk with Windows DPAPI for the current user, and a
 * plaintext JSON metadata file beside it that carries the device ID, scopes, protocol and expiry.
 * All callers share a single lazily created instance. Its async methods pass through one
 * semaphore, which guards the in-memory copies of the decrypted token and the metadata. Reads try
 * those copies first and fall back to disk. Validity is judged only from the metadata expiry less
 * a five-minute margin. A token can also arrive as text in an import file; it is parsed, stored
 * through SaveTokenAsync, then overwritten and deleted.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BRINOTRO.TrayTool.SpryClaw.Infrastructure;

namespace BRINOTRO.TrayTool.SpryClaw.Auth
{
    /// <summary>
    /// Token 与设备元数据（与 spryclaw_token_meta.json 对应）。
    /// </summary>
    public sealed class TokenMeta
    {
        /// <summary>本机固定 device ID（UUID v4，持久化到 brinotro_device_id.txt）。</summary>
        [System.Text.Json.Serialization.JsonPropertyName("deviceId")]
        public string DeviceId { get; set; } = string.Empty;

        /// <summary>肢体实际授权范围，如 ["operator.admin"]。空数组表示只读设备。</summary>
        [System.Text.Json.Serialization.JsonPropertyName("scopes")]
        public string[] Scopes { get; set; } = Array.Empty<string>();

        /// <summary>Scope 协商协议版本字符串，当前为 "v1"。</summary>
        [System.Text.Json.Serialization.JsonPropertyName("authProtocol")]
        public string AuthProtocol { get; set; } = "v1";

        /// <summary>Token 签发时间（UTC）。</summary>
        [System.Text.Json.Serialization.JsonPropertyName("issuedAtUtc")]
        public DateTime IssuedAtUtc { get; set; }

        /// <summary>Token 过期时间（UTC）。null 表示无明确过期时长。</summary>
        [System.Text.Json.Serialization.JsonPropertyName("expiresAtUtc")]
        public DateTime? ExpiresAtUtc { get; set; }

        /// <summary>判断当前时刻是否还有至少 <paramref name="earlyRefreshBuffer"/> 的安全边际。</summary>
        public bool IsValidAt(DateTime utcNow, TimeSpan earlyRefreshBuffer)
        {
            // A token saved without an expiry counts as valid at any time, whatever the buffer.
            if (!ExpiresAtUtc.HasValue)
                return true; // 无过期信息：保守视为有效

            // Example: expiry 12:00 with a 5-minute buffer gives a cutoff of 11:55. At 11:54 this
            // returns true, and at 11:56 it returns false, so the token is treated as expired five
            // minutes early.
            return ExpiresAtUtc.Value - earlyRefreshBuffer > utcNow;
        }
    }

    /// <summary>
    /// Token 生命周期管理器。
    ///
    /// 安全设计：
    ///   Token 仅以 DPAPI (Windows Data Protection API) 加密后存入
    ///   %APPDATA%\BRINOTRO\spryclaw_token.bin，绑定当前 Windows 用户，
    ///   其他用户或机器无法解密。
    ///   配合 spryclaw_token_meta.json 存储设备 ID（UUID）、授权 scope、
    ///   过期时间等非敏感元数据，方便跨进程共享而无需亲自解密。
    /// </summary>
    public sealed class OCAuthManager
    {
        // ── 单例 ──────────────────────────────────────────────────────────────
        private static readonly Lazy<OCAuthManager> _instance =
            new Lazy<OCAuthManager>(() => new OCAuthManager());
        /// <summary>
        /// Lazy&lt;T&gt; defaults to thread-safe execution-and-publication mode, so concurrent
        /// first calls still build exactly one instance.
        /// </summary>
        public static OCAuthManager Instance => _instance.Value;

        // ── 路径 ──────────────────────────────────────────────────────────────
        private static string BaseDir => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BRINOTRO");

        private static string TokenBinPath => Path.Combine(BaseDir, "spryclaw_token.bin");
        private static string TokenMetaPath => Path.Combine(BaseDir, "spryclaw_token_meta.json");

        // ── 状态 ──────────────────────────────────────────────────────────────
        private readonly SemaphoreSlim _sem = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Set only by SaveTokenAsync and DecryptToken, and cleared by ClearTokenAsync or when
        /// GetTokenAsync finds the metadata expired; the semaphore must be held while it is
        /// touched.
        /// </summary>
        private string _cachedToken;  // 内存缓存（解密后）
        private TokenMeta _cachedMeta;  // 内存元数据缓存
        private const string Tag = "[Auth]";

        // Early refresh 提前量（TTL 剩余低于此值时视为即将过期）
        private static readonly TimeSpan EarlyRefreshBuffer = TimeSpan.FromMinutes(5);

        // ── 公共 API ──────────────────────────────────────────────────────────

        /// <summary>检查 Token 是否存在且未过期。</summary>
        public async Task<TokenValidationResult> CheckTokenAsync(CancellationToken ct = default)
        {
            // The semaphore has a count of one and is not reentrant, so the private helpers called
            // inside must never call back into a public async method of this class.
            await _sem.WaitAsync(ct);
            try
            {
                return CheckTokenInternal();
            }
            finally { _sem.Release(); }
        }

        /// <summary>
        /// 获取已保存的 Token（内存缓存优先，否则从 DPAPI 解密磁盘文件）。
        /// 若不存在则返回 null。
        /// </summary>
        public async Task<string> GetTokenAsync(CancellationToken ct = default)
        {
            await _sem.WaitAsync(ct);
            try
            {
                // The cached token is returned only when cached metadata exists and is still
                // valid; when the metadata is missing or expired, the token is dropped and read
                // again from disk.
                if (_cachedToken != null)
                {
                    // 内存缓存仍需校验过期
                    if (_cachedMeta?.IsValidAt(DateTime.UtcNow, EarlyRefreshBuffer) ?? false)
                        return _cachedToken;
                    _cachedToken = null; // 缓存过期，重新加载
                }
                // DecryptToken returns whatever token the file holds and does not check expiry, so
                // an expired token on disk is still handed back here.
                return DecryptToken();
            }
            finally { _sem.Release(); }
        }

        /// <summary>保存已验证的 Token（DPAPI 加密写盘 + 写元数据）。</summary>
        /// <summary>Saves the token of the primary (local) OC gateway.</summary>
        public Task SavePrimaryTokenAsync(string token, CancellationToken ct = default) => SaveTokenAsync(token, ct: ct);

        /// <summary>
        /// Writes the encrypted token first, then the metadata, and then updates both caches. A
        /// null scopes argument becomes ["operator.admin"], while an empty array is stored as given
        /// and marks the device read-only.
        /// </summary>
        public async Task SaveTokenAsync(
            string token,
            DateTime? expiresAtUtc = null,
            string[] scopes = null,
            string authProtocol = "v1",
            CancellationToken ct = default)
        {
            await _sem.WaitAsync(ct);
            try
            {
                // CreateDirectory does nothing when the folder already exists, so calling it on
                // every save is harmless.
                Directory.CreateDirectory(BaseDir);

                // DPAPI 加密（绑定当前 Windows 用户）
                byte[] plain = Encoding.UTF8.GetBytes(token);
                // No extra entropy is used, and CurrentUser scope means only the same Windows user
                // account can call Unprotect on these bytes.
                byte[] encrypted = ProtectedData.Protect(
                    plain, null, DataProtectionScope.CurrentUser);
                await File.WriteAllBytesAsync(TokenBinPath, encrypted, ct);

                // 元数据（明文，供 Gateway 快速预览，不含敏感信息）
                string deviceId = GetOrCreateDeviceId();
                // IssuedAtUtc records the local save time and not a time reported by the gateway.
                var meta = new TokenMeta
                {
                    DeviceId = deviceId,
                    IssuedAtUtc = DateTime.UtcNow,
                    ExpiresAtUtc = expiresAtUtc,
                    Scopes = scopes ?? new[] { "operator.admin" },
                    AuthProtocol = authProtocol,
                };
                // The property names come from the JsonPropertyName attributes, which is what lets
                // LoadMeta read the file back with default options.
                string metaJson = System.Text.Json.JsonSerializer.Serialize(meta,
                    new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
                await File.WriteAllTextAsync(TokenMetaPath, metaJson, Encoding.UTF8, ct);

                // 更新内存缓存
                _cachedToken = token;
                _cachedMeta = meta;

                SpryLogger.Instance.Info(Tag,
                    $"Token 已保存。DeviceId={deviceId}, Protocol={authProtocol}, " +
                    $"ExpiresAt={expiresAtUtc?.ToString("u") ?? "无过期"}");
            }
            finally { _sem.Release(); }
        }

        /// <summary>清除已保存的 Token 和元数据（用户主动清除）。</summary>
        public async Task ClearTokenAsync(CancellationToken ct = default)
        {
            await _sem.WaitAsync(ct);
            try
            {
                // Both caches are cleared before the files are deleted, so a delete that throws
                // still leaves the in-memory token gone.
                _cachedToken = null;
                _cachedMeta = null;

                if (File.Exists(TokenBinPath))
                    File.Delete(TokenBinPath);
                if (File.Exists(TokenMetaPath))
                    File.Delete(TokenMetaPath);

                SpryLogger.Instance.Info(Tag, "Token 已清除。");
            }
            finally { _sem.Release(); }
        }

        /// <summary>读取 Token 元数据（不解密 Token 本身）。</summary>
        public async Task<TokenMeta> GetTokenMetaAsync(CancellationToken ct = default)
        {
            await _sem.WaitAsync(ct);
            try
            {
                // The cached TokenMeta instance itself is returned, so a caller that changes its
                // properties changes the cache too.
                if (_cachedMeta != null)
                    return _cachedMeta;
                return LoadMeta();
            }
            finally { _sem.Release(); }
        }

        /// <summary>返回本机固定 device ID（首次调用时生成并持久化）。</summary>
        public string GetDeviceId() => GetOrCreateDeviceId();

        /// <summary>
        /// 返回 sync 缓存快照中是否含 operator.admin scope（不需要 async，从内存缓存读）。
        /// 若缓存不存在则从 meta 文件读。
        /// </summary>
        public bool? CachedHasAdminScope()
        {
            // Runs without the semaphore, and metadata read from disk here is not stored in the
            // cache. It returns null when no metadata can be read, and otherwise a
            // case-insensitive match on "operator.admin".
            var m = _cachedMeta ?? LoadMeta();
            if (m == null) return null;
            return Array.Exists(m.Scopes, s =>
                string.Equals(s, "operator.admin", StringComparison.OrdinalIgnoreCase));
        }

        // ── 私有工具 ──────────────────────────────────────────────────────────

        private TokenValidationResult CheckTokenInternal()
        {
            // Both files must exist; a metadata file with no encrypted token beside it still
            // reports NotFound.
            if (!File.Exists(TokenBinPath) || !File.Exists(TokenMetaPath))
                return TokenValidationResult.NotFound;

            // LoadMeta returns null for an unreadable file, for invalid JSON, and for a file
            // holding the JSON literal null, and all of these map to Corrupted.
            var meta = _cachedMeta ?? LoadMeta();
            if (meta == null)
                return TokenValidationResult.Corrupted;

            // Later calls reuse the loaded metadata instead of reading the file each time.
            _cachedMeta = meta;

            if (!meta.IsValidAt(DateTime.UtcNow, EarlyRefreshBuffer))
                return TokenValidationResult.Expired;

            return TokenValidationResult.Valid;
        }

        /// <summary>
        /// Must be called with the semaphore held, except from CachedHasAdminScope. Every failure
        /// is logged as a warning and becomes null, so callers only need to check for null.
        /// </summary>
        private TokenMeta LoadMeta()
        {
            try
            {
                if (!File.Exists(TokenMetaPath)) return null;
                string json = File.ReadAllText(TokenMetaPath, Encoding.UTF8);
                return System.Text.Json.JsonSerializer.Deserialize<TokenMeta>(json);
            }
            catch (Exception ex)
            {
                SpryLogger.Instance.Warn(Tag, $"Token 元数据读取失败: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Returns null when the file is missing, cannot be read, or cannot be decrypted. On
        /// success it fills the token cache and, if the metadata cache is empty, the metadata cache
        /// as well.
        /// </summary>
        private string DecryptToken()
        {
            try
            {
                if (!File.Exists(TokenBinPath)) return null;

                byte[] encrypted = File.ReadAllBytes(TokenBinPath);
                // Unprotect throws CryptographicException when the bytes were protected by another
                // user or machine or have been altered; the first catch below handles that case.
                byte[] plain = ProtectedData.Unprotect(
                    encrypted, null, DataProtectionScope.CurrentUser);

                string token = Encoding.UTF8.GetString(plain);

                // 同步解密后也把 meta 读入内存缓存
                if (_cachedMeta == null)
                    _cachedMeta = LoadMeta();

                _cachedToken = token;
                return token;
            }
            catch (CryptographicException ex)
            {
                // Token 无法解密（跨用户/机器）—— 记录但不崩溃
                SpryLogger.Instance.Error(Tag,
                    "Token 解密失败（可能跨用户或文件损坏）", ex);
                return null;
            }
            catch (Exception ex)
            {
                SpryLogger.Instance.Error(Tag, "Token 读取失败", ex);
                return null;
            }
        }

        // ── 设备 ID 管理 ──────────────────────────────────────────────────────

        private static readonly object _deviceIdLock = new object();
        /// <summary>
        /// Static, so it is shared by every caller in the process. Once set, it is never cleared.
        /// </summary>
        private static string _deviceIdCache;

        /// <summary>
        /// 获取或创建本机固定 device ID（UUID v4）。
        /// 首次调用生成并持久化到 %APPDATA%\BRINOTRO\brinotro_device_id.txt。
        /// 后续调用均从缓存 / 文件读取，保证重启后不变。
        /// </summary>
        public static string GetOrCreateDeviceId()
        {
            // A fast path without the lock, followed by a second check inside the lock, so two
            // threads racing on the first call cannot both create and write different IDs.
            if (_deviceIdCache != null) return _deviceIdCache;

            lock (_deviceIdLock)
            {
                if (_deviceIdCache != null) return _deviceIdCache;

                string filePath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "BRINOTRO", "brinotro_device_id.txt");
                Directory.CreateDirectory(Path.GetDirectoryName(filePath));

                if (File.Exists(filePath))
                {
                    // The stored value is trimmed; a file that is empty or holds only whitespace
                    // is replaced with a new ID below.
                    string existing = File.ReadAllText(filePath, Encoding.UTF8).Trim();
                    if (!string.IsNullOrWhiteSpace(existing))
                    {
                        _deviceIdCache = existing;
                        return _deviceIdCache;
                    }
                }

                // Format "D" gives 36 characters, 32 hex digits in five groups joined by hyphens,
                // lowercased here.
                string newId = Guid.NewGuid().ToString("D").ToLowerInvariant();
                File.WriteAllText(filePath, newId, Encoding.UTF8);
                _deviceIdCache = newId;
                SpryLogger.Instance.Info(Tag, $"新设备 ID 已生成: {newId}");
                return _deviceIdCache;
            }
        }

        // ── 中转文件 IPC ──────────────────────────────────────────────────────

        private static string ImportPendingPath => Path.Combine(BaseDir, "brinotro_token_import.txt");

        /// <summary>
        /// 检查并消费 brinotro_token_import.txt（GUI 进程 → BRINOTRO 进程的中转）。
        ///
        /// 场景：SpryClaw Manager GUI 通过 WebSocket 连接 Gateway，Gateway 下发 Token 后，
        /// GUI 将 Token 写入该文件；IntegratedAgentWindow（子进程）轮询检测到文件后导入、
        /// 加密存储、立即删除文件。
        ///
        /// 安全保证：
        ///   1. 文件删除前先覆盖内容（防止残留）
        ///   2. Token 在内存中最小化暴露时间
        /// </summary>
        /// <returns>true = 成功导入并已删除文件；false = 文件不存在或格式无效。</returns>
        public async Task<bool> TryImportPendingTokenAsync(CancellationToken ct = default)
        {
            // Takes no semaphore itself, because GetTokenAsync and SaveTokenAsync each take it and
            // a second wait on the non-reentrant semaphore would block forever.
            string importPath = ImportPendingPath;
            if (!File.Exists(importPath))
                return false;

            SpryLogger.Instance.Info(Tag, "检测到 brinotro_token_import.txt，开始导入...");

            string content;
            try
            {
                content = await File.ReadAllTextAsync(importPath, Encoding.UTF8, ct);
                content = content.Trim();
            }
            catch (Exception ex)
            {
                SpryLogger.Instance.Error(Tag, "读取中转文件失败", ex);
                return false;
            }

            // An empty file is deleted so that it is not picked up again on the next poll.
            if (string.IsNullOrWhiteSpace(content))
            {
                SpryLogger.Instance.Warn(Tag, "中转文件内容为空，忽略");
                TryDeleteImportFile(importPath);
                return false;
            }

            // 解析：文件内容是 JSON 格式（包含 token + 元数据）或纯 token 字符串
            string token = null;
            DateTime? expiresAt = null;
            string[] scopes = null;
            string authProtocol = "v1";

            // An exception anywhere in this block, whether invalid JSON, a JSON root that is not
            // an object, or a GetString call on a property that is not a string, reaches the
            // catch. There the whole file text becomes the token, even if a token field was
            // already read.
            try
            {
                // 尝试作为 JSON 解析（GUI 侧写入 JSON）
                var doc = System.Text.Json.JsonDocument.Parse(content);
                var root = doc.RootElement;

                if (root.TryGetProperty("token", out var tokenProp))
                    token = tokenProp.GetString();

                // DateTime.TryParse uses the current culture. ToUniversalTime treats a parsed
                // value with no offset as local time. A missing or unparseable value leaves the
                // expiry null, which counts as never expiring.
                if (root.TryGetProperty("expiresAtUtc", out var expiresProp) &&
                    DateTime.TryParse(expiresProp.GetString(), out var expiresVal))
                    expiresAt = expiresVal.ToUniversalTime();

                // A scopes value that is not an array is ignored, leaving scopes null, and the
                // default admin scope is applied when saving.
                if (root.TryGetProperty("scopes", out var scopesProp) &&
                    scopesProp.ValueKind == System.Text.Json.JsonValueKind.Array)
                {
                    var list = new System.Collections.Generic.List<string>();
                    foreach (var s in scopesProp.EnumerateArray())
                    {
                        var sv = s.GetString();
                        if (sv != null) list.Add(sv);
                    }
                    // An empty or all-null scopes array yields an empty scopes array, which means
                    // a read-only device.
                    scopes = list.ToArray();
                }

                // An explicit JSON null here falls back to "v1".
                if (root.TryGetProperty("authProtocol", out var protoProp))
                    authProtocol = protoProp.GetString() ?? "v1";
            }
            catch
            {
                // 不是 JSON，视为纯 token 字符串
                token = content;
            }

            // This also catches a JSON object with no token field, or a token field set to null.
            if (string.IsNullOrWhiteSpace(token))
            {
                SpryLogger.Instance.Warn(Tag, "中转文件中未找到有效 token 字段");
                TryDeleteImportFile(importPath);
                return false;
            }

            // Token 格式粗验（可选 clawx- 前缀，随后至少 8 位十六进制字符）
            if (!System.Text.RegularExpressions.Regex.IsMatch(token, @"^(clawx-)?[0-9a-fA-F]{8,}"))
            {
                // The pattern is anchored only at the start, so "clawx-1a2b3c4d" and "1a2b3c4dXYZ"
                // both match. "tok-1234" does not match, but it is only logged and still saved.
                SpryLogger.Instance.Warn(Tag, $"中转 Token 格式不符合预期（长度={token.Length}），仍将尝试存储");
            }

            // 防止重复存储（与缓存比较）
            string existingToken = await GetTokenAsync(ct);
            // An identical token counts as success and the import file is still removed. The
            // stored expiry and scopes are left unchanged even if the file carries different ones.
            if (existingToken != null && existingToken == token)
            {
                SpryLogger.Instance.Info(Tag, "中转 Token 与已有 Token 相同，跳过重写");
                TryDeleteImportFile(importPath);
                return true;
            }

            // DPAPI 加密存储
            try
            {
                await SaveTokenAsync(
                    token,
                    expiresAt,
                    scopes ?? new[] { "operator.admin" },
                    authProtocol,
                    ct);
                // Only the first six characters, or fewer for a shorter token, are written to the
                // log.
                SpryLogger.Instance.Info(Tag, $"Token 已从中转文件导入成功。Preview=" + token[..Math.Min(6, token.Length)] + "…");
            }
            catch (Exception ex)
            {
                SpryLogger.Instance.Error(Tag, "中转 Token DPAPI 加密存储失败", ex);
                // The import file is removed even when saving fails, so the imported token is not
                // kept anywhere and false is returned.
                TryDeleteImportFile(importPath);
                return false;
            }

            // 安全删除中转文件（先覆盖后删除）
            TryDeleteImportFile(importPath);
            return true;
        }

        /// <summary>
        /// Overwrites the file with 64 NUL characters before deleting it. Any failure is only
        /// logged as a warning, so callers return their own result regardless.
        /// </summary>
        private static void TryDeleteImportFile(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    // 先覆盖（防止未来恢复磁盘数据）
                    File.WriteAllText(path, new string('\0', 64), Encoding.UTF8);
                    File.Delete(path);
                    SpryLogger.Instance.Info(Tag, "中转文件已安全删除");
                }
            }
            catch (Exception ex)
            {
                SpryLogger.Instance.Warn(Tag, $"中转文件删除失败（非致命）: {ex.Message}");
            }
        }
    }
}
