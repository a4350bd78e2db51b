/*
 * Declares P/Invoke entry points for global hotkeys, process-handle waiting and DWM frame and
 * attribute calls. It also parses hotkey text into the modifier mask and virtual-key code that
 * RegisterHotKey takes.
 */
using System.Runtime.InteropServices;

namespace BRINOTRO.TrayTool.Utils;

/// <summary>user32 / kernel32 / dwmapi calls used by HotkeyService, GuardianService and WindowShadow.</summary>
internal static class Win32Api
{
    /// <summary>
    /// INFINITE is the WaitForSingleObject timeout for waiting without limit; WAIT_OBJECT_0 is its
    /// return value when the handle is signalled.
    /// </summary>
    public const uint INFINITE = 0xFFFFFFFF;
    public const uint WAIT_OBJECT_0 = 0;

    /// <summary>
    /// These flags are combined with OR; for example, Ctrl+Shift gives 0x6.
    /// </summary>
    public const uint MOD_ALT = 0x1, MOD_CONTROL = 0x2, MOD_SHIFT = 0x4, MOD_WIN = 0x8;

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool RegisterHotKey(nint hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool UnregisterHotKey(nint hWnd, int id);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern nint OpenProcess(uint dwDesiredAccess, bool bInheritHandle, int dwProcessId);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern uint WaitForSingleObject(nint hHandle, uint dwMilliseconds);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool CloseHandle(nint hObject);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool GetExitCodeProcess(nint hProcess, out int lpExitCode);

    [StructLayout(LayoutKind.Sequential)]
    public struct MARGINS { public int cxLeftWidth, cxRightWidth, cyTopHeight, cyBottomHeight; }

    [DllImport("dwmapi.dll")]
    public static extern int DwmExtendFrameIntoClientArea(nint hWnd, ref MARGINS pMarInset);

    [DllImport("dwmapi.dll")]
    public static extern int DwmSetWindowAttribute(nint hwnd, uint dwAttribute, ref int pvAttribute, uint cbAttribute);

    [DllImport("dwmapi.dll", EntryPoint = "DwmIsCompositionEnabled")]
    private static extern int DwmIsCompositionEnabledNative(out bool enabled);

    /// <summary>
    /// Returns false both when the call fails with a negative HRESULT and when composition is off.
    /// </summary>
    public static bool DwmIsCompositionEnabled()
        => DwmIsCompositionEnabledNative(out var on) >= 0 && on;

    /// <summary>
    /// "Ctrl+Alt+F" → (MOD_CONTROL|MOD_ALT, 'F'). vk is 0 when the key part is missing or unknown.
    /// </summary>
    public static (uint Modifiers, uint Vk) ParseHotkey(string hotkey)
    {
        uint mods = 0, vk = 0;
        // Pieces are trimmed and empty ones dropped, so " ctrl + + f " yields only CTRL and F.
        foreach (var raw in hotkey.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var p = raw.ToUpperInvariant();
            switch (p)
            {
                case "CTRL": case "CONTROL": mods |= MOD_CONTROL; continue;
                case "ALT": mods |= MOD_ALT; continue;
                case "SHIFT": mods |= MOD_SHIFT; continue;
                case "WIN": case "WINDOWS": mods |= MOD_WIN; continue;
            }
            // Each non-modifier piece overwrites vk, so the last key named wins, and an unknown
            // piece resets it to 0. F-keys map to 0x6F + n, so F1 is 0x70 and F12 is 0x7B. A
            // letter or digit uses its uppercase character code.
            vk = p switch
            {
                _ when p.Length == 1 && (char.IsAsciiLetterUpper(p[0]) || char.IsAsciiDigit(p[0])) => p[0],
                _ when p.Length >= 2 && p[0] == 'F' && int.TryParse(p[1..], out var n) && n is >= 1 and <= 24 => (uint)(0x6F + n),
                "SPACE" => 0x20, "ENTER" => 0x0D, "TAB" => 0x09, "ESC" or "ESCAPE" => 0x1B,
                "LEFT" => 0x25, "UP" => 0x26, "RIGHT" => 0x27, "DOWN" => 0x28,
                "INSERT" => 0x2D, "DELETE" => 0x2E, "HOME" => 0x24, "END" => 0x23, "PAGEUP" => 0x21, "PAGEDOWN" => 0x22,
                _ => 0,
            };
        }
        // An empty string gives (0, 0).
        return (mods, vk);
    }
}
