/*
 * Keeps per-session text memories in one SQLite database and finds them again by similarity
 * without any model, and also keeps per-skill success and failure counters. Each saved text is
 * truncated and hashed for exact-duplicate detection, then turned into a 256-bucket character
 * bigram/trigram vector stored as a little-endian float blob. SearchAsync loads every unexpired
 * candidate row for the chosen scope, scores it against the query's vector in memory and returns
 * the best matches, while a tracked background task bumps their access counts. Expiry is a
 * timestamp per row: queries skip rows whose expires_at has passed, SetExpiresAsync only moves
 * that timestamp, and EvictExpiredAsync deletes such rows. InitializeAsync must succeed first,
 * since the other public methods return an empty or default result until then; all statements
 * share one connection under one semaphore, and DisposeAsync waits briefly for background tasks
 * before closing it.
 */
using System.Collections.Concurrent;
using BRINOTRO.TrayTool.Utils;
using Microsoft.Data.Sqlite;

namespace BRINOTRO.TrayTool.Bridge.Kernel;

/// <summary>
/// 向量记忆服务 — 短/中/长三档持久化 + 行级软删除 + 去重压缩。
///
/// ── 设计原则 ────────────────────────────────────────────────────────────────
///  V-1  源头截断: 写入前截断 content，防超长内容拖慢 DB。
///  V-2  DB 级主动淘汰: SetExpiresAsync 仅改标志位 (O(1))；
///        物理删除由 EvictExpiredAsync 批量执行。
///  V-3  行级软删除: expires_at 到期 => 查询自动过滤。
///
/// ── SQLite 表结构 ──────────────────────────────────────────────────────────
///  schema_version  目前 v2
///  vector_memory   向量存储 (256-d float32 BLOB, 字符级 ngram 哈希)
///  skill_usage     技能使用频次
///
/// ── 线程安全 ────────────────────────────────────────────────────────────────
///  使用 SemaphoreSlim(1,1) 保护写操作, 确保单写者约束。
///  读操作也持有它：读写共用一个 SqliteConnection，而连接不能被多线程同时使用。
/// </summary>
public sealed class VectorMemoryService : IAsyncDisposable
{
    // ──────────────────────────── 单例 ───────────────────────────────────────
    private static readonly Lazy<VectorMemoryService> _lazy = new(() => new VectorMemoryService());
    /// <summary>全局唯一实例（惰性初始化，线程安全）。</summary>
    public static VectorMemoryService Instance => _lazy.Value;

    // ──────────────────────────── 常量 ───────────────────────────────────────
    /// <summary>向量维度（改维度需迁移向量表）。</summary>
    public const int VectorDimensions = 256;

    /// <summary>默认去重相似度阈值（cosine >= 0.85 视为重复）。</summary>
    public const float DedupeThreshold = 0.85f;

    /// <summary>schema 版本。</summary>
    private const int CurrentSchemaVersion = 2;

    private const int DbTimeoutSec = 5;

    /// <summary>单条记忆内容最大字符数（V-1）。</summary>
    private const int MaxContentChars = 1000;

    /// <summary>各档记忆的存活小时数（-1 表示永不过期）。</summary>
    public static readonly IReadOnlyDictionary<MemoryTier, int> MemoryTtlByTier = new Dictionary<MemoryTier, int>
    {
        { MemoryTier.Short, 24 },
        { MemoryTier.Mid, 168 },
        { MemoryTier.Long, -1 },
    };

    // ──────────────────────────── 内部状态 ───────────────────────────────────
    private SqliteConnection? _conn;
    /// <summary>
    /// Set only after the schema and migrations succeed, and cleared by DisposeAsync and
    /// ResetForTestingAsync; every public method checks it first and returns an empty or default
    /// result while it is false.
    /// </summary>
    private bool _initialized;
    private bool _disposed;
    /// <summary>
    /// Guards every statement on _conn, reads included, so at most one command or open reader uses
    /// the connection at a time; it is not readonly because ResetForTestingAsync replaces it.
    /// </summary>
    private SemaphoreSlim _writeLock = new(1, 1);

    /// <summary>
    /// 跟踪所有后台 fire-and-forget 任务。
    /// DisposeAsync 时最长等待 3s 让它们完成，防止任务在 Dispose
    /// 之后继续访问已关闭的 SqliteConnection。
    /// </summary>
    private readonly ConcurrentBag<Task> _backgroundTasks = [];

    // ──────────────────────────── 公开属性 ─────────────────────────────────
    /// <summary>DB 文件路径（初始化后可用）。</summary>
    public string DbPath { get; private set; } = string.Empty;

    // ──────────────────────────── 构造函数 ─────────────────────────────────
    private VectorMemoryService() { }

