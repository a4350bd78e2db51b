/*
 * Keeps tray settings in step with the other members of a cohort. The service collects the local
 * resolution preset, hotkeys, click-through flag and character display values into a key/value map
 * and sends it through TTParamSyncBus. It also applies remote delta and full param events to the
 * local config. Start subscribes to the event bus and sends an initial broadcast, and Stop drops
 * the subscriptions. Incoming values pass through ShouldAcceptOverride, then IsRelevantKey and,
 * under the "majority" policy, PassesMajorityVote, before ApplyParam writes them and calls the
 * host-supplied Apply callbacks. The config is saved once per batch when a persisted value
 * changed, and the Notify methods send single local changes outward.
 */
using BRINOTRO.TrayTool.Config;
using BRINOTRO.TrayTool.Core;
using static BRINOTRO.TrayTool.Core.Constants;
using BRINOTRO.TrayTool.SpryClaw.Infrastructure;
using BRINOTRO.TrayTool.TTNet.Events;
using BRINOTRO.TrayTool.TTNet.Facade;
using System.Linq;

namespace BRINOTRO.TrayTool.TTNet.Sync;

public sealed class TTNetCohortParamSyncService : IDisposable
{
    private const string Tag = "[CohortParamSync]";

    /// <summary>
    /// These strings are the wire keys. IsRelevantKey and ApplyParam match hotkey and character
    /// keys by their "tray.hotkeys." and "tray.char." prefixes, so a new key must keep that prefix
    /// and also get a case in ApplyHotkeyToConfig or ApplyCharacterDisplayParam.
    /// </summary>
    public const string KeyResolution    = "tray.resolution";
    public const string KeyHkBossKey     = "tray.hotkeys.bossKey";
    public const string KeyHkMuteKey     = "tray.hotkeys.muteKey";
    public const string KeyHkNextSkinKey = "tray.hotkeys.nextSkinKey";
    public const string KeyHkEmoHappyKey = "tray.hotkeys.emoHappyKey";
    public const string KeyHkEmoThinkKey = "tray.hotkeys.emoThinkKey";
    public const string KeyHkSettingsKey = "tray.hotkeys.settingsKey";
    public const string KeyHkPassThrough = "tray.hotkeys.passThroughKey";
    public const string KeyHkVoiceControl= "tray.hotkeys.voiceControlKey";
    public const string KeyClickThrough  = "tray.clickThrough";

    public const string KeyCharScale      = "tray.char.scale";
    public const string KeyCharOffsetX    = "tray.char.offsetX";
    public const string KeyCharOffsetY    = "tray.char.offsetY";
    public const string KeyCharMouseFollow= "tray.char.mouseFollowMode";

    /// <summary>
    /// The constructor is private, so this lazily built instance is the only one, and every caller
    /// shares its subscriptions and vote table.
    /// </summary>
    private static readonly Lazy<TTNetCohortParamSyncService> _inst = new(() => new TTNetCohortParamSyncService());
    public static TTNetCohortParamSyncService Instance => _inst.Value;

    /// <summary>
    /// Receives a preset index that has already been range-checked against ResolutionPresets and
    /// stored in AppState.
    /// </summary>
    public Action<int>? ApplyResolutionPreset { get; set; }

    /// <summary>
    /// Returning false rejects the remote hotkey, and then neither the config nor the save is
    /// touched. When this is null, hotkeys are written with no check.
    /// </summary>
    public Func<string, string, bool>? ApplyHotkeyOverride { get; set; }

    public Action<bool>? ApplyClickThrough { get; set; }

    /// <summary>
    /// Receives a one-entry dictionary for each character key that was applied, not the whole
    /// batch.
    /// </summary>
    public Action<Dictionary<string, object>>? ApplyCharacterDisplay { get; set; }

    private readonly List<IDisposable> _subs = new();
    private bool _started;
    private bool _disposed;

