using System.Runtime.InteropServices;
using BRINOTRO.TrayTool.TTNet.Diagnostics;
using BRINOTRO.TrayTool.TTNet.Events;
using BRINOTRO.TrayTool.TTNet.Sync;

namespace BRINOTRO.TrayTool.TTNet.Pro.Authority
{
    /// <summary>Kind of local input Unity reports (tt.input_active inputType 0–4).</summary>
    public enum InputType { Mouse = 0, Key = 1, Scroll = 2, ModeSwitch = 3, Program = 4 }

    /// <summary>Event groups of the authority idle timeouts; each value is its AuthReason index.</summary>
    public enum EventGroup { ProgrammaticApi = AuthReason.ProgrammaticAPI, UserInteraction = AuthReason.UserInteraction, GameMechanics = AuthReason.GameMechanics }

    /// <summary>
    /// Turns local input into authority claims: Unity's tt.input_active posts, and (optionally) a
    /// Win32 poll that sees a left-button drag over the character window.
    /// </summary>
    public sealed class TTInputMonitor
    {
        private static readonly Lazy<TTInputMonitor> _inst = new(() => new());
        public static TTInputMonitor Instance => _inst.Value;
        private TTInputMonitor() { }

        private const int PollIntervalMs = 100;
        private System.Threading.Timer? _poll;

        public IntPtr LastKnownHwnd { get; private set; }
        public bool LastIsDrag { get; private set; }

        public void InvalidateHwnd() => LastKnownHwnd = IntPtr.Zero;

        public void OnUnityInputActive(InputType type, float normX, float normY, bool active, string? eventName)
        {
            TTNetEventBus.Instance.Publish(new LocalInputActiveEvent(type, normX, normY, active));
            // Inactive input is still published but never claims authority.
            if (!active) return;
            var reason = type == InputType.Program ? AuthReason.ProgrammaticAPI : AuthReason.UserInteraction;
            TTAuthorityManager.Instance.ClaimAuthority(reason, eventName ?? type.ToString());
        }

        public void SetWin32PollEnabled(bool enabled)
        {
            // Disposes the old timer first, so enabling twice never leaves two polls running.
            _poll?.Dispose();
            _poll = enabled ? new System.Threading.Timer(_ => Poll(), null, PollIntervalMs, PollIntervalMs) : null;
            TTNetLogger.Info(TTNetTag.Authority, $"[InputMonitor] Win32 drag poll {(enabled ? "on" : "off")}");
        }

        public void ForceWin32Poll() => Poll();

        private void Poll()
        {
            try
            {
                // The handle is looked up again only after InvalidateHwnd clears it or a lookup
                // found nothing.
                if (LastKnownHwnd == IntPtr.Zero) LastKnownHwnd = TTWindowSyncService.FindUnityWindow();
                // The 0x8000 bit means the button is down now. The window under the cursor must be
                // exactly the cached handle; the cursor is read only while the button is down.
                bool drag = LastKnownHwnd != IntPtr.Zero && (GetAsyncKeyState(VK_LBUTTON) & 0x8000) != 0
                            && GetCursorPos(out var pt) && WindowFromPoint(pt) == LastKnownHwnd;
                // Claims only on the press edge, so holding the button over the window claims once
                // rather than every 100 ms.
                if (drag && !LastIsDrag) TTAuthorityManager.Instance.ClaimAuthority(AuthReason.UserInteraction, "Win32Drag");
                LastIsDrag = drag;
            }
            catch (Exception ex) { TTNetLogger.Debug(TTNetTag.Authority, $"[InputMonitor] Poll: {ex.Message}"); }
        }

        private const int VK_LBUTTON = 0x01;
        [StructLayout(LayoutKind.Sequential)] private struct POINT { public int X, Y; }
        [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int vKey);
        [DllImport("user32.dll")] private static extern bool GetCursorPos(out POINT p);
        [DllImport("user32.dll")] private static extern IntPtr WindowFromPoint(POINT p);
    }
}

namespace BRINOTRO.TrayTool.TTNet.Events
{
    /// <summary>Local input seen by <see cref="Pro.Authority.TTInputMonitor"/>.</summary>
    public sealed record LocalInputActiveEvent(Pro.Authority.InputType InputType, float NormX, float NormY, bool Active) : TTNetEvent;
}
