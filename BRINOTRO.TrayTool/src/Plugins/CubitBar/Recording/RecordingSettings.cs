using System.Text.Json;

namespace BRINOTRO.TrayTool.Plugins.CubitBar.Recording;

/// <summary>录制配置（recording-settings.json）。</summary>
internal sealed class RecordingSettings
{
    public bool AutoStartOnGameLoad { get; set; }
    public CaptureMode CaptureMode { get; set; } = CaptureMode.Auto;
    public RecordingFormat Format { get; set; } = RecordingFormat.MjpegAvi;
    public int Fps { get; set; } = RecordingConstants.DefaultFps;
    public int RingBufferMinutes { get; set; } = RecordingConstants.DefaultRingBufferMinutes;
    public int JpegQuality { get; set; } = RecordingConstants.DefaultJpegQuality;
    public long MaxFileSizeMb { get; set; } = RecordingConstants.DefaultMaxFileSizeMb;
    public string SaveFolder { get; set; } = RecordingConstants.DefaultSaveFolder;

    /// <summary>把越界值拉回常量给出的范围，空目录回到默认目录。</summary>
    public void ValidateAndRepair()
    {
        // Math.Clamp throws when min exceeds max, so each Min constant must stay at or below its
        // Max.
        Fps = Math.Clamp(Fps, RecordingConstants.MinFps, RecordingConstants.MaxFps);
        RingBufferMinutes = Math.Clamp(RingBufferMinutes, RecordingConstants.MinRingBufferMinutes, RecordingConstants.MaxRingBufferMinutes);
        JpegQuality = Math.Clamp(JpegQuality, RecordingConstants.MinJpegQuality, RecordingConstants.MaxJpegQuality);
        MaxFileSizeMb = Math.Clamp(MaxFileSizeMb, RecordingConstants.MinMaxFileSizeMb, RecordingConstants.AbsoluteMaxFileSizeMb);
        // A whitespace-only folder is treated like an empty one.
        if (string.IsNullOrWhiteSpace(SaveFolder)) SaveFolder = RecordingConstants.DefaultSaveFolder;
    }

    public bool EnsureSaveFolderExists()
    {
        // Creating an existing directory succeeds. Any failure returns false instead of throwing.
        try { Directory.CreateDirectory(SaveFolder); return true; }
        catch { return false; }
    }

    /// <summary>
    /// Second resolution: two calls within the same second produce the same name.
    /// </summary>
    private string Stamp() => RecordingConstants.FileNamePrefix + DateTime.Now.ToString("yyyyMMdd_HHmmss");

    public string GenerateFilePath() => Path.Combine(SaveFolder, Stamp() + RecordingConstants.FileNameExtension);

    public string GenerateSequenceFolderPath() => Path.Combine(SaveFolder, Stamp() + "_seq");
}

/// <summary>录制配置的读写；文件缺失或损坏时用默认值。</summary>
internal static class RecordingSettingsStore
{
    public static RecordingSettings Load()
    {
        RecordingSettings? s = null;
        try
        {
            // A file containing just "null" deserialises to null and is replaced by defaults
            // below.
            if (File.Exists(RecordingConstants.SettingsFilePath))
                s = JsonSerializer.Deserialize<RecordingSettings>(File.ReadAllText(RecordingConstants.SettingsFilePath));
        }
        catch (Exception ex) { CubitBarLogger.Recording.Warning($"录制设置读取失败，使用默认值: {ex.Message}"); }
        s ??= new RecordingSettings();
        // Repair runs on loaded and default settings alike, so callers always get in-range values.
        s.ValidateAndRepair();
        return s;
    }

    public static void Save(RecordingSettings s)
    {
        try
        {
            // Creates the settings folder first so the write does not fail on a fresh install.
            Directory.CreateDirectory(Path.GetDirectoryName(RecordingConstants.SettingsFilePath)!);
            File.WriteAllText(RecordingConstants.SettingsFilePath, JsonSerializer.Serialize(s, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex) { CubitBarLogger.Recording.Warning($"录制设置保存失败: {ex.Message}"); }
    }
}
