namespace BRINOTRO.TrayTool.Core;

/// <summary>One window size the character app can switch to (the Index is what is sent and stored).</summary>
public sealed record ResolutionPresetEntry(int Index, string Label, int Width, int Height);

/// <summary>
/// Paths and fixed values shared across the tray app. Per-user data lives under
/// %APPDATA%\BRINOTRO\TrayTool; files shared with other BRINOTRO programs under %APPDATA%\BRINOTRO.
/// </summary>
public static class Constants
{
    public const string AppVersion = "2.1.5.0";
    public const string BRINOTRO_VERSION = AppVersion;

    /// <summary>The folder the tray exe runs from; the character app may sit beside it.</summary>
    public static readonly string AppBaseDir = AppContext.BaseDirectory;

    public static readonly string BrinotroRootDataDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BRINOTRO");
    public static readonly string AppDataDir = Path.Combine(BrinotroRootDataDir, "TrayTool");

    public static readonly string ConfigFile = Path.Combine(AppDataDir, "config.json");
    public static readonly string LogFile = Path.Combine(AppDataDir, "traytool.log");
    public static readonly string CliAuditLog = Path.Combine(AppDataDir, "cli_audit.log");
    public static readonly string VoiceTranscriptLog = Path.Combine(AppDataDir, "voice_transcript.log");
    public static readonly string BaiduTokenCacheFile = Path.Combine(AppDataDir, "baidu_token.json");
    public static readonly string BrinotroDeviceIdFile = Path.Combine(BrinotroRootDataDir, "brinotro_device_id.txt");
    /// <summary>Same folder FreezeDetector writes to.</summary>
    public static readonly string FreezeLogDir = Path.Combine(BrinotroRootDataDir, "Logs", "freeze");

    /// <summary>Written by the character app: line 1 the primary port, line 2 the fallback.</summary>
    public static readonly string UnityIpcPortsFile = Path.Combine(AppDataDir, "unity_ipc_ports.txt");
    /// <summary>Older single-port file of the character app.</summary>
    public static readonly string UnityIpcPortFile = Path.Combine(AppDataDir, "unity_ipc_port.txt");

    public static readonly string SkinDir = Path.Combine(AppDataDir, "Skin");
    public static readonly string SideBySideUnityExe = Path.Combine(AppBaseDir, "BRINOTRO.exe");
    public static readonly string SideBySideSkinDir = Path.Combine(AppBaseDir, "Skin");

    public static readonly string SttModelDir = Path.Combine(AppDataDir, "Models", "stt");
    public static readonly string KwsModelDir = Path.Combine(AppDataDir, "Models", "kws");

    public static readonly string CanvasDir = Path.Combine(AppDataDir, "Canvas");
    public static readonly string CanvasLayoutFile = Path.Combine(CanvasDir, "canvas_layout.json");
    public static readonly string CanvasRouteLogDir = Path.Combine(AppDataDir, "Logs", "canvas");
    public static readonly string WorkflowDir = Path.Combine(AppDataDir, "Workflows");

    /// <summary>Guardian back-off before each restart; attempts past the end reuse the last one.</summary>
    public static readonly int[] RestartDelaysMs = { 0, 2000, 5000, 10000, 30000 };

    /// <summary>Indexed both by position and by Index, so the two stay equal.</summary>
    public static readonly ResolutionPresetEntry[] ResolutionPresets =
    {
        new(0, "640 × 360", 640, 360),
        new(1, "854 × 480", 854, 480),
        new(2, "960 × 540", 960, 540),
        new(3, "1280 × 720", 1280, 720),
        new(4, "1600 × 900", 1600, 900),
        new(5, "1920 × 1080", 1920, 1080),
        new(6, "2560 × 1440", 2560, 1440),
    };
}
