using System.Text.Json;
using BRINOTRO.TrayTool.CLI.Contracts;
using BRINOTRO.TrayTool.Core;

namespace BRINOTRO.TrayTool.Bridge.Mcp;

/// <summary>One external stdio MCP server from mcp_servers.json.</summary>
public sealed class McpServerEntry
{
    public string Id { get; set; } = "";
    public string? Name { get; set; }
    public string? Description { get; set; }
    public string Command { get; set; } = "";
    public List<string> Args { get; set; } = [];
    public Dictionary<string, string?> Env { get; set; } = [];
    public bool Enabled { get; set; } = true;
    public bool AutoConnect { get; set; }
    /// <summary>low / mid / high; anything else counts as mid.</summary>
    public string? DefaultRisk { get; set; }
}

/// <summary>Reads mcp_servers.json: <c>{ "servers": [ { "id", "command", "args", ... } ] }</c>.</summary>
public static class McpServerConfigStore
{
    public static string ConfigPath { get; set; } = Path.Combine(Constants.AppDataDir, "mcp_servers.json");

    private sealed class FileModel { public List<McpServerEntry> Servers { get; set; } = []; }

    /// <summary>A missing or unreadable file gives no servers; entries without id or command are skipped.</summary>
    public static List<McpServerEntry> Load()
    {
        try
        {
            if (!File.Exists(ConfigPath)) return [];
            var model = JsonSerializer.Deserialize<FileModel>(File.ReadAllText(ConfigPath), JsonOptions.Default);
            return model?.Servers.Where(e => !string.IsNullOrWhiteSpace(e.Id) && !string.IsNullOrWhiteSpace(e.Command)).ToList() ?? [];
        }
        catch (Exception ex)
        {
            Utils.Logger.Warning($"[Mcp] mcp_servers.json 读取失败：{ex.Message}");
            return [];
        }
    }
}

/// <summary>Exit codes the MCP client commands return, in the <see cref="CliCode"/> groups.</summary>
public static class CliExitCode
{
    public const int PayloadInvalid = CliCode.InvalidParam;
    public const int RiskDenied = CliCode.PermissionDenied;
    public const int BizStateConflict = CliCode.ExecutionFailed;
    public const int InternalError = CliCode.InternalError;
}

/// <summary>Failure codes of a proxied MCP tool call.</summary>
public static class CliReason
{
    public const int McpNotConnected = CliCode.NotConnected;
    public const int McpTransportError = CliCode.TargetUnavailable;
    public const int McpToolResultError = CliCode.ExecutionFailed;
    public const int McpTimeout = CliCode.Timeout;
}
