/*
 * Loads voice personality profiles from a JSON file under the user's application data folder,
 * keeps them in a case-insensitive index, and pushes the chosen one to VC over IPC. The
 * constructor calls Reload at once, so the index is filled before any Resolve. Reload writes the
 * built-in profiles to disk when the file is missing, reads and parses it, then adds any built-in
 * profile whose Id the file lacks. On any exception it falls back to the built-ins alone. Each
 * Reload builds a fresh dictionary and swaps it into _index in one assignment, and readers take
 * the reference once, so a lookup never sees a half-built index.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using BRINOTRO.TrayTool.Core;
using BRINOTRO.TrayTool.IPC;
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.Voice;

/// <summary>
/// VC 人格加载器。
///
/// 配置文件路径：%APPDATA%/BRINOTRO/vc_personality.json
/// 不存在时自动写入内置默认（brinotro_default + formal + cute + tsundere）。
/// 切换人格时通过 IPC VcPersonalityPush 通知 VC。
/// </summary>
public sealed class VcPersonalityLoader
{
    private const string Tag = "[VcPersonality]";

    /// <summary>
    /// Resolved once per process to ApplicationData\BRINOTRO\vc_personality.json; Reload and
    /// WriteDefaults both use it, and WriteDefaults creates the BRINOTRO folder when it is missing.
    /// </summary>
    private static readonly string ProfilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "BRINOTRO", "vc_personality.json");

    // -------------------------------------------------------------------------
    // 内置默认人格
    // -------------------------------------------------------------------------
    public static readonly IReadOnlyList<VcPersonalityProfile> BuiltInProfiles =
    [
        new VcPersonalityProfile
        {
            // When the file omits an Id from this list, Reload re-adds the object from here.
            // Resolve falls back to whatever entry sits under "brinotro_default", or to this first
            // element if that key is absent. StyleMap keys use the "type:name" form of the
            // built-in rule commands, plus a "default" key.
            Id = "brinotro_default", DisplayName = "BRINOTRO 默认",
            TtsRate = 1.10f, TtsVolume = 0.85f, DefaultStyle = "general",
            StyleMap = new Dictionary<string, string>
            {
                ["emotion:happy"]    = "cheerful",
                ["emotion:sad"]      = "sad",
                ["emotion:angry"]    = "angry",
                ["emotion:think"]    = "serious",
                ["emotion:surprise"] = "excited",
                ["emotion:neutral"]  = "general",
                ["action:wave"]      = "friendly",
                ["action:nod"]       = "general",
                ["action:shake_head"]= "disgruntled",
                ["default"]          = "general",
            },
            PhraseSuffix = "", Enabled = true,
        },
        new VcPersonalityProfile
        {
            Id = "formal", DisplayName = "正式稳重",
            TtsRate = 1.00f, TtsVolume = 0.80f, DefaultStyle = "serious",
            StyleMap = new Dictionary<string, string>
            {
                ["emotion:happy"] = "cheerful",
                ["emotion:angry"] = "disgruntled",
                ["default"]       = "serious",
            },
            PhraseSuffix = "", Enabled = true,
        },
        new VcPersonalityProfile
        {
            Id = "cute", DisplayName = "元气可爱",
            TtsRate = 1.20f, TtsVolume = 0.90f, DefaultStyle = "cheerful",
            StyleMap = new Dictionary<string, string>
            {
                ["emotion:angry"] = "disgruntled",
                ["emotion:sad"]   = "sad",
                ["default"]       = "cheerful",
            },
            PhraseSuffix = "~", Enabled = true,
        },
        new VcPersonalityProfile
        {
            Id = "tsundere", DisplayName = "傲娇",
            TtsRate = 1.10f, TtsVolume = 0.85f, DefaultStyle = "disgruntled",
            StyleMap = new Dictionary<string, string>
            {
                ["emotion:happy"]= "cheerful",
                ["emotion:sad"]  = "sad",
                ["action:nod"]   = "disgruntled",
                ["default"]      = "disgruntled",
            },
            PhraseSuffix = "，才、才不是因为你呢", Enabled = true,
        },
    ];

    /// <summary>
    /// Used for reading: property names match regardless of case, and null properties are left out
    /// when writing.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = false,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Same settings as JsonOpts but with indented output; used only by WriteDefaults.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptsPretty = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    // -------------------------------------------------------------------------
    // 内部状态
    // -------------------------------------------------------------------------
    private readonly IpcClient _ipc;
    /// <summary>
    /// Replaced as a whole by Reload and not changed after it is published; volatile makes a new
    /// dictionary visible to readers on other threads. OrdinalIgnoreCase means "Cute" and "cute"
    /// name the same profile. It starts empty, but the constructor's Reload replaces it.
    /// </summary>
    private volatile IReadOnlyDictionary<string, VcPersonalityProfile> _index =
        new Dictionary<string, VcPersonalityProfile>(StringComparer.OrdinalIgnoreCase);

    public VcPersonalityLoader(IpcClient ipc)
    {
        _ipc = ipc ?? throw new ArgumentNullException(nameof(ipc));
        // Runs before the constructor returns, so once the object exists the index holds at least
        // the built-in profiles, whichever path Reload takes.
        Reload();
    }

    // -------------------------------------------------------------------------
    // 加载 / 重载
    // -------------------------------------------------------------------------
    public void Reload()
    {
        try
        {
            // A missing file leads to WriteDefaults. If writing fails it only logs, and the
            // ReadAllText below then throws, sending control to the catch and its built-in
            // fallback.
            if (!File.Exists(ProfilePath))
            {
                WriteDefaults();
            }

            var json = File.ReadAllText(ProfilePath, Encoding.UTF8);
            // A file containing JSON null deserializes to null and is replaced by an empty root;
            // malformed JSON throws JsonException, which the catch below handles.
            var file = JsonSerializer.Deserialize<VcPersonalityFileRoot>(json, JsonOpts)
                       ?? new VcPersonalityFileRoot();

            var dict = new Dictionary<string, VcPersonalityProfile>(StringComparer.OrdinalIgnoreCase);
            // Later entries overwrite earlier ones with the same Id, ignoring case, so of two
            // "formal" entries the last one wins; entries with a blank Id are dropped.
            foreach (var p in file.Profiles)
            {
                if (!string.IsNullOrWhiteSpace(p.Id))
                    dict[p.Id] = p;
            }

            // 内置默认始终保证存在（防止误删覆盖）
            foreach (var builtin in BuiltInProfiles)
            {
                // Built-ins are added only when missing, so a file entry with a built-in Id
                // replaces that profile; for example, a "cute" entry with TtsRate 1.5 is used
                // instead of the built-in 1.20.
                if (!dict.ContainsKey(builtin.Id))
                    dict[builtin.Id] = builtin;
            }

            // A single reference assignment publishes the finished dictionary, and nothing writes
            // to it afterwards.
            _index = dict;
            Logger.Info($"{Tag} 加载 {dict.Count} 个人格配置（来源：{ProfilePath}）");
        }
        catch (Exception ex)
        {
            // Any failure, including a parse error, discards every profile from the file, not only
            // the bad entry.
            Logger.Warning($"{Tag} 人格配置加载失败，使用内置默认值: {ex.Message}");
            var dict = new Dictionary<string, VcPersonalityProfile>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in BuiltInProfiles) dict[p.Id] = p;
            // This publishes the same way as a successful load, so Resolve always has
            // "brinotro_default" after any Reload.
            _index = dict;
        }
    }

    // -------------------------------------------------------------------------
    // 查询 / 激活
    // -------------------------------------------------------------------------

    /// <summary>根据 ID 查找，未找到返回 brinotro_default。null-safe。</summary>
    public VcPersonalityProfile Resolve(string? profileId)
    {
        // Read once, so both lookups below use the same index even if Reload swaps it in between.
        var idx = _index;
        // A null, empty or whitespace ID skips the lookup and goes straight to the fallback, as
        // does an unknown ID.
        if (!string.IsNullOrWhiteSpace(profileId) && idx.TryGetValue(profileId, out var profile))
            return profile;
        // The fallback uses the in-index version of "brinotro_default", which a user edit may have
        // changed. BuiltInProfiles[0] covers an index that somehow lacks that key.
        return idx.TryGetValue("brinotro_default", out var def) ? def : BuiltInProfiles[0];
    }

    /// <summary>返回所有已启用人格的快照列表</summary>
    public IReadOnlyList<VcPersonalityProfile> GetEnabled()
    {
        // A new list is built on each call, so callers can keep or change it without touching the
        // index.
        var list = new List<VcPersonalityProfile>();
        foreach (var p in _index.Values)
            if (p.Enabled) list.Add(p);
        // Sorted by DisplayName under the current culture. A built-in profile that the file
        // overrides with Enabled=false is left out.
        list.Sort((a, b) => string.Compare(a.DisplayName, b.DisplayName, StringComparison.CurrentCulture));
        return list;
    }

    /// <summary>激活人格：通过 IPC 推送到 VC</summary>
    public void ActivateAndPush(string? profileId)
    {
        // An unknown or blank ID is not an error: the default profile is resolved, logged and
        // pushed in its place.
        var profile = Resolve(profileId);
        Logger.Info($"{Tag} 激活人格 id={profile.Id} name={profile.DisplayName}");

        // Only the five fields set here are filled; StyleMap and PhraseSuffix are not copied into
        // the payload.
        var payload = new VcPersonalityPushPayload
        {
            ProfileId    = profile.Id,
            DisplayName  = profile.DisplayName,
            TtsRate      = profile.TtsRate,
            TtsVolume    = profile.TtsVolume,
            DefaultStyle = profile.DefaultStyle,
        };
        _ipc.Send("vc_personality_push", payload);
    }

    // -------------------------------------------------------------------------
    // 写默认
    // -------------------------------------------------------------------------
    private static void WriteDefaults()
    {
        try
        {
            // ProfilePath is built with Path.Combine from a folder, so it has a directory part and
            // the null-forgiving operator holds.
            var dir = Path.GetDirectoryName(ProfilePath)!;
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            // Version is "1.0", and the profile list is a new list holding the built-ins, so
            // changes to it leave BuiltInProfiles itself untouched.
            var root = new VcPersonalityFileRoot
            {
                Version  = "1.0",
                Profiles = new List<VcPersonalityProfile>(BuiltInProfiles),
            };
            var json = JsonSerializer.Serialize(root, JsonOptsPretty);
            // Reload calls this only after File.Exists returned false, so in that flow it creates
            // the file rather than replacing one.
            File.WriteAllText(ProfilePath, json, Encoding.UTF8);
            Logger.Info($"{Tag} 已写入默认人格配置 → {ProfilePath}");
        }
        catch (Exception ex)
        {
            // The error is swallowed so Reload continues; the read that follows decides whether
            // the built-in fallback is used.
            Logger.Warning($"{Tag} 写入默认配置失败: {ex.Message}");
        }
    }
}
