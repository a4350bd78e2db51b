using Microsoft.Data.Sqlite;

namespace BRINOTRO.TrayTool.Bridge.Tutorial;

/// <summary>教程进度记录（断点续传）。</summary>
public sealed record TutorialProgressRecord(
    string TutorialId, int LastCompletedStep, int TotalSteps, bool IsCompleted, int AffectionDelta, DateTime UpdatedAt);

/// <summary>教程进度持久化：与主记忆库同一 SQLite 文件中的 tutorial_progress 表（每个教程一行）。</summary>
public sealed class TutorialProgressStore
{
    /// <summary>
    /// Process-wide singleton. InitializeAsync must run before any read or write, otherwise
    /// OpenAsync throws.
    /// </summary>
    private static readonly Lazy<TutorialProgressStore> _lazy = new(() => new TutorialProgressStore());
    public static TutorialProgressStore Instance => _lazy.Value;
    private TutorialProgressStore() { }

    private string? _connectionString;

    /// <summary>
    /// Creates the table only if it is absent and keeps existing rows. Calling it again only
    /// replaces the connection string.
    /// </summary>
    public async Task InitializeAsync(string dbPath, CancellationToken ct = default)
    {
        var dir = Path.GetDirectoryName(dbPath);
        // A bare file name has no directory part, so nothing is created and the file is resolved
        // against the working directory.
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        _connectionString = new SqliteConnectionStringBuilder { DataSource = dbPath, Mode = SqliteOpenMode.ReadWriteCreate }.ToString();
        await using var conn = await OpenAsync(ct);
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS tutorial_progress (
                tutorial_id         TEXT NOT NULL PRIMARY KEY,
                last_completed_step INTEGER NOT NULL DEFAULT 0,
                total_steps         INTEGER NOT NULL DEFAULT 0,
                is_completed        INTEGER NOT NULL DEFAULT 0,
                affection_delta     INTEGER NOT NULL DEFAULT 0,
                updated_at          TEXT NOT NULL
            );
            """;
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Upsert keyed by tutorial id. A second save replaces every column of the row, including
    /// affection_delta, rather than adding to it.
    /// </summary>
    public async Task SaveProgressAsync(string tutorialId, int lastCompletedStep, int totalSteps, bool isCompleted,
        int affectionDelta, CancellationToken ct = default)
    {
        await using var conn = await OpenAsync(ct);
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            INSERT INTO tutorial_progress (tutorial_id, last_completed_step, total_steps, is_completed, affection_delta, updated_at)
            VALUES ($id, $step, $total, $done, $aff, $at)
            ON CONFLICT(tutorial_id) DO UPDATE SET
                last_completed_step = excluded.last_completed_step, total_steps = excluded.total_steps,
                is_completed = excluded.is_completed, affection_delta = excluded.affection_delta, updated_at = excluded.updated_at
            """;
        cmd.Parameters.AddWithValue("$id", tutorialId);
        cmd.Parameters.AddWithValue("$step", lastCompletedStep);
        cmd.Parameters.AddWithValue("$total", totalSteps);
        cmd.Parameters.AddWithValue("$done", isCompleted ? 1 : 0);
        cmd.Parameters.AddWithValue("$aff", affectionDelta);
        // Round-trip "o" format in UTC, so the text keeps its offset and parses back to the same
        // instant.
        cmd.Parameters.AddWithValue("$at", DateTime.UtcNow.ToString("o"));
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Returns null when this tutorial has never been saved.
    /// </summary>
    public async Task<TutorialProgressRecord?> GetProgressAsync(string tutorialId, CancellationToken ct = default)
    {
        await using var conn = await OpenAsync(ct);
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT last_completed_step, total_steps, is_completed, affection_delta, updated_at FROM tutorial_progress WHERE tutorial_id = $id";
        cmd.Parameters.AddWithValue("$id", tutorialId);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        // Parse turns the trailing Z into local time, and ToUniversalTime restores the stored UTC
        // value.
        return await r.ReadAsync(ct)
            ? new TutorialProgressRecord(tutorialId, r.GetInt32(0), r.GetInt32(1), r.GetInt32(2) == 1, r.GetInt32(3), DateTime.Parse(r.GetString(4)).ToUniversalTime())
            : null;
    }

    private async Task<SqliteConnection> OpenAsync(CancellationToken ct)
    {
        var conn = new SqliteConnection(_connectionString ?? throw new InvalidOperationException("TutorialProgressStore 尚未初始化"));
        await conn.OpenAsync(ct);
        return conn;
    }
}
