namespace BRINOTRO.TrayTool.UI;

using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using BRINOTRO.TrayTool.SpryClaw.Hub;
using BRINOTRO.TrayTool.SpryClaw.MultiOc;

/// <summary>
/// OC 快速连接对话框 — 模板选择、自动检测本地 OC、密钥、标签与超时设置
///
/// 交互: 模板切换自动填充、WS URL 修改自动推断、自动检测填入
/// </summary>
public partial class OcQuickConnectDialog : Window
{
    /// <summary>用户最终确认后生成的请求；取消时为 null</summary>
    public QuickConnectRequest? ResultRequest { get; private set; }

    /// <summary>
    /// Holds the last successful scan result; it is reset to null whenever a scan finds nothing.
    /// </summary>
    private AutoDetectResult? _autoDetected;
    /// <summary>
    /// Source for the running scan, kept so a new click can cancel a scan that is still in
    /// progress.
    /// </summary>
    private CancellationTokenSource? _detectCts;

    // ── 构造 ──

    public OcQuickConnectDialog(Window owner)
    {
        Owner = owner;
        InitializeComponent();
        // Runs after InitializeComponent so the combo exists; selecting index 0 there raises
        // SelectionChanged and fills the URL with the first template's default.
        PopulateTemplates();
    }

    // ══════════════════════════════════════════════
    //  UI 初始化
    // ══════════════════════════════════════════════

    private void PopulateTemplates()
    {
        TemplateCombo.Items.Clear();
        foreach (var t in ConnectionTemplate.All)
        {
            var item = new ComboBoxItem
            {
                Content = $"{t.Icon}  {t.Name}",
                Tag = t,
                ToolTip = t.Description
            };
            TemplateCombo.Items.Add(item);
        }
        TemplateCombo.SelectedIndex = 0;
    }

