/*
 * Validates a dead-zone threshold and a probe port offset typed into a modal dialog, and sets the
 * Result properties only when OK succeeds. The caller fills the boxes through PreFill and reads
 * the results after ShowDialog returns true.
 */
using System.Globalization;
using System.Windows;

namespace BRINOTRO.TrayTool.UI;

public partial class TTLanTestAdvancedDialog : Window
{
    // 端口偏移合法范围（TT端口 = 57891 + offset）
    public const int MinPortOffset = -57890;
    /// <summary>
    /// The bounds keep 57891 + offset inside the valid port range: -57890 gives port 1 and 7644
    /// gives 65535.
    /// </summary>
    public const int MaxPortOffset =  7644;

    /// <summary>
    /// Both stay 0 unless OK passes both checks.
    /// </summary>
    public float ResultDeadZone { get; private set; }
    public int   ResultProbePortOffset { get; private set; }

    public TTLanTestAdvancedDialog()
    {
        InitializeComponent();
        // 帮助文本（Run 控件）
        RunHeartbeatTimeout.Text = $"{45}s";
        RunBroadcastInterval.Text = $"{15}s";
    }

    /// <summary>预填当前值。</summary>
    public void PreFill(float deadZone, int probePortOffset)
    {
        // F4 in invariant culture writes 0.005 as "0.0050", the same format the OK handler parses
        // back.
        TxDeadZone.Text        = deadZone.ToString("F4", CultureInfo.InvariantCulture);
        TxProbePortOffset.Text = probePortOffset.ToString();
    }

    /// <summary>
    /// Fields are checked in order, and the first bad one gets focus and stops the handler. The
    /// dead zone accepts 0 to 0.1 inclusive and only a dot as decimal separator, so "0,005" is
    /// rejected.
    /// </summary>
    private void BtnOk_Click(object sender, RoutedEventArgs e)
    {
        // 解析死区阈值
        if (!float.TryParse(TxDeadZone.Text, NumberStyles.Float,
                CultureInfo.InvariantCulture, out float dz)
            || dz < 0f || dz > 0.1f)
        {
            MessageBox.Show("死区阈值必须在 0 ~ 0.1 之间。", "参数错误",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            TxDeadZone.Focus();
            return;
        }

        // 解析端口偏移
        if (!int.TryParse(TxProbePortOffset.Text, out int portOffset)
            || portOffset < MinPortOffset || portOffset > MaxPortOffset)
        {
            MessageBox.Show(
                $"端口偏移必须在 {MinPortOffset} ~ {MaxPortOffset} 之间\n" +
                $"（确保目标端口 {57891}+offset 在 1~65535 范围内）。",
                "参数错误", MessageBoxButton.OK, MessageBoxImage.Warning);
            TxProbePortOffset.Focus();
            return;
        }

        ResultDeadZone        = dz;
        ResultProbePortOffset = portOffset;
        DialogResult          = true;  // 关闭弹窗，ShowDialog() 返回 true
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;  // 关闭弹窗，ShowDialog() 返回 false
    }

    private void BtnReset_Click(object sender, RoutedEventArgs e)
    {
        // Reset only refills the boxes, and nothing is stored until OK; -1 makes the probe target
        // port 57890.
        TxDeadZone.Text        = 0.005f.ToString("F4", CultureInfo.InvariantCulture);
        TxProbePortOffset.Text = "-1";
    }
}
