/*
 * Holds the recording defaults, the bounds around them and the file locations. Each default lies
 * inside its min/max pair: fps 20 within 5–30, quality 85 within 40–100, 5 minutes within 1–60,
 * and 500 MB within 50–4096.
 */
namespace BRINOTRO.TrayTool.Plugins.CubitBar.Recording
{
    internal static class RecordingConstants
    {
        public const string FileNamePrefix = "cubitbar_";
        public const string FileNameExtension = ".avi";
        public const int DefaultRingBufferMinutes = 5;
        public const int DefaultFps = 20;
        public const int DefaultJpegQuality = 85;
        public const long DefaultMaxFileSizeMb = 500;
        public const int MaxFps = 30;
        public const int MinFps = 5;
        public const int MaxJpegQuality = 100;
        public const int MinJpegQuality = 40;
        public const int MaxRingBufferMinutes = 60;
        public const int MinRingBufferMinutes = 1;
        public const long MinMaxFileSizeMb = 50;
        /// <summary>
        /// In megabytes, 4096 MB equals 4 GiB.
        /// </summary>
        public const long AbsoluteMaxFileSizeMb = 4096;
        /// <summary>环形缓冲区最大字节数（1GB）— 超过 maxMinutes 时按总字节数二次裁剪</summary>
        public const long RingBufferMaxBytes = 1L * 1024 * 1024 * 1024;

        /// <summary>Native 截屏调用最大超时时间（毫秒）</summary>
        public const int CaptureTimeoutMs = 5000;

        /// <summary>CDP 截屏调用最大超时时间（毫秒）</summary>
        public const int CdpCaptureTimeoutMs = 4000;

        /// <summary>
        /// Recomputed on each read, as two subfolders under the current user's Videos folder.
        /// </summary>
        public static string DefaultSaveFolder =>
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyVideos),
                "BRINOTRO", "CubitBar");

        /// <summary>
        /// Stored under the plugin data root rather than in the recordings folder.
        /// </summary>
        public static string SettingsFilePath =>
            Path.Combine(CubitBarConstants.PluginDataRoot, "recording-settings.json");
    }
}
