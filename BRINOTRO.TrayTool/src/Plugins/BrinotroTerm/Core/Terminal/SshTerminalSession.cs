/*
 * Runs commands on a remote host through OpenSSH ssh.exe or, for password logins, PuTTY plink.exe.
 * The constructor picks the executable and decrypts the stored password once, and
 * ValidateBeforeStart blocks a start the chosen setup cannot serve. The class supplies the base
 * session with the start arguments, an initial cd script, and a sentinel line, each branching on
 * Profile.RemoteShell between POSIX and PowerShell.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.Plugins.BrinotroTerm.Core.Terminal;

/// <summary>
/// 通过标准输入写入可输入脚本，并用追加在命令后的哨兵解析退出码。
/// </summary>
public sealed class SshTerminalSession : TerminalSessionBase
{
    /// <summary>
    /// True only in Password mode when plink.exe was found; every other case runs ssh.exe.
    /// </summary>
    private readonly bool _usePlink;
    private readonly string _exePath;
    private readonly string? _plainPassword;

    public SshTerminalSession(TerminalNodeProfile profile) : base(profile)
    {
        // plink is searched for only in Password mode. If ssh.exe is not found at a known place or
        // on PATH, the bare name is left for process start to resolve.
        string? plink = Profile.AuthMode == SshAuthMode.Password ? FindExecutable("plink.exe") : null;
        _usePlink = plink != null;
        _exePath = _usePlink ? plink! : (FindExecutable("ssh.exe") ?? "ssh.exe");
        // A missing or undecryptable password leaves null, which BuildPlinkArgs passes on as an
        // empty -pw value.
        _plainPassword = Profile.AuthMode == SshAuthMode.Password
            ? TryUnprotect(Profile.EncryptedPassword)
            : null;
    }

    protected override string? ValidateBeforeStart()
    {
        if (Profile.Kind != TerminalNodeKind.Ssh) return "节点类型不是 SSH。";
        if (string.IsNullOrWhiteSpace(Profile.Host)) return "未填写服务器地址。";
        if (string.IsNullOrWhiteSpace(Profile.User)) return "未填写登录用户名。";
        // In Password mode without plink, _exePath points at ssh, which runs with BatchMode=yes
        // and so never asks for a password; start is refused here instead.
        if (Profile.AuthMode == SshAuthMode.Password && !_usePlink)
            return "密码模式需要 PuTTY 的 plink.exe（未检测到）。\n" +
                   "建议改用密钥/ssh-agent；或安装 PuTTY 后重试。";
        if (Profile.AuthMode == SshAuthMode.KeyFile)
        {
            if (string.IsNullOrWhiteSpace(Profile.KeyFilePath) || !File.Exists(Profile.KeyFilePath))
                return "私钥文件不存在，请重新选择。";
        }
        return null;
    }

    protected override ProcessStartInfo CreateStartInfo()
    {
        var psi = new ProcessStartInfo
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
            StandardInputEncoding = new UTF8Encoding(false),
            FileName = _exePath,
            Arguments = _usePlink ? BuildPlinkArgs() : BuildSshArgs()
        };
        return psi;
    }

    private string BuildSshArgs()
    {
        var sb = new StringBuilder();
        // -T：禁止 PTY，维持纯 stdin/stdout 管道流
        sb.Append("-T ");
        sb.Append("-o ConnectTimeout=15 ");
        // With a 30 s interval and a count of 3, a server that stops answering is dropped after
        // about 90 s.
        sb.Append("-o ServerAliveInterval=30 ");
        sb.Append("-o ServerAliveCountMax=3 ");
        sb.Append("-o LogLevel=ERROR ");
        // accept-new stores an unknown host key but still refuses a changed one; yes refuses any
        // host not already known.
        sb.Append(Profile.AcceptNewHostKey ? "-o StrictHostKeyChecking=accept-new " : "-o StrictHostKeyChecking=yes ");
        // BatchMode disables password and passphrase prompts, so login must succeed with keys or
        // an agent.
        sb.Append("-o BatchMode=yes ");
        sb.Append("-p ").Append(Profile.Port).Append(' ');
        if (Profile.AuthMode == SshAuthMode.KeyFile && !string.IsNullOrWhiteSpace(Profile.KeyFilePath))
        {
            sb.Append("-i \"").Append(Profile.KeyFilePath).Append("\" ");
            sb.Append("-o IdentitiesOnly=yes ");
        }
        if (!string.IsNullOrWhiteSpace(Profile.JumpHost))
            sb.Append("-J ").Append(Quote(Profile.JumpHost)).Append(' ');
        if (!string.IsNullOrWhiteSpace(Profile.ExtraArgs))
            sb.Append(Profile.ExtraArgs).Append(' ');
        // User and host form one quoted argument, e.g. User deploy and Host web01 give
        // "deploy@web01".
        sb.Append(Quote(Profile.User + "@" + Profile.Host));
        return sb.ToString();
    }

    private string BuildPlinkArgs()
    {
        var sb = new StringBuilder();
        // -batch makes plink fail instead of prompting. The user goes in -l, so the last argument
        // is the host alone.
        sb.Append("-ssh -batch ");
        sb.Append("-P ").Append(Profile.Port).Append(' ');
        sb.Append("-l ").Append(Quote(Profile.User)).Append(' ');
        sb.Append("-pw ").Append(Quote(_plainPassword ?? string.Empty)).Append(' ');
        if (Profile.AuthMode == SshAuthMode.KeyFile && !string.IsNullOrWhiteSpace(Profile.KeyFilePath))
            sb.Append("-i ").Append(Quote(Profile.KeyFilePath)).Append(' ');
        if (!string.IsNullOrWhiteSpace(Profile.ExtraArgs))
            sb.Append(Profile.ExtraArgs).Append(' ');
        sb.Append(Quote(Profile.Host));
        return sb.ToString();
    }

    protected override string? BuildInitScript()
    {
        if (Profile.RemoteShell == TerminalShellKind.Posix)
        {
            // Starting with true means the script is never empty and returns 0 when no directory
            // is set; with one it becomes e.g. true; cd -- '/srv/app', and a failing cd makes
            // StartAsync report an init failure.
            var sb = new StringBuilder("true");
            if (!string.IsNullOrWhiteSpace(Profile.RemoteWorkingDirectory))
                sb.Append("; cd -- ").Append(QuotePosix(Profile.RemoteWorkingDirectory));
            return sb.ToString();
        }
        if (!string.IsNullOrWhiteSpace(Profile.RemoteWorkingDirectory))
            return "Set-Location -LiteralPath '" + Profile.RemoteWorkingDirectory.Replace("'", "''") + "'";
        return "$null=1";
    }

    protected override string BuildSentinel(string marker)
    {
        // POSIX prints the marker followed by the last status, e.g. __FT_<32 hex>__1 after false.
        // PowerShell reads $? and $LASTEXITCODE first, reports 1 for a failure without a native
        // code, 0 for success without one, and the native code otherwise. It then resets
        // LASTEXITCODE so a later cmdlet-only command does not inherit an old code.
        if (Profile.RemoteShell == TerminalShellKind.Posix)
            return "printf '" + marker + "%s\\n' \"$?\"";
        // PowerShell：单语句，避免多语句行等待
        return "$__ftok=$?; $__ftc=$LASTEXITCODE; $global:LASTEXITCODE=$null; if(-not $__ftok){ if($null -eq $__ftc){ $__ftc=1 } }; if($null -eq $__ftc){ $__ftc=0 }; Write-Output (\"" + marker + "\" + $__ftc)";
    }

    protected override string? BuildShutdownScript()
    {
        if (Profile.RemoteShell == TerminalShellKind.Posix)
            return "exit";
        return "exit";
    }

    /// <summary>
    /// Quote escapes embedded double quotes as \"; QuotePosix turns each ' into '\'' so that it's
    /// becomes 'it'\''s'.
    /// </summary>
    private static string Quote(string value) => "\"" + value.Replace("\"", "\\\"") + "\"";
    private static string QuotePosix(string value) => "'" + value.Replace("'", "'\\''") + "'";

    /// <summary>
    /// Checks System32\OpenSSH, Program Files\PuTTY and Program Files (x86)\PuTTY in that order,
    /// then each PATH entry. Returns null when none exists or scanning PATH throws.
    /// </summary>
    internal static string? FindExecutable(string exe)
    {
        string windir = Environment.GetFolderPath(Environment.SpecialFolder.System); // ...\System32
        foreach (string candidate in new[]
        {
            Path.Combine(windir, "OpenSSH", exe),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "PuTTY", exe),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "PuTTY", exe)
        })
        {
            if (File.Exists(candidate)) return candidate;
        }
        try
        {
            string? path = Environment.GetEnvironmentVariable("PATH");
            if (string.IsNullOrWhiteSpace(path)) return null;
            foreach (string part in path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            {
                string candidate = Path.Combine(part.Trim(), exe);
                if (File.Exists(candidate)) return candidate;
            }
        }
        catch { /* ignore */ }
        return null;
    }

    private static string? TryUnprotect(string? cipherBase64)
    {
        // Decrypts with DPAPI in CurrentUser scope, so only the same Windows user can read it; bad
        // Base64 or a failed decrypt returns null.
        if (string.IsNullOrWhiteSpace(cipherBase64)) return null;
        try
        {
            byte[] raw = Convert.FromBase64String(cipherBase64);
            byte[] clear = System.Security.Cryptography.ProtectedData.Unprotect(
                raw, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(clear);
        }
        catch { return null; }
    }
}
