using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace BRINOTRO.LocMind.UI;

/// <summary>本地模型中枢窗口：左侧页签（NavItems 经 NavigateCommand 切页），右侧页标题、状态与一键部署 / 启停。</summary>
public sealed class LocMindWindow : Window
{
    private static LocMindWindow? _current;

    public LocalMindViewModel ViewModel { get; }

    private LocMindWindow()
    {
        ViewModel = new LocalMindViewModel();
        DataContext = ViewModel;
        Title = "LocMind 本地模型中枢"; Width = 900; Height = 600;

        var nav = new ItemsControl { ItemsSource = ViewModel.NavItems, Width = 160, Margin = new Thickness(6) };
        var navButton = new FrameworkElementFactory(typeof(Button));
        navButton.SetBinding(ContentControl.ContentProperty, new Binding(nameof(NavItem.Label)));
        navButton.SetBinding(Button.CommandProperty, new Binding(nameof(NavItem.Command)));
        navButton.SetBinding(Button.CommandParameterProperty, new Binding(nameof(NavItem.Page)));
        navButton.SetValue(MarginProperty, new Thickness(0, 2, 0, 2));
        nav.ItemTemplate = new DataTemplate { VisualTree = navButton };

        var body = new StackPanel { Margin = new Thickness(12) };
        body.Children.Add(Bound(nameof(LocalMindViewModel.PageTitle), 20));
        body.Children.Add(Bound(nameof(LocalMindViewModel.PageSubtitle), 12));
        body.Children.Add(Bound(nameof(LocalMindViewModel.StatusLabel), 14));
        body.Children.Add(Bound(nameof(LocalMindViewModel.StatusDetail), 12));
        body.Children.Add(Bound(nameof(LocalMindViewModel.EndpointText), 12));
        body.Children.Add(Bound(nameof(LocalMindViewModel.ErrorMessage), 12));
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        foreach (var (label, cmd) in new[] { ("一键部署", ViewModel.OneClickCommand), ("停止", ViewModel.StopServerCommand), ("刷新", ViewModel.RefreshCommand) })
            actions.Children.Add(new Button { Content = label, Command = cmd, Margin = new Thickness(0, 0, 6, 0), Padding = new Thickness(8, 2, 8, 2) });
        body.Children.Add(actions);

        var root = new DockPanel();
        DockPanel.SetDock(nav, Dock.Left);
        root.Children.Add(nav); root.Children.Add(body);
        Content = root;
        Closed += (_, _) => { ViewModel.Dispose(); _current = null; };
    }

    private static TextBlock Bound(string path, double size)
    {
        var t = new TextBlock { FontSize = size, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 2) };
        t.SetBinding(TextBlock.TextProperty, new Binding(path) { Mode = BindingMode.OneWay });
        return t;
    }

    public static LocMindWindow ShowWindow()
    {
        _current ??= new LocMindWindow();
        if (!_current.IsVisible) _current.Show();
        if (_current.WindowState == WindowState.Minimized) _current.WindowState = WindowState.Normal;
        return _current;
    }

    public static void CloseWindow() => _current?.Close();
}