    // ── Majority vote tracking (for SyncPolicy = "majority") ────────────
    // Key: param name, Value: (valueString → set of contributing TTIDs)
    private readonly Dictionary<string, Dictionary<string, HashSet<string>>> _majorityVotes = new();
    /// <summary>
    /// Every read and write of _majorityVotes happens inside a lock on this object. Stop does not
    /// clear the table, so votes gathered before a Stop still count after a later Start.
    /// </summary>
    private readonly object _voteLock = new();

    private TTNetCohortParamSyncService() { }

    public void Start()
    {
        // Repeated calls while started do nothing; after Stop, a new Start subscribes again and
        // broadcasts again.
        if (_started) return;
        _started = true;

        // Subscribe to param-sync events
        _subs.Add(TTNetEventBus.Instance.Subscribe<ParamSyncDeltaReceivedEvent>(OnDeltaReceived));
        _subs.Add(TTNetEventBus.Instance.Subscribe<ParamSyncFullReceivedEvent>(OnFullReceived));

        // Also listen for member-joined events to re-broadcast our current state
        // so newly joined members get our latest params.
        _subs.Add(TTNetEventBus.Instance.Subscribe<CohortMemberJoinedEvent>(OnMemberJoined));

        SpryLogger.Instance.Info(Tag, "Started. Listening for Cohort param sync events.");

        // Broadcast initial state so other members can see our current values
        Task.Run(BroadcastLocalParamsAsync);
    }

    public void Stop()
    {
        if (!_started) return;
        _started = false;
        // Disposing the subscriptions is what stops the handlers, and clearing the list keeps a
        // later Start from disposing them twice.
        foreach (var sub in _subs) sub.Dispose();
        _subs.Clear();
        SpryLogger.Instance.Info(Tag, "Stopped.");
    }

    // ── Outgoing: broadcast local params to Cohort ───────────────────────
    private Task BroadcastLocalParamsAsync()
    {
        // The body runs synchronously and always returns a completed task. Task.Run only moves it
        // off the caller's thread, and any exception is logged rather than thrown.
        try
        {
            var cfg = ConfigurationManager.Instance.Current;
            if (!ShouldBroadcast(cfg)) return Task.CompletedTask;

            // The snapshot is empty when every Sync flag is off, or when only resolution syncs and
            // no preset is set; nothing is sent then.
            var snapshot = BuildLocalParamSnapshot(cfg);
            if (snapshot.Count == 0) return Task.CompletedTask;

            TTParamSyncBus.Instance.SetParams(snapshot);
            SpryLogger.Instance.Debug(Tag, $"Local params broadcast: {snapshot.Count} key(s)");
        }
        catch (Exception ex) { SpryLogger.Warning(Tag, "BroadcastLocalParams error: " + ex.Message); }
        return Task.CompletedTask;
    }

    private static Dictionary<string, object> BuildLocalParamSnapshot(TrayConfig cfg)
    {
        var d = new Dictionary<string, object>();
        var sync = cfg.CohortSync;

        if (sync.SyncResolution)
        {
            // A negative index means no preset has been chosen, so no resolution key is included
            // in the snapshot.
            if (BRINOTRO.TrayTool.Core.AppState.Instance.ResolutionPresetIndex >= 0)
                d[KeyResolution] = BRINOTRO.TrayTool.Core.AppState.Instance.ResolutionPresetIndex;
        }

        if (sync.SyncHotkeys)
        {
            var hk = cfg.Hotkeys;
            d[KeyHkBossKey] = hk.BossKey;
            d[KeyHkMuteKey] = hk.MuteKey;
            d[KeyHkNextSkinKey] = hk.NextSkinKey;
            d[KeyHkEmoHappyKey] = hk.EmoHappyKey;
            d[KeyHkEmoThinkKey] = hk.EmoThinkKey;
            d[KeyHkSettingsKey] = hk.SettingsKey;
            d[KeyHkPassThrough] = hk.PassThroughKey;
            d[KeyHkVoiceControl] = hk.VoiceControlKey;
        }

        if (sync.SyncClickThrough)
            d[KeyClickThrough] = cfg.UnityUserSettings.GlobalClickThrough;

        if (sync.SyncCharacterDisplay)
        {
            var uu = cfg.UnityUserSettings;
            d[KeyCharScale]       = uu.CharacterScale;
            d[KeyCharOffsetX]     = uu.CharacterOffsetX;
            d[KeyCharOffsetY]     = uu.CharacterOffsetY;
            d[KeyCharMouseFollow] = uu.MouseFollowMode;
        }

        return d;
    }

