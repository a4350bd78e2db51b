/*
 * Diagnostic log levels and the game screen mode for CubitBar controls.
 */
namespace BRINOTRO.TrayTool.Plugins.CubitBar.UI.Controls;

public enum DiagLevel
{
    Debug = 0,
    Info = 1,
    Warn = 2,
    Error = 3,
}

public enum GameScreenMode
{
    Normal = 0,
    Immersive = 1,
    FullScreen = 2,
}
