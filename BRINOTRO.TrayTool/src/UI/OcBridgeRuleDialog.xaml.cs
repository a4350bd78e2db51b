/*
 * A WPF dialog that collects one bridge rule between instances. The constructor fills the source
 * and target drop-downs from the instances `MultiOcManager` reports. Save reads the selected tags
 * and form fields into a `BridgeRule` and checks it with `IsValid`. Only a rule that passes is
 * stored in `Result`, and the dialog then closes with a true result.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using BRINOTRO.TrayTool.SpryClaw.Hub;
using BRINOTRO.TrayTool.SpryClaw.MultiOc;

namespace BRINOTRO.TrayTool.UI;

/// <summary>
/// O-C 桥接规则编辑对话框。
///
/// 字段：
///   - 源实例（下拉，含“所有实例”= 空）
///   - 源 Session Key 模式（可选）
///   - 目标实例（下拉）
///   - 目标 Session Key（可选）
///   - 方向：单向 / 双向
///   - 变换：加前缀 / 截断 / 去 Markdown
///   - 仅用户消息（防回环）
/// </summary>
public partial class OcBridgeRuleDialog : Window
{
    /// <summary>
    /// Stays null unless Save produced a valid rule, so a cancelled or closed dialog yields null.
    /// </summary>
    public BridgeRule? Result { get; private set; }

    public OcBridgeRuleDialog(Window owner)
    {
        Owner = owner;
        InitializeComponent();
        PopulateInstanceCombos();
    }

    private void PopulateInstanceCombos()
    {
        // 源：“所有实例” + 已知实例
        SourceInstanceCombo.Items.Clear();
        // The empty tag marks "all instances"; Save turns it into a null `SourceInstanceId`.
        SourceInstanceCombo.Items.Add(new ComboBoxItem { Content = "（所有实例）", Tag = "" });

        foreach (var ins in MultiOcManager.Instance.GetAll())
        {
            string tag = ins.Config.InstanceId;
            string label = ins.IsPrimary
                ? $"主实例 · {ins.Config.Label}"
                : ins.Config.Label;
            SourceInstanceCombo.Items.Add(new ComboBoxItem { Content = label, Tag = tag });
        }

        SourceInstanceCombo.SelectedIndex = 0;

        // 目标：必须明确
        TargetInstanceCombo.Items.Clear();
        foreach (var ins in MultiOcManager.Instance.GetAll())
        {
            string label = ins.IsPrimary
                ? $"主实例 · {ins.Config.Label}"
                : ins.Config.Label;
            TargetInstanceCombo.Items.Add(new ComboBoxItem { Content = label, Tag = ins.Config.InstanceId });
        }

        // With no known instances the target list stays empty and unselected, and Save then falls
        // back to "primary".
        if (TargetInstanceCombo.Items.Count > 0)
        {
            TargetInstanceCombo.SelectedIndex = 0;
        }
    }

    private void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        string? sourceTag = (SourceInstanceCombo.SelectedItem as ComboBoxItem)?.Tag as string;
        // `as` binds tighter than `??`, so a missing selection or a non-string tag becomes
        // "primary".
        string? targetTag = (TargetInstanceCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "primary";
        string dirTag = (DirectionCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "OneWay";

        // Any tag other than "Bidirectional", including a missing one, gives a one-way rule.
        var direction = dirTag == "Bidirectional" ? BridgeDirection.Bidirectional : BridgeDirection.OneWay;

        var rule = new BridgeRule
        {
            Label = LabelBox.Text.Trim(),
            SourceInstanceId = string.IsNullOrEmpty(sourceTag) ? null : sourceTag,
            SessionKeyPattern = string.IsNullOrWhiteSpace(PatternBox.Text) ? null : PatternBox.Text.Trim(),
            TargetInstanceId = targetTag,
            TargetSessionKey = string.IsNullOrWhiteSpace(TargetKeyBox.Text) ? null : TargetKeyBox.Text.Trim(),
            Direction = direction,
            UserMessagesOnly = ChkUserOnly.IsChecked == true,
            IsEnabled = true,
        };

        // Checked boxes are OR-ed together; prefix plus strip-Markdown gives
        // PrefixSourceLabel|StripMarkdown.
        MessageTransformFlags flags = MessageTransformFlags.None;
        if (ChkPrefix.IsChecked == true) flags |= MessageTransformFlags.PrefixSourceLabel;
        if (ChkTruncate.IsChecked == true) flags |= MessageTransformFlags.TruncateLength;
        if (ChkStripMd.IsChecked == true) flags |= MessageTransformFlags.StripMarkdown;
        rule.Transform = flags;

        // An invalid rule shows the reason and leaves the dialog open with `Result` unchanged.
        if (!rule.IsValid(out string reason))
        {
            MessageBox.Show(this, reason, "规则无效", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        Result = rule;
        DialogResult = true;
        Close();
    }

    /// <summary>
    /// Closes without setting `Result` or `DialogResult`.
    /// </summary>
    private void BtnCancel_Click(object sender, RoutedEventArgs e) => Close();
}
