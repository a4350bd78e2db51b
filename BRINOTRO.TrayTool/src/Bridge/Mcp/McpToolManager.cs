/*
 * Manages connections to MCP servers that are started as child processes over stdio, and exposes
 * each server's tools as CLI commands in the shared command registry. Each server's commands are
 * registered under an owner key made from "mcp:" plus the server id. StartAsync loads the server
 * list and connects the auto-enabled entries. ConnectAsync starts the process, lists its tools,
 * wraps them as capabilities, filters out clashing names and registers them as one batch;
 * DisconnectAsync unregisters that owner's commands before tearing down the session. Connect and
 * disconnect run one at a time through a single semaphore, while the status and lookup methods
 * read the session dictionary without it.
 */
using System.Collections.Concurrent;
using BRINOTRO.TrayTool.CLI.Contracts;
using BRINOTRO.TrayTool.CLI.Core;
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.Bridge.Mcp;

/// <summary>
/// MCP 客户端管理器。
///
/// 架构边界：
/// - 连接后把远端工具适配为 <see cref="ICliCapability"/>，
///   批量注册到 <see cref="CliCommandRegistry"/>（owner = <c>mcp:{serverId}</c>）。
/// - 失败不抛到调用方，以 <see cref="CliResult"/> 返回。
///
/// 并发策略：连接/断开走 <see cref="_ioLock"/> 串行化（状态查询无锁只读）。
/// DisconnectAsync 先反注册再 Dispose：
/// 先反注册确保期间即便有并发调用也找不到命令（fail-closed）。
/// </summary>
public sealed class McpToolManager
{
    /// <summary>
    /// All callers share this one instance, so the session table and loaded configuration are
    /// process-wide.
    /// </summary>
    public static McpToolManager Instance { get; } = new();

    private const string Tag = "[Mcp]";
    /// <summary>
    /// Connect and disconnect must build the same owner key from this prefix, so that
    /// UnregisterOwner removes exactly the commands that RegisterOwned added.
    /// </summary>
    private const string OwnerPrefix = "mcp:";

    /// <summary>
    /// Mutable per-server connection record; ConnectAsync writes its fields while holding _ioLock,
    /// but the status builders read them without the lock.
    /// </summary>
    private sealed class Session
    {
        public required McpServerEntry Config;
        public ModelContextProtocol.Client.McpClient? Client;   // connecting/error 时为空
        public string State = "connecting";                      // connecting/connected/error
        /// <summary>
        /// Holds only capabilities that were actually registered, so it stays empty until
        /// registration succeeds and the tool counts in status reflect only live commands.
        /// </summary>
        public List<McpToolCapability> Caps = [];
        public string? Error;
        public DateTime? ConnectedAt;
    }

    /// <summary>
    /// Server ids compare case-insensitively, so "Git" and "git" address the same session; an id
    /// with no entry is reported as "stopped".
    /// </summary>
    private readonly ConcurrentDictionary<string, Session> _sessions = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>连接 / 断开 的串行化锁；读路径不持锁。</summary>
    private readonly SemaphoreSlim _ioLock = new(1, 1);

    /// <summary>
    /// Replaced wholesale by LoadConfig; ConnectAsync and the status builder read whichever list is
    /// current at the time.
    /// </summary>
    private List<McpServerEntry> _entries = [];

    private McpToolManager() { }   // 单例

    public bool IsConfigLoaded { get; private set; }

    public string ConfigPath => McpServerConfigStore.ConfigPath;

    /// <summary>
    /// 装载配置（编辑后可再调；已连接的会话不受影响，命令面跟随会话）。
    /// </summary>
    public void LoadConfig()
    {
        // Reloading only swaps the entry list; a live session keeps the Config it was created with
        // until it is reconnected.
        _entries = McpServerConfigStore.Load();
        IsConfigLoaded = true;
        Logger.Info($"{Tag} 配置装载完成：{_entries.Count} 个服务器（{ConfigPath}）", nameof(LoadConfig));
    }

