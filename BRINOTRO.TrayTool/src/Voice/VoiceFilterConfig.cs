using System.Text.Json;
using BRINOTRO.TrayTool.Core;
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.Voice;

/// <summary>
/// 识别结果过滤（填充词 / 噪声），持久化到 Constants.AppDataDir/voice_filter.json。
/// 被过滤的文本不发布 user_voice_input，也不写转写日志。
/// </summary>
public sealed class VoiceFilterConfig
{
    private static readonly string ConfigPath = Path.Combine(Constants.AppDataDir, "voice_filter.json");

    public bool Enabled { get; set; } = true;
    /// <summary>去掉标点与空白后短于此长度的文本视为噪声。</summary>
    public int MinChars { get; set; } = 1;
    /// <summary>整句只由这些词组成时视为填充词。</summary>
    public List<string> FillerWords { get; set; } = ["嗯", "啊", "呃", "额", "哦", "唔", "哎", "那个", "uh", "um", "hmm"];

    public static VoiceFilterConfig Load()
    {
        try
        {
            if (File.Exists(ConfigPath))
                return JsonSerializer.Deserialize<VoiceFilterConfig>(File.ReadAllText(ConfigPath), JsonOptions.Default) ?? new();
        }
        catch (Exception ex) { Logger.Warning($"[VoiceFilter] 读取失败，使用默认值：{ex.Message}", nameof(Load)); }
        return new VoiceFilterConfig();
    }

    public bool ShouldFilter(string text)
    {
        if (!Enabled) return false;
        var core = new string(text.Where(char.IsLetterOrDigit).ToArray());
        if (core.Length < MinChars) return true;
        // 逐个剥去句首的填充词，剩余为空即整句都是填充词
        var rest = core.ToLowerInvariant();
        var words = FillerWords.Where(w => w.Length > 0).Select(w => w.ToLowerInvariant()).OrderByDescending(w => w.Length).ToList();
        while (rest.Length > 0)
        {
            var w = words.FirstOrDefault(rest.StartsWith);
            if (w == null) return false;
            rest = rest[w.Length..];
        }
        return true;
    }
}
