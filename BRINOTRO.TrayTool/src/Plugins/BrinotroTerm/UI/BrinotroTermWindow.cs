using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BRINOTRO.TrayTool.Plugins.BrinotroTerm.Core;
using BRINOTRO.TrayTool.Plugins.BrinotroTerm.Core.Terminal;

namespace BRINOTRO.TrayTool.Plugins.BrinotroTerm.UI;

/// <summary>夜航舱窗口：节点选择、命令模板、输出区与输入框；命令经 BrinotroTermService 在节点的持久 shell 中执行。</summary>
public sealed class BrinotroTermWindow : Window
{
    private static BrinotroTermWindow? _current;
    private readonly BrinotroTermService _svc = BrinotroTermService.Instance;
    private readonly ComboBox _nodes = new() { Width = 220, DisplayMemberPath = nameof(TerminalNodeProfile.Name) };
    private readonly ComboBox _templates = new() { Width = 260, DisplayMemberPath = nameof(CommandTemplate.Title) };
    private readonly TextBox _output = new() { IsReadOnly = true, FontFamily = new System.Windows.Media.FontFamily("Consolas"), VerticalScrollBarVisibility = ScrollBarVisibility.Auto, TextWrapping = TextWrapping.NoWrap };
    private readonly TextBox _composer = new() { FontFamily = new System.Windows.Media.FontFamily("Consolas") };
    private readonly CheckBox _keepSession = new() { Content = "关窗时保留会话", Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };

    private BrinotroTermWindow()
    {
        Title = "BrinotroTerm 夜航舱"; Width = 960; Height = 620;
        var scan = new Button { Content = "巡检", Margin = new Thickness(4, 0, 0, 0) };
        scan.Click += (_, _) => RequestScan();
        var add = new Button { Content = "新节点", Margin = new Thickness(4, 0, 0, 0) };
        add.Click += (_, _) => RequestAddNode();
        var run = new Button { Content = "执行", Margin = new Thickness(4, 0, 0, 0) };
        run.Click += async (_, _) => await RunComposerAsync();
        var top = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(6) };
        foreach (var c in new UIElement[] { _nodes, scan, add, _templates, _keepSession }) top.Children.Add(c);
        var bottom = new DockPanel { Margin = new Thickness(6) };
        DockPanel.SetDock(run, Dock.Right);
        bottom.Children.Add(run); bottom.Children.Add(_composer);
        var root = new DockPanel();
        DockPanel.SetDock(top, Dock.Top); DockPanel.SetDock(bottom, Dock.Bottom);
        // With LastChildFill, _output is added last so it takes the space left by the docked bars;
        // the same holds for _composer in bottom.
        root.Children.Add(top); root.Children.Add(bottom); root.Children.Add(_output);
        Content = root;

        _composer.KeyDown += async (_, e) => { if (e.Key == Key.Enter) await RunComposerAsync(); };
        _nodes.SelectionChanged += async (_, _) =>
        {
            // This also fires when RefreshNodes sets SelectedItem, which is how the first node's
            // templates get loaded.
            if (_nodes.SelectedItem is TerminalNodeProfile n) { await _svc.SetActiveNodeAsync(n.Id); LoadTemplates(n); }
        };
        // Picking a template only fills the composer; Enter or the button runs it.
        _templates.SelectionChanged += (_, _) => { if (_templates.SelectedItem is CommandTemplate t) _composer.Text = t.Command; };
        _keepSession.IsChecked = _svc.Settings.KeepSessionOnClose;
        _keepSession.Click += async (_, _) => { _svc.Settings.KeepSessionOnClose = _keepSession.IsChecked == true; await _svc.SaveAsync(); };
        _svc.Output += OnOutput;
        // Unsubscribing lets the service drop this window; _current is cleared because a closed
        // WPF window cannot be shown again.
        Closed += async (_, _) =>
        {
            _svc.Output -= OnOutput;
            _current = null;
            if (!_svc.Settings.KeepSessionOnClose) await _svc.StopAllAsync();
        };
        // Nodes are listed only after the service has initialized.
        Loaded += async (_, _) => { await _svc.InitializeAsync(); RefreshNodes(); };
    }

    public static BrinotroTermWindow ShowWindow()
    {
        // One window at a time: later calls reuse it, restore it if minimized and bring it
        // forward.
        _current ??= new BrinotroTermWindow();
        if (!_current.IsVisible) _current.Show();
        if (_current.WindowState == WindowState.Minimized) _current.WindowState = WindowState.Normal;
        _current.Activate();
        return _current;
    }

    public static void CloseIfOpen() => _current?.Close();

    public void FocusComposer() => _composer.Focus();

    /// <summary>设置：会话保留开关在顶栏。</summary>
    public void OpenSettingsDrawer() => _keepSession.Focus();

    public async void RequestScan()
    {
        if (_svc.ActiveNode is not { } n) return;
        Append($"◎ 巡检 {n.Name} …");
        var h = await _svc.ScanAsync(n.Id);
        Append(h.Ok ? "◎ " + h.Summary : "⚠ " + h.Error);
    }

    public async void RequestAddNode()
    {
        var node = new TerminalNodeProfile { Kind = TerminalNodeKind.Local, Name = $"本机 {_svc.Nodes.Count + 1}" };
        await _svc.AddNodeAsync(node);
        RefreshNodes();
    }

    private void RefreshNodes()
    {
        // Set to null first, so the ComboBox re-reads the list even when the service hands back
        // the same instance.
        _nodes.ItemsSource = null;
        _nodes.ItemsSource = _svc.Nodes;
        _nodes.SelectedItem = _svc.ActiveNode;
    }

    private void LoadTemplates(TerminalNodeProfile n) => _templates.ItemsSource = CommandTemplateLibrary.ForNode(n.Kind);

    private async Task RunComposerAsync()
    {
        var cmd = _composer.Text.Trim();
        if (cmd.Length == 0 || _svc.ActiveNode is not { } n) return;
        // Declining keeps the text in the composer; it is cleared only once the command goes
        // ahead.
        if (CommandTemplateLibrary.DetectDanger(cmd) is { } danger &&
            MessageBox.Show(this, danger + "\n\n仍要执行？", Title, MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        _composer.Clear();
        Append("❯ " + cmd);
        var r = await _svc.RunAsync(n.Id, cmd);
        if (!r.Success) Append($"⚠ 退出码 {r.ExitCode}{(r.FailureReason is { } f ? " · " + f : "")}");
    }

    private void OnOutput(object? sender, NodeOutputEventArgs e)
        => Dispatcher.InvokeAsync(() => { if (e.NodeId == _svc.ActiveNode?.Id) Append(e.Text); });

    private void Append(string line) { _output.AppendText(line + Environment.NewLine); _output.ScrollToEnd(); }
}
