using System.Collections.Concurrent;
using System.Text.Json;
using BRINOTRO.TrayTool.Core;
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.Bridge.Web;

/// <summary>
/// 个人信息档案仓库（FormMate 填表、ProfileExporter 导入导出）。
/// 全部档案与活跃档案 ID 存于 AppDataDir/WebCompanion/profiles.json（原子替换写入）。
/// </summary>
public sealed class ProfileCardStore
{
    private static readonly Lazy<ProfileCardStore> _lazy = new(() => new ProfileCardStore());
    public static ProfileCardStore Instance => _lazy.Value;

    private sealed class StoreFile
    {
        public string? ActiveProfileId { get; set; }
        public List<ProfileCard> Profiles { get; set; } = new();
    }

    private readonly ConcurrentDictionary<string, ProfileCard> _profiles = new(StringComparer.Ordinal);
    private readonly SemaphoreSlim _fileLock = new(1, 1);
    private string _filePath = Path.Combine(Constants.AppDataDir, "WebCompanion", "profiles.json");
    private string? _activeId;

    private ProfileCardStore() { }

    public bool IsInitialized { get; private set; }
    public int ProfileCount => _profiles.Count;

    /// <summary>活跃档案；未设置时取最早的一份。</summary>
    public ProfileCard? ActiveProfile
        => (_activeId != null && _profiles.TryGetValue(_activeId, out var p)) ? p
           : _profiles.Values.OrderBy(x => x.UpdatedAt).FirstOrDefault();

    /// <summary>从磁盘加载档案；filePath 仅供指定存储位置（默认 AppDataDir）。</summary>
    public async Task InitializeAsync(CancellationToken ct = default, string? filePath = null)
    {
        // Replaces all in-memory state from disk. A missing file gives an empty store.
        if (filePath != null) _filePath = filePath;
        _profiles.Clear();
        _activeId = null;
        if (File.Exists(_filePath))
        {
            try
            {
                // Corrupt JSON is logged and leaves an empty store, still reported as initialized.
                // The next save then rewrites the file from that empty state.
                var data = JsonSerializer.Deserialize<StoreFile>(await File.ReadAllTextAsync(_filePath, ct), JsonOptions.Default);
                // If the file holds duplicate ids, the later entry wins.
                foreach (var p in data?.Profiles ?? new()) _profiles[p.ProfileId] = p;
                _activeId = data?.ActiveProfileId;
            }
            catch (JsonException ex) { Logger.Warning("[ProfileCardStore] 档案文件损坏，已忽略：" + ex.Message); }
        }
        IsInitialized = true;
        Logger.Info($"[ProfileCardStore] 已加载 {_profiles.Count} 个档案");
    }

    public ProfileCard? GetProfile(string? profileId)
        => profileId != null && _profiles.TryGetValue(profileId, out var p) ? p : null;

    /// <summary>按名称（忽略大小写）或 ID 查找。</summary>
    public ProfileCard? FindProfileByName(string? name)
        => string.IsNullOrWhiteSpace(name) ? null
           : _profiles.Values.FirstOrDefault(p => string.Equals(p.ProfileName, name.Trim(), StringComparison.OrdinalIgnoreCase))
             ?? GetProfile(name.Trim());

    public Task<List<ProfileCard>> GetAllProfilesAsync(CancellationToken ct = default)
        => Task.FromResult(_profiles.Values.OrderBy(p => p.ProfileName, StringComparer.Ordinal).ToList());

    public async Task<ProfileCard> CreateProfileAsync(string profileName, CancellationToken ct = default)
    {
        var card = new ProfileCard { ProfileName = profileName };
        await SaveProfileAsync(card, ct);
        return card;
    }

    public async Task SaveProfileAsync(ProfileCard profile, CancellationToken ct = default)
    {
        // Every save stamps UpdatedAt, which also changes the card's place in the ActiveProfile
        // fallback order.
        profile.UpdatedAt = DateTime.UtcNow;
        _profiles[profile.ProfileId] = profile;
        // Writes the whole store, not just this card.
        await PersistAsync(ct);
    }

    public async Task<bool> DeleteProfileAsync(string profileId, CancellationToken ct = default)
    {
        if (!_profiles.TryRemove(profileId, out _)) return false;
        // Deleting the active card clears the id, so ActiveProfile falls back to the card with the
        // earliest UpdatedAt.
        if (_activeId == profileId) _activeId = null;
        await PersistAsync(ct);
        return true;
    }

    public async Task<bool> SetActiveProfileAsync(string profileId, CancellationToken ct = default)
    {
        if (!_profiles.ContainsKey(profileId)) return false;
        _activeId = profileId;
        await PersistAsync(ct);
        return true;
    }

    /// <summary>档案的非空字段拍平为 key→value（分组字段用 camelCase 名，自定义字段原名）。</summary>
    public static Dictionary<string, string> Flatten(ProfileCard profile)
    {
        // Keys are case-insensitive, and section property names become camelCase, so PhoneNumber
        // becomes phoneNumber and lines up with FormMate's rule names. Only string properties with
        // text are kept.
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var section in new object[] { profile.Basic, profile.Contact, profile.Address, profile.Professional })
            foreach (var prop in section.GetType().GetProperties())
                if (prop.GetValue(section) is string v && !string.IsNullOrWhiteSpace(v))
                    result[JsonNamingPolicy.CamelCase.ConvertName(prop.Name)] = v;
        // Custom fields are added last, so a custom key equal to a section key overwrites that
        // value.
        foreach (var (k, v) in profile.CustomFields)
            if (!string.IsNullOrWhiteSpace(v)) result[k] = v;
        return result;
    }

    private async Task PersistAsync(CancellationToken ct)
    {
        // Only one writer runs at a time, so two saves never write the same .tmp file at once.
        await _fileLock.WaitAsync(ct);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
            var json = JsonSerializer.Serialize(new StoreFile { ActiveProfileId = _activeId, Profiles = _profiles.Values.ToList() }, JsonOptions.Default);
            var tmp = _filePath + ".tmp";
            // Writes a temp file and then replaces the target, so the file on disk always holds
            // either the old or the new full content.
            await File.WriteAllTextAsync(tmp, json, ct);
            File.Move(tmp, _filePath, overwrite: true);
        }
        finally { _fileLock.Release(); }
    }
}
