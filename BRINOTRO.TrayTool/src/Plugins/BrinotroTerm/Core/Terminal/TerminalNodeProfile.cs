/*
 * Holds one terminal node's settings, local shell or SSH, with defaults applied on creation. Clone
 * copies the object by serializing to JSON and reading it back, so the copy keeps the same Id.
 */
using System;
using System.Text.Json;

namespace BRINOTRO.TrayTool.Plugins.BrinotroTerm.Core.Terminal;

public sealed class TerminalNodeProfile
{
    /// <summary>
    /// 32 hex digits without dashes; deserialization replaces it with the stored value.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "本机 PowerShell";
    public TerminalNodeKind Kind { get; set; }

    /// <summary>本机 shell 类型（仅本机节点使用）。</summary>
    public TerminalShellKind LocalShell { get; set; }

    public string CustomShellPath { get; set; }
    public string WorkingDirectory { get; set; }
    public string EnvironmentLines { get; set; }

    // —— SSH ——
    public string Host { get; set; } = "";
    public int Port { get; set; } = 22;
    public string User { get; set; } = "";
    public SshAuthMode AuthMode { get; set; }
    public string KeyFilePath { get; set; }
    public string? EncryptedPassword { get; set; }
    public string JumpHost { get; set; }
    public string ExtraArgs { get; set; }
    public string RemoteWorkingDirectory { get; set; }

    /// <summary>远端（SSH）类型。</summary>
    public TerminalShellKind RemoteShell { get; set; } = TerminalShellKind.Posix;

    public int TimeoutMs { get; set; } = 60_000;
    public bool AcceptNewHostKey { get; set; } = true;

    /// <summary>
    /// Any kind other than Local shows user@host:port, e.g. deploy@web01:22. A local node shows cmd
    /// only for Cmd and the PowerShell label for every other shell kind.
    /// </summary>
    public string DisplayTarget
    {
        get
        {
            if (Kind != TerminalNodeKind.Local) return $"{User}@{Host}:{Port}";
            return LocalShell == TerminalShellKind.Cmd ? "本机 · cmd" : "本机 · PowerShell";
        }
    }

    public TerminalNodeProfile Clone() =>
        JsonSerializer.Deserialize<TerminalNodeProfile>(JsonSerializer.Serialize(this)) ?? new TerminalNodeProfile();
}
