/*
 * Recording options: capture mode with Auto as the default, the output format and quality presets.
 */
namespace BRINOTRO.TrayTool.Plugins.CubitBar.Recording;

public enum CaptureMode
{
    Auto = 0,
    CdpDirect = 1,
    ScreenshotApi = 2,
}

public enum RecordingFormat
{
    MjpegAvi = 0,
    JpegSequence = 1,
    PngSequence = 2,
}

public enum VideoQualityPreset
{
    Low = 0,
    Medium = 1,
    High = 2,
    Ultra = 3,
    Custom = 4,
}