    // Re-broadcast when a new member joins (they may have no params yet)
    private void OnMemberJoined(CohortMemberJoinedEvent evt)
    {
        // Only the first eight characters of the id go to the log; a shorter id such as "abc" is
        // logged whole because of Math.Min.
        SpryLogger.Instance.Debug(Tag, $"Member joined Cohort: {evt.Ttid[..Math.Min(8, evt.Ttid.Length)]}… " +
            $"({evt.DisplayName}). Re-broadcasting local params.");
        Task.Run(BroadcastLocalParamsAsync);
    }

    // ── Incoming: apply remote param changes ─────────────────────────────

    private void OnDeltaReceived(ParamSyncDeltaReceivedEvent evt)
    {
        var cfg = ConfigurationManager.Instance.Current;
        // Full and delta events are filtered and applied the same way. A full snapshot therefore
        // only overwrites the keys it carries and never clears absent ones.
        if (!ShouldAcceptOverride(cfg, evt.SrcTtid)) return;
        ApplyDelta(evt.SrcTtid, evt.Delta, cfg);
    }

    private void OnFullReceived(ParamSyncFullReceivedEvent evt)
    {
        var cfg = ConfigurationManager.Instance.Current;
        if (!ShouldAcceptOverride(cfg, evt.SrcTtid)) return;
        ApplyDelta(evt.SrcTtid, evt.Params, cfg);
    }

    // ── Policy helpers ───────────────────────────────────────────────────

    private static bool ShouldBroadcast(TrayConfig cfg)
    {
        // Sending needs only BroadcastLocal and an active cohort. Enabled is not checked here, so
        // a member can send values while refusing incoming ones.
        if (!cfg.CohortSync.BroadcastLocal) return false;
        var ct = TTNetFacade.Instance;
        return ct.IsCohortActive;
    }

    private static bool ShouldAcceptOverride(TrayConfig cfg, string srcTtid)
    {
        if (!cfg.CohortSync.Enabled) return false;
        var ct = TTNetFacade.Instance;
        if (!ct.IsCohortActive) return false;
        // Apply leader-only policy if configured
        if (string.Equals(cfg.CohortSync.SyncPolicy, "leader-only", StringComparison.OrdinalIgnoreCase))
        {
            // Under leader-only, every update is refused while no leader id is known. Otherwise
            // only the leader's id passes, compared ignoring case.
            var leaderTtid = ct.SessionLeaderTtid;
            if (string.IsNullOrEmpty(leaderTtid)) return false;
            return string.Equals(srcTtid, leaderTtid, StringComparison.OrdinalIgnoreCase);
        }
        // "all" and "majority" both accept individual deltas (majority is checked per key in ApplyDelta)
        return true;
    }

    // ── Core apply logic ─────────────────────────────────────────────────

    private void ApplyDelta(string srcTtid, IReadOnlyDictionary<string, object> delta, TrayConfig cfg)
    {
        // An empty batch returns before any vote is recorded or any save happens.
        if (delta.Count == 0) return;
        var sync = cfg.CohortSync;
        bool isMajority = string.Equals(sync.SyncPolicy, "majority", StringComparison.OrdinalIgnoreCase);
        bool changed = false;

        foreach (var (key, value) in delta)
        {
            // Keys whose category flag is off are dropped before voting, so they never add to the
            // vote table.
            if (!IsRelevantKey(key, sync)) continue;
            // In majority mode, only apply if a majority has independently reported this value.
            if (isMajority && !PassesMajorityVote(key, value?.ToString() ?? "", srcTtid, cfg)) continue;
            // The |= keeps applying the rest of the keys after one returns true, and remembers
            // whether any of them needs saving.
            changed |= ApplyParam(key, value, cfg);
        }

        if (changed)
        {
            // Called at most once per batch, and only when some ApplyParam returned true.
            ConfigurationManager.Instance.SaveAsync();
        }
    }

