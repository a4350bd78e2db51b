/*
 * Keeps the catalog of one-click preference templates: a fixed built-in list defined in code plus
 * custom templates held in memory and persisted as JSON under the plugin data folder. A single
 * lazily created instance guards the custom list with one lock. Readers get fresh copies rather
 * than the live list. Load rebuilds the custom list from disk and drops any entry that clashes
 * with a built-in id. Save and Delete edit the list under the lock, then write a snapshot back to
 * disk after releasing it, and every id comparison ignores case.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using BRINOTRO.TrayTool.Plugins.Zallador.Models;

namespace BRINOTRO.TrayTool.Plugins.Zallador.Services;

/// <summary>
/// 「一键模板」仓库：内置模板（代码内置，IsBuiltIn=true，不可覆盖、不可删除）
/// + 自定义模板（IsBuiltIn=false，持久化到 templates.json）。
/// </summary>
internal sealed class ZalladorTemplateStore
{
    /// <summary>
    /// Lazy's default mode creates the instance once even when first touched from several threads.
    /// </summary>
    public static ZalladorTemplateStore Instance => _inst.Value;
    private static readonly Lazy<ZalladorTemplateStore> _inst = new(() => new ZalladorTemplateStore());

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>内置模板（代码内置，IsBuiltIn=true）。</summary>
    public static IReadOnlyList<ZalladorTemplate> BuiltIn { get; } = new List<ZalladorTemplate>
    {
        new() { Id = "sleep",    Name = "睡前", Emoji = "😴", IsBuiltIn = true, Description = "舒缓低唤醒，短时长温柔旁白 —— 听着听着就睡着",
                Prefs = new ZalladorPrefSnapshot { UsageScenario = "sleep",    NarrativeStyle = "whisper",   ContentDuration = "short",  Language = "zh-CN", VisualTheme = "arctic"    } },
        new() { Id = "family",   Name = "亲子", Emoji = "👨‍👩‍👧", IsBuiltIn = true, Description = "适合家长与孩子共听，简单温暖有重复",
                Prefs = new ZalladorPrefSnapshot { UsageScenario = "family",   NarrativeStyle = "children",  ContentDuration = "short",  Language = "zh-CN", ContentTypes = new() { "myth", "nature" }, VisualTheme = "watercolor" } },
        new() { Id = "commute",  Name = "通勤", Emoji = "🚇", IsBuiltIn = true, Description = "中等时长，信息密度适中，可碎片化",
                Prefs = new ZalladorPrefSnapshot { UsageScenario = "commute",  NarrativeStyle = "traveler",  ContentDuration = "medium", Language = "zh-CN", ContentTypes = new() { "history", "urban" }, VisualTheme = "minimal" } },
        new() { Id = "research", Name = "研究", Emoji = "🔬", IsBuiltIn = true, Description = "高信息密度，学术口吻，长时长可引经据典",
                Prefs = new ZalladorPrefSnapshot { UsageScenario = "research", NarrativeStyle = "academic",  ContentDuration = "long",   Language = "zh-CN", ContentTypes = new() { "history", "litfilm" }, VisualTheme = "parchment" } },
        new() { Id = "browse",   Name = "漫游", Emoji = "☁️", IsBuiltIn = true, Description = "探索式，混合题材，无强目的 —— 看地球转到哪算哪",
                Prefs = new ZalladorPrefSnapshot { UsageScenario = "browse",   NarrativeStyle = "traveler",  ContentDuration = "mixed",  Language = "zh-CN", VisualTheme = "arctic" } },
    };

    // ============ 模板目录 ============

    private readonly object _lock = new();
    private List<ZalladorTemplate> _custom = new();

    private ZalladorTemplateStore() { }

    /// <summary>合并后的全部模板（内置在前）。</summary>
    public IReadOnlyList<ZalladorTemplate> All
    {
        // A new list is built on each call, so callers hold a snapshot that later saves or deletes
        // do not change.
        get { lock (_lock) return BuiltIn.Concat(_custom ?? new()).ToList(); }
    }

    public IReadOnlyList<ZalladorTemplate> Custom { get { lock (_lock) return (_custom ?? new()).ToList(); } }

    /// <summary>全部模板的 id（内置在前）。</summary>
    public string[] Ids => All.Select(t => t.Id).ToArray();

    public ZalladorTemplate? Get(string? id)
    {
        if (string.IsNullOrWhiteSpace(id)) return null;
        // Built-ins are searched first, so a built-in always wins a case-insensitive id match.
        lock (_lock) return BuiltIn.Concat(_custom ?? new()).FirstOrDefault(t => t.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>保存自定义模板。返回 <c>(成功, 提示)</c>。</summary>
    public (bool Ok, string Message) Save(string? id, string? name, ZalladorPrefSnapshot prefs)
    {
        // Sanitizing runs before the built-in check, so an input like "Sleep!" becomes "sleep" and
        // is refused as a built-in.
        id = SanitizeId(id);
        if (string.IsNullOrEmpty(id))
            return (false, "模板 id 非法（仅允许字母/数字/-/_）");
        if (BuiltIn.Any(t => t.Id.Equals(id, StringComparison.OrdinalIgnoreCase)))
            return (false, $"「{id}」是内置模板，不能覆盖 —— 请换一个名字");
        if (string.IsNullOrWhiteSpace(name)) name = id;

        lock (_lock)
        {
            // The cap only blocks new ids; overwriting an existing custom id still succeeds when
            // the list is full.
            if (_custom.Count >= ZalladorConstants.MaxCustomTemplates && !_custom.Any(t => t.Id.Equals(id, StringComparison.OrdinalIgnoreCase)))
                return (false, "自定义模板已达上限 32 个");
            // Removing and then adding replaces a same-id template and moves it to the end of the
            // list.
            _custom.RemoveAll(t => t.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
            _custom.Add(new ZalladorTemplate
            {
                Id = id,
                Name = name.Trim(),
                Emoji = "⭐",
                IsBuiltIn = false,
                Description = prefs.ToHuman(),
                Prefs = prefs,
            });
        }
        // The disk write runs outside the lock and only logs failures, so Save still reports
        // success when writing fails.
        SaveToDisk();
        ZalladorLogger.Config.Info($"自定义模板已保存：{id}（{name}）");
        return (true, $"模板「{name}」已保存");
    }

    public (bool Ok, string Message) Delete(string? id)
    {
        // Delete does not sanitize its input, so "My Tpl" will not find the stored "mytpl".
        if (BuiltIn.Any(t => t.Id.Equals(id, StringComparison.OrdinalIgnoreCase)))
            return (false, "内置模板不可删除");
        bool removed;
        lock (_lock) removed = _custom.RemoveAll(t => t.Id.Equals(id, StringComparison.OrdinalIgnoreCase)) > 0;
        // Nothing is written when no template was removed.
        if (!removed) return (false, $"没有名为「{id}」的自定义模板");
        SaveToDisk();
        ZalladorLogger.Config.Info($"自定义模板已删除：{id}");
        return (true, $"模板「{id}」已删除");
    }

    /// <summary>
    /// 清洗 id：只保留字母/数字/-/_ 并小写化，其余字符逐个丢弃，最长 32 个字符。
    /// </summary>
    private static string SanitizeId(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return string.Empty;
        var sb = new StringBuilder(32);
        var s   = raw.Trim();
        for (int i = 0; i < s.Length; i++)
        {
            var ch = s[i];
            // The length check runs before appending and dropped characters do not count, so "
            // Night Owl!! " yields "nightowl".
            if (sb.Length >= 32) break;
            if ((ch >= 'a' && ch <= 'z') || (ch >= 'A' && ch <= 'Z') || (ch >= '0' && ch <= '9') || ch == '-' || ch == '_')
                sb.Append(char.ToLowerInvariant(ch));
        }
        // The result can be empty when no character is allowed, e.g. an all-Chinese id, and Save
        // then rejects it.
        return sb.ToString();
    }

    // ============ 磁盘 ============

    private static string TemplatesPath => Path.Combine(ZalladorConstants.PluginDataRoot, "templates.json");

    public void Load()
    {
        lock (_lock)
        {
            // The list is reset first, so a missing file leaves an empty custom set rather than
            // stale entries.
            _custom = new();
            try
            {
                if (!File.Exists(TemplatesPath)) return;
                var list = JsonSerializer.Deserialize<List<ZalladorTemplate>>(File.ReadAllText(TemplatesPath), JsonOpts) ?? new();
                foreach (var t in list)
                {
                    // 跳过空项，以及与内置模板同 id 的项
                    if (t is null || string.IsNullOrWhiteSpace(t.Id)) continue;
                    if (BuiltIn.Any(b => b.Id.Equals(t.Id, StringComparison.OrdinalIgnoreCase))) continue;
                    // The with-expression stores a copy whose IsBuiltIn is forced to false,
                    // whatever the file said.
                    _custom.Add(t with { IsBuiltIn = false });
                }
            }
            catch (Exception ex)
            {
                ZalladorLogger.Config.Warning("自定义模板载入失败（将以空集继续）：" + ex.Message);
                // Any read or parse error discards entries already added, so a partly loaded list
                // is never kept.
                _custom = new();
            }
        }
        ZalladorLogger.Config.Info($"模板就绪 ▸ 内置 {BuiltIn.Count} + 自定义 {_custom.Count}");
    }

    private void SaveToDisk()
    {
        try
        {
            List<ZalladorTemplate> snapshot;
            // Copying under the lock lets serialization run without blocking or racing other
            // edits.
            lock (_lock) snapshot = _custom.ToList();
            Directory.CreateDirectory(ZalladorConstants.PluginDataRoot);
            // 先写临时文件再替换目标文件，避免写到一半损坏已有模板
            var tmp = TemplatesPath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(snapshot, JsonOpts));
            // The temp file replaces the existing file without keeping a backup; on the first save
            // there is nothing to replace, so the temp file is simply moved into place.
            if (File.Exists(TemplatesPath)) File.Replace(tmp, TemplatesPath, null);
            else File.Move(tmp, TemplatesPath);
        }
        catch (Exception ex) { ZalladorLogger.Config.Warning("自定义模板保存失败：" + ex.Message); }
    }
}
