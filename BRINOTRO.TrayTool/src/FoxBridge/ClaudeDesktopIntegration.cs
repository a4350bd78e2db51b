/*
 * Registers a local MCP endpoint in the Claude Desktop client config under %APPDATA%\Claude by
 * merging one "mcpfox" entry into the mcpServers object and leaving other entries in place.
 * WriteOrUpdate and Validate both load the file through ReadOrCreateConfig, so a missing or
 * unparseable file counts as an empty object. WriteOrUpdate then keeps a .bak copy and rewrites
 * the whole document, while Validate only reads. GenerateConfigSnippet builds the same shape
 * without touching the file. Each of the three methods builds the URL and "Bearer " strings
 * itself, so a format change must be made in all of them.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BRINOTRO.TrayTool.FoxBridge;

/// <summary>
/// Claude Desktop 自动配置器。
/// 将 McpFOX HTTP 端点和认证令牌写入 Claude Desktop 的 MCP 客户端配置文件，
/// 实现启动 McpFOX 后自动注册到 Claude Desktop。
/// </summary>
/// <remarks>
/// 配置文件位置：%APPDATA%\Claude\claude_desktop_config.json
/// 写入格式：
/// <code>
/// {
///   "mcpServers": {
///     "mcpfox": {
///       "url": "http://127.0.0.1:7431/mcp",
///       "headers": {
///         "Authorization": "Bearer {token}"
///       }
///     }
///   }
/// }
/// </code>
/// </remarks>
public sealed class ClaudeDesktopIntegration
{
    // Claude Desktop MCP 服务器配置在 mcpServers 下的键名
    private const string McpServerKey = "mcpfox";

    /// <summary>
    /// Resolved on every access rather than cached, so it always reflects the current user's
    /// roaming AppData folder.
    /// </summary>
    private static string ConfigFilePath =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Claude", "claude_desktop_config.json");

    // -----------------------------------------------------------------------
    // 公共 API
    // -----------------------------------------------------------------------

    /// <summary>检测 Claude Desktop 是否已安装（配置文件是否存在）。</summary>
    public bool IsClaudeDesktopInstalled => File.Exists(ConfigFilePath);

    /// <summary>配置文件路径（供 UI 展示）。</summary>
    public string ConfigPath => ConfigFilePath;

    /// <summary>
    /// 将 McpFOX 端点与令牌写入 Claude Desktop 配置文件。
    /// 若配置文件已存在，保留其它已有的 MCP 服务器条目，仅更新/添加 mcpfox 节点。
    /// </summary>
    /// <param name="port">McpFOX HTTP 服务端口</param>
    /// <param name="token">Bearer 认证令牌</param>
    /// <returns>写入成功返回 true，失败返回 false。</returns>
    public bool WriteOrUpdate(int port, string token)
    {
        // Read, backup and write failures are all caught below, logged, and turned into false, so
        // callers never see an exception.
        try
        {
            var root = ReadOrCreateConfig();

            // 确保 mcpServers 节点存在
            if (!root.ContainsKey("mcpServers"))
                root["mcpServers"] = new JsonObject();

            // If mcpServers holds a non-object value, AsObject throws here and the file is left
            // unchanged.
            var mcpServers = root["mcpServers"]!.AsObject();

            // 构建 mcpfox 服务器条目
            var entry = new JsonObject
            {
                ["url"] = $"http://127.0.0.1:{port}/mcp",
                ["headers"] = new JsonObject
                {
                    ["Authorization"] = $"Bearer {token}"
                }
            };

            // 写入（覆盖已有条目或新增）
            mcpServers[McpServerKey] = entry;

            // 备份原文件
            if (File.Exists(ConfigFilePath))
            {
                // The copy is taken after parsing but before writing, and the single .bak path is
                // overwritten on each call, so it holds only the content from just before the
                // latest write. That content can be a corrupt file that ReadOrCreateConfig
                // replaced with an empty object.
                string backupPath = ConfigFilePath + ".bak";
                File.Copy(ConfigFilePath, backupPath, overwrite: true);
                FoxBridgeLogger.Info($"Claude Desktop 配置已备份至: {backupPath}");
            }

            // Creates the Claude folder on a fresh profile so the first write succeeds;
            // UTF8Encoding(false) writes the text without a byte-order mark.
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath)!);
            string json = root.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(ConfigFilePath, json, new UTF8Encoding(false));

            // Only the first eight characters of the token are logged, so "abcdef123456" logs as
            // "abcdef12…", but a token of eight characters or fewer is logged whole.
            FoxBridgeLogger.Info(
                $"Claude Desktop 配置已写入 → {ConfigFilePath}\n" +
                $"  端点: http://127.0.0.1:{port}/mcp\n" +
                $"  令牌: {(token.Length > 8 ? token[..8] + "…" : token)}");

            return true;
        }
        catch (Exception ex)
        {
            FoxBridgeLogger.Exception(ex, "写入 Claude Desktop 配置失败");
            return false;
        }
    }

    /// <summary>
    /// 校验当前配置文件是否已正确包含 mcpfox 节点且令牌一致。
    /// </summary>
    public ClaudeConfigValidationResult Validate(int port, string token)
    {
        // A missing file is reported here before parsing, whereas ReadOrCreateConfig would have
        // returned an empty object.
        if (!IsClaudeDesktopInstalled)
            return new ClaudeConfigValidationResult(false, "配置文件不存在，Claude Desktop 可能未安装");

        try
        {
            var root = ReadOrCreateConfig();

            if (!root.ContainsKey("mcpServers"))
                return new ClaudeConfigValidationResult(false, "配置文件中无 mcpServers 节点");

            var mcpServers = root["mcpServers"]?.AsObject();
            if (mcpServers == null || !mcpServers.ContainsKey(McpServerKey))
                return new ClaudeConfigValidationResult(false, $"McpFOX 服务器条目不存在");

            var entry = mcpServers[McpServerKey]?.AsObject();
            if (entry == null)
                return new ClaudeConfigValidationResult(false, "McpFOX 条目格式错误");

            string expectedUrl = $"http://127.0.0.1:{port}/mcp";
            // Missing url or header nodes become empty strings and fail the checks below, and a
            // non-string value makes GetValue throw into the catch.
            string actualUrl = entry["url"]?.GetValue<string>() ?? "";
            string actualToken = entry["headers"]?["Authorization"]?.GetValue<string>() ?? "";
            string expectedToken = $"Bearer {token}";

            // The URL comparison ignores case, but the token must match exactly, and the URL is
            // checked first, so it is the mismatch reported when both differ.
            if (!string.Equals(actualUrl, expectedUrl, StringComparison.OrdinalIgnoreCase))
                return new ClaudeConfigValidationResult(false, $"URL 不一致（期望: {expectedUrl}，实际: {actualUrl}）");

            if (!string.Equals(actualToken, expectedToken, StringComparison.Ordinal))
                return new ClaudeConfigValidationResult(false, "认证令牌不一致");

            return new ClaudeConfigValidationResult(true, "配置正确");
        }
        catch (Exception ex)
        {
            return new ClaudeConfigValidationResult(false, $"验证时发生异常: {ex.Message}");
        }
    }

    /// <summary>
    /// 生成配置片段字符串，供 UI 复制使用。
    /// </summary>
    public string GenerateConfigSnippet(int port, string token)
    {
        // Anonymous-type members serialize under their own names, giving the same shape that
        // WriteOrUpdate stores.
        var snippet = new
        {
            mcpServers = new
            {
                mcpfox = new
                {
                    url = $"http://127.0.0.1:{port}/mcp",
                    headers = new
                    {
                        Authorization = $"Bearer {token}"
                    }
                }
            }
        };

        return JsonSerializer.Serialize(snippet, new JsonSerializerOptions { WriteIndented = true });
    }

    // -----------------------------------------------------------------------
    // 私有辅助
    // -----------------------------------------------------------------------

    private static JsonObject ReadOrCreateConfig()
    {
        if (!File.Exists(ConfigFilePath))
            return new JsonObject();

        try
        {
            string content = File.ReadAllText(ConfigFilePath, Encoding.UTF8);
            // Literal null becomes an empty object, while a non-object root makes AsObject throw
            // an exception that escapes this catch and reaches the caller's handler.
            return JsonNode.Parse(content)?.AsObject() ?? new JsonObject();
        }
        catch (JsonException ex)
        {
            // 配置文件损坏时以空配置覆盖
            FoxBridgeLogger.RegWarn($"Claude Desktop 配置文件 JSON 格式错误，将覆盖写入: {ex.Message}");
            // Only JSON syntax errors land here; read errors such as a locked file propagate to
            // the caller.
            return new JsonObject();
        }
    }
}

/// <summary>配置校验结果。</summary>
public sealed record ClaudeConfigValidationResult(bool IsValid, string Message);
