/*
 * Loads a skill definition from a plain YAML file or from a zip bundle that contains skill.yaml,
 * and deserializes it into a SkillScript. LoadFromFileAsync chooses the reader by extension and
 * passes bundles to LoadFromBundleAsync, which extracts the YAML text. Unsupported formats, empty
 * text, a missing skill_id and any exception are logged and returned as null instead of thrown.
 */
using System.IO.Compression;
using System.Text;
using BRINOTRO.TrayTool.Utils;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace BRINOTRO.TrayTool.Bridge.Skills;

/// <summary>
/// .yaml / .brinotro-skill 技能文件加载器。
/// <list type="bullet">
///   <item>裸 .yaml / .yml → 直接读取</item>
///   <item>.brinotro-skill（ZIP）→ 解压取内部 skill.yaml</item>
/// </list>
/// </summary>
internal static class SkillYamlLoader
{
    /// <summary>
    /// The underscored convention maps YAML keys such as skill_id to SkillId. Unknown keys are
    /// ignored instead of failing deserialization.
    /// </summary>
    private static readonly IDeserializer _deserializer = new DeserializerBuilder()
        .WithNamingConvention(UnderscoredNamingConvention.Instance)
        .IgnoreUnmatchedProperties()
        .Build();

    /// <summary>从指定文件路径加载 SkillScript；失败返回 null（不抛）。</summary>
    public static async Task<SkillScript?> LoadFromFileAsync(string filePath, CancellationToken ct = default)
    {
        // A null or blank path returns null before any file access.
        if (string.IsNullOrWhiteSpace(filePath)) return null;

        // The extension is lowercased, so ".YAML" and ".Brinotro-Skill" are accepted.
        var ext = Path.GetExtension(filePath).ToLowerInvariant();
        try
        {
            string yamlText;

            if (ext == ".brinotro-skill")
            {
                yamlText = await LoadFromBundleAsync(filePath, ct);
            }
            else if (ext == ".yaml" || ext == ".yml")
            {
                yamlText = await File.ReadAllTextAsync(filePath, Encoding.UTF8, ct);
            }
            else
            {
                Logger.Warning($"[SkillLoader] 不支持的格式: {ext}  path={filePath}");
                return null;
            }

            // Whitespace-only files are rejected before deserialization.
            if (string.IsNullOrWhiteSpace(yamlText))
            {
                Logger.Warning($"[SkillLoader] 文件内容为空: {filePath}");
                return null;
            }

            var skill = _deserializer.Deserialize<SkillScript>(yamlText);
            // A document without skill_id is rejected, since skills are identified by that id.
            if (skill is null || string.IsNullOrEmpty(skill.SkillId))
            {
                Logger.Warning($"[SkillLoader] skill_id 缺失，跳过: {filePath}");
                return null;
            }

            // These values are set after deserialization, so they always describe this load rather
            // than anything in the file.
            skill.FilePath = filePath;
            skill.LoadedAt = DateTime.UtcNow;

            Logger.Debug($"[SkillLoader] 加载成功  id={skill.SkillId}  steps={skill.Steps.Count}  path={filePath}");
            return skill;
        }
        catch (Exception ex)
        {
            // I/O, zip, YAML and cancellation exceptions all end here and become null.
            Logger.Warning($"[SkillLoader] 加载失败 path={filePath}: {ex.Message}");
            return null;
        }
    }

    /// <summary>从 .brinotro-skill ZIP 包中提取 skill.yaml 文本内容。</summary>
    private static async Task<string> LoadFromBundleAsync(string bundlePath, CancellationToken ct)
    {
        // 整包读入内存后在内存流上解压
        var bytes = await File.ReadAllBytesAsync(bundlePath, ct);
        // The whole bundle is read into memory and opened from a read-only stream, so the file is
        // not held open during extraction.
        using var ms = new MemoryStream(bytes, writable: false);
        using var zip = new ZipArchive(ms, ZipArchiveMode.Read);

        // An exact root entry "skill.yaml" is tried first. Otherwise the first entry anywhere
        // whose file name matches ignoring case is used, for example "bundle/Skill.YAML".
        var entry = zip.GetEntry("skill.yaml")
                 ?? zip.Entries.FirstOrDefault(e =>
                        e.Name.Equals("skill.yaml", StringComparison.OrdinalIgnoreCase));

        if (entry == null)
            throw new InvalidDataException(".brinotro-skill 包中缺少 skill.yaml");

        // The entry is decoded as UTF-8, the same encoding used for plain YAML files.
        using var reader = new StreamReader(entry.Open(), Encoding.UTF8);
        return await reader.ReadToEndAsync(ct);
    }
}
