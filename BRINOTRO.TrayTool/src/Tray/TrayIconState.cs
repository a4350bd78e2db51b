namespace BRINOTRO.TrayTool.Tray;

/// <summary>托盘图标的 8 种状态，每种对应一套 BitmapIconSet（见 TrayIconManager）。</summary>
public enum TrayIconState
{
    Offline,
    Connecting,
    Idle,
    Talking,
    Happy,
    Thinking,
    Muted,
    Error,
}
