/*
 * Declares the fixed metadata the plugin manager reads for this bridge plugin. One shared instance
 * exposes identity, descriptive text, icon, category and tag values as expression-bodied
 * properties, and it holds no state or behaviour of its own.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace BRINOTRO.TrayTool.Plugins.FoxBridge;

/// <summary>
/// FoxBridge 插件描述符 — 插件管理器的静态元数据声明。
/// </summary>
internal sealed class FoxBridgeDescriptor : IPluginDescriptor
{
    /// <summary>
    /// The only instance, because the constructor below is private; callers always receive this
    /// same object.
    /// </summary>
    public static readonly FoxBridgeDescriptor Instance = new();

    private FoxBridgeDescriptor() { }

    public string Id          => "fox-bridge";
    public string DisplayName => "FoxBridge";
    public string Description => "Chrome McpFOX 扩展 · MCP 本地桥接 · LLM 工具调用中继";
    public string LongDescription =>
        "FoxBridge 是 BRINOTRO TrayTool 内置的 Chrome 原生消息桥接模块，\n" +
        "将 McpFOX 浏览器扩展与本地 MCP 工具服务连接起来。\n\n" +
        "· Chrome 原生消息通道 — 通过 Chrome Native Messaging 协议与\n" +
        "  McpFOX 扩展建立持久连接，无需任何代理服务器\n\n" +
        "· HTTP MCP 端点 — 在 127.0.0.1 上提供 /mcp 接口，符合 MCP 标准协议，\n" +
        "  可被 Claude Desktop、Cursor 等 MCP 客户端直接接入\n\n" +
        "· Service Worker 智能缓冲 — Chrome SW 进入休眠时自动缓冲请求，\n" +
        "  唤醒后无缝恢复，用户无感知\n\n" +
        "· LLM 工具调用通知 — 与 BRINOTRO OC 角色动画集成，\n" +
        "  工具调用期间触发思考/完成/困惑等表情动画";

    public string  Version    => "2.0.1";
    public string  Category   => "开发";
    public string  IconGlyph  => "⬡";
    public string  IconColor  => "#E8B84B";
    public string  Author     => "BRINOTRO Team";
    /// <summary>
    /// Not marked as needing the full build, so the descriptor claims no build-flavour requirement.
    /// </summary>
    public bool    RequiresFull => false;
    public string? GlobalHotkey => null;
    /// <summary>
    /// Resolves to %APPDATA%\BRINOTRO\TrayTool, the same folder as the tray tool itself, so this
    /// plugin has no separate data directory and is recomputed on every read.
    /// </summary>
    public string? DataDirectory =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "BRINOTRO", "TrayTool");
    /// <summary>
    /// A new array is built on every read, so each caller gets its own list and no caller can alter
    /// what another one sees.
    /// </summary>
    public IReadOnlyList<string> Tags    => new[] { "Chrome", "MCP", "AI", "LLM", "桥接", "工具调用", "McpFOX", "Claude" };
    public string OpenWindowLabel => "打开面板";
}