    // ──────────────────────────── 初始化 ─────────────────────────────────
    /// <summary>
    /// 打开 SQLite 连接并创建 schema（幂等）。
    /// </summary>
    public async Task InitializeAsync(string dbPath, CancellationToken ct = default)
    {
        // Only a completed initialization returns early here; if an earlier attempt threw partway,
        // the whole sequence runs again, and the CREATE ... IF NOT EXISTS statements make
        // repeating it harmless.
        if (_initialized) return;

        // For a bare file name the directory part is empty, so nothing is created and the file
        // goes in the current directory.
        var dir = Path.GetDirectoryName(dbPath);
        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            Directory.CreateDirectory(dir);

        // ReadWriteCreate creates the database file when it does not exist yet.
        _conn = new SqliteConnection($"Data Source={dbPath};Mode=ReadWriteCreate;Cache=Shared");
        await _conn.OpenAsync(ct);

        // WAL lets readers proceed while a write is in progress.
        await ExecAsync("PRAGMA journal_mode=WAL;", ct);
        // Under WAL, synchronous=NORMAL flushes to disk less often than FULL.
        await ExecAsync("PRAGMA synchronous=NORMAL;", ct);
        await ExecAsync("PRAGMA foreign_keys=ON;", ct);
        await ExecAsync("PRAGMA temp_store=MEMORY;", ct);

        // 建表
        await ExecAsync("""
            CREATE TABLE IF NOT EXISTS schema_version (
                version     INTEGER NOT NULL,
                applied_at  TEXT    NOT NULL
            );
            """, ct);

        // idx_vm_session_hash makes content_hash unique within a session and is the conflict
        // target SaveAsync upserts on; the (session_id, tier, expires_at) index matches the
        // session and expiry filters used by the queries below.
        await ExecAsync("""
            CREATE TABLE IF NOT EXISTS vector_memory (
                id           INTEGER PRIMARY KEY AUTOINCREMENT,
                session_id   TEXT    NOT NULL,
                tier         INTEGER NOT NULL DEFAULT 0,
                content      TEXT    NOT NULL,
                content_hash TEXT    NOT NULL,
                vector_blob  BLOB    NOT NULL,
                importance   INTEGER NOT NULL DEFAULT 5,
                category     TEXT    NOT NULL DEFAULT '',
                created_at   TEXT    NOT NULL,
                expires_at   TEXT,
                access_count INTEGER NOT NULL DEFAULT 0
            );
            CREATE INDEX IF NOT EXISTS idx_vm_session_tier
                ON vector_memory(session_id, tier, expires_at);
            CREATE UNIQUE INDEX IF NOT EXISTS idx_vm_session_hash
                ON vector_memory(session_id, content_hash);
            """, ct);

        // One row per skill_id; RecordSkillUsageAsync upserts on that primary key.
        await ExecAsync("""
            CREATE TABLE IF NOT EXISTS skill_usage (
                skill_id        TEXT PRIMARY KEY,
                success_count   INTEGER NOT NULL DEFAULT 0,
                fail_count      INTEGER NOT NULL DEFAULT 0,
                last_used_at    TEXT    NOT NULL,
                last_session_id TEXT    NOT NULL DEFAULT ''
            );
            """, ct);

        // Migrations read schema_version, so they can only run after the CREATE statements above.
        await RunMigrationsAsync(ct);

        DbPath = dbPath;
        // Set before eviction starts, because EvictExpiredAsync returns at once while _initialized
        // is false.
        _initialized = true;
        Logger.Info($"[VectorMemory] 初始化完成  db={dbPath}  schema={CurrentSchemaVersion}");

        // 异步清理历史过期记忆
        var evictTask = EvictExpiredAsync(CancellationToken.None);
        // Not awaited; keeping it in _backgroundTasks lets DisposeAsync wait for it before the
        // connection is closed.
        _backgroundTasks.Add(evictTask);
    }

    // ──────────────────────────── 存储 ─────────────────────────────────────
    /// <summary>
    /// 将一段文本作为记忆存入 SQLite。
    /// 自动计算 hash 去重（会话内同内容不重复存储）。
    /// 超长内容（> MaxContentChars）截断后存储（V-1 防护）。
    /// </summary>
    public async Task SaveAsync(
        string sessionId,
        string content,
        MemoryTier tier = MemoryTier.Short,
        int importance = 5,
        string category = "",
        CancellationToken ct = default)
    {
        // When the service is not initialized, or the content is null, empty or whitespace only,
        // the call returns without saving and without an exception.
        if (!_initialized || string.IsNullOrWhiteSpace(content)) return;

        // V-1: 源头截断
        if (content.Length > MaxContentChars)
            content = content[..MaxContentChars];

        // Out-of-range importance is clamped, e.g. 15 becomes 10 and -3 becomes 0.
        importance = Math.Clamp(importance, 0, 10);
        // The hash is taken after truncation, so two texts that share their first 1000 characters
        // map to one row within a session.
        var hash = ComputeContentHash(content);
        var vec = ComputeNgramVector(content);
        // 256 floats become a 1024-byte blob.
        var blob = SerializeVector(vec);

        // One UtcNow value feeds both created_at and expires_at, so the TTL is measured from the
        // stored creation time.
        var now = DateTimeOffset.UtcNow;
        // A tier value that has no entry in MemoryTtlByTier makes the indexer throw
        // KeyNotFoundException before the lock is taken.
        var ttlHours = MemoryTtlByTier[tier];
        // A negative TTL (Long) stores NULL, which every expiry filter treats as never expiring;
        // Short saved now gets now + 24 h and Mid gets now + 168 h. The round-trip format on a UTC
        // value has a fixed width and the same zero offset, so comparing these strings as text in
        // SQL orders them by time.
        var expiresAt = ttlHours < 0 ? (string?)null : now.AddHours(ttlHours).ToString("O");

        // The wait sits outside try, so if ct cancels it the lock was never taken and the finally
        // that releases it is not reached.
        await _writeLock.WaitAsync(ct);
        try
        {
            // DisposeAsync and ResetForTestingAsync set _conn to null, so it is copied and checked
            // here; a null connection ends the call without saving.
            var conn = _conn;
            if (conn is null) return;

            using var cmd = conn.CreateCommand();
            // The conflict key is (session_id, content_hash), so saving the same text in the same
            // session updates the row instead of failing. Importance keeps the higher value and
            // tier the longer-lived one; expires_at follows the tier kept, and a row already expired
            // (forgotten) takes the new tier and expiry. vector_blob takes the new value, while
            // content, created_at and access_count are left as they were.
            cmd.CommandText = """
                INSERT INTO vector_memory
                    (session_id, tier, content, content_hash, vector_blob,
                     importance, category, created_at, expires_at, access_count)
                VALUES
                    ($sid, $tier, $content, $hash, $blob,
                     $imp, $cat, $created, $expires, 0)
                ON CONFLICT(session_id, content_hash) DO UPDATE SET
                    importance   = MAX(excluded.importance, vector_memory.importance),
                    tier         = CASE WHEN vector_memory.expires_at <= $created THEN excluded.tier
                                        ELSE MAX(excluded.tier, vector_memory.tier) END,
                    expires_at   = CASE WHEN vector_memory.expires_at <= $created
                                          OR excluded.tier >= vector_memory.tier THEN excluded.expires_at
                                        ELSE vector_memory.expires_at END,
                    vector_blob  = excluded.vector_blob;
                """;
            // Worked upsert, with the tier numbers 0, 1 and 2 that GetStatsAsync reads as short,
            // mid and long: an unexpired Mid row saved again as Short keeps tier Mid and its old
            // expires_at, because excluded.tier is lower; saved as Long it becomes Long with
            // expires_at NULL. A Long row's NULL expires_at makes the <= test NULL, so the CASE
            // falls through to MAX and the row stays Long. category is not in the SET list, so the
            // first category stays.
            cmd.Parameters.AddWithValue("$sid", sessionId);
            cmd.Parameters.AddWithValue("$tier", (int)tier);
            cmd.Parameters.AddWithValue("$content", content);
            cmd.Parameters.AddWithValue("$hash", hash);
            cmd.Parameters.AddWithValue("$blob", blob);
            cmd.Parameters.AddWithValue("$imp", importance);
            cmd.Parameters.AddWithValue("$cat", category);
            cmd.Parameters.AddWithValue("$created", now.ToString("O"));
            // The Long tier binds SQL NULL through DBNull.Value.
            cmd.Parameters.AddWithValue("$expires", expiresAt ?? (object)DBNull.Value);
            cmd.CommandTimeout = 5;

            // The affected-row count is ignored; a constraint or I/O error reaches the caller
            // after finally releases the lock.
            await cmd.ExecuteNonQueryAsync(ct);
            // Only the first 8 characters of the session id are logged; Math.Min keeps the range
            // valid for shorter ids.
            Logger.Debug($"[VectorMemory] 已存储  session={sessionId[..Math.Min(8, sessionId.Length)]}  tier={tier}  len={content.Length}  imp={importance}  cat={category}");
        }
        finally
        {
            _writeLock.Release();
        }
    }