    private void TemplateCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (TemplateCombo.SelectedItem is ComboBoxItem item && item.Tag is ConnectionTemplate tmpl)
        {
            TemplateHintText.Text = tmpl.Description;
            // 如果 URL 栏还是默认提示或空，自动填充模板默认值
            if (WsUrlBox is not null && (WsUrlBox.Text == "ws://" || string.IsNullOrWhiteSpace(WsUrlBox.Text)))
            {
                WsUrlBox.Text = tmpl.DefaultUrl;
            }
        }
    }

    private void WsUrlBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // 用户手动输入 wss:// 时，如果当前是 LocalLan 模板则自动切换到 PublicTls
        if (WsUrlBox.Text.StartsWith("wss://", StringComparison.OrdinalIgnoreCase) &&
            TemplateCombo.SelectedIndex == 0) // 当前是 LocalLan
        {
            TemplateCombo.SelectedIndex = 1; // 切到 PublicTls (index 1)
        }
    }

    // ══════════════════════════════════════════════
    //  自动检测
    // ══════════════════════════════════════════════

    private async void BtnAutoDetect_Click(object sender, RoutedEventArgs e)
    {
        BtnAutoDetect.IsEnabled = false;
        BtnAutoDetect.Content = "扫描中…";
        AutoDetectResult.Visibility = Visibility.Collapsed;

        // Cancels any earlier scan before starting a new one, which has a 12-second limit.
        _detectCts?.Cancel();
        _detectCts = new CancellationTokenSource(TimeSpan.FromSeconds(12));

        AutoDetectResult? detected;
        try
        {
            // ConfigureAwait(false) lets the continuation run off the UI thread, which is why the
            // result is applied through Dispatcher.InvokeAsync below.
            detected = await OcQuickConnectService.Instance.AutoDetectLocalAsync(_detectCts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // A timeout or cancellation is shown the same way as a scan that found nothing.
            detected = new AutoDetectResult { Found = false };
        }

        await Dispatcher.InvokeAsync(() =>
        {
            BtnAutoDetect.IsEnabled = true;
            BtnAutoDetect.Content = "扫描";
            AutoDetectResult.Visibility = Visibility.Visible;

            if (detected.Found && detected.WsUrl is not null)
            {
                _autoDetected = detected;
                AutoDetectIcon.Text = "✓";
                AutoDetectIcon.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(92, 230, 146));
                AutoDetectText.Text = $"发现本地 OC: {detected.WsUrl}  ({detected.LatencyMs}ms)";

                WsUrlBox.Text = detected.WsUrl;
                TemplateCombo.SelectedIndex = 0; // LocalLan
            }
            else
            {
                _autoDetected = null;
                AutoDetectIcon.Text = "✕";
                AutoDetectIcon.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(232, 92, 92));
                AutoDetectText.Text = "未发现本地 OC（请手动填入地址）";
            }
        });
    }

    // ══════════════════════════════════════════════
    //  连接确认
    // ══════════════════════════════════════════════

    private void BtnConnect_Click(object sender, RoutedEventArgs e)
    {
        var url = WsUrlBox.Text.Trim();
        if (string.IsNullOrEmpty(url) || url == "ws://")
        {
            MessageBox.Show(this, "请输入有效的 WebSocket 地址（ws:// 或 wss://）。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (!url.StartsWith("ws://", StringComparison.OrdinalIgnoreCase) &&
            !url.StartsWith("wss://", StringComparison.OrdinalIgnoreCase))
        {
            MessageBox.Show(this, "WebSocket 地址必须以 ws:// 或 wss:// 开头。", "地址格式错误", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // 获取选中的模板
        var templateId = GetSelectedTemplateId();

        // 解析超时值
        if (!int.TryParse(TimeoutBox.Text.Trim(), out var timeoutSec) || timeoutSec < 1)
            timeoutSec = 15;

        ResultRequest = new QuickConnectRequest
        {
            WsUrl = url,
            Token = string.IsNullOrEmpty(TokenBox.Password) ? null : TokenBox.Password,
            Label = string.IsNullOrWhiteSpace(LabelBox.Text) ? null : LabelBox.Text.Trim(),
            TemplateId = templateId,
            ConnectImmediately = !SkipConnectCheck.IsChecked.GetValueOrDefault(),
            SkipTest = SkipTestCheck.IsChecked.GetValueOrDefault(),
            TimeoutSec = timeoutSec
        };

        // Setting DialogResult makes ShowDialog return true; the cancel path only closes, so
        // ResultRequest stays null.
        DialogResult = true;
        Close();
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    // ══════════════════════════════════════════════
    //  方案 Profile 二级下拉事件处理
    // ══════════════════════════════════════════════

    /// <summary>当用户点击"回填"时，把方案配置回填到对话框的所有字段</summary>
    private void OnProfileLoadRequested(object sender, ProfileLoadEventArgs e)
    {
        var cfg = e.Profile.Config;

        // 回填现有字段
        WsUrlBox.Text = cfg.WsUrl;
        LabelBox.Text = cfg.Label;
        // Stored timeouts of 0 or less are shown as the 15-second default.
        TimeoutBox.Text = (cfg.ConnectTimeoutSec > 0 ? cfg.ConnectTimeoutSec : 15).ToString();
        TokenBox.Password = cfg.DecryptToken() ?? "";

        // 根据连接方式设置模板下拉
        var templateId = cfg.ConnectionMode switch
        {
            OcConnectionMode.ActiveRemote when cfg.EffectiveUseTls && cfg.TlsMode == OcTlsMode.Permissive
                => ConnectionTemplateId.SelfSignedTls,
            OcConnectionMode.ActiveRemote when cfg.EffectiveUseTls
                => ConnectionTemplateId.PublicTls,
            OcConnectionMode.ActiveTunneled
                => cfg.SshConfig != null ? ConnectionTemplateId.SshTunnel : ConnectionTemplateId.FrpProxy,
            _ => ConnectionTemplateId.LocalLan
        };

        // If no combo item carries the mapped template, the current selection is kept.
        for (var i = 0; i < TemplateCombo.Items.Count; i++)
        {
            if (TemplateCombo.Items[i] is ComboBoxItem item &&
                item.Tag is ConnectionTemplate t &&
                t.Id == templateId)
            {
                TemplateCombo.SelectedIndex = i;
                break;
            }
        }
    }

    /// <summary>当用户点击"另存为"时，直接用当前输入创建 Quick 配置</summary>
    private void OnProfileSaveAsRequested(object sender, ProfileSaveEventArgs e)
    {
        // Save-as and update hand the same freshly built config to the event's callback; when no
        // callback is set, nothing happens.
        e.SetConfig?.Invoke(BuildQuickConfig());
    }

    /// <summary>当用户点击"更新"时，用当前输入更新方案配置</summary>
    private void OnProfileUpdateRequested(object sender, ProfileSaveEventArgs e)
    {
        e.SetConfig?.Invoke(BuildQuickConfig());
    }

    /// <summary>从当前对话框字段构建 OcInstanceConfig</summary>
    private OcInstanceConfig BuildQuickConfig()
    {
        var templateId = GetSelectedTemplateId();
        var url = WsUrlBox.Text.Trim();
        if (!int.TryParse(TimeoutBox.Text.Trim(), out var timeoutSec) || timeoutSec < 1)
            timeoutSec = 15;

        // 基于模板创建配置
        OcInstanceConfig cfg = templateId switch
        {
            ConnectionTemplateId.PublicTls => OcInstanceConfig.TemplateTls(url, "远程 OC（TLS）"),
            ConnectionTemplateId.SelfSignedTls => OcInstanceConfig.TemplateSelfSigned(url, "内网 OC（自签名）"),
            ConnectionTemplateId.SshTunnel => OcInstanceConfig.TemplateSshTunnel(localPort: 19789, label: "SSH 隧道 OC"),
            ConnectionTemplateId.FrpProxy => OcInstanceConfig.TemplateTunneledProxy(url, "穿透 OC"),
            _ => OcInstanceConfig.TemplateLan(url, "局域网 OC")
        };

        // 覆盖为用户输入的地址和参数
        cfg.WsUrl = url;
        cfg.ConnectTimeoutSec = timeoutSec;
        // An empty label becomes "OC-" followed by the current month, day, hour and minute as two
        // digits each.
        cfg.Label = string.IsNullOrWhiteSpace(LabelBox.Text)
            ? $"OC-{DateTime.Now:MMddHHmm}"
            : LabelBox.Text.Trim();

        // Token → 加密 + 清明文
        var token = TokenBox.Password;
        // The token is only set when entered; EncryptAndClearToken is called right after assigning
        // the plaintext so the config holds it encrypted.
        if (!string.IsNullOrEmpty(token))
        {
            cfg.TokenPlaintext = token;
            cfg.EncryptAndClearToken();
        }

        return cfg;
    }

    // ══════════════════════════════════════════════
    //  辅助
    // ══════════════════════════════════════════════

    private ConnectionTemplateId GetSelectedTemplateId()
    {
        if (TemplateCombo.SelectedItem is ComboBoxItem item && item.Tag is ConnectionTemplate t)
            return t.Id;
        // Falls back to LAN when nothing is selected or the item has no template tag.
        return ConnectionTemplateId.LocalLan;
    }
}
