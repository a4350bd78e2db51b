/*
 * Keeps short text memories per session in a SQLite table and hands them back as a bulleted
 * context block. InitializeAsync must run first: it opens one shared connection, switches to WAL,
 * creates the table and index, sets the flag the other public methods check, and starts one
 * unawaited purge of expired rows. SaveAsync writes rows that expire 24 hours later, and
 * GetContextAsync reads the highest-importance unexpired rows. SummarizeAndSaveAsync asks a chat
 * client to condense recent history and stores the result through SaveAsync. Every command after
 * setup runs under the same one-slot semaphore.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.AI;

namespace BRINOTRO.TrayTool.Bridge.Kernel;

/// <summary>
/// Singleton with a private constructor, reached only through Instance, so one connection and one
/// lock serve the whole process.
/// </summary>
public sealed class AgentMemoryService : IAsyncDisposable
{
    /// <summary>
    /// Lazy in its default thread-safe mode builds the instance once, on the first read of
    /// Instance; the object does nothing useful until InitializeAsync runs.
    /// </summary>
    private static readonly Lazy<AgentMemoryService> _lazy = new(() => new AgentMemoryService());
    public static AgentMemoryService Instance => _lazy.Value;

    /// <summary>
    /// Null until InitializeAsync opens it, and null again after DisposeAsync; methods use it
    /// through the null-forgiving operator and rely on the _initialized checks.
    /// </summary>
    private SqliteConnection? _conn;
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private bool _initialized;

    private AgentMemoryService() { }

    public async Task InitializeAsync(string dbPath, CancellationToken ct = default)
    {
        // A second call returns here and ignores its dbPath, so the first path wins.
        if (_initialized) return;
        var dir = Path.GetDirectoryName(dbPath);
        // A bare file name gives an empty directory part and skips creation; a chain of missing
        // folders is created in one call.
        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);

        // ReadWriteCreate creates the database file if it is missing.
        _conn = new SqliteConnection($"Data Source={dbPath};Mode=ReadWriteCreate;Cache=Shared");
        await _conn.OpenAsync(ct);

        // WAL lets readers run while a write is in progress; GetContextAsync still takes the write
        // lock because the connection is shared.
        await ExecuteNonQueryAsync("PRAGMA journal_mode=WAL;", ct);
        // Under WAL, NORMAL syncs at checkpoints rather than on every commit.
        await ExecuteNonQueryAsync("PRAGMA synchronous=NORMAL;", ct);

        // The composite index fits the session_id equality and expires_at range used by
        // GetContextAsync.
        await ExecuteNonQueryAsync("""
            CREATE TABLE IF NOT EXISTS memory_items (
                id              INTEGER PRIMARY KEY AUTOINCREMENT,
                session_id      TEXT    NOT NULL,
                orchestrator_id TEXT    NOT NULL DEFAULT '',
                content         TEXT    NOT NULL,
                importance      INTEGER NOT NULL DEFAULT 5,
                created_at      TEXT    NOT NULL,
                expires_at      TEXT    NOT NULL
            );
            CREATE INDEX IF NOT EXISTS idx_memory_session
                ON memory_items(session_id, expires_at);
            """, ct);

        _initialized = true;
        Utils.Logger.Info($"[AgentMemory] 初始化完成  db={dbPath}");
        // Not awaited; the purge takes the write lock itself and logs its own failures, so startup
        // neither waits for it nor fails because of it.
        _ = EvictExpiredAsync(CancellationToken.None);
    }

    /// <summary>
    /// Rows live 24 hours, reads return at most 8 rows, stored text is cut to 500 characters, and
    /// each command gets a 5-second timeout.
    /// </summary>
    private const int MemoryTtlHours    = 24;
    private const int MaxContextItems   = 8;
    private const int MaxSummaryChars   = 500;
    private const int DbTimeoutSec      = 5;

    public async Task SaveAsync(string sessionId, string orchestratorId,
        string content, int importance = 5, CancellationToken ct = default)
    {
        // Calls made before initialization, and blank content, are dropped without error.
        if (!_initialized || string.IsNullOrWhiteSpace(content)) return;
        // Example: a 620-character summary keeps only its first 500 characters.
        if (content.Length > MaxSummaryChars) content = content[..MaxSummaryChars];

        // Needed because SaveAsync, GetContextAsync and EvictExpiredAsync share one connection.
        await _writeLock.WaitAsync(ct);
        try
        {
            using var cmd = _conn!.CreateCommand();
            cmd.CommandText = """
                INSERT INTO memory_items
                    (session_id, orchestrator_id, content, importance, created_at, expires_at)
                VALUES ($sid, $oid, $content, $imp, $created, $expires);
                """;
            var now = DateTimeOffset.UtcNow;
            cmd.Parameters.AddWithValue("$sid",     sessionId);
            cmd.Parameters.AddWithValue("$oid",     orchestratorId);
            cmd.Parameters.AddWithValue("$content", content);
            cmd.Parameters.AddWithValue("$imp",     importance);
            cmd.Parameters.AddWithValue("$created", now.ToString("O"));
            // UTC round-trip strings have a fixed width, so SQLite's text comparisons in the read
            // and purge queries order them as times; a row saved at 10:00 UTC expires at 10:00 UTC
            // the next day.
            cmd.Parameters.AddWithValue("$expires", now.AddHours(MemoryTtlHours).ToString("O"));
            cmd.CommandTimeout = DbTimeoutSec;
            await cmd.ExecuteNonQueryAsync(ct);
            // Logs the first eight characters of the session id, or the whole id when it is
            // shorter.
            Utils.Logger.Debug(
                $"[AgentMemory] 已存储  session={sessionId[..Math.Min(8, sessionId.Length)]}  len={content.Length}  imp={importance}");
        }
        finally { _writeLock.Release(); }
    }

    public async Task<string> GetContextAsync(string sessionId,
        string? orchestratorId = null, CancellationToken ct = default)
    {
        // Before initialization this returns the same empty string as a query with no matches.
        if (!_initialized) return string.Empty;
        await _writeLock.WaitAsync(ct);
        try
        {
            using var cmd = _conn!.CreateCommand();
            // A null orchestratorId reads across every orchestrator in the session; otherwise only
            // that orchestrator's rows are read. When importance ties, the newer row by id comes
            // first.
            cmd.CommandText = orchestratorId is null
                ? """
                  SELECT content FROM memory_items
                  WHERE  session_id = $sid
                    AND  expires_at > $now
                  ORDER BY importance DESC, id DESC
                  LIMIT $limit;
                  """
                : """
                  SELECT content FROM memory_items
                  WHERE  session_id = $sid
                    AND  orchestrator_id = $oid
                    AND  expires_at > $now
                  ORDER BY importance DESC, id DESC
                  LIMIT $limit;
                  """;
            cmd.Parameters.AddWithValue("$sid",   sessionId);
            if (orchestratorId is not null) cmd.Parameters.AddWithValue("$oid", orchestratorId);
            cmd.Parameters.AddWithValue("$now",   DateTimeOffset.UtcNow.ToString("O"));
            // Example: with twelve live rows, the eight with the highest importance come back, so
            // importance-8 summaries come before default importance-5 notes.
            cmd.Parameters.AddWithValue("$limit", MaxContextItems);
            cmd.CommandTimeout = DbTimeoutSec;

            var items = new List<string>();
            using var reader = await cmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
                items.Add(reader.GetString(0));

            // Otherwise the result is a header line followed by one bullet line per row, each
            // ending in a newline.
            if (items.Count == 0) return string.Empty;
            var sb = new StringBuilder();
            sb.AppendLine("[记忆上下文]");
            foreach (var i in items) sb.AppendLine($"• {i}");
            return sb.ToString();
        }
        finally { _writeLock.Release(); }
    }

    public async Task SummarizeAndSaveAsync(string sessionId, string orchestratorId,
        IReadOnlyList<ChatMessage> history, IChatClient chatClient,
        CancellationToken ct = default)
    {
        // Histories of five messages or fewer are skipped; six is the smallest count that gets
        // summarized.
        if (!_initialized || history.Count <= 5) return;
        try
        {
            var messages = new List<ChatMessage>
            {
                new(ChatRole.System,
                    "你是对话摘要助手。将以下对话压缩为不超过200字的要点列表（• 开头每行）。只输出要点，不要解释。")
            };
            // Only the last ten messages are sent, and each text is cut at 100 characters plus an
            // ellipsis: a 150-character message becomes its first 100 characters and "…". A
            // message with null text contributes only its role prefix.
            var conversation = history.TakeLast(10).ToList();
            var summaryInput = string.Join("\n",
                conversation.Select(m => $"{m.Role}: {(m.Text?.Length > 100 ? m.Text[..100] + "…" : m.Text)}"));
            messages.Add(new ChatMessage(ChatRole.User, summaryInput));

            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The 8-second limit covers only the model call; the SaveAsync call that follows uses
            // the caller's token.
            timeoutCts.CancelAfter(TimeSpan.FromSeconds(8));

            var response = await chatClient.GetResponseAsync(messages, cancellationToken: timeoutCts.Token);
            var summary  = response.Text ?? string.Empty;
            // Importance 8 makes GetContextAsync rank summaries above entries saved with the
            // default 5.
            if (!string.IsNullOrWhiteSpace(summary))
                await SaveAsync(sessionId, orchestratorId, summary, importance: 8, ct);
        }
        catch (Exception ex)
        {
            // Failures inside the try, including the timeout and cancellation, are logged here
            // instead of being thrown.
            Utils.Logger.Warning($"[AgentMemory] 摘要生成失败（非阻断）: {ex.Message}");
        }
    }

    public async Task EvictExpiredAsync(CancellationToken ct)
    {
        if (!_initialized) return;
        try
        {
            // The wait sits inside the outer try, so a cancelled wait or a query error is logged
            // rather than thrown, and the inner finally releases only a lock that was actually
            // taken.
            await _writeLock.WaitAsync(ct);
            try
            {
                using var cmd = _conn!.CreateCommand();
                // A row whose expiry equals now counts as expired, which agrees with the strict >
                // in GetContextAsync.
                cmd.CommandText = "DELETE FROM memory_items WHERE expires_at <= $now;";
                cmd.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
                cmd.CommandTimeout = DbTimeoutSec;
                var deleted = await cmd.ExecuteNonQueryAsync(ct);
                if (deleted > 0) Utils.Logger.Info($"[AgentMemory] 已清理过期记忆 {deleted} 条");
            }
            finally { _writeLock.Release(); }
        }
        catch (Exception ex) { Utils.Logger.Warning($"[AgentMemory] 清理失败: {ex.Message}"); }
    }

    /// <summary>
    /// Takes no lock; its only callers are the setup statements in InitializeAsync, which run
    /// before _initialized is set.
    /// </summary>
    private async Task ExecuteNonQueryAsync(string sql, CancellationToken ct)
    {
        using var cmd = _conn!.CreateCommand();
        cmd.CommandText = sql;
        cmd.CommandTimeout = DbTimeoutSec;
        await cmd.ExecuteNonQueryAsync(ct);
    }

    public async ValueTask DisposeAsync()
    {
        // Closes the connection and drops it when one exists; the semaphore is disposed either
        // way.
        if (_conn is not null)
        {
            await _conn.CloseAsync();
            await _conn.DisposeAsync();
            _conn = null;
        }
        _writeLock.Dispose();
    }
}