    private bool ApplyParam(string key, object? rawValue, TrayConfig cfg)
    {
        var sync = cfg.CohortSync;

        // Resolution
        if (key == KeyResolution && sync.SyncResolution)
        {
            // An unreadable value converts to -1, which the range check below rejects.
            int preset = ConvertToInt(rawValue);
            if (preset < 0 || preset >= ResolutionPresets.Length)
            {
                SpryLogger.Warning(Tag, $"Ignoring out-of-range resolution preset index={preset}");
                return false;
            }
            // Only the in-memory AppState is updated.
            BRINOTRO.TrayTool.Core.AppState.Instance.ResolutionPresetIndex = preset;
            ApplyResolutionPreset?.Invoke(preset);
            SpryLogger.Instance.Info(Tag, $"[Override] resolution preset → {preset} ({ResolutionPresets[preset].Label})");
            // Returning false means a batch that holds only a resolution change never triggers a
            // config save.
            return false; // not persisted to disk
        }

        // Hotkeys
        if (key.StartsWith("tray.hotkeys.", StringComparison.Ordinal) && sync.SyncHotkeys)
        {
            string valStr = rawValue?.ToString() ?? string.Empty;
            // Empty or blank values are ignored, so a remote member cannot clear a hotkey.
            if (string.IsNullOrWhiteSpace(valStr)) return false;

            // Run conflict detection before committing — abort if it fails
            if (ApplyHotkeyOverride != null)
            {
                bool ok = ApplyHotkeyOverride(key, valStr);
                if (!ok)
                {
                    SpryLogger.Warning(Tag, $"[Override] Hotkey conflict for {key}={valStr}, skipped.");
                    return false; // roll back — don't persist
                }
            }
            // A key with the hotkey prefix but no matching case changes nothing in
            // ApplyHotkeyToConfig, yet this branch still returns true and logs it.
            ApplyHotkeyToConfig(key, valStr, cfg.Hotkeys);
            SpryLogger.Instance.Info(Tag, $"[Override] hotkey {key} → {valStr}");
            return true;
        }

        // ClickThrough
        if (key == KeyClickThrough && sync.SyncClickThrough)
        {
            // Only a bool true or a string that bool.TryParse reads as true gives true, so "True"
            // turns it on while "yes", "1" or null turn it off.
            bool enabled = ConvertToBool(rawValue);
            cfg.UnityUserSettings.GlobalClickThrough = enabled;
            ApplyClickThrough?.Invoke(enabled);
            SpryLogger.Instance.Info(Tag, $"[Override] clickThrough → {enabled}");
            return true;
        }

        // Character display
        if (key.StartsWith("tray.char.", StringComparison.Ordinal) && sync.SyncCharacterDisplay)
        {
            // The dictionary holds the raw value, null included, and is only passed on if the
            // writer below accepted the key.
            var dict = new Dictionary<string, object> { [key] = rawValue! };
            // Unknown "tray.char." keys return false here, so neither the callback nor a save
            // follows.
            bool applied = ApplyCharacterDisplayParam(key, rawValue, cfg.UnityUserSettings);
            if (applied)
            {
                ApplyCharacterDisplay?.Invoke(dict);
                SpryLogger.Instance.Info(Tag, $"[Override] char param {key} → {rawValue}");
            }
            return applied;
        }

        // Reached when the key's category flag is off or the key matches no branch.
        return false;
    }

    // ── Type-safe param writers ───────────────────────────────────────────

    private static void ApplyHotkeyToConfig(string key, string value, Hotkeys hk)
    {
        // Keys with no case leave the Hotkeys object untouched.
        switch (key)
        {
            case KeyHkBossKey:     hk.BossKey = value; break;
            case KeyHkMuteKey:     hk.MuteKey = value; break;
            case KeyHkNextSkinKey: hk.NextSkinKey = value; break;
            case KeyHkEmoHappyKey: hk.EmoHappyKey = value; break;
            case KeyHkEmoThinkKey: hk.EmoThinkKey = value; break;
            case KeyHkSettingsKey: hk.SettingsKey = value; break;
            case KeyHkPassThrough: hk.PassThroughKey = value; break;
            case KeyHkVoiceControl:hk.VoiceControlKey = value; break;
        }
    }

