/*
 * Prefixes each message with "[FoxBridge]" and, in the category helpers, a second tag such as
 * "[HTTP]", then passes it to the shared Logger. The only filtering here is on Debug, which is
 * gated by the level string set through SetLevel. Info, Warning, Error and Exception always pass
 * through.
 */
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.FoxBridge;

/// <summary>
/// FoxBridge 运行时日志入口。按 Channel / HTTP / Router / Registrar 分类输出，
/// 底层复用 <see cref="Logger"/>。
/// </summary>
internal static class FoxBridgeLogger
{
    // -------------------------------------------------------------------
    // 底层转发（委托给现有 Logger）
    // -------------------------------------------------------------------

    /// <summary>通过 SetLevel 设置；默认 "info"</summary>
    private static volatile string _level = "info";

    /// <summary>设置全局日志级别。</summary>
    internal static void SetLevel(string level) => _level = level?.ToLowerInvariant() ?? "info";

    /// <summary>Debug：当前配置为 debug 时输出，否则静默跳过</summary>
    internal static void Debug(string message)
    {
        // This is an exact match against the lowercased value SetLevel stores, so only "debug"
        // enables output, and a level of "warning" does not suppress Info calls.
        if (_level == "debug")
            Logger.Debug("[FoxBridge] " + message);
    }

    /// <summary>
    /// The category helpers all route through these, so a message comes out as, for example,
    /// "[FoxBridge] [Router] text".
    /// </summary>
    internal static void Info(string message)      => Logger.Info("[FoxBridge] " + message);
    internal static void Warning(string message)   => Logger.Warning("[FoxBridge] " + message);
    internal static void Error(string message)     => Logger.Error("[FoxBridge] " + message);

    /// <summary>带 Exception 上下文的 Error</summary>
    internal static void Exception(Exception ex, string context) =>
        Logger.Exception(ex, "[FoxBridge] " + context);

    // -------------------------------------------------------------------
    // 分类日志
    // -------------------------------------------------------------------

    /// <summary>channel log：Channel 生命周期与消息路由</summary>
    internal static void ChannelInfo(string msg)
        => Info("[Channel] " + msg);

    /// <summary>channel debug：消息收发细节</summary>
    internal static void ChannelDebug(string msg)
        => Debug("[Channel] " + msg);

    /// <summary>channel warn：异常与警告</summary>
    internal static void ChannelWarn(string msg)
        => Warning("[Channel] " + msg);

    /// <summary>HTTP 请求/响应日志（HttpDebug）</summary>
    internal static void HttpInfo(string msg)  => Info("[HTTP] " + msg);
    /// <summary>
    /// HttpDebug, like RouterDebug and ChannelDebug, goes through Debug and is dropped unless the
    /// level is "debug".
    /// </summary>
    internal static void HttpDebug(string msg) => Debug("[HTTP] " + msg);
    internal static void HttpWarn(string msg)  => Warning("[HTTP] " + msg);

    /// <summary>路由与缓冲日志（RouterInfo / RouterDebug）</summary>
    internal static void RouterInfo(string msg)  => Info("[Router] " + msg);
    internal static void RouterDebug(string msg) => Debug("[Router] " + msg);

    /// <summary>注册器日志（Info / Warn）</summary>
    internal static void RegInfo(string msg)  => Info("[Registrar] " + msg);
    /// <summary>
    /// ReadOrCreateConfig uses this to report a corrupt Claude config at Warning level before it is
    /// overwritten.
    /// </summary>
    internal static void RegWarn(string msg)  => Warning("[Registrar] " + msg);
}
