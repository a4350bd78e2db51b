/*
 * Keeps eight fixed scene presets in memory, plus user presets and an active preset ID that are
 * saved together as one JSON file in the app data directory. Callers are expected to await
 * EnsureLoadedAsync first. Until it runs, queries see only the built-ins, an empty user list and
 * no active ID. Each write takes one shared semaphore, changes the in-memory file object, flushes
 * it through a temp file and a move, and releases the lock. Only after the release does it raise
 * PresetChanged or ActivePresetChanged. GetById checks built-ins before user presets, so a
 * built-in ID always resolves to the built-in.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using BRINOTRO.TrayTool.Core;
using BRINOTRO.TrayTool.SpryClaw.Infrastructure;

namespace BRINOTRO.TrayTool.TTNet.Social;

/// <summary>
/// 场景预设管理器：统一持有和持久化场景切换参数。
/// v2.0 跨工具共享基础，内置默认预设为中转站已验证值。
/// <para>
/// 内置预设（不可编辑）：日常/派对/工作/睡眠/游戏/陪伴/演出/客厅
/// 用户保存的预设追加在末尾。
/// </para>
/// </summary>
public sealed class ScenePresetStore
{
    private const string Tag      = "[ScenePresetStore]";
    private const string FileName = "scene_presets.json";
    /// <summary>
    /// This cap is checked only when a new ID is added, and a file loaded from disk is not trimmed
    /// to it. With 25 stored presets, every new ID is refused while updates to existing IDs still
    /// succeed.
    /// </summary>
    private const int    MaxUserPresets = 20;

    // ═══════════════════════════════════════════════════════════════
    // 单例
    // ═══════════════════════════════════════════════════════════════
    private static readonly System.Lazy<ScenePresetStore> _instance = new(() => new ScenePresetStore());
    /// <summary>
    /// Lazy with a factory uses its default thread-safe mode, so the private constructor runs once,
    /// on first access.
    /// </summary>
    public static ScenePresetStore Instance => _instance.Value;

    /// <summary>
    /// The built-ins are created once here and are never read from or written to the JSON file.
    /// </summary>
    private ScenePresetStore() { _builtins = BuildBuiltinPresets(); }

    // ═══════════════════════════════════════════════════════════════
    // 事件
    // ═══════════════════════════════════════════════════════════════

    /// <summary>预设库发生变更时触发（新建/更新/删除用户预设）。</summary>
    public event System.EventHandler<PresetChangedEventArgs>? PresetChanged;

    /// <summary>当前激活的预设发生切换时触发。</summary>
    public event System.EventHandler<ActivePresetChangedEventArgs>? ActivePresetChanged;

    // ═══════════════════════════════════════════════════════════════
    // 状态
    // ═══════════════════════════════════════════════════════════════
    private readonly IReadOnlyList<CharacterScenePreset> _builtins;
    /// <summary>
    /// This single permit serializes loading, saving, deleting and activation so that two flushes
    /// never overlap. Queries do not take it.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    /// <summary>
    /// Holds the user presets and the active ID, which is everything that gets persisted. A load
    /// replaces the whole object.
    /// </summary>
    private ScenePresetFile _file = new();
    /// <summary>
    /// This is set only after a load returns normally. If a cancellation or read error propagates,
    /// it stays false and the next EnsureLoadedAsync tries again.
    /// </summary>
    private bool _loaded;

    // ═══════════════════════════════════════════════════════════════
    // 加载
    // ═══════════════════════════════════════════════════════════════

    /// <summary>从磁盘加载用户预设。安全可多次调用（幂等）。</summary>
    public async Task EnsureLoadedAsync(CancellationToken ct = default)
    {
        // Once a load has succeeded, this returns without touching the semaphore.
        if (_loaded) return;
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // This is checked again after the wait, because another caller may have finished
            // loading while this one was queued.
            if (_loaded) return; // double-check
            await LoadFromDiskAsync(ct).ConfigureAwait(false);
            // A parse failure is handled inside LoadFromDiskAsync, so a corrupt file still counts
            // as loaded, with an empty user list.
            _loaded = true;
        }
        finally { _writeLock.Release(); }
    }

    // ═══════════════════════════════════════════════════════════════
    // 查询
    // ═══════════════════════════════════════════════════════════════

    /// <summary>获取所有预设（内置 + 用户）。</summary>
    public IReadOnlyList<CharacterScenePreset> GetAll()
    {
        // Builds a fresh list on each call so callers cannot change the store through it.
        // Built-ins come first in their fixed order, followed by user presets in insertion order.
        // With 3 user presets the result has 11 entries, and the user ones sit at indexes 8 to 10.
        var all = new List<CharacterScenePreset>(_builtins.Count + _file.UserPresets.Count);
        all.AddRange(_builtins);
        all.AddRange(_file.UserPresets);
        return all;
    }

    /// <summary>获取内置（只读）预设列表。</summary>
    public IReadOnlyList<CharacterScenePreset> GetBuiltins() => _builtins;

    /// <summary>获取用户保存的预设列表。</summary>
    public IReadOnlyList<CharacterScenePreset> GetUserPresets() => _file.UserPresets.AsReadOnly();

    /// <summary>根据 ID 查找预设。先查内置，再查用户。</summary>
    public CharacterScenePreset? GetById(string id)
        => _builtins.FirstOrDefault(p => p.Id == id)
        ?? _file.UserPresets.FirstOrDefault(p => p.Id == id);

    /// <summary>当前激活预设 ID。null 表示自由切换（无预设激活）。</summary>
    public string? ActivePresetId => _file.ActivePresetId;

    /// <summary>当前激活预设对象（从库中查找）。若无激活预设则返回 null。</summary>
    public CharacterScenePreset? GetActivePreset()
        => _file.ActivePresetId is null ? null : GetById(_file.ActivePresetId);

    // ═══════════════════════════════════════════════════════════════
    // 写操作
    // ═══════════════════════════════════════════════════════════════

    /// <summary>
    /// 保存用户预设（新建或覆盖）。
    /// 若 ID 已存在则更新；否则追加（超过容量时返回 false）。
    /// 内置预设不可覆盖。
    /// </summary>
    public async Task<bool> SaveUserPresetAsync(CharacterScenePreset preset, CancellationToken ct = default)
    {
        // Only the flag is checked here, not the ID, and this check runs before any lock is taken.
        if (preset.IsBuiltin)
            throw new System.ArgumentException("内置预设不可修改，请先通过 DeepClone() 创建副本。");

        // The lock covers the lookup, the change and the flush together, so two saves of the same
        // new ID cannot both append.
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // The first user preset with an equal Id is the one replaced, and the replacement
            // keeps that preset's position in the list.
            var existing = _file.UserPresets.FindIndex(p => p.Id == preset.Id);
            if (existing >= 0)
            {
                // 更新
                preset.UpdatedAt = System.DateTimeOffset.UtcNow.ToString("O");
                // The stored object is swapped for the incoming one, so its CreatedAt is whatever
                // the caller's object carries. Only UpdatedAt is stamped here.
                _file.UserPresets[existing] = preset;
            }
            else
            {
                // 新建
                if (_file.UserPresets.Count >= MaxUserPresets)
                {
                    // A refusal returns false without flushing and without raising PresetChanged.
                    // The finally block still releases the lock.
                    SpryLogger.Warning(Tag, $"用户预设已达上限 {MaxUserPresets}，无法添加 [{preset.Name}]。");
                    return false;
                }
                // The round-trip "O" format stores the UTC time as an ISO 8601 string. For a new
                // preset, CreatedAt and UpdatedAt are equal.
                preset.CreatedAt = System.DateTimeOffset.UtcNow.ToString("O");
                preset.UpdatedAt = preset.CreatedAt;
                _file.UserPresets.Add(preset);
            }

            // If the flush throws, the exception propagates, the lock is released, no event fires,
            // and the list in memory keeps the change.
            await FlushAsync(ct).ConfigureAwait(false);
        }
        finally { _writeLock.Release(); }

        // The event is raised after the release. SemaphoreSlim is not reentrant, so a handler that
        // calls back into a write method would otherwise block on itself.
        PresetChanged?.Invoke(this, new PresetChangedEventArgs(PresetChangeType.Saved, preset));
        return true;
    }

    /// <summary>删除用户预设。内置预设不可删除。若删除的是激活预设，清空 activeId。</summary>
    public async Task<bool> DeleteUserPresetAsync(string presetId, CancellationToken ct = default)
    {
        // An unknown ID is not an error. It passes this check and leads to a false return below.
        if (_builtins.Any(b => b.Id == presetId))
            throw new System.ArgumentException($"内置预设 [{presetId}] 不可删除。");

        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        CharacterScenePreset? removed;
        try
        {
            var idx = _file.UserPresets.FindIndex(p => p.Id == presetId);
            // Returning from inside the try still runs the finally block, so the lock is released.
            if (idx < 0) return false;
            removed = _file.UserPresets[idx];
            _file.UserPresets.RemoveAt(idx);

            // Clearing the active ID here raises only PresetChanged with Deleted.
            // ActivePresetChanged is not raised for this case.
            if (_file.ActivePresetId == presetId)
                _file.ActivePresetId = null;

            await FlushAsync(ct).ConfigureAwait(false);
        }
        finally { _writeLock.Release(); }

        // removed is always assigned on this path, because the only early exit returns false
        // before reaching here.
        PresetChanged?.Invoke(this, new PresetChangedEventArgs(PresetChangeType.Deleted, removed));
        return true;
    }

    /// <summary>设置当前激活预设。传 null 表示自由切换。触发 ActivePresetChanged 事件。</summary>
    public async Task SetActivePresetAsync(string? presetId, CancellationToken ct = default)
    {
        // The previous preset is captured before the change so the event can report both sides.
        var oldPreset = GetActivePreset();

        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // 验证 presetId 是否存在
            if (presetId is not null && GetById(presetId) is null)
            {
                // An unknown ID leaves the state unchanged, skips the flush and raises no event.
                // Passing null skips this check and clears the active preset.
                SpryLogger.Warning(Tag, $"SetActivePreset: 找不到预设 [{presetId}]，忽略。");
                return;
            }
            // Setting the ID that is already active still flushes and raises the event, with the
            // old and new preset being the same entry.
            _file.ActivePresetId = presetId;
            await FlushAsync(ct).ConfigureAwait(false);
        }
        finally { _writeLock.Release(); }

        // The new preset is looked up after the lock is released, because the event arguments
        // carry the preset object rather than the ID.
        var newPreset = presetId is not null ? GetById(presetId) : null;
        SpryLogger.Instance.Info(Tag, $"激活预设切换: [{oldPreset?.Name ?? "无"}] → [{newPreset?.Name ?? "无"}]");
        ActivePresetChanged?.Invoke(this, new ActivePresetChangedEventArgs(oldPreset, newPreset));
    }

    // ═══════════════════════════════════════════════════════════════
    // 磁盘操作
    // ═══════════════════════════════════════════════════════════════

    private async Task LoadFromDiskAsync(CancellationToken ct)
    {
        // GetFilePath creates the directory even on this read-only path.
        var path = GetFilePath();
        // A missing file is the normal first-run case. It counts as a successful load with no user
        // presets and no active ID.
        if (!File.Exists(path))
        {
            SpryLogger.Instance.Info(Tag, "scene_presets.json 不存在，使用空用户预设列表。");
            _file = new ScenePresetFile();
            return;
        }
        try
        {
            var bytes = await File.ReadAllBytesAsync(path, ct).ConfigureAwait(false);
            // Default serializer options are used here, matching what FlushAsync writes apart from
            // indentation.
            var loaded = JsonSerializer.Deserialize<ScenePresetFile>(bytes);
            // A file containing only the JSON literal null deserializes to null, and that case
            // falls back to an empty file object.
            _file = loaded ?? new ScenePresetFile();
            SpryLogger.Instance.Info(Tag, $"已加载 {_file.UserPresets.Count} 个用户预设，激活: [{_file.ActivePresetId ?? "无"}]");
        }
        catch (System.Exception ex) when (ex is not System.OperationCanceledException
                                          and not IOException
                                          and not System.UnauthorizedAccessException)
        {
            // A parse error is logged and swallowed. The store then starts with no user presets
            // and no active ID instead of failing. Cancellation and read errors propagate, so the
            // store stays unloaded and a later call retries.
            SpryLogger.Instance.Error(Tag, $"加载 scene_presets.json 失败: {ex.Message}，使用空列表。");
            _file = new ScenePresetFile();
        }
    }

    /// <summary>原子写入（.tmp + rename）。</summary>
    private async Task FlushAsync(CancellationToken ct)
    {
        var path = GetFilePath();
        var tmpPath = $"{path}.tmp";

        // The whole file object is serialized each time, active ID included, so every write
        // rewrites the file in full.
        var json  = JsonSerializer.SerializeToUtf8Bytes(_file, new JsonSerializerOptions { WriteIndented = true });
        // The new content goes to a sibling .tmp file first, so a failed write leaves the previous
        // JSON untouched. Any leftover .tmp file is overwritten by the next flush.
        await File.WriteAllBytesAsync(tmpPath, json, ct).ConfigureAwait(false);
        // The move with overwrite replaces the target file in a single step instead of truncating
        // it and rewriting it in place.
        File.Move(tmpPath, path, overwrite: true);
    }

    private static string GetFilePath()
    {
        var dir = Constants.AppDataDir;
        // CreateDirectory does nothing if the directory already exists, so calling it on every
        // access is harmless.
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, FileName);
    }

    // ═══════════════════════════════════════════════════════════════
    // 内置预设定义（中转站已验证 8 个场景）
    // ═══════════════════════════════════════════════════════════════

    /// <summary>内置预设的固定 ID 常量（跨工具稳定引用）。</summary>
    public static class BuiltinIds
    {
        /// <summary>
        /// These fixed IDs give other code a stable way to refer to a built-in. GetById and
        /// DeleteUserPresetAsync match against them.
        /// </summary>
        public const string Daily       = "00000000-bb01-0000-0000-000000000001";
        public const string Party       = "00000000-bb01-0000-0000-000000000002";
        public const string Work        = "00000000-bb01-0000-0000-000000000003";
        public const string Sleep       = "00000000-bb01-0000-0000-000000000004";
        public const string Game        = "00000000-bb01-0000-0000-000000000005";
        public const string Companion   = "00000000-bb01-0000-0000-000000000006";
        public const string Performance = "00000000-bb01-0000-0000-000000000007";
        public const string Lounge      = "00000000-bb01-0000-0000-000000000008";
    }

    /// <summary>
    /// Eight presets in a fixed order, which is also their order in GetAll. Each one sets IsBuiltin
    /// to true, the flag SaveUserPresetAsync refuses. In every one of them the Positions and Moods
    /// arrays have the same length: 2, 4, 2, 2, 2, 2, 3 and 4.
    /// </summary>
    private static IReadOnlyList<CharacterScenePreset> BuildBuiltinPresets() =>
    new CharacterScenePreset[]
    {
        // ── 1. 日常模式 ─────────────────────────────────────────
        new CharacterScenePreset
        {
            // Fields not set in these initializers keep their type defaults. The built-ins set no
            // CreatedAt or UpdatedAt.
            Id = BuiltinIds.Daily, Name = "日常模式", IconKey = "☀",
            Description = "平常使用。角色分散在各自屏幕，互不干扰，低频随机互动。",
            IsBuiltin = true,
            Environment = new EnvironmentPreset
            {
                TimeOfDay = "auto", WeatherEffect = "none", AmbientIntensity = 0.7f, LightColorTemp = 4000
            },
            Positions =
            [
                new PositionSlotPreset { ScreenIndex = -1, NormX = 0.85f, NormY = 1.0f, FacingDirection = "auto", ScaleFactor = 1.0f },
                new PositionSlotPreset { ScreenIndex = -1, NormX = 0.15f, NormY = 1.0f, FacingDirection = "auto", ScaleFactor = 1.0f }
            ],
            Moods =
            [
                new MoodSlotPreset { BaseEmotion = "idle", EmotionIntensity = 0.4f, ReactionBias = "calm" },
                new MoodSlotPreset { BaseEmotion = "idle", EmotionIntensity = 0.4f, ReactionBias = "calm" }
            ],
            Interaction = new InteractionModePreset
            {
                InteractionFrequency = "low", AutoTriggerEnabled = true,
                ProximityThreshold = 0.3f, CooldownMultiplier = 1.0f
            }
        },

        // ── 2. 派对模式 ─────────────────────────────────────────
        new CharacterScenePreset
        {
            Id = BuiltinIds.Party, Name = "派对模式", IconKey = "🎉",
            Description = "庆祝/里程碑场景。所有角色聚集主屏幕并肩，高频互动，兴奋情绪。",
            IsBuiltin = true,
            Environment = new EnvironmentPreset
            {
                TimeOfDay = "evening", WeatherEffect = "stars", AmbientIntensity = 0.9f, LightColorTemp = 3200
            },
            Positions =
            [
                new PositionSlotPreset { ScreenIndex = 0, NormX = 0.40f, NormY = 1.0f, FacingDirection = "right", ScaleFactor = 1.1f },
                new PositionSlotPreset { ScreenIndex = 0, NormX = 0.60f, NormY = 1.0f, FacingDirection = "left",  ScaleFactor = 1.1f },
                new PositionSlotPreset { ScreenIndex = 0, NormX = 0.50f, NormY = 1.0f, FacingDirection = "auto",  ScaleFactor = 1.0f },
                new PositionSlotPreset { ScreenIndex = 0, NormX = 0.75f, NormY = 1.0f, FacingDirection = "left",  ScaleFactor = 0.95f }
            ],
            Moods =
            [
                new MoodSlotPreset { BaseEmotion = "excited", EmotionIntensity = 0.85f, ReactionBias = "excited" },
                new MoodSlotPreset { BaseEmotion = "happy",   EmotionIntensity = 0.9f,  ReactionBias = "playful" },
                new MoodSlotPreset { BaseEmotion = "excited", EmotionIntensity = 0.8f,  ReactionBias = "excited" },
                new MoodSlotPreset { BaseEmotion = "happy",   EmotionIntensity = 0.75f, ReactionBias = "playful" }
            ],
            Interaction = new InteractionModePreset
            {
                InteractionFrequency = "high", AutoTriggerEnabled = true,
                ProximityThreshold = 0.2f, CooldownMultiplier = 0.5f
            }
        },

        // ── 3. 工作模式 ─────────────────────────────────────────
        new CharacterScenePreset
        {
            Id = BuiltinIds.Work, Name = "工作模式", IconKey = "💼",
            Description = "专注工作场景。角色缩小至屏幕角落，低存在感，极低互动频率。",
            IsBuiltin = true,
            Environment = new EnvironmentPreset
            {
                TimeOfDay = "auto", WeatherEffect = "none", AmbientIntensity = 0.5f, LightColorTemp = 5500
            },
            Positions =
            [
                new PositionSlotPreset { ScreenIndex = -1, NormX = 0.93f, NormY = 1.0f, FacingDirection = "left",  ScaleFactor = 0.70f },
                new PositionSlotPreset { ScreenIndex = -1, NormX = 0.07f, NormY = 1.0f, FacingDirection = "right", ScaleFactor = 0.70f }
            ],
            Moods =
            [
                new MoodSlotPreset { BaseEmotion = "focused", EmotionIntensity = 0.6f, ReactionBias = "serious" },
                new MoodSlotPreset { BaseEmotion = "focused", EmotionIntensity = 0.6f, ReactionBias = "serious" }
            ],
            Interaction = new InteractionModePreset
            {
                InteractionFrequency = "none", AutoTriggerEnabled = false,
                ProximityThreshold = 0.1f, CooldownMultiplier = 3.0f
            }
        },

        // ── 4. 睡眠模式 ─────────────────────────────────────────
        new CharacterScenePreset
        {
            Id = BuiltinIds.Sleep, Name = "睡眠模式", IconKey = "🌙",
            Description = "夜间/长时间离开。角色进入睡眠姿态，各自角落，完全静默。",
            IsBuiltin = true,
            Environment = new EnvironmentPreset
            {
                TimeOfDay = "night", WeatherEffect = "stars", AmbientIntensity = 0.2f, LightColorTemp = 2700
            },
            Positions =
            [
                new PositionSlotPreset { ScreenIndex = -1, NormX = 0.88f, NormY = 1.0f, FacingDirection = "left",  ScaleFactor = 0.85f },
                new PositionSlotPreset { ScreenIndex = -1, NormX = 0.12f, NormY = 1.0f, FacingDirection = "right", ScaleFactor = 0.85f }
            ],
            Moods =
            [
                new MoodSlotPreset { BaseEmotion = "sleepy", EmotionIntensity = 1.0f, ReactionBias = "calm" },
                new MoodSlotPreset { BaseEmotion = "sleepy", EmotionIntensity = 1.0f, ReactionBias = "calm" }
            ],
            Interaction = new InteractionModePreset
            {
                InteractionFrequency = "none", AutoTriggerEnabled = false,
                ProximityThreshold = 0.05f, CooldownMultiplier = 5.0f
            }
        },

        // ── 5. 游戏模式 ─────────────────────────────────────────
        new CharacterScenePreset
        {
            Id = BuiltinIds.Game, Name = "游戏模式", IconKey = "🎮",
            Description = "玩游戏时。角色移至屏幕非中心旁观，好奇兴奋，中频游戏话题互动。",
            IsBuiltin = true,
            Environment = new EnvironmentPreset
            {
                TimeOfDay = "auto", WeatherEffect = "none", AmbientIntensity = 0.6f, LightColorTemp = 4500
            },
            Positions =
            [
                new PositionSlotPreset { ScreenIndex = -1, NormX = 0.12f, NormY = 0.88f, FacingDirection = "right", ScaleFactor = 0.90f },
                new PositionSlotPreset { ScreenIndex = -1, NormX = 0.88f, NormY = 0.88f, FacingDirection = "left",  ScaleFactor = 0.90f }
            ],
            Moods =
            [
                new MoodSlotPreset { BaseEmotion = "excited", EmotionIntensity = 0.7f,  ReactionBias = "excited" },
                new MoodSlotPreset { BaseEmotion = "playful", EmotionIntensity = 0.65f, ReactionBias = "playful" }
            ],
            Interaction = new InteractionModePreset
            {
                InteractionFrequency = "medium", AutoTriggerEnabled = true,
                ProximityThreshold = 0.25f, CooldownMultiplier = 1.2f
            }
        },

        // ── 6. 陪伴模式 ─────────────────────────────────────────
        new CharacterScenePreset
        {
            Id = BuiltinIds.Companion, Name = "陪伴模式", IconKey = "💫",
            Description = "单角色贴身陪伴。主角色靠近工作区，其余角色退至角落，主动关心用户。",
            IsBuiltin = true,
            Environment = new EnvironmentPreset
            {
                TimeOfDay = "auto", WeatherEffect = "none", AmbientIntensity = 0.65f, LightColorTemp = 3800
            },
            Positions =
            [
                new PositionSlotPreset { ScreenIndex = 0,  NormX = 0.70f, NormY = 1.0f, FacingDirection = "left", ScaleFactor = 1.05f },
                new PositionSlotPreset { ScreenIndex = -1, NormX = 0.92f, NormY = 1.0f, FacingDirection = "left", ScaleFactor = 0.65f }
            ],
            Moods =
            [
                new MoodSlotPreset { BaseEmotion = "tender", EmotionIntensity = 0.75f, ReactionBias = "tender" },
                new MoodSlotPreset { BaseEmotion = "idle",   EmotionIntensity = 0.3f,  ReactionBias = "calm" }
            ],
            Interaction = new InteractionModePreset
            {
                InteractionFrequency = "medium", AutoTriggerEnabled = true,
                ProximityThreshold = 0.35f, CooldownMultiplier = 0.8f
            }
        },

        // ── 7. 演出模式 ─────────────────────────────────────────
        new CharacterScenePreset
        {
            Id = BuiltinIds.Performance, Name = "演出模式", IconKey = "🎭",
            Description = "展示/直播场景。角色在指定区域按编排序列表演，需预先配置演出脚本。",
            IsBuiltin = true,
            Environment = new EnvironmentPreset
            {
                TimeOfDay = "evening", WeatherEffect = "none", AmbientIntensity = 1.0f, LightColorTemp = 3600
            },
            Positions =
            [
                new PositionSlotPreset { ScreenIndex = 0, NormX = 0.35f, NormY = 1.0f, FacingDirection = "right", ScaleFactor = 1.2f },
                new PositionSlotPreset { ScreenIndex = 0, NormX = 0.65f, NormY = 1.0f, FacingDirection = "left",  ScaleFactor = 1.2f },
                new PositionSlotPreset { ScreenIndex = 0, NormX = 0.50f, NormY = 1.0f, FacingDirection = "auto",  ScaleFactor = 1.15f }
            ],
            Moods =
            [
                new MoodSlotPreset { BaseEmotion = "playful", EmotionIntensity = 0.9f,  ReactionBias = "excited" },
                new MoodSlotPreset { BaseEmotion = "happy",   EmotionIntensity = 0.85f, ReactionBias = "playful" },
                new MoodSlotPreset { BaseEmotion = "excited", EmotionIntensity = 0.88f, ReactionBias = "excited" }
            ],
            Interaction = new InteractionModePreset
            {
                InteractionFrequency = "high", AutoTriggerEnabled = false,
                ProximityThreshold = 0.2f, CooldownMultiplier = 0.3f
            }
        },

        // ── 8. 客厅模式 ─────────────────────────────────────────
        new CharacterScenePreset
        {
            Id = BuiltinIds.Lounge, Name = "客厅模式", IconKey = "🛋",
            Description = "所有角色聚集到最大尺寸屏幕，欢快社交氛围。FMates 跨账号互动预留场景。",
            IsBuiltin = true,
            Environment = new EnvironmentPreset
            {
                TimeOfDay = "evening", WeatherEffect = "none", AmbientIntensity = 0.85f, LightColorTemp = 3400
            },
            Positions =
            [
                new PositionSlotPreset { ScreenIndex = 0, NormX = 0.30f, NormY = 1.0f, FacingDirection = "right", ScaleFactor = 1.10f },
                new PositionSlotPreset { ScreenIndex = 0, NormX = 0.55f, NormY = 1.0f, FacingDirection = "auto",  ScaleFactor = 1.10f },
                new PositionSlotPreset { ScreenIndex = 0, NormX = 0.70f, NormY = 1.0f, FacingDirection = "left",  ScaleFactor = 1.00f },
                new PositionSlotPreset { ScreenIndex = 0, NormX = 0.42f, NormY = 1.0f, FacingDirection = "auto",  ScaleFactor = 1.05f }
            ],
            Moods =
            [
                new MoodSlotPreset { BaseEmotion = "happy",   EmotionIntensity = 0.80f, ReactionBias = "playful" },
                new MoodSlotPreset { BaseEmotion = "excited", EmotionIntensity = 0.75f, ReactionBias = "excited" },
                new MoodSlotPreset { BaseEmotion = "playful", EmotionIntensity = 0.78f, ReactionBias = "playful" },
                new MoodSlotPreset { BaseEmotion = "happy",   EmotionIntensity = 0.72f, ReactionBias = "tender" }
            ],
            Interaction = new InteractionModePreset
            {
                InteractionFrequency = "high", AutoTriggerEnabled = true,
                ProximityThreshold = 0.2f, CooldownMultiplier = 0.6f
            }
        }
    };
}

// ═══════════════════════════════════════════════════════════════════
// 事件参数类型
// ═══════════════════════════════════════════════════════════════════

/// <summary>预设库变更事件参数。</summary>
public sealed class PresetChangedEventArgs : System.EventArgs
{
    /// <summary>
    /// For Saved this is the object that was stored. For Deleted it is the object just removed from
    /// the list.
    /// </summary>
    public PresetChangeType ChangeType { get; }
    public CharacterScenePreset Preset { get; }
    public PresetChangedEventArgs(PresetChangeType changeType, CharacterScenePreset preset)
    { ChangeType = changeType; Preset = preset; }
}

/// <summary>激活预设切换事件参数。</summary>
public sealed class ActivePresetChangedEventArgs : System.EventArgs
{
    /// <summary>
    /// This is null when no preset was active. It is also null when the stored active ID matches no
    /// preset, because GetById returns null for such an ID.
    /// </summary>
    public CharacterScenePreset? OldPreset { get; }
    /// <summary>
    /// This is null when the active preset was cleared by passing null to SetActivePresetAsync.
    /// </summary>
    public CharacterScenePreset? NewPreset { get; }
    public ActivePresetChangedEventArgs(CharacterScenePreset? old, CharacterScenePreset? @new)
    { OldPreset = old; NewPreset = @new; }
}
