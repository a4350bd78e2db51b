using System.Runtime.InteropServices;

namespace BRINOTRO.TrayTool.SpryClaw.MultiOc;

/// <summary>kernel32 pseudo-console and process calls used by <see cref="ConPtyHelper"/> (Windows 10 1809+).</summary>
internal static class ConPtyNative
{
    /// <summary>
    /// Attribute key under which UpdateProcThreadAttribute attaches the pseudo-console handle to
    /// the child's attribute list.
    /// </summary>
    internal static readonly nint PROC_THREAD_ATTRIBUTE_PSEUDOCONSOLE = 0x00020016;

    /// <summary>
    /// Size in character cells. The fields are 16-bit, as the Win32 COORD expects.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct COORD { public short X; public short Y; }

    /// <summary>
    /// Field order and widths must match the Win32 layout exactly. Unicode charset marshals the
    /// strings as UTF-16 for CreateProcessW.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct STARTUPINFO
    {
        public int cb;
        public string? lpReserved, lpDesktop, lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public nint lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    /// <summary>
    /// lpAttributeList points to unmanaged memory sized and prepared by
    /// InitializeProcThreadAttributeList.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct STARTUPINFOEX { public STARTUPINFO StartupInfo; public nint lpAttributeList; }

    [StructLayout(LayoutKind.Sequential)]
    internal struct PROCESS_INFORMATION { public nint hProcess, hThread; public int dwProcessId, dwThreadId; }

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool CreatePipe(out nint hReadPipe, out nint hWritePipe, nint lpPipeAttributes, int nSize);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool CloseHandle(nint hObject);

    /// <summary>
    /// Returns an HRESULT rather than a bool: 0 means success.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern int CreatePseudoConsole(COORD size, nint hInput, nint hOutput, uint dwFlags, out nint phPC);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern void ClosePseudoConsole(nint hPC);

    /// <summary>
    /// Called first with a zero list only to learn the required size in lpSize. That first call
    /// reports failure by design.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool InitializeProcThreadAttributeList(nint lpAttributeList, int dwAttributeCount, int dwFlags, ref nint lpSize);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool UpdateProcThreadAttribute(nint lpAttributeList, uint dwFlags, nint attribute,
        ref nint lpValue, nint cbSize, nint lpPreviousValue, nint lpReturnSize);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern void DeleteProcThreadAttributeList(nint lpAttributeList);

    /// <summary>
    /// The attribute list in lpStartupInfo is read only when dwCreationFlags includes
    /// EXTENDED_STARTUPINFO_PRESENT.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "CreateProcessW")]
    internal static extern bool CreateProcess(string? lpApplicationName, string lpCommandLine, nint lpProcessAttributes,
        nint lpThreadAttributes, bool bInheritHandles, uint dwCreationFlags, nint lpEnvironment, string? lpCurrentDirectory,
        ref STARTUPINFOEX lpStartupInfo, out PROCESS_INFORMATION lpProcessInformation);
}