    // ──────────────────────────── 搜索 ─────────────────────────────────────
    /// <summary>
    /// 余弦相似度搜索，返回 top-K 结果。
    /// 自动过滤已过期行 (V-3 软删除)。
    /// 未指定 sessionId 时仅搜索全局记忆；指定 categoryPrefix 时搜索所有会话中该类别的记忆（网页归档）。
    /// </summary>
    public async Task<IReadOnlyList<MemorySearchResult>> SearchAsync(
        string query,
        int topK = 5,
        float minScore = 0f,
        string? sessionId = null,
        CancellationToken ct = default,
        string? categoryPrefix = null)
    {
        // A blank query or an uninitialized service gives an empty list, not an exception.
        if (!_initialized || string.IsNullOrWhiteSpace(query))
            return [];

        var conn = _conn;
        if (conn is null) return [];

        // Computed outside the lock, so the locked section holds only the database read.
        var queryVec = ComputeNgramVector(query);
        // Candidates are buffered in full while the lock is held and scored after it is released,
        // so the reader is closed before other operations reach the connection.
        var candidates = new List<(int id, string content, float[] vec, MemoryTier tier, int importance, string category)>();

        await _writeLock.WaitAsync(ct);
        try
        {
            using var cmd = conn.CreateCommand();
            // With a category prefix (the archive's web_* categories), rows of every session in those
            // categories are candidates. With a sessionId, rows of that session and of session_id
            // 'global' are both candidates. Without either, only 'global' rows are.
            if (categoryPrefix is not null)
            {
                // LIKE also treats % and _ inside categoryPrefix as wildcards, and SQLite's LIKE
                // ignores ASCII case by default; unexpired rows of any session and any tier can
                // match.
                cmd.CommandText = """
                    SELECT id, content, vector_blob, tier, importance, category
                    FROM   vector_memory
                    WHERE  category LIKE $cat || '%'
                      AND  (expires_at IS NULL OR expires_at > $now)
                    ORDER  BY importance DESC, access_count DESC;
                    """;
                cmd.Parameters.AddWithValue("$cat", categoryPrefix);
            }
            else if (sessionId is not null)
            {
                // Rows of the given session and 'global' rows go into one candidate set and are
                // scored alike.
                cmd.CommandText = """
                    SELECT id, content, vector_blob, tier, importance, category
                    FROM   vector_memory
                    WHERE  (session_id = $sid OR session_id = 'global')
                      AND  (expires_at IS NULL OR expires_at > $now)
                    ORDER  BY importance DESC, access_count DESC;
                    """;
                cmd.Parameters.AddWithValue("$sid", sessionId);
            }
            else
            {
                cmd.CommandText = """
                    SELECT id, content, vector_blob, tier, importance, category
                    FROM   vector_memory
                    WHERE  session_id = 'global'
                      AND  (expires_at IS NULL OR expires_at > $now)
                    ORDER  BY importance DESC, access_count DESC;
                    """;
            }
            // Bound for every branch; a row whose expires_at equals this value already counts as
            // expired, in line with the <= test in EvictExpiredAsync.
            cmd.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
            cmd.CommandTimeout = 5;

            // using disposes the reader at the end of the try block, before finally releases the
            // lock.
            using var reader = await cmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                var memId      = reader.GetInt32(0);
                var memContent = reader.GetString(1);
                var blob       = (byte[])reader.GetValue(2);
                var memTier    = (MemoryTier)reader.GetInt32(3);
                var memImp     = reader.GetInt32(4);
                var memCat     = reader.GetString(5);

                float[] memVec;
                // A blob whose length is not a multiple of 4 makes DeserializeVector throw; that
                // row is skipped instead of failing the whole search.
                try { memVec = DeserializeVector(blob); }
                catch { continue; }

                candidates.Add((memId, memContent, memVec, memTier, memImp, memCat));
            }
        }
        finally { _writeLock.Release(); }