    private static bool ApplyCharacterDisplayParam(string key, object? rawValue, UnityUserSettings uu)
    {
        switch (key)
        {
            // An unreadable scale or offset becomes 0f, and an unreadable mouse-follow mode
            // becomes -1; none of these values is range-checked.
            case KeyCharScale:       uu.CharacterScale  = ConvertToFloat(rawValue); return true;
            case KeyCharOffsetX:     uu.CharacterOffsetX = ConvertToFloat(rawValue); return true;
            case KeyCharOffsetY:     uu.CharacterOffsetY = ConvertToFloat(rawValue); return true;
            case KeyCharMouseFollow: uu.MouseFollowMode  = ConvertToInt(rawValue);   return true;
            default: return false;
        }
    }

    // ── Key matching ─────────────────────────────────────────────────────

    private static bool IsRelevantKey(string key, CohortSyncConfig sync)
    {
        // These prefix rules must match the ones in ApplyParam, or keys would pass this filter and
        // then be ignored, or the reverse.
        if (sync.SyncResolution    && key == KeyResolution)                           return true;
        if (sync.SyncHotkeys       && key.StartsWith("tray.hotkeys.", StringComparison.Ordinal))  return true;
        if (sync.SyncClickThrough  && key == KeyClickThrough)                         return true;
        if (sync.SyncCharacterDisplay && key.StartsWith("tray.char.", StringComparison.Ordinal))  return true;
        return false;
    }

    // ── Type converters ──────────────────────────────────────────────────

    private static int   ConvertToInt(object? v)   => v is int i ? i : v is long l ? (int)l : v is double d ? (int)d : int.TryParse(v?.ToString(), out var r) ? r : -1;
    /// <summary>
    /// ConvertToInt truncates doubles toward zero (2.9 gives 2) and casts longs without a check.
    /// String input is parsed with the current culture, and the int fallback is -1, the float
    /// fallback 0f and the bool fallback false.
    /// </summary>
    private static float ConvertToFloat(object? v)  => v is float f ? f : v is double d ? (float)d : float.TryParse(v?.ToString(), out var f2) ? f2 : 0f;
    private static bool  ConvertToBool(object? v)   => v is bool b ? b : bool.TryParse(v?.ToString(), out var r) && r;

    // ── Majority vote aggregation ─────────────────────────────────────────

