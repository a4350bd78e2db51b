/*
 * Starts a child process attached to a Windows pseudoconsole and hands back a session that owns
 * the process and the parent's ends of two anonymous pipes. CreateSession checks the OS build and
 * creates an input pipe and an output pipe. It then builds the pseudoconsole over the console-side
 * pipe ends and puts its handle into a one-entry proc-thread attribute list, which CreateProcess
 * reads through extended startup info. Each failure step releases whatever was already acquired
 * and returns a null session with a reason string. _BuildEnvBlock builds a merged environment only
 * when extra variables are supplied.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace BRINOTRO.TrayTool.SpryClaw.MultiOc;

internal static class ConPtyHelper
{
    private const string LogTag = "[ConPtyHelper]";
    private const int MinBuildForConPty = 17763; // Windows 10 1809

    /// <summary>
    /// Computed once during type initialization; every CreateSession call reads this cached value.
    /// </summary>
    public static bool IsSupported { get; } = _CheckSupport();

    private static bool _CheckSupport()
    {
        try
        {
            var v = Environment.OSVersion.Version;
            // Both conditions must hold, e.g. 10.0.17134 gives false and 10.0.19045 gives true;
            // any exception while reading the version counts as unsupported.
            return v.Major >= 10 && v.Build >= MinBuildForConPty;
        }
        catch { return false; }
    }

    /// <summary>
    /// Exactly one tuple side is meaningful: on success FailReason is null, on failure Session is
    /// null despite the null-forgiving operator, so callers must test Session before use. Extras
    /// override inherited variables of the same name.
    /// </summary>
    public static (ConPtySession Session, string FailReason) CreateSession(
        string executable,
        string arguments,
        Dictionary<string, string>? environmentExtras = null,
        ILogger? log = null)
    {
        if (!IsSupported)
            return (null!, $"ConPTY 不支持（Windows Build {Environment.OSVersion.Version.Build} < {MinBuildForConPty}）");

        log?.LogDebug("{tag} 创建 ConPTY 会话: {exe} {args}", LogTag, executable, arguments);

        // 管道 A（写入：我们 → 终端）
        if (!ConPtyNative.CreatePipe(out nint hPipeInRead, out nint hPipeInWrite, IntPtr.Zero, 0))
        {
            // The last error is read right after the failing call, before any other call can
            // overwrite it.
            var err = new Win32Exception(Marshal.GetLastWin32Error()).Message;
            log?.LogError("{tag} 创建输入管道失败: {err}", LogTag, err);
            return (null!, "创建输入管道失败: " + err);
        }
        // 管道 B（读取：终端 → 我们）
        if (!ConPtyNative.CreatePipe(out nint hPipeOutRead, out nint hPipeOutWrite, IntPtr.Zero, 0))
        {
            var err = new Win32Exception(Marshal.GetLastWin32Error()).Message;
            log?.LogError("{tag} 创建输出管道失败: {err}", LogTag, err);
            // The input pipe already exists, so both of its ends are closed before returning.
            ConPtyNative.CloseHandle(hPipeInRead);
            ConPtyNative.CloseHandle(hPipeInWrite);
            return (null!, "创建输出管道失败: " + err);
        }

        // 创建 Pseudoconsole
        var size = new ConPtyNative.COORD { X = 220, Y = 50 };
        int hr = ConPtyNative.CreatePseudoConsole(size, hPipeInRead, hPipeOutWrite, 0, out nint hPCon);
        // 关闭来自终端侧的管道句柄（ConPTY 内部已复制）
        ConPtyNative.CloseHandle(hPipeInRead);
        ConPtyNative.CloseHandle(hPipeOutWrite);

        // The console-side ends are already closed above, so on failure only the parent-side ends
        // remain to release; no pseudoconsole handle exists yet.
        if (hr != 0)
        {
            var err = $"CreatePseudoConsole 失败，HRESULT=0x{hr:X8}";
            log?.LogError("{tag} {err}", LogTag, err);
            ConPtyNative.CloseHandle(hPipeInWrite);
            ConPtyNative.CloseHandle(hPipeOutRead);
            return (null!, err);
        }
        log?.LogDebug("{tag} Pseudoconsole 创建成功，hPCon={h}", LogTag, hPCon);

        // 初始化 STARTUPINFOEX
        var si = new ConPtyNative.STARTUPINFOEX();
        // cb must be the size of the extended structure so that CreateProcess, given
        // EXTENDED_STARTUPINFO_PRESENT, also reads lpAttributeList.
        si.StartupInfo.cb = Marshal.SizeOf<ConPtyNative.STARTUPINFOEX>();

        // 获取 attribute list 大小（第一次调用返回失败但填充所需大小）
        nint attrListSize = IntPtr.Zero;
        ConPtyNative.InitializeProcThreadAttributeList(IntPtr.Zero, 1, 0, ref attrListSize);
        // This buffer is sized by the probing call and must be freed on every exit path below.
        nint attrListMem = Marshal.AllocHGlobal(attrListSize);
        Process? createdProc = null;
        SafeFileHandle? safeIn = null;
        SafeFileHandle? safeOut = null;

        try
        {
            // The count of 1 matches the single pseudoconsole attribute set next.
            if (!ConPtyNative.InitializeProcThreadAttributeList(attrListMem, 1, 0, ref attrListSize))
            {
                var err = new Win32Exception(Marshal.GetLastWin32Error()).Message;
                log?.LogError("{tag} InitializeProcThreadAttributeList 失败: {err}", LogTag, err);
                ConPtyNative.ClosePseudoConsole(hPCon);
                ConPtyNative.CloseHandle(hPipeInWrite);
                ConPtyNative.CloseHandle(hPipeOutRead);
                Marshal.FreeHGlobal(attrListMem);
                return (null!, "InitializeProcThreadAttributeList 失败: " + err);
            }

            // 设置 pseudoconsole 属性
            nint hPConValue = hPCon;
            // The handle is copied into a local and passed with pointer size, so the attribute
            // stores the handle value itself.
            if (!ConPtyNative.UpdateProcThreadAttribute(
                attrListMem, 0,
                ConPtyNative.PROC_THREAD_ATTRIBUTE_PSEUDOCONSOLE,
                ref hPConValue, (nint)IntPtr.Size,
                IntPtr.Zero, IntPtr.Zero))
            {
                var err = new Win32Exception(Marshal.GetLastWin32Error()).Message;
                log?.LogError("{tag} UpdateProcThreadAttribute 失败: {err}", LogTag, err);
                ConPtyNative.DeleteProcThreadAttributeList(attrListMem);
                Marshal.FreeHGlobal(attrListMem);
                ConPtyNative.ClosePseudoConsole(hPCon);
                ConPtyNative.CloseHandle(hPipeInWrite);
                ConPtyNative.CloseHandle(hPipeOutRead);
                return (null!, "UpdateProcThreadAttribute 失败: " + err);
            }

            si.lpAttributeList = attrListMem;

            // 构建环境块（继承 + 额外变量）
            nint envBlockPtr = IntPtr.Zero;
            // Without extras the pointer stays zero and the child inherits this process's
            // environment.
            if (environmentExtras is { Count: > 0 })
                envBlockPtr = _BuildEnvBlock(environmentExtras);

            // 创建子进程
            var pi = new ConPtyNative.PROCESS_INFORMATION();
            // The executable is quoted so a path with spaces stays one token; arguments are
            // appended verbatim, with no escaping.
            var cmdLine = $"\"{executable}\" {arguments}";

            // Handle inheritance is off because the child's console I/O runs through the
            // pseudoconsole attribute, not through inherited pipe handles.
            bool ok = ConPtyNative.CreateProcess(
                null,
                cmdLine,
                IntPtr.Zero, IntPtr.Zero,
                false,
                0x00080400u, // EXTENDED_STARTUPINFO_PRESENT | CREATE_UNICODE_ENVIRONMENT
                envBlockPtr,
                null,
                ref si,
                out pi);

            // The environment block and the attribute list contents are released whether or not
            // CreateProcess succeeded; the attribute buffer itself is freed separately on each
            // path.
            if (envBlockPtr != IntPtr.Zero) Marshal.FreeHGlobal(envBlockPtr);
            ConPtyNative.DeleteProcThreadAttributeList(attrListMem);

            if (!ok)
            {
                var err = new Win32Exception(Marshal.GetLastWin32Error()).Message;
                log?.LogError("{tag} CreateProcess 失败: {err}", LogTag, err);
                Marshal.FreeHGlobal(attrListMem);
                ConPtyNative.ClosePseudoConsole(hPCon);
                ConPtyNative.CloseHandle(hPipeInWrite);
                ConPtyNative.CloseHandle(hPipeOutRead);
                return (null!, "CreateProcess 失败: " + err);
            }

            log?.LogInformation("{tag} 子进程启动成功，PID={pid}", LogTag, pi.dwProcessId);
            // The primary thread handle is not needed, so it is closed at once.
            ConPtyNative.CloseHandle(pi.hThread);

            // 获取 Process 对象（按 PID）
            Process proc;
            try
            {
                // GetProcessById throws if the child has already exited between CreateProcess and
                // this call.
                proc = Process.GetProcessById(pi.dwProcessId);
                createdProc = proc;
            }
            catch (Exception ex)
            {
                log?.LogWarning(ex, "{tag} 无法获取进程对象（PID={pid}），进程可能已退出", LogTag, pi.dwProcessId);
                ConPtyNative.CloseHandle(pi.hProcess);
                ConPtyNative.ClosePseudoConsole(hPCon);
                ConPtyNative.CloseHandle(hPipeInWrite);
                ConPtyNative.CloseHandle(hPipeOutRead);
                Marshal.FreeHGlobal(attrListMem);
                return (null!, "进程启动后立即退出");
            }
            ConPtyNative.CloseHandle(pi.hProcess); // Process 持有自己的句柄

            // 用 SafeFileHandle 包装管道
            safeIn  = SafePipeHandle.Create(hPipeInWrite,  ownsHandle: true);
            safeOut = SafePipeHandle.Create(hPipeOutRead,  ownsHandle: true);

            // From here the session owns hPCon, both pipe wrappers and the Process, and this
            // method no longer closes them.
            var session = new ConPtySession(hPCon, safeIn, safeOut, proc, log);
            Marshal.FreeHGlobal(attrListMem);
            return (session, null!);
        }
        catch (Exception ex)
        {
            log?.LogError(ex, "{tag} CreateSession 意外异常", LogTag);
            // For an unexpected exception: the process is killed if it was obtained, the
            // pseudoconsole is closed, and each pipe is released through its wrapper if one was
            // created, otherwise through its raw handle.
            try { Marshal.FreeHGlobal(attrListMem); } catch { }
            if (createdProc != null)
            {
                try { createdProc.Kill(); } catch { }
                createdProc.Dispose();
            }
            ConPtyNative.ClosePseudoConsole(hPCon);
            if (safeIn != null) safeIn.Dispose(); else ConPtyNative.CloseHandle(hPipeInWrite);
            if (safeOut != null) safeOut.Dispose(); else ConPtyNative.CloseHandle(hPipeOutRead);
            return (null!, "ConPTY 创建异常: " + ex.Message);
        }
    }

    /// <summary>
    /// Builds a UTF-16 environment block by copying every current variable into a case-insensitive
    /// dictionary, so an extra "path" replaces "Path" instead of duplicating it. Each entry is
    /// written as key=value followed by \0, and an extra \0 ends the block; a lone entry A=1 gives
    /// 5 chars, 10 bytes. Entries follow dictionary enumeration order, and the caller frees the
    /// pointer with FreeHGlobal.
    /// </summary>
    private static nint _BuildEnvBlock(Dictionary<string, string> extras)
    {
        // 先复制当前进程的全部环境变量
        var env = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (System.Collections.DictionaryEntry de in Environment.GetEnvironmentVariables())
        {
            // Entries whose key or value is not a string are skipped.
            if (de.Key is string k && de.Value is string v)
                env[k] = v;
        }
        // 覆写 extras
        foreach (var kvp in extras) env[kvp.Key] = kvp.Value;

        var sb = new StringBuilder();
        foreach (var kvp in env)
            sb.Append(kvp.Key).Append('=').Append(kvp.Value).Append('\0');
        sb.Append('\0');

        byte[] bytes = Encoding.Unicode.GetBytes(sb.ToString());
        nint ptr = Marshal.AllocHGlobal(bytes.Length);
        Marshal.Copy(bytes, 0, ptr, bytes.Length);
        return ptr;
    }
}

/// <summary>SafeFileHandle 辅助工厂。</summary>
internal static class SafePipeHandle
{
    /// <summary>
    /// With ownsHandle true, disposing the returned wrapper closes the raw handle.
    /// </summary>
    internal static SafeFileHandle Create(nint handle, bool ownsHandle)
        => new SafeFileHandle(handle, ownsHandle);
}
