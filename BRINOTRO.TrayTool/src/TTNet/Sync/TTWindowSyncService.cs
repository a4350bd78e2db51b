using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using BRINOTRO.TrayTool.TTNet.Diagnostics;
using BRINOTRO.TrayTool.TTNet.Events;
using BRINOTRO.TrayTool.TTNet.Pro.Authority;

namespace BRINOTRO.TrayTool.TTNet.Sync;

/// <summary>How peer window positions are applied to the local character window.</summary>
public enum WindowSyncMode { Off = 0, FollowAuthority = 1, Mirror = 2 }

/// <summary>
/// Applies the character window position that the authority holder broadcasts
/// (<c>character.window.position</c>, a <see cref="WindowPositionPayload"/> carried by
/// ParamSync) to the local Unity window, scaled to the primary screen. While this node holds
/// authority, a peer update of lower reason is rejected (anti-snapshot gate).
/// </summary>
public sealed class TTWindowSyncService
{
    private static readonly Lazy<TTWindowSyncService> _inst = new(() => new());
    public static TTWindowSyncService Instance => _inst.Value;
    private TTWindowSyncService() { }

    private const string ParamKey = "character.window.position";
    private IDisposable? _sub;
    private IntPtr _hwnd;
    private int _broadcast, _suppressed, _received, _applied, _authInRejected, _authOutSuppressed;

    public WindowSyncMode SyncMode { get; set; } = WindowSyncMode.FollowAuthority;
    public int BroadcastCount => Volatile.Read(ref _broadcast);
    public int SuppressedCount => Volatile.Read(ref _suppressed);
    public int ReceivedCount => Volatile.Read(ref _received);
    public int AppliedCount => Volatile.Read(ref _applied);
    public int AuthInRejected => Volatile.Read(ref _authInRejected);
    public int AuthOutSuppressed => Volatile.Read(ref _authOutSuppressed);

    public void Start() => _sub ??= TTNetEventBus.Instance.Subscribe<ParamSyncReceivedEvent>(OnParamSync);

    public void InvalidateHwndCache() => _hwnd = IntPtr.Zero;

    public void ResetAuthCounters()
    {
        Interlocked.Exchange(ref _authInRejected, 0);
        Interlocked.Exchange(ref _authOutSuppressed, 0);
    }

    private void OnParamSync(ParamSyncReceivedEvent e)
    {
        if (!e.Params.TryGetValue(ParamKey, out var raw) || raw is not string json) return;
        Interlocked.Increment(ref _received);
        if (SyncMode == WindowSyncMode.Off) { Interlocked.Increment(ref _suppressed); return; }
        WindowPositionPayload? p;
        try { p = JsonSerializer.Deserialize<WindowPositionPayload>(json); }
        catch (JsonException) { return; }
        if (p == null) return;

        var auth = TTAuthorityManager.Instance;
        if (auth.IsLocalAuthority && p.AuthReason <= (int)auth.Current.Reason)
        {
            Interlocked.Increment(ref _authInRejected);
            return;
        }
        if (SyncMode == WindowSyncMode.FollowAuthority && p.AuthTtid != e.SrcTtid) { Interlocked.Increment(ref _suppressed); return; }
        if (Apply(p.NormX, p.NormY)) Interlocked.Increment(ref _applied);
    }

    /// <summary>Moves the Unity window so its origin sits at the normalised point of the primary screen.</summary>
    private bool Apply(float normX, float normY)
    {
        if (_hwnd == IntPtr.Zero) _hwnd = FindUnityWindow();
        if (_hwnd == IntPtr.Zero) return false;
        var screen = System.Windows.Forms.Screen.PrimaryScreen;
        if (screen == null) return false;
        int x = screen.Bounds.Left + (int)(normX * screen.Bounds.Width), y = screen.Bounds.Top + (int)(normY * screen.Bounds.Height);
        return SetWindowPos(_hwnd, IntPtr.Zero, x, y, 0, 0, SWP_NOSIZE | SWP_NOZORDER | SWP_NOACTIVATE);
    }

    /// <summary>The main window of the running character program (process "BRINOTRO").</summary>
    internal static IntPtr FindUnityWindow()
    {
        foreach (var p in Process.GetProcessesByName("BRINOTRO"))
            using (p) if (p.MainWindowHandle != IntPtr.Zero) return p.MainWindowHandle;
        return IntPtr.Zero;
    }

    private const uint SWP_NOSIZE = 0x0001, SWP_NOZORDER = 0x0004, SWP_NOACTIVATE = 0x0010;
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetWindowPos(IntPtr hWnd, IntPtr after, int x, int y, int cx, int cy, uint flags);
}
