/*
 * Checks a host name and a list of path prefixes each time the input changes, and enables the add
 * button only when every check passes and the trust box is ticked. On add, the same check runs
 * again and a YunjieOriginPolicy is built into Result. The dialog then closes with DialogResult
 * true, so the caller reads Result only after a true result.
 */
using System.Windows;
using System.Windows.Controls;
using BRINOTRO.TrayTool.Plugins.Yunjie.Models;
using BRINOTRO.TrayTool.Plugins.Yunjie.Services;



namespace BRINOTRO.TrayTool.Plugins.Yunjie.UI;

/// <summary>
/// 自定义源添加（spec §3.2，措施 16）：
/// 校验通过 → 信任确认 → 产出策略对象，由调用方登记并立即落盘。
/// </summary>
public partial class YunjieAddOriginDialog : Window
{
    /// <summary>
    /// Stays null unless OnAdd passes Check; it is set only on the path that also sets DialogResult
    /// to true.
    /// </summary>
    internal YunjieOriginPolicy? Result { get; private set; }



    public YunjieAddOriginDialog()
    {
        InitializeComponent();
        // Pre-filled with "/", so ParsePaths yields one prefix and the path check passes unless
        // the user clears the box.
        TxtPaths.Text = "/";
        Loaded += (_, _) => TxtHost.Focus();
    }

    /// <summary>
    /// The two overloads let events with RoutedEventArgs and events with TextChangedEventArgs share
    /// the same live check.
    /// </summary>
    private void OnInputChanged(object sender, RoutedEventArgs e) => Validate();

    private void OnInputChanged(object sender, TextChangedEventArgs e) => Validate();

    /// <summary>实时校验，决定「添加」是否可用。</summary>
    private void Validate()
    {
        // Change events can fire while the XAML is still loading and named elements are still
        // null, so the check is skipped until both exist.
        if (BtnAdd == null || TxtError == null) return;
        var (ok, message) = Check();
        TxtError.Text = message ?? string.Empty;
        BtnAdd.IsEnabled = ok;
    }

    /// <summary>校验入库；返回 (可添加, 错误消息或 null)。</summary>
    private (bool ok, string? message) Check()
    {
        // Trimmed and lowercased here and again in OnAdd, so the stored Host equals the value that
        // was checked.
        var host = TxtHost?.Text?.Trim().ToLowerInvariant() ?? string.Empty;
        // An empty host and an unticked trust box return a null message, so the button is disabled
        // without showing an error.
        if (host.Length == 0)
            return (false, null);
        if (host.Contains("://") || host.Contains('/'))
            return (false, "请只填写主机名，不要包含 https:// 或路径。");
        if (host.Contains('*'))
            return (false, "不支持通配符。");
        if (host.Contains(' '))
            return (false, "主机名不能包含空格。");
        var segs = host.Split('.');
        // "localhost" (one segment) and "example." (split gives "example" and "") are both
        // rejected.
        if (segs.Length < 2 || segs.Any(p => p.Length == 0))
            return (false, "主机名至少需要两段，例如 yunjie.example.com。");
        // Only built-in origins are matched; a custom origin with the same host is not rejected
        // here.
        if (YunjieEndpointRegistry.Instance.Origins.Any(
                o => o.IsBuiltIn && o.Host.Equals(host, StringComparison.OrdinalIgnoreCase)))
            return (false, "该源已是内置源，无需重复添加。");
        if (ParsePaths().Count == 0)
            return (false, "至少需要一条路径前缀。");
        if (ChkConfirm?.IsChecked != true)
            return (false, null);
        return (true, null);
    }

    /// <summary>解析路径前缀列表（逐行，去空 / 补前导 / 去重）。</summary>
    private List<string> ParsePaths()
    {
        var list = new List<string>();
        // Example: "api\r\n/v1\n/v1" gives "/api" and "/v1". Trim strips the '\r' from CRLF input,
        // blank lines are dropped, and duplicates keep their first position.
        foreach (var raw in (TxtPaths?.Text ?? string.Empty)
                     .Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var p = raw.Trim().Trim('\r');
            if (p.Length == 0) continue;
            if (!p.StartsWith('/')) p = "/" + p;
            if (!list.Contains(p)) list.Add(p);
        }
        return list;
    }

    private void OnAdd(object sender, RoutedEventArgs e)
    {
        // Runs Check again instead of relying on the button state; the fallback message covers the
        // silent cases (empty host or unticked box).
        var (ok, message) = Check();
        if (!ok)
        {
            TxtError.Text = message ?? "请完成必填项并勾选信任确认。";
            return;
        }

        Result = new YunjieOriginPolicy
        {
            Host = TxtHost.Text.Trim().ToLowerInvariant(),
            PathPrefixes = ParsePaths(),
            Verdict = NavigationVerdict.Allow,
            IsBuiltIn = false,
            AllowInsecureScheme = ChkAllowHttp.IsChecked == true,
            Note = "用户自定义",
        };
        // Logs the host, the prefix count and the http flag, not the prefixes themselves.
        YunjieLogger.Config.Info(
            $"用户确认添加自定义源: {Result.Host}（{Result.PathPrefixes.Count} 条前缀，" +
            $"http={Result.AllowInsecureScheme}）");

        DialogResult = true;
        Close();
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