        if (candidates.Count == 0) return [];

        // 计算相似度
        var scored = new List<(MemorySearchResult R, float Score)>(candidates.Count);
        foreach (var (id, c, v, tier, imp, cat) in candidates)
        {
            // Both vectors are L2-normalized, so this is a plain dot product; every component is
            // non-negative, so scores lie between 0 and 1 and the default minScore of 0 keeps
            // every candidate. A one-character text has no bigram, gets an all-zero vector and
            // scores 0 against everything.
            var score = CosineSimilarity(queryVec, v);
            if (score >= minScore)
                scored.Add((new MemorySearchResult(id, c, score, tier, imp, cat), score));
        }

        // Order comes from the score alone: importance and access_count, used in the SQL ORDER BY,
        // do not weight the result, and List.Sort is not stable, so equal scores may come out in
        // any order.
        scored.Sort((a, b) => b.Score.CompareTo(a.Score));
        // A topK of zero or less yields no results.
        var finalResults = scored.Take(topK).Select(x => x.R).ToList();

        // 更新 access_count (fire-and-forget 不阻塞搜索)；跟踪 Task 以便释放时等待其结束
        if (finalResults.Count > 0)
        {
            var ids = finalResults.Select(r => r.Id).ToArray();
            // With CancellationToken.None the increment waits on the same semaphore after this
            // search returns, and any failure inside it is swallowed by IncrementAccessCountAsync.
            var incTask = Task.Run(() => IncrementAccessCountAsync(ids, CancellationToken.None));
            _backgroundTasks.Add(incTask);
        }

