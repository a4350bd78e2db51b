using System;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using BRINOTRO.TrayTool.SpryClaw.Infrastructure;

namespace BRINOTRO.TrayTool.TTNet.Config;

/// <summary>
/// Thread-safe persistent store for <see cref="TTNetConfig"/>.
/// Path: %APPDATA%\BRINOTRO\TrayTool\ttnet_config.json
///
///   - Async SemaphoreSlim for read/write serialisation
///   - Atomic write: write to .tmp then File.Move(overwrite) to prevent partial writes
///   - First-run auto-creates file with new TTID + machine name
///   - Graceful degradation: bad JSON → attempt partial recovery → if failed, regenerate minimal config
///   - Schema migration on version upgrade (v1.0 → v1.1 adds new fields with defaults)
///
/// ConfigChanged event: raised after every successful UpdateAsync write.
///       Subscribers can push the new state to active P2P connections (e.g. SyncChannel).
/// </summary>
public sealed class TTNetConfigStore
{
    /// <summary>
    /// Lazy gives one store per process, so every caller shares one lock and one cached config; a
    /// second instance would write the same file without coordination.
    /// </summary>
    private static readonly Lazy<TTNetConfigStore> _instance = new(() => new TTNetConfigStore());

    /// <summary>
    /// Shared by load, save, clone and recovery, so changing these options changes the file format
    /// and what older files still parse.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented               = true,
        DefaultIgnoreCondition      = JsonIgnoreCondition.WhenWritingNull,
    };

    private const string Tag             = "[TTNetConfigStore]";
    private const string FileName        = "ttnet_config.json";
    /// <summary>
    /// MigrateAsync's final step stamps this value, so raising it without adding a step marks old
    /// files current without upgrading them.
    /// </summary>
    private const string CurrentVersion  = "2.3";   // bumped for SignalHub config migration

    /// <summary>
    /// Raised after every successful <see cref="UpdateAsync"/> write.
    /// Subscribers receive a JSON round-trip snapshot of the new config.
    /// </summary>
    public event EventHandler<TTNetConfig>? ConfigChanged;

    /// <summary>
    /// SemaphoreSlim is not re-entrant: code that holds it must never call a public method, since
    /// each of them waits on it again.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);
    private          TTNetConfig? _config;
    private          bool         _loaded;
    /// <summary>
    /// Set only by a load (EnsureLoadedAsync or ReloadAsync), so every write path assumes a load has
    /// already happened.
    /// </summary>
    private          string       _filePath = string.Empty;

    private TTNetConfigStore() { }

    /// <summary>Singleton instance.</summary>
    public static TTNetConfigStore Instance => _instance.Value;

    // ── Public API ────────────────────────────────────────────────────────────

    /// <summary>
    /// Returns a snapshot of the current config (JSON round-trip copy).
    /// Loads from file on first call, creating defaults if the file does not exist.
    /// </summary>
    public async Task<TTNetConfig> GetAsync(CancellationToken ct = default)
    {
        // Loading takes and releases the lock itself, so it must finish before this method waits
        // on the same lock.
        await EnsureLoadedAsync(ct).ConfigureAwait(false);
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Callers get a copy, so edits to the returned object never reach the store;
            // UpdateAsync is the only way to persist.
            return DeepClone(_config!);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Updates and persists the configuration.
    /// The <paramref name="update"/> action receives the live config object and may mutate it freely.
    /// After a successful write, <see cref="ConfigChanged"/> is raised so active connections can react.
    /// </summary>
    public async Task UpdateAsync(Action<TTNetConfig> update, CancellationToken ct = default)
    {
        await EnsureLoadedAsync(ct).ConfigureAwait(false);
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        TTNetConfig? snapshot = null;
        try
        {
            // A throw here or in the write below leaves no snapshot and no event, but the
            // in-memory change made before the throw stays in memory.
            update(_config!);
            await WriteToFileAsync(_config!, ct).ConfigureAwait(false);
            // The copy is taken under the lock so listeners see exactly what was written, not
            // later edits.
            snapshot = DeepClone(_config!);
        }
        finally
        {
            _lock.Release();
        }

        // Raise event outside the lock to avoid re-entrance deadlocks
        if (snapshot != null)
            ConfigChanged?.Invoke(this, snapshot);
    }

    /// <summary>
    /// Sets a user-defined alias for a specific trusted node by TTID.
    /// No restart required. Empty string clears the alias.
    /// </summary>
    public async Task SetNodeAliasAsync(string ttid, string alias, CancellationToken ct = default)
    {
        // An unknown ttid or a null node list changes nothing, yet the file is still rewritten and
        // ConfigChanged still fires.
        await UpdateAsync(cfg =>
        {
            var meta = cfg.TrustedNodes?.FirstOrDefault(n => n.Ttid == ttid);
            if (meta != null) meta.Alias = alias;
        }, ct).ConfigureAwait(false);

        SpryLogger.Instance.Debug(Tag, $"Alias set for {SafeShort(ttid)}…: \"{alias}\"");
    }

    /// <summary>
    /// Reloads config from disk, discarding in-memory state.
    /// </summary>
    public async Task ReloadAsync(CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            _filePath = GetFilePath();
            var fresh = await LoadOrCreateAsync(ct).ConfigureAwait(false);
            _config   = fresh;
            _loaded   = true;
        }
        finally
        {
            _lock.Release();
        }
    }

    // ── Private helpers ───────────────────────────────────────────────────────

    private async Task EnsureLoadedAsync(CancellationToken ct)
    {
        // Unlocked fast path; the check is repeated under the lock so two first callers load only
        // once.
        if (_loaded) return;
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_loaded) return;
            _filePath = GetFilePath();
            // Runs with the lock held, so LoadOrCreateAsync and everything it calls must never
            // touch the lock.
            _config   = await LoadOrCreateAsync(ct).ConfigureAwait(false);
            _loaded   = true;
        }
        finally
        {
            _lock.Release();
        }
    }

    private async Task<TTNetConfig> LoadOrCreateAsync(CancellationToken ct)
    {
        if (File.Exists(_filePath))
        {
            SpryLogger.Instance.Info(Tag, "Loading TTNet config from " + _filePath);
            try
            {
                var json = await File.ReadAllTextAsync(_filePath, ct).ConfigureAwait(false);
                // A file holding the JSON literal null deserializes to null and falls back to
                // defaults here, with no new TTID generated before migration.
                var cfg  = JsonSerializer.Deserialize<TTNetConfig>(json, JsonOpts) ?? new TTNetConfig();
                // Migration runs before the range checks, so values a migration step sets are
                // clamped too.
                await MigrateAsync(cfg, ct).ConfigureAwait(false);
                // ── Authority 配置保护：反序列化后强制 Clamp 关键值域 ──
                cfg.Pro?.Authority?.ValidateAndRepair();
                // ── Cohort/Health/ConnExt 配置保护 ──
                cfg.Pro?.Cohort?.ValidateAndRepair();
                // Every Pro section is re-validated on each load, not only during migration, so
                // hand-edited files are also clamped.
                cfg.Pro?.Health?.ValidateAndRepair();
                cfg.Pro?.ConnExt?.ValidateAndRepair();
                cfg.Pro?.Aqc?.ValidateAndRepair();
                cfg.Pro?.SignalHub?.ValidateAndRepair();
                return cfg;
            }
            catch (Exception ex) when (ex is not OperationCanceledException && ex is not IOException
                                       && ex is not UnauthorizedAccessException)
            {
                SpryLogger.Instance.Error(Tag, "TTNet config parse failed, attempting partial recovery: " + ex.Message);
                // Recovery must read the file before the move below renames it away.
                var recovered = TryPartialRecover(_filePath);
                // The UTC timestamp to the second keeps earlier corrupt backups; two failures in
                // the same second would collide and the move would be skipped.
                var corruptBak = _filePath + $".corrupt.{DateTime.UtcNow:yyyyMMddHHmmss}";
                // A failed backup move is ignored; the rewrite that follows then overwrites the
                // damaged file.
                try { File.Move(_filePath, corruptBak); } catch { }

                if (recovered != null)
                {
                    SpryLogger.Warning(Tag,
                        $"Partial recovery succeeded. TTID={SafeShort(recovered.LocalTtid)}… " +
                        $"TrustedNodes={recovered.TrustedNodes?.Count ?? 0}");
                    await MigrateAsync(recovered, ct).ConfigureAwait(false);
                    // Recovered configs may also have out-of-range Authority values — enforce
                    recovered.Pro?.Authority?.ValidateAndRepair();
                    recovered.Pro?.Cohort?.ValidateAndRepair();
                    recovered.Pro?.Health?.ValidateAndRepair();
                    recovered.Pro?.ConnExt?.ValidateAndRepair();
                    recovered.Pro?.Aqc?.ValidateAndRepair();
                    recovered.Pro?.SignalHub?.ValidateAndRepair();
                    // Written right away so the next start loads clean JSON instead of recovering
                    // again.
                    await WriteToFileAsync(recovered, ct).ConfigureAwait(false);
                    return recovered;
                }

                SpryLogger.Warning(Tag, "Partial recovery failed, creating fresh config.");
            }
        }
        else
        {
            SpryLogger.Instance.Info(Tag, "TTNet config not found, creating defaults.");
        }

        // Reached both when no file exists and when recovery fails, so a damaged unrecoverable
        // file yields a new TTID and empties the trusted list.
        var newCfg = new TTNetConfig
        {
            ConfigVersion = CurrentVersion,
            LocalTtid   = Guid.NewGuid().ToString(),
            DisplayName = Environment.MachineName,
        };
        await WriteToFileAsync(newCfg, ct).ConfigureAwait(false);
        SpryLogger.Instance.Info(Tag, "TTNet config created. TTID=" + SafeShort(newCfg.LocalTtid) + "…");
        return newCfg;
    }

    private async Task MigrateAsync(TTNetConfig cfg, CancellationToken ct)
    {
        // Migration writes only when something changed, so a current file is not rewritten on
        // every load.
        bool changed = false;

        // Always ensure TTID and display name are populated
        if (string.IsNullOrWhiteSpace(cfg.LocalTtid))
        {
            cfg.LocalTtid = Guid.NewGuid().ToString();
            SpryLogger.Warning(Tag, "TTNet TTID was missing, generated new: " + SafeShort(cfg.LocalTtid) + "…");
            changed = true;
        }
        if (string.IsNullOrWhiteSpace(cfg.DisplayName))
        {
            cfg.DisplayName = Environment.MachineName;
            changed = true;
        }

        // v1.0 → v1.1 migration: set explicit defaults on new fields
        if (cfg.ConfigVersion == "1.0")
        {
            cfg.Advanced.NotifyNewPeerDiscovery   = false;
            cfg.Advanced.NotifyPeerOffline         = true;
            cfg.Advanced.HealthAlertCooldownSec    = 300;
            cfg.Discovery.ProbeManualPeersOnAdd    = true;
            cfg.Discovery.ManualPeerProbeRetries   = 3;
            cfg.ConfigVersion = "1.1";
            SpryLogger.Instance.Info(Tag, "TTNet config migrated v1.0 → v1.1 (Sprint 8 fields).");
            changed = true;
        }

        // v1.1 → v1.2 migration: add TTNet_Plus [Pro] fields.
        // New fields are all [Pro]-only and carry safe defaults — no user fields removed.
        // Setting ConfigVersion here ensures subsequent loads skip re-migration.
        if (cfg.ConfigVersion == "1.1")
        {
            cfg.ConfigVersion = "1.2";
            SpryLogger.Instance.Info(Tag, "TTNet config migrated v1.1 → v1.2 (Sprint 9 TTNet_Plus fields).");
            changed = true;
        }

        // v1.2 → v2.0 migration: feature flag overhaul.
        // AutoTrustLanPeers moved from [Pro] → [Basic] (always on).
        // NotifyPeerOffline default corrected to false; HealthAlertCooldownSec corrected to -1.
        if (cfg.ConfigVersion == "1.2")
        {
            cfg.Security.AutoTrustLanPeers       = true;   // Basic: always on
            cfg.Advanced.NotifyPeerOffline        = false;  // fix: was incorrectly defaulting true
            cfg.Advanced.HealthAlertCooldownSec   = -1;     // fix: was incorrectly defaulting 300
            cfg.ConfigVersion = "2.0";
            SpryLogger.Instance.Info(Tag, "TTNet config migrated v1.2 → v2.0 (AutoTrustLanPeers + silent-background defaults).");
            changed = true;
        }

        // v2.0 → v2.1 migration: add Relay layer config nodes + Authority ValidateAndRepair.
        // All new fields are [Pro]-only with safe defaults — no user fields overwritten.
        if (cfg.ConfigVersion == "2.0")
        {
            cfg.Pro.Authority.ValidateAndRepair();
            cfg.ConfigVersion = "2.1";
            SpryLogger.Instance.Info(Tag, "TTNet config migrated v2.0 → v2.1 (Relay layer config + Authority validate).");
            changed = true;
        }

        // v2.1 → v2.2 migration: add Cohort/Health/ConnExt/AQC config nodes.
        // All new fields have safe defaults — no user fields overwritten.
        if (cfg.ConfigVersion == "2.1")
        {
            cfg.Pro.Cohort.ValidateAndRepair();
            cfg.Pro.Health.ValidateAndRepair();
            cfg.Pro.ConnExt.ValidateAndRepair();
            cfg.Pro.Aqc.ValidateAndRepair();
            cfg.ConfigVersion = "2.2";
            SpryLogger.Instance.Info(Tag, "TTNet config migrated v2.1 → v2.2 (S04: Cohort/Health/ConnExt/AQC config nodes).");
            changed = true;
        }

        // v2.2 → v2.3 migration: add SignalHub config node.
        // All new fields have safe defaults — no user fields overwritten.
        // Also migrates Mode=Disabled → Mode=Dynamic (权位系统已启用).
        if (cfg.ConfigVersion == "2.2")
        {
            cfg.Pro.SignalHub.ValidateAndRepair();
            cfg.ConfigVersion = CurrentVersion;
            SpryLogger.Instance.Info(Tag, "TTNet config migrated v2.2 → v2.3 (S05: SignalHub config node).");
            changed = true;
        }

        // Version migration
        if (cfg.ConfigVersion != CurrentVersion)
        {
            SpryLogger.Instance.Info(Tag, $"TTNet config version migrated: {cfg.ConfigVersion} → {CurrentVersion}");
            cfg.ConfigVersion = CurrentVersion;
            changed = true;
        }

        // Mode=Disabled migration → Dynamic (权位系统已启用)
        if (cfg.Pro.Authority.Mode == AuthorityMode.Disabled)
        {
            cfg.Pro.Authority.Mode = AuthorityMode.Dynamic;
            SpryLogger.Instance.Info(Tag, "TTNet config: Authority.Mode=Disabled → Dynamic (权位系统已启用).");
            changed = true;
        }

        if (changed) await WriteToFileAsync(cfg, ct).ConfigureAwait(false);
    }

    private async Task WriteToFileAsync(TTNetConfig cfg, CancellationToken ct)
    {
        EnsureDirectory();
        // Writing to a temp file and then moving it over the target means a crash mid-write leaves
        // the old file whole.
        var tmp = _filePath + ".tmp";
        try
        {
            var json = JsonSerializer.Serialize(cfg, JsonOpts);
            await File.WriteAllTextAsync(tmp, json, ct).ConfigureAwait(false);
            File.Move(tmp, _filePath, overwrite: true);
            SpryLogger.Instance.Debug(Tag, "TTNet config saved.");
        }
        catch (Exception ex)
        {
            SpryLogger.Instance.Error(Tag, "Failed to save TTNet config: " + ex.Message);
            // The temp file is removed on failure, and the exception is rethrown so UpdateAsync
            // raises no event.
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
            throw;
        }
    }

    private static string GetFilePath()
    {
        return Path.Combine(
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "BRINOTRO", "TrayTool"),
            FileName);
    }

    private void EnsureDirectory()
    {
        var dir = Path.GetDirectoryName(_filePath);
        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            Directory.CreateDirectory(dir);
    }

    /// <summary>
    /// A deep copy by JSON round trip; members the serializer skips
    /// are not copied.
    /// </summary>
    private static TTNetConfig DeepClone(TTNetConfig src)
    {
        return JsonSerializer.Deserialize<TTNetConfig>(
            JsonSerializer.Serialize(src, JsonOpts), JsonOpts) ?? new TTNetConfig();
    }

    private static TTNetConfig? TryPartialRecover(string filePath)
    {
        string? raw = null;
        // Reads synchronously because this runs on the load path while the store's lock is held.
        try { raw = File.ReadAllText(filePath); } catch { return null; }
        if (string.IsNullOrWhiteSpace(raw)) return null;

        // Try direct deserialization with lenient options
        try
        {
            // Second attempt: the strict parse failed, so this tolerates trailing commas and
            // comments.
            var lenient = new JsonSerializerOptions(JsonOpts)
            {
                AllowTrailingCommas        = true,
                ReadCommentHandling        = JsonCommentHandling.Skip,
                PropertyNameCaseInsensitive = true,
            };
            var cfg = JsonSerializer.Deserialize<TTNetConfig>(raw, lenient);
            if (cfg != null) return cfg;
        }
        catch { }

        // Scan for TrustedNodes by parsing as JsonDocument
        try
        {
            // Last attempt: keeps only identity, trusted nodes and sync, and leaves all other
            // sections at their defaults.
            using var doc = JsonDocument.Parse(raw, new JsonDocumentOptions
            {
                AllowTrailingCommas = true,
                CommentHandling     = JsonCommentHandling.Skip,
            });
            var root = doc.RootElement;
            var cfg  = new TTNetConfig();

            // The keys are matched in camelCase and case-sensitively, so a file saved with other
            // casing recovers none of these fields.
            if (root.TryGetProperty("localTtid",     out var jTtid)     && jTtid.ValueKind     == JsonValueKind.String) cfg.LocalTtid     = jTtid.GetString()     ?? cfg.LocalTtid;
            if (root.TryGetProperty("displayName",   out var jName)     && jName.ValueKind     == JsonValueKind.String) cfg.DisplayName   = jName.GetString()     ?? cfg.DisplayName;
            if (root.TryGetProperty("configVersion", out var jVer)      && jVer.ValueKind      == JsonValueKind.String) cfg.ConfigVersion = jVer.GetString()      ?? cfg.ConfigVersion;

            if (root.TryGetProperty("trustedNodes", out var jNodes) && jNodes.ValueKind == JsonValueKind.Array)
            {
                cfg.TrustedNodes = new System.Collections.Generic.List<TrustedNodeMeta>();
                foreach (var node in jNodes.EnumerateArray())
                {
                    try
                    {
                        // Each node is parsed on its own, so one damaged entry drops only that
                        // entry; entries without a Ttid are discarded.
                        var meta = JsonSerializer.Deserialize<TrustedNodeMeta>(node.GetRawText(), JsonOpts);
                        if (meta != null && !string.IsNullOrWhiteSpace(meta.Ttid))
                            cfg.TrustedNodes.Add(meta);
                    }
                    catch { }
                }
            }

            if (root.TryGetProperty("sync", out var jSync))
            {
                try { cfg.Sync = JsonSerializer.Deserialize<TTNetSyncConfig>(jSync.GetRawText(), JsonOpts) ?? cfg.Sync; }
                catch { }
            }

            return cfg;
        }
        catch { return null; }
    }

    /// <summary>
    /// Logs only the first 8 characters; shorter values are logged whole.
    /// </summary>
    private static string SafeShort(string ttid)
        => ttid.Length >= 8 ? ttid[..8] : ttid;
}
