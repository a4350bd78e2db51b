using Microsoft.Data.Sqlite;
using BRINOTRO.TrayTool.Plugins.CubitBar.Models;

namespace BRINOTRO.TrayTool.Plugins.CubitBar.Services;

/// <summary>
/// CubitBar 本地 SQLite 数据存储服务。
/// 负责初始化数据库（WAL + Schema 迁移）、提供游戏记录/收藏等数据访问操作。
/// </summary>
internal sealed class CubitBarStore : IDisposable
{
    /// <summary>
    /// Null until InitializeAsync opens it and again after Dispose; every method checks it before
    /// touching the database.
    /// </summary>
    private SqliteConnection? _conn;
    /// <summary>
    /// Set once by Dispose; the data methods test it together with _conn so that calls after
    /// disposal become no-ops.
    /// </summary>
    private bool _disposed;

    /// <summary>当前 Schema 版本号（用于增量迁移）。</summary>
    private const int CurrentSchemaVersion = 2;

    // ═══════════════════════════════════════════════
    //  初始化 & Schema 迁移
    // ═══════════════════════════════════════════════

    /// <summary>
    /// 初始化 SQLite 数据库：建立连接、启用 WAL 模式、执行 Schema 迁移。
    /// </summary>
    public async Task InitializeAsync()
    {
        try
        {
            // ReadWriteCreate creates the file when it is missing, so a fresh database reports
            // user_version 0 and both migrations run.
            var connStr = new SqliteConnectionStringBuilder
            {
                DataSource = CubitBarConstants.DatabasePath,
                Mode       = SqliteOpenMode.ReadWriteCreate,
            }.ToString();

            _conn = new SqliteConnection(connStr);
            await _conn.OpenAsync();

            // 启用 WAL 模式 + 外键支持（提升并发读写性能）
            await ExecAsync("PRAGMA journal_mode=WAL;");
            await ExecAsync("PRAGMA foreign_keys=ON;");
            await ExecAsync("PRAGMA synchronous=NORMAL;");

            // 执行 Schema 迁移
            var currentVersion = await GetSchemaVersionAsync();
            // The path goes through ShortenPath so the log shows %AppData% instead of the profile
            // folder.
            CubitBarLogger.Store.Info($"数据库初始化，当前 Schema v{currentVersion}，目标 v{CurrentSchemaVersion}，路径: {ShortenPath(CubitBarConstants.DatabasePath)}");

            // The steps are cumulative: stored version 0 runs V1 then V2, version 1 runs only V2,
            // and version 2 or higher runs neither; if V1 throws, V2 is never reached.
            if (currentVersion < 1) await MigrateToV1Async();
            if (currentVersion < 2) await MigrateToV2Async();

            CubitBarLogger.Store.Info($"数据库就绪，Schema v{CurrentSchemaVersion}");
        }
        catch (Exception ex)
        {
            CubitBarLogger.Store.Exception(ex, "SQLite 初始化失败");
            // Rethrowing lets the caller see that initialization failed, unlike the data methods,
            // which only log.
            throw;
        }
    }