    /// <summary>启动期：加载配置，自动连接 enabled+autoConnect 的服务器。
    /// 任何异常吃掉 + 告警（fail-closed 仅限 mcp 工具面，不阻塞应用启动）。</summary>
    public async Task StartAsync(CancellationToken ct = default)
    {
        try
        {
            LoadConfig();
            // Only entries that are both enabled and marked autoConnect are tried at startup; the
            // others wait for an explicit connect.
            var auto = _entries.Where(e => e.Enabled && e.AutoConnect).ToList();
            if (auto.Count == 0)
            {
                Logger.Info($"{Tag} 无自动连接服务器（编辑 {ConfigPath} 启用；mcp.status 查看状态）", nameof(StartAsync));
                return;
            }
            // Servers connect one after another, each awaited; the inner catch keeps one throwing
            // server from stopping the rest.
            foreach (var e in auto)
            {
                try
                {
                    var r = await ConnectAsync(e.Id, ct);
                    if (r.Success) Logger.Info($"{Tag} 自动连接 {e.Id}：{r.Message}", nameof(StartAsync));
                    else Logger.Warning($"{Tag} 自动连接 {e.Id} 失败：{r.Message}", nameof(StartAsync));
                }
                catch (Exception ex)
                {
                    Logger.Warning($"{Tag} 自动连接 {e.Id} 异常：{ex.Message}", nameof(StartAsync));
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Warning($"{Tag} 启动失败（MCP 工具面保持离线）: {ex.Message}", nameof(StartAsync));
        }
    }

    /// <summary>
    /// 按 id 连接（或重连）一个服务器：发现工具 → 适配为能力 → 批量注册命令面。
    /// 已连接则直接返回；否则先清掉旧会话再建新的。
    /// </summary>
    public async Task<CliResult> ConnectAsync(string id, CancellationToken ct = default)
    {
        // Loading lazily here lets a connect succeed even if StartAsync never ran.
        if (!IsConfigLoaded) LoadConfig();

        var entry = _entries.FirstOrDefault(e => string.Equals(e.Id, id, StringComparison.OrdinalIgnoreCase));
        if (entry is null)
            return CliResult.Fail(CliExitCode.PayloadInvalid, "mcp.connect", $"未找到服务器配置：{id}（配置文件 {ConfigPath}）");
        if (!entry.Enabled)
            return CliResult.Fail(CliExitCode.RiskDenied, "mcp.connect", $"服务器 {id} 已禁用（enabled=false）—— 在配置中启用后重试");

        // If the token is cancelled while waiting, WaitAsync throws OperationCanceledException
        // instead of producing a CliResult.
        await _ioLock.WaitAsync(ct);
        try
        {
            // A session already "connected" returns success without touching its process; a
            // session left in "connecting" or "error" falls through and is rebuilt.
            if (_sessions.TryGetValue(id, out var existing) && existing.State == "connected")
                return CliResult.Ok("mcp.connect", $"已连接（工具 {existing.Caps.Count} 个）", new { server = id, tools = existing.Caps.Count });

            // 重连/修复：先无条件清掉该 id 旧会话。
            await TeardownAsync(id);

            // The session is stored in the "connecting" state before the process starts, so status
            // readers can see the attempt in progress.
            var session = new Session { Config = entry };
            _sessions[id] = session;

            // ── 建立 MCP 连接并发现工具 ──
            ModelContextProtocol.Client.McpClient client;
            IList<ModelContextProtocol.Client.McpClientTool> listed;
            try
            {
                // Environment variables are passed only when the entry defines some, otherwise
                // null is given; the server's stderr lines go to the debug log tagged with its id.
                var transport = new ModelContextProtocol.Client.StdioClientTransport(new ModelContextProtocol.Client.StdioClientTransportOptions
                {
                    Name = entry.Id,
                    Command = entry.Command,
                    Arguments = entry.Args,
                    EnvironmentVariables = entry.Env.Count > 0
                        ? entry.Env.ToDictionary(kv => kv.Key, kv => kv.Value)
                        : null,
                    StandardErrorLines = line => Logger.Debug($"{Tag} [{entry.Id}] {line}", nameof(ConnectAsync)),
                });

                client = await ModelContextProtocol.Client.McpClient.CreateAsync(
                    transport,
                    new ModelContextProtocol.Client.McpClientOptions
                    {
                        ClientInfo = new ModelContextProtocol.Protocol.Implementation
                        {
                            Name = "BRINOTRO-TrayTool",
                            Version = typeof(McpToolManager).Assembly.GetName().Version?.ToString(3) ?? "1.0",
                        },
                    },
                    null,
                    ct);

                listed = await client.ListToolsAsync(cancellationToken: ct);
            }
            catch (Exception ex)
            {
                // The failed session stays in the dictionary as "error" with its message, so
                // status output can show why it failed.
                session.State = "error";
                session.Error = ex.Message;
                Logger.Warning($"{Tag} 连接失败 {id}（command={entry.Command}）：{ex.Message}", nameof(ConnectAsync));
                // The returned message is cut to 300 characters, while the log above keeps the
                // full exception text.
                return CliResult.Fail(CliExitCode.InternalError, "mcp.connect",
                    $"连接失败：{Truncate(ex.Message, 300)}（command={entry.Command}）");
            }

            // ── 适配为能力（含重复名跳过与既有命令撞名剔除）──
            var risk = ParseRisk(entry.DefaultRisk);
            var caps = new List<ICliCapability>();
            // Names compare case-insensitively, so of two tools whose command ids differ only by
            // case, only the first one listed is kept.
            var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var t in listed)
            {
                var cap = new McpToolCapability(entry, t, risk);
                if (!usedNames.Add(cap.CommandId))
                {
                    Logger.Warning($"{Tag} 重复工具名跳过：{cap.CommandId}", nameof(ConnectAsync));
                    continue;
                }
                // A name already in the registry, whether built-in or from another server, is
                // dropped on its own so the rest of the batch can still register.
                if (CliCommandRegistry.Instance.Contains(cap.CommandId))
                {
                    Logger.Warning($"{Tag} 工具与既有命令撞名，剔除：{cap.CommandId}", nameof(ConnectAsync));
                    continue;
                }
                caps.Add(cap);
            }

            // ── 批量注册（冲突则回滚并标记 error）──
            var registry = CliCommandRegistry.Instance;
            // With zero usable tools, registration is skipped and the server still counts as
            // connected. On a conflict, the client is disposed and the session removed, so later
            // status shows "stopped".
            if (caps.Count > 0 && !registry.RegisterOwned(OwnerPrefix + entry.Id, caps, out var conflict))
            {
                session.State = "error";
                session.Error = $"注册冲突：{conflict}";
                await client.DisposeAsync();
                _sessions.TryRemove(id, out _);
                return CliResult.Fail(CliExitCode.BizStateConflict, "mcp.connect",
                    $"工具面注册冲突：{conflict}（连接已回滚）");
            }

            // These fields are set only after registration succeeds, so "connected" always comes
            // with its commands in place.
            session.Client = client;
            session.State = "connected";
            session.ConnectedAt = DateTime.Now;
            session.Error = null;
            // Cast back to the concrete type because the tool listing needs the underlying tool
            // name and description.
            session.Caps = caps.OfType<McpToolCapability>().ToList();

            // Registered is reported against discovered; for example, 5 listed tools with one
            // duplicate and one registry clash give "3/5".
            Logger.Info($"{Tag} 已连接 {id}：发现 {listed.Count} 工具，注册 {caps.Count}（命令面 mcp.{entry.Id}.*）", nameof(ConnectAsync));
            return CliResult.Ok("mcp.connect", $"已连接 {entry.Id}（注册 {caps.Count}/{listed.Count} 工具）",
                new { server = entry.Id, registered = caps.Count, discovered = listed.Count });
        }
        finally
        {
            _ioLock.Release();
        }
    }

    /// <summary>按 id 断开：先反注册命令面，再断开进程；幂等（已断开返回 success）。</summary>
    public async Task<CliResult> DisconnectAsync(string id)
    {
        // Takes no cancellation token, so it waits for any in-flight connect to finish.
        await _ioLock.WaitAsync();
        try
        {
            // Unregistering first makes the commands disappear before the client is disposed. An
            // id that was never connected still gets a success result.
            var removed = CliCommandRegistry.Instance.UnregisterOwner(OwnerPrefix + id);
            await TeardownAsync(id);
            Logger.Info($"{Tag} 已断开 {id}（反注册 {removed} 条命令）", nameof(DisconnectAsync));
            return CliResult.Ok("mcp.disconnect", $"已断开 {id}（反注册 {removed} 条命令）", new { server = id, removed });
        }
        finally
        {
            _ioLock.Release();
        }
    }

    /// <summary>仅拆会话（不动命令面），移除后清理进程/连接。</summary>
    private async Task TeardownAsync(string id)
    {
        // Only removes the session and disposes its client; registry entries are left alone, and
        // dispose errors are logged at debug level and ignored.
        if (_sessions.TryRemove(id, out var s) && s.Client is { } c)
        {
            try { await c.DisposeAsync(); }
            catch (Exception ex) { Logger.Debug($"{Tag} 释放旧连接异常（忽略）：{ex.Message}", nameof(TeardownAsync)); }
        }
    }

    /// <summary>查询会话态（不持锁）。</summary>
    public string GetSessionState(string serverId)
        => _sessions.TryGetValue(serverId, out var s) ? s.State : "stopped";

    /// <summary>查询会话的客户端（不持锁）。</summary>
    public ModelContextProtocol.Client.McpClient? GetClient(string serverId)
        => _sessions.TryGetValue(serverId, out var s) ? s.Client : null;

    // ========== 数据构建 ==========

    public object BuildStatusData()
    {
        // Lists every configured entry, including ones never connected, joined to its session by
        // id and sorted ordinally by id.
        if (!IsConfigLoaded) LoadConfig();
        var rows = _entries
            .OrderBy(e => e.Id, StringComparer.Ordinal)
            .Select(e =>
            {
                _sessions.TryGetValue(e.Id, out var s);
                // A blank display name falls back to the id.
                var name = string.IsNullOrWhiteSpace(e.Name) ? e.Id : e.Name;
                return new
                {
                    id = e.Id,
                    name,
                    description = e.Description,
                    command = e.Command,
                    enabled = e.Enabled,
                    autoConnect = e.AutoConnect,
                    state = s?.State ?? "stopped",
                    tools = s?.Caps.Count ?? 0,
                    error = s?.Error,
                    connectedAt = s?.ConnectedAt,
                };
            })
            .ToList();
        return new { configPath = ConfigPath, loaded = IsConfigLoaded, servers = rows, count = rows.Count };
    }

    /// <param name="serverId">null = 合并所有「已连接」会话的工具；
    /// 指定 id = 该会话（不论状态，便于诊断），不存在则返回空工具桶。</param>
    public object BuildToolsData(string? serverId = null)
    {
        IEnumerable<KeyValuePair<string, Session>> picked;
        // A blank id merges all connected sessions; otherwise the id matches case-insensitively in
        // any state, and an unknown id yields an empty server list with totalTools 0.
        if (string.IsNullOrWhiteSpace(serverId))
        {
            picked = _sessions.Where(kv => kv.Value.State == "connected");
        }
        else
        {
            picked = _sessions.Where(kv => kv.Key.Equals(serverId, StringComparison.OrdinalIgnoreCase));
        }

        var sessions = picked
            .OrderBy(kv => kv.Key, StringComparer.Ordinal)
            .Select(kv => new
            {
                serverId = kv.Key,
                state = kv.Value.State,
                tools = kv.Value.Caps.OrderBy(c => c.CommandId, StringComparer.Ordinal).Select(c => new
                {
                    commandId = c.CommandId,
                    toolName = c.Tool.Name,
                    description = c.Tool.Description,
                    risk = c.RiskLevel.ToString(),
                    paramCount = c.Parameters.Count,
                }).ToList(),
            })
            .ToList();

        return new { servers = sessions, totalTools = sessions.Sum(s => s.tools.Count) };
    }

    /// <summary>
    /// Trimmed and lower-cased before matching, so " HIGH " maps to High; null or any unrecognized
    /// text maps to Mid.
    /// </summary>
    private static CliRiskLevel ParseRisk(string? s) => s?.Trim().ToLowerInvariant() switch
    {
        "low" => CliRiskLevel.Low,
        "high" => CliRiskLevel.High,
        _ => CliRiskLevel.Mid,
    };

    /// <summary>
    /// A 400-character message becomes its first 300 characters plus "…"; null, empty or short
    /// strings are returned unchanged.
    /// </summary>
    private static string Truncate(string s, int max) =>
        string.IsNullOrEmpty(s) || s.Length <= max ? s : s[..max] + "…";
}
