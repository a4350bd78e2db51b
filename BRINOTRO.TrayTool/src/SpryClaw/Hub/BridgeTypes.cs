using System.Text.Json;
using BRINOTRO.TrayTool.SpryClaw.Infrastructure;

namespace BRINOTRO.TrayTool.SpryClaw.Hub;

/// <summary>
/// Each flag is its own bit so flags can be combined. A new one would take 16.
/// </summary>
[Flags]
public enum MessageTransformFlags
{
    None = 0,
    PrefixSourceLabel = 1,
    TruncateLength = 2,
    StripMarkdown = 4,
    CollapseCodeBlock = 8,
}

public enum BridgeDirection { OneWay, Bidirectional }

/// <summary>A relay rule: messages of a source instance/session are forwarded to a target instance.</summary>
public sealed class BridgeRule
{
    /// <summary>
    /// The counters change only through Interlocked, so concurrent relays never lose an increment.
    /// Reads are plain.
    /// </summary>
    private int _relayed, _errors;
    /// <summary>
    /// The default id is the first 8 hex characters of a fresh GUID.
    /// </summary>
    public string RuleId { get; set; } = Guid.NewGuid().ToString("N")[..8];
    public string Label { get; set; } = string.Empty;
    /// <summary>Null matches every source instance ("primary" is the main one).</summary>
    public string? SourceInstanceId { get; set; }
    /// <summary>Regex on the source session key; null matches all.</summary>
    public string? SessionKeyPattern { get; set; }
    public string TargetInstanceId { get; set; } = string.Empty;
    /// <summary>Null keeps the source session key.</summary>
    public string? TargetSessionKey { get; set; }
    public BridgeDirection Direction { get; set; }
    public bool UserMessagesOnly { get; set; }
    public bool IsEnabled { get; set; } = true;
    public MessageTransformFlags Transform { get; set; }
    public int MaxForwardLength { get; set; } = 2000;
    public long? LastRelayedAt { get; set; }
    public int RelayedCount => _relayed;
    public int ErrorCount => _errors;

    public void IncrementRelayed() => Interlocked.Increment(ref _relayed);
    public void IncrementError() => Interlocked.Increment(ref _errors);

    public bool IsValid(out string reason)
    {
        // Checks run in order and the first failure wins. Equal source and target are rejected
        // only when TargetSessionKey is null, because keeping the source key would relay into the
        // same session. A null source matches every instance and is not compared here.
        reason = string.IsNullOrWhiteSpace(TargetInstanceId) ? "目标实例不能为空"
            : SourceInstanceId == TargetInstanceId && TargetSessionKey is null ? "源实例与目标实例相同会造成回环"
            : !IsValidPattern(SessionKeyPattern) ? "会话匹配正则无效"
            : string.Empty;
        // An empty reason means the rule is valid.
        return reason.Length == 0;
    }

    private static bool IsValidPattern(string? p)
    {
        if (string.IsNullOrEmpty(p)) return true;
        // The regex is built only to test that it parses. A null or empty pattern is accepted as
        // match-all.
        try { _ = new System.Text.RegularExpressions.Regex(p); return true; }
        catch (ArgumentException) { return false; }
    }
}

/// <summary>One relay attempt, kept in the bridge's recent log.</summary>
public sealed class BridgeRelayLog
{
    /// <summary>
    /// Recorded in UTC.
    /// </summary>
    public DateTime Timestamp { get; init; } = DateTime.UtcNow;
    public string RuleId { get; init; } = string.Empty;
    public string RuleLabel { get; init; } = string.Empty;
    public string SourceInstance { get; init; } = string.Empty;
    public string SourceSession { get; init; } = string.Empty;
    public string TargetInstance { get; init; } = string.Empty;
    public string TargetSession { get; init; } = string.Empty;
    public string MessagePreview { get; init; } = string.Empty;
    public bool Success { get; init; }
    public string? ErrorMessage { get; init; }
}

/// <summary>Saved connection profiles (%AppData%/BRINOTRO/oc_profiles.json).</summary>
public sealed class OcProfileStore
{
    public static OcProfileStore Instance { get; } = new();
    private readonly SemaphoreSlim _lock = new(1, 1);
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };
    internal string FilePath { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BRINOTRO", "oc_profiles.json");

    public event EventHandler? ProfilesChanged;

    public async Task<IReadOnlyList<OcConnectionProfile>> GetAllAsync()
    {
        var root = await LoadAsync().ConfigureAwait(false);
        // Sorted by SortOrder ascending, then most recently used first. The caller gets a new
        // list.
        return root.Profiles.OrderBy(p => p.SortOrder).ThenByDescending(p => p.LastUsedAt).ToList();
    }

    /// <summary>
    /// This is an upsert by Id: any existing entry is removed and the profile is appended at the
    /// end. UpdatedAt is stamped on the caller's object.
    /// </summary>
    public Task SaveAsync(OcConnectionProfile profile) => MutateAsync(r =>
    {
        profile.UpdatedAt = DateTime.UtcNow;
        r.Profiles.RemoveAll(p => p.Id == profile.Id);
        r.Profiles.Add(profile);
    });

    public Task DeleteAsync(string id) => MutateAsync(r => r.Profiles.RemoveAll(p => p.Id == id));

    public Task RecordUseAsync(string id) => MutateAsync(r =>
    {
        var p = r.Profiles.FirstOrDefault(x => x.Id == id);
        // An unknown id changes nothing, but the file is still rewritten and ProfilesChanged still
        // fires.
        if (p is null) return;
        p.UseCount++;
        p.LastUsedAt = DateTime.UtcNow;
    });

    /// <summary>
    /// A missing, unreadable or unparsable file yields an empty root. The next mutation then writes
    /// that empty root plus its one change over the file.
    /// </summary>
    private async Task<ProfileStoreRoot> LoadAsync()
    {
        try
        {
            if (!File.Exists(FilePath)) return new ProfileStoreRoot();
            await using var fs = File.OpenRead(FilePath);
            return await JsonSerializer.DeserializeAsync<ProfileStoreRoot>(fs).ConfigureAwait(false) ?? new ProfileStoreRoot();
        }
        catch (Exception ex)
        {
            SpryLogger.Instance.Warn("[ProfileStore]", $"读取失败: {ex.Message}");
            return new ProfileStoreRoot();
        }
    }

    private async Task MutateAsync(Action<ProfileStoreRoot> change)
    {
        // The lock serializes the whole read-modify-write so concurrent saves do not drop each
        // other's changes. GetAllAsync reads without it.
        await _lock.WaitAsync().ConfigureAwait(false);
        try
        {
            var root = await LoadAsync().ConfigureAwait(false);
            change(root);
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            await File.WriteAllTextAsync(FilePath, JsonSerializer.Serialize(root, JsonOpts)).ConfigureAwait(false);
        }
        finally { _lock.Release(); }
        // Raised after the lock is released, so handlers may call back into the store without
        // blocking on the non-reentrant semaphore. If the write throws, the event never fires.
        ProfilesChanged?.Invoke(this, EventArgs.Empty);
    }
}
