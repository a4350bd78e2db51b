/*
 * Opens an SSH local port forward to the agent's port on the remote host and then checks the agent
 * through that forward. When SshControlMasterService supports it and agent auth is not in use, it
 * first tries to forward over a shared master session. If that forward fails, or ControlMaster is
 * not used, it launches a full SSH process through ConPtySshLauncher. After a full launch with
 * key-style auth, it starts warming up a master session in the background for later connections.
 * Whichever path is taken, the same discovery probe on the local port decides success.
 */
using System.Diagnostics;
using System.Net.Sockets;
using BRINOTRO.TrayTool.SpryClaw.Infrastructure;

namespace BRINOTRO.TrayTool.SpryClaw.MultiOc;

internal sealed class SshTunnelConnectionTier : IConnectionTier
{
    public ConnectionTierKind Kind => ConnectionTierKind.SshTunnel;

    public bool IsApplicable(ConnectionRequest req)
    {
        // Host and user are required. Password and SshAgent auth always qualify, and other auth
        // types need a password or key path.
        if (string.IsNullOrWhiteSpace(req.Host)) return false;
        if (string.IsNullOrWhiteSpace(req.User)) return false;
        return req.AuthType == SshAuthType.Password
            || req.AuthType == SshAuthType.SshAgent
            || !string.IsNullOrWhiteSpace(req.Password)
            || !string.IsNullOrWhiteSpace(req.KeyPath);
    }

