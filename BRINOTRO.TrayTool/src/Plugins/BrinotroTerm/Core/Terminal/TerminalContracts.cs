/*
 * Terminal session contract: a session for one node is started, runs commands with a per-call
 * timeout in milliseconds and is stopped. It raises Output and StateChanged events and exposes its
 * current TerminalState. Nodes are local or SSH, with a shell kind and an SSH auth mode.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace BRINOTRO.TrayTool.Plugins.BrinotroTerm.Core.Terminal;

public interface ITerminalSession : IAsyncDisposable
{
    string NodeId { get; }

    TerminalNodeProfile Profile { get; }

    bool IsRunning { get; }

    TerminalState State { get; }

    event EventHandler<TerminalOutputEventArgs> Output;

    event EventHandler<TerminalStateEventArgs> StateChanged;

    Task StartAsync(CancellationToken ct);

    Task<TerminalRunResult> RunAsync(string command, int timeoutMs, CancellationToken ct);

    Task StopAsync();
}

/// <summary>
/// Agent is the zero default auth mode.
/// </summary>
public enum SshAuthMode
{
    Agent = 0,
    KeyFile = 1,
    Password = 2,
}

public enum TerminalNodeKind
{
    Local = 0,
    Ssh = 1,
}

public enum TerminalShellKind
{
    PowerShell = 0,
    Cmd = 1,
    Posix = 2,
    RemotePowerShell = 3,
}

public enum TerminalState
{
    Stopped = 0,
    Starting = 1,
    Ready = 2,
    Busy = 3,
    Error = 4,
}
