using System.Text.Json;
using BRINOTRO.TrayTool.Core;
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.Voice;

/// <summary>
/// 语音输入配置，持久化到 Constants.AppDataDir/voice_config.json。
/// config.json 的 voice 节（VoiceSection）在启动时覆盖其中的开关、语言、触发模式、PTT 键、唤醒词、
/// 中间结果与置信度；其余引擎、VAD、唤醒词、健康检查与百度账号/用量设置只存于本文件。
/// </summary>
public sealed class VoiceConfig
{
    private static readonly string ConfigPath = Path.Combine(Constants.AppDataDir, "voice_config.json");
    private static readonly object _fileLock = new();

    public bool EnableVoiceInput { get; set; } = true;
    public string Language { get; set; } = "zh-CN";
    public VoiceTriggerMode TriggerMode { get; set; } = VoiceTriggerMode.PTT;
    public bool HardStartEnabled { get; set; }
    public PreferredSttEngine PreferredEngine { get; set; } = PreferredSttEngine.Auto;
    /// <summary>本地模型目录；为空时使用 Constants.SttModelDir/&lt;语言&gt;。</summary>
    public string SttModelPath { get; set; } = string.Empty;
    public int SampleRate { get; set; } = 16000;
    /// <summary>麦克风设备名；为空时使用系统默认设备。</summary>
    public string MicDeviceName { get; set; } = string.Empty;

    public bool EnableVad { get; set; } = true;
    /// <summary>能量阈值（RMS × 10），0.5 即 RMS 0.05。</summary>
    public float VadThreshold { get; set; } = 0.5f;
    public int VadSilenceMs { get; set; } = 800;

    /// <summary>低于此值仍提交但记录警告。</summary>
    public float MinConfidence { get; set; } = 0.5f;
    /// <summary>低于此值的识别结果直接丢弃。</summary>
    public float RejectBelowConfidence { get; set; } = 0.2f;

    public string Wakeword { get; set; } = "菲娅";
    public float WakewordConfidence { get; set; } = 0.25f;
    public int WakewordResumeDelayMs { get; set; } = 500;
    public string PttHotkey { get; set; } = "LeftAlt";
    public bool ShowInterimResults { get; set; } = true;
    public bool DebugLog { get; set; }

    public int HealthPingIntervalSecs { get; set; } = 10;
    public int UnityOfflineTimeoutSecs { get; set; } = 30;

    // 百度云端 STT：用户自有凭证（为空时由 BaiduCredentialStore 决定）
    public string BaiduAppId { get; set; } = string.Empty;
    public string BaiduApiKey { get; set; } = string.Empty;
    public string BaiduSecretKey { get; set; } = string.Empty;
    public int BaiduDevPid { get; set; } = 1537;
    public int BaiduTimeoutMs { get; set; } = 8000;

    // 百度用量统计；配额 0 或以下表示不限
    public long BaiduUsageChars { get; set; }
    public long BaiduUsageCalls { get; set; }
    public long BaiduUsageQuota { get; set; }
    public long BaiduUsageCallsQuota { get; set; }
    public string BaiduUsagePeriodStart { get; set; } = string.Empty;

    /// <summary>读取配置文件；文件缺失或损坏时返回默认值。</summary>
    public static VoiceConfig Load()
    {
        try
        {
            lock (_fileLock)
            {
                if (File.Exists(ConfigPath))
                    return JsonSerializer.Deserialize<VoiceConfig>(File.ReadAllText(ConfigPath), JsonOptions.Default) ?? new VoiceConfig();
            }
        }
        catch (Exception ex) { Logger.Warning($"[VoiceConfig] 读取失败，使用默认值：{ex.Message}", nameof(Load)); }
        return new VoiceConfig();
    }

    public void Save()
    {
        lock (_fileLock)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
            File.WriteAllText(ConfigPath, JsonSerializer.Serialize(this, JsonOptions.Pretty));
        }
    }
}