    public async Task<TierAttemptResult> TryConnectAsync(
        ConnectionRequest req, IProgress<ConnectionProgress>? progress, CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        progress?.Report(new ConnectionProgress
        {
            Phase = 1, TotalPhases = 5,
            Message = "[SSH] 检测 SSH 客户端…",
            Tier = Kind
        });

        // Only the executable path is used. Without one, the tier fails at once.
        var (exePath, _) = ConPtySshLauncher.FindSshExecutable();
        if (exePath == null)
        {
            return new TierAttemptResult
            {
                Success = false,
                ElapsedMs = sw.ElapsedMilliseconds,
                Summary = "未找到 SSH 客户端 (ssh.exe 或 plink.exe)。请安装 OpenSSH 或 PuTTY。"
            };
        }

        // ── ControlMaster fast path ───────────────────────────────────────
        // First try to forward the port over a shared SSH master session.
        // Falls back to a full SSH process when ControlMaster is not usable
        // or the forward request fails.
        var useControlMaster = SshControlMasterService.IsSupported
            && req.AuthType != SshAuthType.SshAgent;  // agent auth is unreliable via ControlMaster
        // Stays null when ControlMaster is not used or its forward fails, and the fallback below
        // checks exactly that.
        SshControlMasterService? cm = null;

        if (useControlMaster)
        {
            cm = SshControlMasterService.GetOrCreate(req.Host, req.SshPort, req.User, exePath);

            // Check if a healthy master exists right now
            var healthy = await cm.CheckHealthAsync(ct).ConfigureAwait(false);
            // The health result only chooses the progress message. The forward below is attempted
            // whether or not the master is healthy.
            if (healthy)
            {
                progress?.Report(new ConnectionProgress
                {
                    Phase = 2, TotalPhases = 5,
                    Message = "[SSH] ControlMaster 会话复用 (快速通道)…",
                    Tier = Kind
                });
            }
        }

        progress?.Report(new ConnectionProgress
        {
            Phase = 3, TotalPhases = 5,
            Message = $"[SSH] 分配本地端口…",
            Tier = Kind
        });

        // With PreferredLocalPort 0, the OS picks a free loopback port. With PreferredLocalPort
        // 15000, that port is used as given.
        var localPort = req.PreferredLocalPort > 0
            ? req.PreferredLocalPort
            : AllocateFreePort();

        // Stays BatchMode on the ControlMaster path and is replaced by the launcher's backend on
        // the fallback path.
        SshBackendKind backendUsed = SshBackendKind.BatchMode;  // ControlMaster uses batch internally
        BranchDiscoveredInstance? discovered = null;
        string rawDiag = "";

        // ── ControlMaster forward path ────────────────────────────────────
        if (cm != null)
        {
            var cmResult = await cm.ForwardPortAsync(
                localPort: localPort,
                remotePort: req.AgentPort,
                remoteHost: "127.0.0.1",
                probeTimeoutMs: req.SshProbeTimeoutMs,
                ct: ct).ConfigureAwait(false);

            if (cmResult.Success)
            {
                // Fast path: ControlMaster forward succeeded.
                progress?.Report(new ConnectionProgress
                {
                    Phase = 4, TotalPhases = 5,
                    Message = $"[SSH-CM] 端口转发就绪 127.0.0.1:{localPort} — {cmResult.ElapsedMs}ms",
                    Tier = Kind
                });

                // Use the port reported by the forward result
                localPort = cmResult.LocalPort;
                // The port reported by the forward replaces the one requested, and the probe below
                // uses it.
                backendUsed = SshBackendKind.BatchMode;  // CM uses batch mode
                rawDiag = $"ControlMaster forward: {cmResult.ElapsedMs}ms";
            }
            else
            {
                // ControlMaster forward failed — fall through to full SSH
                SpryLogger.Instance.Warn("[Orchestrator]",
                    "ControlMaster forward failed (" + cmResult.FailReason + "), falling back to full SSH.");
                // Clearing cm sends control into the full-SSH block below.
                cm = null; // nullify so fallback path is triggered
            }
        }

        // ── Fallback: full SSH process ────────────────────────────────────
        if (cm == null)
        {
            progress?.Report(new ConnectionProgress
            {
                Phase = 4, TotalPhases = 5,
                Message = $"[SSH] 建立 SSH 隧道…",
                Tier = Kind
            });

            // await using disposes the launcher when this if block ends, which is before the agent
            // probe below.
            await using var launcher = new ConPtySshLauncher(null);
            var launchParams = new SshLaunchParams
            {
                Host = req.Host,
                SshPort = req.SshPort,
                User = req.User,
                AuthType = req.AuthType,
                Password = req.Password,
                KeyPath = req.KeyPath,
                AgentPort = req.AgentPort,
                LocalPort = localPort,
                ProbeTimeoutMs = req.SshProbeTimeoutMs,
                AgentProbeTimeoutMs = req.AgentProbeTimeoutMs
            };

            // Receives the same port and timeouts as the ControlMaster path, plus the credentials.
            var sshResult = await launcher.LaunchAsync(launchParams, ct: ct).ConfigureAwait(false);
            if (!sshResult.Success)
            {
                sw.Stop();
                return new TierAttemptResult
                {
                    Success = false,
                    ElapsedMs = sw.ElapsedMilliseconds,
                    Summary = "SSH 隧道失败: " + sshResult.FailReason,
                    RawOutput = sshResult.RawDiagnostics
                };
            }

            // The launcher's reported port, backend and diagnostics replace the earlier values.
            localPort = sshResult.LocalPort;
            backendUsed = sshResult.Backend;
            rawDiag = sshResult.RawDiagnostics;

            // Best-effort: establish ControlMaster in background for subsequent connections.
            // Skip if ControlMaster is unsupported or auth is agent- or password-based.
            if (useControlMaster && SshControlMasterService.IsSupported
                && req.AuthType != SshAuthType.Password)  // password auth can't do multiplexing optimally
            {
                // Not awaited and run with CancellationToken.None, so the warm-up outlives this
                // call. The continuation only logs. Since useControlMaster already excludes agent
                // auth, this runs only for auth types other than Password and SshAgent.
                SshControlMasterService.GetOrCreate(req.Host, req.SshPort, req.User, exePath)
                    .EstablishAsync(req.Password, req.AuthType, req.KeyPath, CancellationToken.None)
                    .ContinueWith(t =>
                    {
                        if (t.IsCompletedSuccessfully)
                            SpryLogger.Instance.Info("[Orchestrator]",
                                "ControlMaster warmed up for " + req.Key);
                        else
                            SpryLogger.Instance.Debug("[Orchestrator]",
                                "ControlMaster warm-up failed (non-critical) for " + req.Key
                                + ": " + (t.Exception?.GetBaseException().Message ?? "cancelled"));
                    }, TaskScheduler.Default);
            }
        }

        progress?.Report(new ConnectionProgress
        {
            Phase = 5, TotalPhases = 5,
            Message = $"[SSH] 探测 Agent API 127.0.0.1:{localPort}…",
            Tier = Kind
        });

        // The tunnel counts as working only if the agent answers on the local end within
        // AgentProbeTimeoutMs.
        discovered = await OcBranchDiscoveryService.Instance
            .ProbeViaTunnelAsync("127.0.0.1", localPort, req.AgentProbeTimeoutMs, ct)
            .ConfigureAwait(false);

        sw.Stop();
        if (discovered == null)
        {
            return new TierAttemptResult
            {
                Success = false,
                ElapsedMs = sw.ElapsedMilliseconds,
                Summary = $"隧道建立成功，但 Agent API 无响应 (127.0.0.1:{localPort})",
                RawOutput = rawDiag
            };
        }

        // Same URL form as the LAN tier, but pointing at the forwarded loopback port.
        var agentUrl = $"http://127.0.0.1:{localPort}/v1";
        return new TierAttemptResult
        {
            Success = true,
            ElapsedMs = sw.ElapsedMilliseconds,
            AgentApiUrl = agentUrl,
            LocalPort = localPort,
            SshBackend = backendUsed,
            Summary = $"SSH 隧道成功 127.0.0.1:{localPort} via {backendUsed} — {sw.ElapsedMilliseconds}ms",
            RawOutput = rawDiag,
            Discovered = discovered
        };
    }

    /// <summary>
    /// Binding to port 0 makes the OS choose a free port. Its number is read and the listener is
    /// closed, so the SSH forward can take it.
    /// </summary>
    private static int AllocateFreePort()
    {
        using var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