    /// <summary>
    /// Records a vote for <paramref name="valueStr"/> from <paramref name="srcTtid"/> and returns true
    /// if the vote count has reached a majority of known Cohort members.
    /// </summary>
    private bool PassesMajorityVote(string key, string valueStr, string srcTtid, TrayConfig cfg)
    {
        int totalMembers;
        // If the member count cannot be read, this assumes a two-member cohort, so a value
        // needs the one remote sender to pass.
        try { totalMembers = TTNetFacade.Instance.GetCohortMemberCount(); }
        catch { totalMembers = 2; } // conservative fallback

        // Strict majority of the remote members, since the local member never votes here. For
        // example, 5 members need 3 votes, 4 members need 2, and the fallback of 2 needs 1.
        int majorityThreshold = ((totalMembers - 1) / 2) + 1;

        lock (_voteLock)
        {
            // Votes are kept per key, then per value (ignoring case), as a set of sender ids, so a
            // repeat from the same sender adds nothing. For example, with 3 members the threshold
            // is ((3-1)/2)+1 = 2, so two different senders must report the same value.
            if (!_majorityVotes.TryGetValue(key, out var byValue))
                _majorityVotes[key] = byValue = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);

            if (!byValue.TryGetValue(valueStr, out var voters))
                byValue[valueStr] = voters = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            voters.Add(srcTtid);

            // On success the whole key is removed, including votes for competing values, so the
            // next change to that key starts counting from zero.
            if (voters.Count >= majorityThreshold)
            {
                // Majority reached — clear accumulated votes and accept
                _majorityVotes.Remove(key);
                SpryLogger.Instance.Debug(Tag, $"Majority vote passed for {key}={valueStr} ({voters.Count}/{totalMembers})");
                return true;
            }

            SpryLogger.Instance.Debug(Tag, $"Majority vote pending for {key}={valueStr} ({voters.Count}/{majorityThreshold} needed)");
            return false;
        }
    }

    // ── Outgoing API (called by settings UI when user makes a change) ─────

    /// <summary>Call when the user changes the resolution preset in settings (only if broadcastLocal).</summary>
    public void NotifyResolutionChanged(int presetIndex)
    {
        // Each Notify method sends only when ShouldBroadcast passes and its own category flag is
        // set. Here the AppState index is also updated only in that case, and it is not
        // range-checked.
        var cfg = ConfigurationManager.Instance.Current;
        if (!ShouldBroadcast(cfg)) return;
        if (!cfg.CohortSync.SyncResolution) return;
        BRINOTRO.TrayTool.Core.AppState.Instance.ResolutionPresetIndex = presetIndex;
        TTParamSyncBus.Instance.SetParam(KeyResolution, presetIndex);
        SpryLogger.Instance.Debug(Tag, $"Broadcast resolution preset={presetIndex}");
    }

    /// <summary>Call when the user changes any hotkey (only if broadcastLocal + syncHotkeys).</summary>
    public void NotifyHotkeysChanged(Hotkeys hk)
    {
        var cfg = ConfigurationManager.Instance.Current;
        if (!ShouldBroadcast(cfg)) return;
        if (!cfg.CohortSync.SyncHotkeys) return;
        // All eight hotkeys are sent whatever one changed, and receivers apply each of them
        // separately.
        var delta = new Dictionary<string, object>
        {
            [KeyHkBossKey] = hk.BossKey,
            [KeyHkMuteKey] = hk.MuteKey,
            [KeyHkNextSkinKey] = hk.NextSkinKey,
            [KeyHkEmoHappyKey] = hk.EmoHappyKey,
            [KeyHkEmoThinkKey] = hk.EmoThinkKey,
            [KeyHkSettingsKey] = hk.SettingsKey,
            [KeyHkPassThrough] = hk.PassThroughKey,
            [KeyHkVoiceControl] = hk.VoiceControlKey
        };
        TTParamSyncBus.Instance.SetParams(delta);
        SpryLogger.Instance.Debug(Tag, "Broadcast hotkeys.");
    }

    /// <summary>Call when the user toggles click-through mode.</summary>
    public void NotifyClickThroughChanged(bool enabled)
    {
        var cfg = ConfigurationManager.Instance.Current;
        if (!ShouldBroadcast(cfg)) return;
        if (!cfg.CohortSync.SyncClickThrough) return;
        // Sends a single key, so receivers see a one-entry delta.
        TTParamSyncBus.Instance.SetParam(KeyClickThrough, enabled);
        SpryLogger.Instance.Debug(Tag, $"Broadcast clickThrough={enabled}");
    }

    /// <summary>Call when the user changes character scale, offset or mouse-follow.</summary>
    public void NotifyCharacterDisplayChanged(UnityUserSettings uu)
    {
        var cfg = ConfigurationManager.Instance.Current;
        if (!ShouldBroadcast(cfg)) return;
        if (!cfg.CohortSync.SyncCharacterDisplay) return;
        // All four character values are sent together, so a receiver applies and saves each one.
        var d = new Dictionary<string, object>
        {
            [KeyCharScale]       = uu.CharacterScale,
            [KeyCharOffsetX]     = uu.CharacterOffsetX,
            [KeyCharOffsetY]     = uu.CharacterOffsetY,
            [KeyCharMouseFollow] = uu.MouseFollowMode,
        };
        TTParamSyncBus.Instance.SetParams(d);
        SpryLogger.Instance.Debug(Tag, "Broadcast character display params.");
    }

    public void Dispose()
    {
        // A second call does nothing; otherwise Stop releases the subscriptions.
        if (_disposed) return;
        _disposed = true;
        Stop();
        SpryLogger.Instance.Info(Tag, "Disposed.");
    }
}
