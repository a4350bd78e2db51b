/*
 * Turns launch settings into a command-line argument array for ClawX. Most settings become a flag
 * followed by its value, and are emitted only when they differ from the built-in default or are
 * non-empty. BrinotroMode becomes a bare flag. ExePath is stored here but never enters the array.
 */
using BRINOTRO.TrayTool.Bridge.OpenClaw;

namespace BRINOTRO.TrayTool.Bridge.ClawX;

/// <summary>
/// ClawX 启动参数构造器。
/// </summary>
public sealed class ClawXLaunchOptions
{
    /// <summary>ClawX.exe 完整路径</summary>
    public string ExePath { get; set; } = string.Empty;

    /// <summary>Gateway WebSocket 端口（默认 18789）</summary>
    public int GatewayPort { get; set; } = 18789;

    /// <summary>Gateway 认证 token（为空则不传）</summary>
    public string? Token { get; set; }

    /// <summary>是否启用 BRINOTRO 精简模式</summary>
    public bool BrinotroMode { get; set; } = true;

    /// <summary>OpenClaw 本地 HTTP 端口（为空则不传）</summary>
    public int? OcPort { get; set; }

    /// <summary>OpenClaw 宿主地址（默认 "127.0.0.1"）</summary>
    public string OcHost { get; set; } = "127.0.0.1";

    /// <summary>打开页面路由，如 "/chat" 或 "/settings"</summary>
    public string? StartPage { get; set; }

    /// <summary>界面语言代码，如 "zh-CN"</summary>
    public string? Language { get; set; }

    /// <summary>设备标识（为空则不传）</summary>
    public string? DeviceId { get; set; }

    /// <summary>转换为命令行参数数组</summary>
    public string[] ToArguments()
    {
        var args = new List<string>();

        // The default port is left out. For example, 19000 yields "--gateway-port", "19000", while
        // 18789 yields nothing.
        if (GatewayPort != 18789)
        {
            args.AddRange(new[] { "--gateway-port", GatewayPort.ToString() });
        }

        // A null or empty token adds nothing.
        if (!string.IsNullOrEmpty(Token))
        {
            args.AddRange(new[] { "--token", Token });
        }

        // This defaults to true, so the flag appears unless BrinotroMode is explicitly set false.
        if (BrinotroMode)
        {
            args.Add("--brinotro-mode");
        }

        // This is an exact string comparison, so "localhost" is not treated as the default and is
        // passed on.
        if (OcHost != "127.0.0.1")
        {
            args.AddRange(new[] { "--oc-host", OcHost });
        }

        // Any set value is passed, including 0; only null is skipped.
        if (OcPort.HasValue)
        {
            args.AddRange(new[] { "--oc-port", OcPort.Value.ToString() });
        }

        if (!string.IsNullOrEmpty(StartPage))
        {
            args.AddRange(new[] { "--start-page", StartPage });
        }

        if (!string.IsNullOrEmpty(Language))
        {
            args.AddRange(new[] { "--language", Language });
        }

        if (!string.IsNullOrEmpty(DeviceId))
        {
            args.AddRange(new[] { "--device-id", DeviceId });
        }

        // Flags always appear in this fixed order, regardless of the order the properties were
        // set.
        return args.ToArray();
    }
}