    /// <summary>v1 Schema：创建游戏记录表 + 索引。</summary>
    private async Task MigrateToV1Async()
    {
        CubitBarLogger.Store.Info("Schema 迁移 → v1（game_records 表 + started_at 索引）");
        // BEGIN is issued on the shared connection, so every following statement, including the
        // user_version write, commits or rolls back as one unit; a failed run leaves the old
        // version, and IF NOT EXISTS makes a rerun harmless.
        await ExecAsync("BEGIN TRANSACTION;");
        try
        {
            await ExecAsync(@"CREATE TABLE IF NOT EXISTS game_records (
    id           INTEGER PRIMARY KEY AUTOINCREMENT,
    game_id      TEXT    NOT NULL,
    game_title   TEXT    NOT NULL,
    started_at   TEXT    NOT NULL,
    duration_sec INTEGER NOT NULL DEFAULT 0,
    max_score    INTEGER,
    preset_name  TEXT
)");
            await ExecAsync(@"CREATE INDEX IF NOT EXISTS idx_game_records_started_at
ON game_records(started_at DESC)");
            // This is the value GetSchemaVersionAsync reads on the next start to skip this step.
            await ExecAsync("PRAGMA user_version=1;");
            await ExecAsync("COMMIT;");
        }
        catch (Exception ex)
        {
            CubitBarLogger.Store.Error($"Schema v1 迁移失败，回滚: {ex.Message}");
            // Errors from ROLLBACK itself are discarded so that the original migration exception
            // is what propagates.
            try { await ExecAsync("ROLLBACK;"); } catch { }
            throw;
        }
    }

    /// <summary>v2 Schema：创建视频观看记录表 + 收藏表。</summary>
    private async Task MigrateToV2Async()
    {
        CubitBarLogger.Store.Info("Schema 迁移 → v2（video_records + favorites 表）");
        // Same transaction pattern as v1: the tables and the version bump to 2 commit together or
        // not at all.
        await ExecAsync("BEGIN TRANSACTION;");
        try
        {
            await ExecAsync(@"CREATE TABLE IF NOT EXISTS video_records (
    id                 INTEGER PRIMARY KEY AUTOINCREMENT,
    video_id           TEXT    NOT NULL,
    game_name          TEXT    NOT NULL,
    source_type        TEXT    NOT NULL,
    watched_at         TEXT    NOT NULL,
    watch_duration_sec INTEGER NOT NULL DEFAULT 0
)");
            await ExecAsync(@"CREATE INDEX IF NOT EXISTS idx_video_records_watched_at
ON video_records(watched_at DESC)");
            // UNIQUE(item_type, item_id) is what lets INSERT OR IGNORE in AddFavoriteAsync skip a
            // second copy of the same item.
            await ExecAsync(@"CREATE TABLE IF NOT EXISTS favorites (
    id        INTEGER PRIMARY KEY AUTOINCREMENT,
    item_type TEXT    NOT NULL,
    item_id   TEXT    NOT NULL,
    title     TEXT    NOT NULL,
    added_at  TEXT    NOT NULL,
    notes     TEXT,
    UNIQUE(item_type, item_id)
)");
            await ExecAsync("PRAGMA user_version=2;");
            await ExecAsync("COMMIT;");
        }
        catch (Exception ex)
        {
            CubitBarLogger.Store.Error($"Schema v2 迁移失败，回滚: {ex.Message}");
            try { await ExecAsync("ROLLBACK;"); } catch { }
            throw;
        }
    }

    /// <summary>读取当前 Schema 版本。</summary>
    private async Task<int> GetSchemaVersionAsync()
    {
        // 0 means unversioned, which is also what a newly created database file reports.
        if (_conn is null) return 0;
        await using var cmd = _conn.CreateCommand();
        cmd.CommandText = "PRAGMA user_version;";
        var result = await cmd.ExecuteScalarAsync();
        return result is long l ? (int)l : 0;
    }

    /// <summary>执行不返回结果的 SQL 语句。</summary>
    private async Task ExecAsync(string sql)
    {
        // Checks only the connection, not _disposed; public callers do that check themselves.
        if (_conn is null) return;
        await using var cmd = _conn.CreateCommand();
        cmd.CommandText = sql;
        await cmd.ExecuteNonQueryAsync();
    }

    // ═══════════════════════════════════════════════
    //  游戏记录操作
    // ═══════════════════════════════════════════════

    /// <summary>记录一次游戏会话（对局结束后写入）。</summary>
    public async Task InsertGameRecordAsync(GameRecord r)
    {
        // Without an open connection the record is dropped silently.
        if (_conn is null || _disposed) return;
        try
        {
            await using var cmd = _conn.CreateCommand();
            cmd.CommandText = @"INSERT INTO game_records (game_id, game_title, started_at, duration_sec, max_score, preset_name)
VALUES (@gid, @gtitle, @sat, @dur, @score, @preset)";
            cmd.Parameters.AddWithValue("@gid",    r.GameId);
            cmd.Parameters.AddWithValue("@gtitle", r.GameTitle);
            // The "O" string keeps DateTime kind and offset; ORDER BY compares these as text,
            // which follows time order only while stored values share the same kind and offset.
            cmd.Parameters.AddWithValue("@sat",    r.StartedAt.ToString("O"));
            cmd.Parameters.AddWithValue("@dur",    r.DurationSec);
            // Boxing a null nullable gives null, and DBNull.Value replaces it so the column is
            // written as NULL.
            cmd.Parameters.AddWithValue("@score",  r.MaxScore as object ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@preset", r.PresetName as object ?? DBNull.Value);
            await cmd.ExecuteNonQueryAsync();
            CubitBarLogger.Store.Debug($"游戏记录写入: {r.GameTitle} ({r.GameId}), 时长={r.DurationSec}s, 得分={r.MaxScore}");
        }
        catch (Exception ex)
        {
            // Failures are only logged, so the caller cannot tell whether the row was written.
            CubitBarLogger.Store.Exception(ex, $"InsertGameRecord 写入失败 (gameId={r.GameId})");
        }
    }

    /// <summary>获取最近 N 条游戏记录（按开始时间倒序）。</summary>
    public async Task<List<GameRecord>> GetRecentGamesAsync(int limit = 20)
    {
        var result = new List<GameRecord>();
        if (_conn is null || _disposed) return result;
        try
        {
            await using var cmd = _conn.CreateCommand();
            // SQLite takes the bare columns (id, duration, score, preset) from the row holding
            // MAX(started_at), so each game_id appears once with its latest session; with sessions
            // of game A at t1 and later t2, only t2's row comes back, and LIMIT counts games, not
            // sessions.
            cmd.CommandText = @"SELECT id, game_id, game_title, MAX(started_at) as started_at,
       duration_sec, max_score, preset_name
FROM game_records
GROUP BY game_id
ORDER BY started_at DESC
LIMIT @lim";
            cmd.Parameters.AddWithValue("@lim", limit);
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // RoundtripKind restores the DateTime kind recorded in the "O" string when it was
                // inserted.
                result.Add(new GameRecord
                {
                    Id          = reader.GetInt64(0),
                    GameId      = reader.GetString(1),
                    GameTitle   = reader.GetString(2),
                    StartedAt   = DateTime.Parse(reader.GetString(3), null,
                                      System.Globalization.DateTimeStyles.RoundtripKind),
                    DurationSec = reader.GetInt32(4),
                    MaxScore    = reader.IsDBNull(5) ? null : reader.GetInt32(5),
                    PresetName  = reader.IsDBNull(6) ? null : reader.GetString(6),
                });
            }
        }
        catch (Exception ex)
        {
            // Rows read before the failure stay in the list, so the result can be partial or
            // empty.
            CubitBarLogger.Store.Exception(ex, "GetRecentGames 读取失败");
        }
        return result;
    }

    /// <summary>清除全部游戏历史记录。</summary>
    public async Task ClearGameHistoryAsync()
    {
        if (_conn is null || _disposed) return;
        try
        {
            // DELETE empties the table but leaves the AUTOINCREMENT counter, so new ids continue
            // past the old ones.
            await ExecAsync("DELETE FROM game_records;");
            CubitBarLogger.Store.Info("游戏历史记录已清除");
        }
        catch (Exception ex)
        {
            CubitBarLogger.Store.Exception(ex, "ClearGameHistory 失败");
        }
    }

    // ═══════════════════════════════════════════════
    //  收藏操作
    // ═══════════════════════════════════════════════

    /// <summary>添加收藏（已存在则忽略，不会重复写入）。</summary>
    public async Task AddFavoriteAsync(FavoriteItem f)
    {
        if (_conn is null || _disposed) return;
        try
        {
            await using var cmd = _conn.CreateCommand();
            // On a duplicate (item_type, item_id) the existing row, with its title, time and
            // notes, is kept unchanged, and the debug log below is still written.
            cmd.CommandText = @"INSERT OR IGNORE INTO favorites (item_type, item_id, title, added_at, notes)
VALUES (@type, @iid, @title, @at, @notes)";
            cmd.Parameters.AddWithValue("@type",  f.ItemType);
            cmd.Parameters.AddWithValue("@iid",   f.ItemId);
            cmd.Parameters.AddWithValue("@title", f.Title);
            cmd.Parameters.AddWithValue("@at",    f.AddedAt.ToString("O"));
            cmd.Parameters.AddWithValue("@notes", f.Notes as object ?? DBNull.Value);
            await cmd.ExecuteNonQueryAsync();
            CubitBarLogger.Store.Debug($"收藏写入: {f.ItemType}/{f.ItemId} \"{f.Title}\"");
        }
        catch (Exception ex)
        {
            CubitBarLogger.Store.Exception(ex, $"AddFavorite 写入失败 ({f.ItemType}/{f.ItemId})");
        }
    }

    /// <summary>按类型和 ID 取消收藏。</summary>
    public async Task RemoveFavoriteAsync(string itemType, string itemId)
    {
        if (_conn is null || _disposed) return;
        try
        {
            await using var cmd = _conn.CreateCommand();
            // Deleting a pair that is not stored affects no rows and is not an error.
            cmd.CommandText = "DELETE FROM favorites WHERE item_type=@type AND item_id=@iid";
            cmd.Parameters.AddWithValue("@type", itemType);
            cmd.Parameters.AddWithValue("@iid",  itemId);
            await cmd.ExecuteNonQueryAsync();
            CubitBarLogger.Store.Debug($"收藏删除: {itemType}/{itemId}");
        }
        catch (Exception ex)
        {
            CubitBarLogger.Store.Exception(ex, "RemoveFavorite 失败");
        }
    }

    /// <summary>判断指定条目是否已收藏。</summary>
    public async Task<bool> IsFavoriteAsync(string itemType, string itemId)
    {
        if (_conn is null || _disposed) return false;
        try
        {
            await using var cmd = _conn.CreateCommand();
            cmd.CommandText = "SELECT COUNT(1) FROM favorites WHERE item_type=@type AND item_id=@iid";
            cmd.Parameters.AddWithValue("@type", itemType);
            cmd.Parameters.AddWithValue("@iid",  itemId);
            // COUNT(1) comes back as Int64; because of the UNIQUE constraint it is 0 or 1.
            return (long)(await cmd.ExecuteScalarAsync() ?? 0L) > 0;
        }
        catch { return false; }
    }

    /// <summary>获取收藏列表（传入 null 获取全部类型）。</summary>
    public async Task<List<FavoriteItem>> GetFavoritesAsync(string? itemType = null)
    {
        var result = new List<FavoriteItem>();
        if (_conn is null || _disposed) return result;
        try
        {
            // Only null drops the filter; an empty string still filters, matching rows whose
            // item_type is empty.
            var sql = itemType == null
                ? "SELECT id, item_type, item_id, title, added_at, notes FROM favorites ORDER BY added_at DESC"
                : "SELECT id, item_type, item_id, title, added_at, notes FROM favorites WHERE item_type=@type ORDER BY added_at DESC";
            await using var cmd = _conn.CreateCommand();
            cmd.CommandText = sql;
            if (itemType != null) cmd.Parameters.AddWithValue("@type", itemType);
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                result.Add(new FavoriteItem
                {
                    Id       = reader.GetInt64(0),
                    ItemType = reader.GetString(1),
                    ItemId   = reader.GetString(2),
                    Title    = reader.GetString(3),
                    AddedAt  = DateTime.Parse(reader.GetString(4), null,
                                   System.Globalization.DateTimeStyles.RoundtripKind),
                    Notes    = reader.IsDBNull(5) ? null : reader.GetString(5),
                });
            }
        }
        catch (Exception ex)
        {
            CubitBarLogger.Store.Exception(ex, "GetFavorites 读取失败");
        }
        return result;
    }

    // ═══════════════════════════════════════════════
    //  辅助
    // ═══════════════════════════════════════════════

    /// <summary>将路径中的 AppData 目录替换为 %AppData% 占位符（避免日志暴露用户名）。</summary>
    private static string ShortenPath(string p)
    {
        // Replace is ordinal and case-sensitive, so a path outside this folder or with different
        // casing is returned unchanged.
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        return p.Replace(appData, "%AppData%");
    }

    // ═══════════════════════════════════════════════
    //  IDisposable
    // ═══════════════════════════════════════════════

    public void Dispose()
    {
        // Repeated calls return here, so disposing twice is harmless.
        if (_disposed) return;
        _disposed = true;
        try
        {
            _conn?.Close();
            _conn?.Dispose();
        }
        catch (Exception ex)
        {
            CubitBarLogger.Store.Warning($"SQLite Dispose 时异常: {ex.Message}");
        }
        // Clearing the field makes every later call take its early-return path.
        _conn = null;
        CubitBarLogger.Store.Debug("CubitBarStore 已释放");
    }
}