        // Logs at most the first 40 characters of the query.
        Logger.Debug($"[VectorMemory] 搜索  query={query[..Math.Min(40, query.Length)]}  candidates={candidates.Count}  results={finalResults.Count}");
        return finalResults;
    }

    // ──────────────────────────── 获取上下文 ─────────────────────────────────
    /// <summary>
    /// 获取用于 LLM 注入的上下文文本（自动格式化）。
    /// </summary>
    public async Task<string> GetContextPromptAsync(
        string query,
        string sessionId,
        int topK = 5,
        CancellationToken ct = default)
    {
        // minScore 0.1 drops candidates with little or no n-gram overlap; passing sessionId also
        // brings 'global' rows into scope.
        var results = await SearchAsync(query, topK, 0.1f, sessionId, ct);
        // Returns an empty string, not null, when nothing qualifies.
        if (results.Count == 0) return string.Empty;

        var sb = new System.Text.StringBuilder();
        // Results are regrouped by tier, long first, each group keeping the score order from
        // SearchAsync; two long results a and b plus one short c give the lines "[长期记忆]", "• a",
        // "• b", "[短期记忆]", "• c".
        var longTerm = results.Where(r => r.Tier == MemoryTier.Long).ToList();
        var midTerm = results.Where(r => r.Tier == MemoryTier.Mid).ToList();
        var shortTerm = results.Where(r => r.Tier == MemoryTier.Short).ToList();

        if (longTerm.Count > 0)
        {
            sb.AppendLine("[长期记忆]");
            foreach (var r in longTerm) sb.AppendLine($"• {r.Content}");
        }
        if (midTerm.Count > 0)
        {
            sb.AppendLine("[中期记忆]");
            foreach (var r in midTerm) sb.AppendLine($"• {r.Content}");
        }
        if (shortTerm.Count > 0)
        {
            sb.AppendLine("[短期记忆]");
            foreach (var r in shortTerm) sb.AppendLine($"• {r.Content}");
        }
        // TrimEnd removes the newline AppendLine leaves after the last bullet.
        return sb.ToString().TrimEnd();
    }

    // ──────────────────────────── 记忆管理 ─────────────────────────────────
    /// <summary>将记忆晋升为长期记忆（expires_at = NULL）。</summary>
    public async Task MarkLongTermAsync(string sessionId, int memoryId, CancellationToken ct = default)
    {
        if (!_initialized) return;
        await _writeLock.WaitAsync(ct);
        try
        {
            var conn = _conn;
            if (conn is null) return;
            using var cmd = conn.CreateCommand();
            // Matches on both id and session_id, so an id that belongs to another session updates
            // nothing; a row already expired but not yet evicted comes back, since expires_at
            // becomes NULL.
            cmd.CommandText = """
                UPDATE vector_memory
                SET    tier = $tier, expires_at = NULL
                WHERE  id = $id AND session_id = $sid;
                """;
            cmd.Parameters.AddWithValue("$tier", (int)MemoryTier.Long);
            cmd.Parameters.AddWithValue("$id", memoryId);
            cmd.Parameters.AddWithValue("$sid", sessionId);
            cmd.CommandTimeout = 5;
            // Logs only when a row actually changed.
            if (await cmd.ExecuteNonQueryAsync(ct) > 0)
                Logger.Info($"[VectorMemory] 已晋升长期记忆  id={memoryId}  session={sessionId[..Math.Min(8, sessionId.Length)]}");
        }
        finally { _writeLock.Release(); }
    }

    /// <summary>设置 expires_at = 当前时间 (V-2 DB 主动淘汰；O(1) 标志位)。</summary>
    public async Task SetExpiresAsync(int memoryId, CancellationToken ct = default)
    {
        if (!_initialized) return;
        await _writeLock.WaitAsync(ct);
        try
        {
            var conn = _conn;
            if (conn is null) return;
            using var cmd = conn.CreateCommand();
            // Scoped by id alone, in any session; from this moment the row fails every expires_at
            // > $now filter, but it stays on disk until EvictExpiredAsync deletes it. A Long row
            // is expired the same way.
            cmd.CommandText = """
                UPDATE vector_memory
                SET expires_at = $now
                WHERE id = $id;
                """;
            cmd.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
            cmd.Parameters.AddWithValue("$id", memoryId);
            cmd.CommandTimeout = 5;
            if (await cmd.ExecuteNonQueryAsync(ct) > 0)
                Logger.Debug($"[VectorMemory] 软删除记忆  id={memoryId}");
        }
        finally { _writeLock.Release(); }
    }

    /// <summary>
    /// 去重: 删除会话内余弦相似度 >= DedupeThreshold 的重复记忆，
    /// 保留重要性较高的一条。
    /// </summary>
    public async Task<int> ClusterAndDedupeAsync(string sessionId, CancellationToken ct = default)
    {
        if (!_initialized) return 0;
        var conn = _conn;
        if (conn is null) return 0;

        // The lock is released between this read and the deletes. A row deleted or changed before
        // the delete loop below just makes its DELETE affect zero rows.
        var items = new List<(int Id, float[] Vec, int Importance)>();
        await _writeLock.WaitAsync(ct);
        try
        {
            using var cmd = conn.CreateCommand();
            // Only this session's unexpired rows take part, so 'global' rows are never compared or
            // deleted here; descending importance puts the row to keep first in each comparison.
            cmd.CommandText = """
                SELECT id, vector_blob, importance
                FROM   vector_memory
                WHERE  session_id = $sid
                  AND  (expires_at IS NULL OR expires_at > $now)
                ORDER  BY importance DESC;
                """;
            cmd.Parameters.AddWithValue("$sid", sessionId);
            cmd.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
            cmd.CommandTimeout = 5;

            // The reader has its own using block, so it closes before the lock is released.
            using (var reader = await cmd.ExecuteReaderAsync(ct))
            {
                while (await reader.ReadAsync(ct))
                {
                    var memId = reader.GetInt32(0);
                    var blob = (byte[])reader.GetValue(1);
                    var memImp = reader.GetInt32(2);
                    try
                    {
                        var memVec = DeserializeVector(blob);
                        items.Add((memId, memVec, memImp));
                    }
                    catch { /* skip */ }
                }
            }
        }
        finally { _writeLock.Release(); }

        // Fewer than two rows cannot hold a duplicate pair.
        if (items.Count < 2) return 0;

        // 构建删除列表 (保留重要性高的一条)
        var toDelete = new HashSet<int>();
        // Greedy pass: each surviving row i removes every later surviving row whose similarity to
        // it is at least DedupeThreshold. With A (importance 8), B (5) and C (3), sim(A,B)=0.9 and
        // sim(A,C)=0.6, B is removed and C kept even if C is close to B, because B is skipped once
        // marked. Up to n·(n−1)/2 pairs are compared.
        for (int i = 0; i < items.Count; i++)
        {
            if (toDelete.Contains(items[i].Id)) continue;
            for (int j = i + 1; j < items.Count; j++)
            {
                if (toDelete.Contains(items[j].Id)) continue;
                var sim = CosineSimilarity(items[i].Vec, items[j].Vec);
                if (sim >= DedupeThreshold)
                    toDelete.Add(items[j].Id);
            }
        }

        if (toDelete.Count == 0) return 0;

        // 逐条删除
        await _writeLock.WaitAsync(ct);
        try
        {
            var writeConn = _conn;
            if (writeConn is null) return 0;
            // Rows are removed physically, one statement per id, not through expires_at.
            foreach (var delId in toDelete)
            {
                using var deleteCmd = writeConn.CreateCommand();
                deleteCmd.CommandText = "DELETE FROM vector_memory WHERE id = $id;";
                deleteCmd.Parameters.AddWithValue("$id", delId);
                deleteCmd.CommandTimeout = 5;
                await deleteCmd.ExecuteNonQueryAsync(ct);
            }
        }
        finally { _writeLock.Release(); }


        Logger.Info($"[VectorMemory] 去重完成  session={sessionId[..Math.Min(8, sessionId.Length)]}  deleted={toDelete.Count}");
        // This is the number of ids chosen for deletion, which can be more than the rows actually
        // removed when some were already gone.
        return toDelete.Count;
    }

    // ──────────────────────────── 清理 ─────────────────────────────────
    /// <summary>
    /// 物理删除已过期行 (V-2)。
    /// expires_at 不为 NULL 且 &lt;= 当前时间 → 真正 DELETE。
    /// </summary>
    public async Task EvictExpiredAsync(CancellationToken ct)
    {
        if (!_initialized) return;
        // Every exception, cancellation included, is caught and logged as a warning, so the
        // unawaited task started by InitializeAsync never ends in a fault.
        try
        {
            await _writeLock.WaitAsync(ct);
            try
            {
                var conn = _conn;
                if (conn is null) return;
                using var cmd = conn.CreateCommand();
                // Rows with a NULL expires_at (Long tier) are never deleted here; expired rows of
                // all sessions are deleted in one statement.
                cmd.CommandText = """
                    DELETE FROM vector_memory
                    WHERE expires_at IS NOT NULL
                      AND expires_at <= $now;
                    """;
                cmd.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
                cmd.CommandTimeout = 5;
                var deleted = await cmd.ExecuteNonQueryAsync(ct);
                if (deleted > 0)
                    Logger.Info($"[VectorMemory] 已清理过期记忆 {deleted} 条");
            }
            finally { _writeLock.Release(); }
        }
        catch (Exception ex)
        {
            Logger.Warning($"[VectorMemory] 清理失败: {ex.Message}");
        }
    }

    // ──────────────────────────── 统计 ─────────────────────────────────
    /// <summary>获取指定会话的记忆统计。</summary>
    public async Task<MemoryStats> GetStatsAsync(string sessionId, CancellationToken ct = default)
    {
        if (!_initialized)
            return new MemoryStats(0, 0, 0, null, null);

        var conn = _conn;
        if (conn is null)
            return new MemoryStats(0, 0, 0, null, null);

        await _writeLock.WaitAsync(ct);
        try
        {
            using var cmd = conn.CreateCommand();
            // An aggregate with no GROUP BY returns exactly one row even for a session with no
            // rows, with NULL sums and dates, hence the IsDBNull checks below. Short and mid
            // counts skip expired rows; the long count includes every tier-2 row whatever its
            // expires_at, and oldest/newest use created_at over all of the session's rows, expired
            // ones included.
            cmd.CommandText = """
                SELECT
                    SUM(CASE WHEN tier = 0 AND (expires_at IS NULL OR expires_at > $now) THEN 1 ELSE 0 END) AS short_count,
                    SUM(CASE WHEN tier = 1 AND (expires_at IS NULL OR expires_at > $now) THEN 1 ELSE 0 END) AS mid_count,
                    SUM(CASE WHEN tier = 2                                                THEN 1 ELSE 0 END) AS long_count,
                    MIN(created_at) AS oldest_at,
                    MAX(created_at) AS newest_at
                FROM vector_memory
                WHERE session_id = $sid;
                """;
            cmd.Parameters.AddWithValue("$sid", sessionId);
            cmd.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
            cmd.CommandTimeout = 5;

            using var reader = await cmd.ExecuteReaderAsync(ct);
            if (!await reader.ReadAsync(ct))
                return new MemoryStats(0, 0, 0, null, null);

            var shortCount = reader.IsDBNull(0) ? 0 : reader.GetInt32(0);
            var midCount   = reader.IsDBNull(1) ? 0 : reader.GetInt32(1);
            var longCount  = reader.IsDBNull(2) ? 0 : reader.GetInt32(2);
            DateTime? oldestAt = null, newestAt = null;
            // created_at is stored in round-trip format, so MIN and MAX on the text pick the
            // earliest and latest; an unparsable value leaves the date null.
            if (!reader.IsDBNull(3) && DateTimeOffset.TryParse(reader.GetString(3), out var oldestDto))
                oldestAt = oldestDto.UtcDateTime;
            if (!reader.IsDBNull(4) && DateTimeOffset.TryParse(reader.GetString(4), out var newestDto))
                newestAt = newestDto.UtcDateTime;
            return new MemoryStats(shortCount, midCount, longCount, oldestAt, newestAt);
        }
        finally { _writeLock.Release(); }
    }

    // ──────────────────────────── 内部辅助 ─────────────────────────────────

    /// <summary>
    /// ngram 字符级哈希向量化 (零模型依赖)。
    ///
    /// 算法: (bigram + trigram) 计数 TF → log(1/freq) 缩放 → L2 归一化。
    /// 安全截断: text 最长 2000 字符, 防 CPU 爆炸。
    /// </summary>
    private static float[] ComputeNgramVector(string? text)
    {
        // Null or empty input yields an all-zero vector, which scores 0 against any vector.
        if (string.IsNullOrEmpty(text))
            return new float[VectorDimensions];

        // 安全截断
        if (text.Length > 2000)
            text = text[..2000];

        // Lower-casing makes letter case irrelevant to the vector.
        text = text.ToLowerInvariant();

        var vec = new float[VectorDimensions];
        int total = 0;

        // bigram
        for (int i = 0; i + 1 < text.Length; i++)
        {
            // Bigrams and trigrams share the same 256 buckets, so different n-grams can land in
            // one bucket.
            var hash = StableBucket(text, i, 2);
            vec[hash]++;
            total++;
        }

        // trigram
        for (int i = 0; i + 2 < text.Length; i++)
        {
            var hash = StableBucket(text, i, 3);
            vec[hash]++;
            total++;
        }

        // A single-character text has no bigram, so total is 0 and the zero vector is returned.
        if (total == 0)
            return new float[VectorDimensions];

        // log(1/freq) 缩放 — 低频特征更突出
        var inv = 1.0f / total;
        for (int i = 0; i < VectorDimensions; i++)
        {
            // Empty buckets stay 0.
            if (vec[i] <= 0) continue;
            var freq = vec[i] * inv;
            // Each bucket becomes freq·ln(1 + 1/freq). For "abc", the bigrams ab and bc and the
            // trigram abc give total 3; if they land in three buckets, each has freq 1/3 and value
            // (1/3)·ln 4 ≈ 0.462, and normalization turns each into 1/√3 ≈ 0.577.
            var weight = MathF.Log(1.0f + 1.0f / freq);
            vec[i] = freq * weight;
        }

        // Normalizes in place and returns the same array.
        return L2Normalize(vec);
    }

    /// <summary>跨进程稳定的 FNV-1a 哈希分桶（向量会持久化，不能依赖随机化的 string.GetHashCode）。</summary>
    private static int StableBucket(string text, int start, int length)
    {
        // 32-bit FNV-1a offset basis and prime, applied to each UTF-16 code unit as a whole value
        // rather than byte by byte.
        uint hash = 2166136261;
        for (int i = start; i < start + length; i++)
        {
            hash ^= text[i];
            hash *= 16777619;
        }
        // A uint modulo 256 always lies in 0..255, so the cast to int is never negative.
        return (int)(hash % VectorDimensions);
    }

    /// <summary>
    /// Assumes both inputs are already unit length, as ComputeNgramVector returns them; vectors of
    /// different length, such as a blob of another dimension, score 0.
    /// </summary>
    private static float CosineSimilarity(float[] a, float[] b)
    {
        if (a.Length != b.Length) return 0f;
        float dot = 0f;
        for (int i = 0; i < a.Length; i++)
            dot += a[i] * b[i];
        // The clamp keeps float rounding from pushing a self-match slightly above 1.
        return Math.Clamp(dot, -1f, 1f);
    }

    private static float[] L2Normalize(float[] v)
    {
        float norm = 0f;
        for (int i = 0; i < v.Length; i++) norm += v[i] * v[i];
        // A zero or near-zero vector is returned unchanged instead of dividing by zero.
        if (norm < 1e-10f) return v;
        var scale = 1f / MathF.Sqrt(norm);
        for (int i = 0; i < v.Length; i++) v[i] *= scale;
        return v;
    }

    /// <summary>
    /// Writes each float little-endian whatever the host byte order, so a database file reads the
    /// same on any machine.
    /// </summary>
    private static byte[] SerializeVector(float[] v)
    {
        var bytes = new byte[v.Length * sizeof(float)];
        for (int i = 0; i < v.Length; i++)
        {
            var floatBytes = BitConverter.GetBytes(v[i]);
            if (!BitConverter.IsLittleEndian) Array.Reverse(floatBytes);
            Buffer.BlockCopy(floatBytes, 0, bytes, i * sizeof(float), sizeof(float));
        }
        return bytes;
    }

    /// <summary>
    /// Inverse of SerializeVector; the float count comes from the blob length, not from
    /// VectorDimensions.
    /// </summary>
    private static float[] DeserializeVector(byte[] b)
    {
        // Callers catch this and skip the row.
        if (b.Length % sizeof(float) != 0)
            throw new ArgumentException($"向量字节数组长度无效（不是{sizeof(float)}的倍数）。", nameof(b));
        var count = b.Length / sizeof(float);
        var v = new float[count];
        for (int i = 0; i < count; i++)
        {
            var floatBytes = new byte[sizeof(float)];
            Buffer.BlockCopy(b, i * sizeof(float), floatBytes, 0, sizeof(float));
            if (!BitConverter.IsLittleEndian) Array.Reverse(floatBytes);
            v[i] = BitConverter.ToSingle(floatBytes, 0);
        }
        return v;
    }

    /// <summary>
    /// Keeps the first 16 of SHA-256's 32 bytes, giving 32 lowercase hex characters; the hash is
    /// case-sensitive, so "Hello" and "hello" become separate rows although their lower-cased
    /// n-gram vectors are identical.
    /// </summary>
    private static string ComputeContentHash(string content)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(content);
        var hash = System.Security.Cryptography.SHA256.HashData(bytes);
        return Convert.ToHexString(hash, 0, 16).ToLowerInvariant();
    }

    /// <summary>
    /// Runs in the background from SearchAsync; increments that start after dispose or reset return
    /// at the _initialized check without touching the connection.
    /// </summary>
    private async Task IncrementAccessCountAsync(int[] ids, CancellationToken ct)
    {
        if (!_initialized || ids.Length == 0) return;
        try
        {
            // Any exception, including one from waiting on a disposed semaphore, ends in the empty
            // catch below.
            await _writeLock.WaitAsync(ct);
            try
            {
                var incConn = _conn;
                if (incConn is null) return;
                // One UPDATE per id, all under a single hold of the lock; ids removed since the
                // search match nothing.
                foreach (var id in ids)
                {
                    using var cmd = incConn.CreateCommand();
                    cmd.CommandText = "UPDATE vector_memory SET access_count = access_count + 1 WHERE id = $id;";
                    cmd.Parameters.AddWithValue("$id", id);
                    cmd.CommandTimeout = 5;
                    await cmd.ExecuteNonQueryAsync(ct);
                }
            }
            finally { _writeLock.Release(); }
        }
        catch { /* access_count 非关键, 静默忽略 */ }
    }

    // ──────────────────────────── 技能使用频次 ─────────────────────────────

    /// <summary>
    /// 记录一次技能使用结果（并发/重复安全: ON CONFLICT DO UPDATE）。
    /// 失败/异常仅写日志不抛出，不影响调用方。
    /// </summary>
    public async Task RecordSkillUsageAsync(
        string skillId,
        bool success,
        string? sessionId,
        CancellationToken ct = default)
    {
        if (!_initialized || string.IsNullOrWhiteSpace(skillId)) return;
        try
        {
            await _writeLock.WaitAsync(ct);
            try
            {
                var conn = _conn;
                if (conn is null) return;

                // 1 for success, 0 for failure; in the conflict branch an existing row gets 1
                // added to success_count on success or to fail_count on failure.
                var delta = success ? 1 : 0;
                using var cmd = conn.CreateCommand();
                cmd.CommandText = """
                    INSERT INTO skill_usage (skill_id, success_count, fail_count, last_used_at, last_session_id)
                    VALUES ($id, $s, 0, $now, $sid)
                    ON CONFLICT(skill_id) DO UPDATE SET
                        success_count   = success_count + $s,
                        fail_count      = fail_count + (1 - $s),
                        last_used_at    = $now,
                        last_session_id = $sid;
                    """;
                cmd.Parameters.AddWithValue("$id", skillId);
                cmd.Parameters.AddWithValue("$s", delta);
                cmd.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
                // A null session is stored as an empty string because the column is NOT NULL.
                cmd.Parameters.AddWithValue("$sid", sessionId ?? string.Empty);
                cmd.CommandTimeout = 5;

                await cmd.ExecuteNonQueryAsync(ct);
                Logger.Debug($"[VectorMemory] 技能使用已记录  skill={skillId}  success={success}");
            }
            finally { _writeLock.Release(); }
        }
        catch (Exception ex)
        {
            // 失败仅记录不抛出，保证使用记录不阻断调用方
            Logger.Debug($"[VectorMemory] 技能使用记录失败（非阻断）: {ex.Message}");
        }
    }

    /// <summary>获取技能使用频次快照（Dictionary&lt;skillId, SkillUsageStat&gt;）。</summary>
    public async Task<IReadOnlyDictionary<string, SkillUsageStat>> GetSkillUsageSnapshotAsync(
        CancellationToken ct = default)
    {
        if (!_initialized) return new Dictionary<string, SkillUsageStat>();

        var conn = _conn;
        if (conn is null) return new Dictionary<string, SkillUsageStat>();

        // Skill ids that differ only in case collapse into one entry, and the later row wins.
        var snapshot = new Dictionary<string, SkillUsageStat>(StringComparer.OrdinalIgnoreCase);
        try
        {
            await _writeLock.WaitAsync(ct);
            try
            {
                using var cmd = conn.CreateCommand();
                cmd.CommandText = """
                    SELECT skill_id, success_count, fail_count, last_used_at, last_session_id
                    FROM   skill_usage;
                    """;
                cmd.CommandTimeout = 5;

                using var reader = await cmd.ExecuteReaderAsync(ct);
                while (await reader.ReadAsync(ct))
                {
                    // An unparsable last_used_at is replaced by the current time rather than
                    // failing the read.
                    var stat = new SkillUsageStat(
                        reader.GetString(0),
                        reader.GetInt32(1),
                        reader.GetInt32(2),
                        DateTimeOffset.TryParse(reader.GetString(3), out var dto) ? dto : DateTimeOffset.UtcNow,
                        reader.GetString(4));
                    snapshot[stat.SkillId] = stat;
                }
            }
            finally { _writeLock.Release(); }
        }
        catch (Exception ex)
        {
            // 统计缺失按未知处理，返回已读取部分
            Logger.Debug($"[VectorMemory] 频次快照读取失败（返回已读取部分）: {ex.Message}");
        }

        return snapshot;
    }

    private async Task RunMigrationsAsync(CancellationToken ct)
    {
        // Runs inside InitializeAsync before _initialized is set, so it uses _conn directly and
        // takes no lock.
        using var verCmd = _conn!.CreateCommand();
        verCmd.CommandText = "SELECT MAX(version) FROM schema_version;";
        verCmd.CommandTimeout = 5;
        var result = await verCmd.ExecuteScalarAsync(ct);
        // MAX over an empty table is NULL, which is read here as version 0.
        var currentVer = result is DBNull or null ? 0 : Convert.ToInt32(result);

        // A database already at v2 or later skips all inserts; a fresh one gets the v1 row and
        // then the v2 row.
        if (currentVer >= CurrentSchemaVersion) return;

        if (currentVer < 1)
        {
            await ExecAsync("""
                INSERT INTO schema_version (version, applied_at)
                VALUES (1, $now);
                """, ct, ("$now", DateTimeOffset.UtcNow.ToString("O")));
            Logger.Info("[VectorMemory] Schema 迁移至 v1 完成");
        }

        if (currentVer < 2)
        {
            // v2 只登记版本，skill_usage 表已由 InitializeAsync 的 CREATE IF NOT EXISTS 保证
            await ExecAsync("""
                INSERT INTO schema_version (version, applied_at)
                VALUES (2, $now);
                """, ct, ("$now", DateTimeOffset.UtcNow.ToString("O")));
            Logger.Info("[VectorMemory] Schema 迁移至 v2 完成（+skill_usage）");
        }
    }

    /// <summary>
    /// Schema helper that takes no lock and needs _conn already open, so it is only used by
    /// InitializeAsync and its migrations.
    /// </summary>
    private async Task ExecAsync(string sql, CancellationToken ct, params (string, object)[] parameters)
    {
        using var cmd = _conn!.CreateCommand();
        cmd.CommandText = sql;
        cmd.CommandTimeout = 5;
        foreach (var (name, val) in parameters)
            cmd.Parameters.AddWithValue(name, val);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// 仅供单元测试使用：重置实例状态以确保测试隔离。
    /// 关闭旧 _conn（避免 "Database is locked"），允许下一次
    /// InitializeAsync 重新建表。
    /// </summary>
    internal async Task ResetForTestingAsync()
    {
        // Clearing _disposed lets the singleton be initialized again after DisposeAsync.
        _initialized = false;
        _disposed = false;
        if (_conn is not null)
        {
            try
            {
                await _conn.CloseAsync();
                await _conn.DisposeAsync();
            }
            catch { /* best-effort cleanup for test isolation */ }
            _conn = null;
        }
        // 清除后台 fire-and-forget 任务引用
        while (_backgroundTasks.TryTake(out _)) { }
        DbPath = string.Empty;
        _writeLock = new(1, 1); // a lock DisposeAsync disposed would fail every later save
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        _disposed = true;
        // Cleared first, so calls that arrive during shutdown return at their _initialized check
        // instead of queueing on the connection.
        _initialized = false;

        // 先等后台 fire-and-forget 任务 (IncrementAccessCountAsync 等)
        // 结束再关连接，避免任务在 _conn 关闭后继续访问 (ObjectDisposed)。
        // 上限 3s 封顶，避免挂起。
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            // WhenAll takes the bag's contents as they are now, so tasks added later are not
            // awaited; after 3 seconds the wait throws, the catch swallows it and closing goes
            // ahead even while tasks still run.
            await Task.WhenAll(_backgroundTasks).WaitAsync(timeout.Token).ConfigureAwait(false);
        }
        catch { /* best-effort: 超时或异常不阻断关闭 */ }

        if (_conn is not null)
        {
            try
            {
                await _conn.CloseAsync();
                await _conn.DisposeAsync();
            }
            catch { }
            _conn = null;
        }
        // Later waits on this semaphore throw ObjectDisposedException; ResetForTestingAsync is the
        // only place here that creates a new one.
        _writeLock.Dispose();
        Logger.Info("[VectorMemory] 已释放");
    }
}
