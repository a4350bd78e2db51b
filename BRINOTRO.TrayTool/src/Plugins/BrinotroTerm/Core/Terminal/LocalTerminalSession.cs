using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;

namespace BRINOTRO.TrayTool.Plugins.BrinotroTerm.Core.Terminal;

/// <summary>
/// 本机节点的持久 shell：按 LocalShell 启动 PowerShell / cmd / POSIX sh（CustomShellPath 优先），
/// 命令与哨兵经标准输入写入，状态（工作目录、变量）在命令之间保留。
/// </summary>
public sealed class LocalTerminalSession : TerminalSessionBase
{
    public LocalTerminalSession(TerminalNodeProfile profile) : base(profile) { }

    private TerminalShellKind Shell => Profile.LocalShell;

    protected override string? ValidateBeforeStart()
        => Profile.Kind != TerminalNodeKind.Local ? "节点类型不是本机。" : null;

    protected override ProcessStartInfo CreateStartInfo()
    {
        // With "-Command -", PowerShell reads commands from standard input; for cmd, /Q turns echo
        // off and /K keeps it running.
        var (exe, args) = Shell switch
        {
            TerminalShellKind.Cmd => ("cmd.exe", "/Q /K"),
            TerminalShellKind.Posix => ("sh", "-s"),
            _ => ("powershell.exe", "-NoLogo -NoProfile -NonInteractive -Command -"),
        };
        var psi = new ProcessStartInfo
        {
            FileName = string.IsNullOrWhiteSpace(Profile.CustomShellPath) ? exe : Profile.CustomShellPath,
            Arguments = args,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
            StandardInputEncoding = new UTF8Encoding(false),
        };
        // A missing directory is ignored and the shell starts in the inherited one.
        if (!string.IsNullOrWhiteSpace(Profile.WorkingDirectory) && Directory.Exists(Profile.WorkingDirectory))
            psi.WorkingDirectory = Profile.WorkingDirectory;
        // EnvironmentLines: one NAME=VALUE per line.
        foreach (var line in (Profile.EnvironmentLines ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            int eq = line.IndexOf('=');
            // The name is trimmed but the value is kept as written; lines with nothing before '='
            // are skipped, and a repeated name keeps the last value.
            if (eq > 0) psi.Environment[line[..eq].Trim()] = line[(eq + 1)..];
        }
        return psi;
    }

    protected override string? BuildInitScript() => Shell switch
    {
        TerminalShellKind.Cmd => "chcp 65001 >nul",
        TerminalShellKind.Posix => "true",
        _ => "[Console]::OutputEncoding=[Text.Encoding]::UTF8",
    };

    protected override string BuildSentinel(string marker) => Shell switch
    {
        TerminalShellKind.Cmd => "echo " + marker + "%ERRORLEVEL%",
        TerminalShellKind.Posix => "printf '" + marker + "%s\\n' \"$?\"",
        _ => "$__ftok=$?; $__ftc=$LASTEXITCODE; $global:LASTEXITCODE=$null; if(-not $__ftok){ if($null -eq $__ftc){ $__ftc=1 } }; if($null -eq $__ftc){ $__ftc=0 }; Write-Output (\"" + marker + "\" + $__ftc)",
    };

    protected override string? BuildShutdownScript() => "exit";
}

/// <summary>终端输出清洗：去除 ANSI 转义序列，按回车符保留最后一次重绘。</summary>
public static class AnsiStripper
{
    private static readonly Regex Ansi = new(@"\x1B(?:\[[0-?]*[ -/]*[@-~]|\][^\x07\x1B]*(?:\x07|\x1B\\)|[@-Z\\-_])", RegexOptions.Compiled);

    public static string CleanLine(string line)
        => Ansi.Replace(line ?? "", "").Replace("\0", "").TrimEnd();

    /// <summary>"a\rb" 显示为 b：取最后一个回车符之后的非空段。</summary>
    public static string ApplyCarriageReturn(string line)
    {
        if (string.IsNullOrEmpty(line)) return "";
        var parts = line.TrimEnd('\r').Split('\r');
        return parts[^1];
    }
}
