/*
 * Lets the user pick a session key, either by clicking a row built from live channel accounts and
 * stored session snapshots or by typing one in a manual panel. Every list rebuild (on
 * construction, instance change or search input) clears the highlight and disables OK. Clicking a
 * row stores its key in _highlightedKey, and OK copies that (or the trimmed typed key in manual
 * mode) into SelectedSessionKey and closes with a true DialogResult.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using BRINOTRO.TrayTool.SpryClaw.Channel;
using BRINOTRO.TrayTool.SpryClaw.MultiOc;
using BRINOTRO.TrayTool.SpryClaw.Protocol;
using BRINOTRO.TrayTool.SpryClaw.Session;

namespace BRINOTRO.TrayTool.UI;

public partial class OcSessionPickerDialog : Window
{
    /// <summary>
    /// Instance id whose combo entry is preselected; with no match the first entry is chosen.
    /// </summary>
    private readonly string  _defaultInstanceId;
    /// <summary>
    /// True while the manual panel is shown; decides whether OK reads typed text or the highlighted
    /// row.
    /// </summary>
    private          bool    _manualMode;
    /// <summary>
    /// Key of the clicked row, reset to null on every rebuild; hover handlers compare against it so
    /// the selection colour survives.
    /// </summary>
    private          string? _highlightedKey;

    /// <summary>
    /// Read it only when ShowDialog returns true.
    /// </summary>
    public string? SelectedSessionKey { get; private set; }

    public OcSessionPickerDialog(string defaultInstanceId, Window owner)
    {
        _defaultInstanceId = defaultInstanceId;
        Owner              = owner;
        InitializeComponent();
        PopulateInstanceCombo();
        RefreshAccountList();
    }

    private void PopulateInstanceCombo()
    {
        InstanceCombo.Items.Clear();
        foreach (var conn in MultiOcManager.Instance.GetAll())
        {
            var item = new ComboBoxItem
            {
                Content = conn.IsPrimary ? $"主实例 · {conn.Config.Label}" : conn.Config.Label,
                Tag     = conn.Config.InstanceId,
            };
            InstanceCombo.Items.Add(item);
            if (conn.Config.InstanceId == _defaultInstanceId)
                InstanceCombo.SelectedItem = item;
        }
        // Fallback when no connection matches the default id; with no connections the combo stays
        // empty.
        if (InstanceCombo.SelectedIndex < 0 && InstanceCombo.Items.Count > 0)
            InstanceCombo.SelectedIndex = 0;
    }

    private void InstanceCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        => RefreshAccountList();

    private void RefreshAccountList(string? filter = null)
    {
        AccountList.Children.Clear();
        _highlightedKey = null;
        BtnOk.IsEnabled = false;

        var entries = CollectAccounts(filter);
        // An empty result shows a single hint row, with different text for "nothing available"
        // versus "filter matched nothing".
        if (entries.Count == 0)
        {
            AccountList.Children.Add(new TextBlock
            {
                Text       = string.IsNullOrEmpty(filter) ? "没有可用账户\n（OC 可能未连接）" : "无匹配结果",
                Foreground = new SolidColorBrush(Color.FromRgb(64, 64, 96)),
                FontSize   = 11,
                TextAlignment = TextAlignment.Center,
                Margin     = new Thickness(8, 16, 8, 0),
                TextWrapping = TextWrapping.Wrap,
            });
            return;
        }

        foreach (var (key, display, channelType) in entries)
        {
            AccountList.Children.Add(BuildAccountRow(key, display, channelType));
        }
    }

    /// <summary>
    /// Live accounts from ChannelMonitor come first, then snapshots not yet listed, deduplicated by
    /// session key through the seen set. For example, an account that is online and also has a
    /// snapshot appears once with the live label, while a snapshot-only account gets the extra
    /// suffix.
    /// </summary>
    private System.Collections.Generic.List<(string Key, string Display, string ChannelType)> CollectAccounts(string? filter)
    {
        var result = new System.Collections.Generic.List<(string, string, string)>();
        var seen   = new System.Collections.Generic.HashSet<string>();

        // 优先列出在线账户（ChannelMonitor 提供实时数据）
        foreach (var group in ChannelMonitor.Instance.GetSnapshot())
        {
            foreach (var acct in group.Accounts)
            {
                var key = SessionManager.BuildSessionKey(group.ChannelType, acct.AccountId);
                if (seen.Contains(key)) continue;
                // A blank name falls back to the account id for both display and filtering.
                var name = string.IsNullOrEmpty(acct.Name) ? acct.AccountId : acct.Name;
                if (MatchesFilter(name, acct.AccountId, group.ChannelType, filter))
                {
                    seen.Add(key);
                    result.Add((key, $"{name} ({group.ChannelType})", group.ChannelType));
                }
            }
        }

        // 再补充历史 session
        foreach (var snap in SessionManager.Instance.GetAllSnapshots())
        {
            if (seen.Contains(snap.Key)) continue;
            var name = string.IsNullOrEmpty(snap.DisplayName) ? snap.AccountId : snap.DisplayName;
            if (MatchesFilter(name, snap.AccountId, snap.ChannelType, filter))
            {
                seen.Add(snap.Key);
                result.Add((snap.Key, $"{name} ({snap.ChannelType}) [活跃]", snap.ChannelType));
            }
        }

        return result;
    }

    /// <summary>
    /// A null or empty filter matches everything; otherwise any of the three fields must contain it
    /// case-insensitively, so "abc" matches account id "XABCY".
    /// </summary>
    private static bool MatchesFilter(string display, string accountId, string channelType, string? filter)
    {
        if (string.IsNullOrEmpty(filter)) return true;
        return display.Contains(filter, StringComparison.OrdinalIgnoreCase) ||
               accountId.Contains(filter, StringComparison.OrdinalIgnoreCase) ||
               channelType.Contains(filter, StringComparison.OrdinalIgnoreCase);
    }

    private Border BuildAccountRow(string sessionKey, string display, string channelType)
    {
        var dot = new System.Windows.Shapes.Ellipse
        {
            Width             = 8,
            Height            = 8,
            Fill              = HubSessionVm.ChannelBrush(channelType),
            VerticalAlignment = VerticalAlignment.Center,
            Margin            = new Thickness(0, 0, 8, 0),
        };

        var label = new TextBlock
        {
            Text              = display,
            FontSize          = 12,
            Foreground        = new SolidColorBrush(Color.FromRgb(160, 160, 192)),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming      = TextTrimming.CharacterEllipsis,
        };

        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(dot);
        row.Children.Add(label);

        var border = new Border
        {
            Child        = row,
            Padding      = new Thickness(10, 7, 10, 7),
            Background   = Brushes.Transparent,
            Cursor       = Cursors.Hand,
            Tag          = sessionKey,
        };

        var capturedKey    = sessionKey;
        var capturedBorder = border;

        // Hover tinting skips the highlighted row so moving the mouse off it does not erase the
        // selection colour.
        border.MouseDown += (_, _) => SelectAccount(capturedBorder, capturedKey);
        border.MouseEnter += (_, _) =>
        {
            if (capturedKey != _highlightedKey)
                capturedBorder.Background = new SolidColorBrush(Color.FromRgb(24, 24, 40));
        };
        border.MouseLeave += (_, _) =>
        {
            if (capturedKey != _highlightedKey)
                capturedBorder.Background = Brushes.Transparent;
        };

        return border;
    }

    /// <summary>
    /// Clears every row's background first so only one row looks selected.
    /// </summary>
    private void SelectAccount(Border row, string sessionKey)
    {
        foreach (var child in AccountList.Children.OfType<Border>())
            child.Background = Brushes.Transparent;

        row.Background  = new SolidColorBrush(Color.FromRgb(20, 30, 56));
        _highlightedKey = sessionKey;
        BtnOk.IsEnabled = true;
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        => RefreshAccountList(SearchBox.Text);

    /// <summary>
    /// Returning to the list enables OK only if a row is still highlighted.
    /// </summary>
    private void BtnManualMode_Click(object sender, RoutedEventArgs e)
    {
        _manualMode = !_manualMode;
        ManualInputPanel.Visibility = _manualMode ? Visibility.Visible : Visibility.Collapsed;
        BtnManualMode.Content       = _manualMode ? "账户列表" : "手动输入";
        if (!_manualMode)
            BtnOk.IsEnabled = _highlightedKey != null;
    }

    /// <summary>
    /// Typed text affects OK only in manual mode; whitespace-only text keeps it disabled.
    /// </summary>
    private void ManualKeyBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_manualMode)
            BtnOk.IsEnabled = !string.IsNullOrWhiteSpace(ManualKeyBox.Text);
    }

    private void BtnOk_Click(object sender, RoutedEventArgs e)
    {
        SelectedSessionKey = _manualMode
            ? ManualKeyBox.Text.Trim()
            : _highlightedKey;

        // An empty key leaves the dialog open.
        if (string.IsNullOrEmpty(SelectedSessionKey)) return;

        DialogResult = true;
        Close();
    }

    /// <summary>
    /// Closing without setting DialogResult makes ShowDialog return false.
    /// </summary>
    private void BtnCancel_Click(object sender, RoutedEventArgs e) => Close();
}
