using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using BRINOTRO.LocMind.Core;
using BRINOTRO.LocMind.Models;
using BRINOTRO.LocMind.Persona;

namespace BRINOTRO.LocMind.UI;

/// <summary>本地模型中枢窗口：左侧页签（NavItems 经 NavigateCommand 切页），右侧页标题、状态、错误与提示、一键部署 / 启停，下方为当前页（总览推荐、模型库、发现与下载、试聊、设置与运行时）；整体按界面缩放。</summary>
public sealed class LocMindWindow : Window
{
    /// <summary>
    /// Single shared window. Cleared on Closed so the next ShowWindow builds a fresh one.
    /// </summary>
    private static LocMindWindow? _current;

    public LocalMindViewModel ViewModel { get; }

    /// <summary>
    /// Private: windows are created only through ShowWindow.
    /// </summary>
    private LocMindWindow()
    {
        ViewModel = new LocalMindViewModel();
        DataContext = ViewModel;
        Title = "LocMind 本地模型中枢"; Width = 900; Height = 600;

        var nav = new ItemsControl { ItemsSource = ViewModel.NavItems, Width = 160, Margin = new Thickness(6) };
        // Template bindings resolve against each NavItem, so a button's command receives that
        // item's Page.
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
        var error = Bound(nameof(LocalMindViewModel.ErrorMessage), 12);
        error.Foreground = Brushes.OrangeRed;
        // No list is passed, so the dismiss button sends no command parameter.
        body.Children.Add(Page(nameof(LocalMindViewModel.HasError), new UIElement[] { error }, Buttons(null, ("关闭", ViewModel.DismissErrorCommand))));
        body.Children.Add(Page(nameof(LocalMindViewModel.HasInitError), new UIElement[] { Bound(nameof(LocalMindViewModel.InitError), 12) }, Buttons(null, ("重试", ViewModel.RetryInitCommand))));
        var toast = Bound(nameof(LocalMindViewModel.ToastText), 12);
        // Turns the toast text red while ToastIsError is true.
        var toastIsError = new DataTrigger { Binding = new Binding(nameof(LocalMindViewModel.ToastIsError)), Value = true };
        toastIsError.Setters.Add(new Setter(TextBlock.ForegroundProperty, Brushes.OrangeRed));
        toast.Style = new Style(typeof(TextBlock)) { Triggers = { toastIsError } };
        body.Children.Add(Page(nameof(LocalMindViewModel.ToastVisible), Array.Empty<UIElement>(), toast));
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        foreach (var (label, cmd) in new[] { ("一键部署", ViewModel.OneClickCommand), ("停止", ViewModel.StopServerCommand), ("重启", ViewModel.RestartServerCommand), ("取消启动", ViewModel.CancelServerCommand), ("复制连接信息", ViewModel.CopyConnectionCommand), ("刷新", ViewModel.RefreshCommand) })
            actions.Children.Add(new Button { Content = label, Command = cmd, Margin = new Thickness(0, 0, 6, 0), Padding = new Thickness(8, 2, 8, 2) });
        body.Children.Add(actions);

        // Dotted paths: each recommendation item exposes its data through an Entry property.
        var recommendations = List(nameof(LocalMindViewModel.Recommendations), "{0}  {1}  {2}", "Entry.DisplayName", "Entry.SizeText", "Entry.Description");
        var models = List(nameof(LocalMindViewModel.Models), "{0}  {1}  {2}  {3}", nameof(InstalledModel.DisplayName), nameof(InstalledModel.DisplaySize), nameof(InstalledModel.DisplayParams), nameof(InstalledModel.AvailabilityText));
        var results = List(nameof(LocalMindViewModel.SearchResults), "{0}", nameof(HfModelSummary.Id));
        results.Height = 200;
        // "{2:0}" rounds Progress to a whole number, so 42.6 shows as "43%".
        var downloads = List(nameof(LocalMindViewModel.Downloads), "{0}  {1}  {2:0}%  {3}", nameof(DownloadItem.DisplayName), nameof(DownloadItem.Status), nameof(DownloadItem.Progress), nameof(DownloadItem.Error));
        var chat = List(nameof(LocalMindViewModel.ChatMessages), "{0}", nameof(ChatMessageVm.Text));
        var mine = new Style(typeof(TextBlock));
        var isUser = new DataTrigger { Binding = new Binding(nameof(ChatMessageVm.IsUser)), Value = true };
        isUser.Setters.Add(new Setter(HorizontalAlignmentProperty, HorizontalAlignment.Right));
        mine.Triggers.Add(isUser);
        // Styles the TextBlock factory that List built, before the template is first used, so user
        // messages align right.
        chat.ItemTemplate.VisualTree.SetValue(StyleProperty, mine);
        // Stretch gives each item the full width, so right alignment has room to take effect.
        chat.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        // Fixed choices; a RouterPreference outside this list shows no selection.
        var router = new ComboBox { ItemsSource = new[] { "local-first", "cloud-first", "manual" } };
        router.SetBinding(Selector.SelectedItemProperty, new Binding("Config.RouterPreference") { Mode = BindingMode.TwoWay });
        var settings = new StackPanel
        {
            Children =
            {
                Field("人设", Combo(nameof(LocalMindViewModel.Personas), nameof(LocalMindViewModel.SelectedPersona), nameof(PersonaPreset.Name))),
                Bound(nameof(LocalMindViewModel.PersonaDescription), 12),
                Field("自定义系统提示词", Input(nameof(LocalMindViewModel.CustomSystemPrompt))),
                Field("端口", Input("Config.Port")),
                Check("允许局域网访问", "Config.EnableLan"),
                Field("上下文长度", Input("Config.ContextSize")),
                Field("GPU 层数（-1 自动）", Input("Config.GpuLayers")),
                Field("线程数（0 自动）", Input("Config.Threads")),
                Field("启动超时（秒）", Input("Config.StartupTimeoutSec")),
                Check("Flash Attention", "Config.FlashAttention"),
                Check("自动启动模型服务", "Config.AutoStartServer"),
                Check("退出时保持模型运行", "Config.KeepLoadedOnExit"),
                Check("接入统一路由", "Config.IntegrateWithRouter"),
                Field("路由策略", router),
                Field("Temperature", Input("Config.Temperature")),
                Field("Top-P", Input("Config.TopP")),
                Field("最大 Token", Input("Config.MaxTokens")),
                Field("HuggingFace 地址", Input("Config.HfEndpoint")),
                Field("代理", Input("Config.Proxy")),
                Field("额外启动参数", Input("Config.CustomArgs")),
                Field("界面缩放", Input(nameof(LocalMindViewModel.UiScale))),
            },
        };

        // All pages share one Grid cell. The Is* flags decide which one is visible, so only one
        // should be true at a time.
        var pages = new Grid { Margin = new Thickness(12, 0, 12, 12) };
        pages.Children.Add(Page(nameof(LocalMindViewModel.IsOverview), new UIElement[]
            {
                Field("推荐目标", Combo(nameof(LocalMindViewModel.GoalOptions), nameof(LocalMindViewModel.SelectedGoal), nameof(GoalOption.Label))),
                Bound(nameof(LocalMindViewModel.RecommendationHint), 12),
                Buttons(recommendations, ("安装所选", ViewModel.InstallRecommendationCommand), ("取消", ViewModel.CancelProvisionCommand)),
                Bound(nameof(LocalMindViewModel.ProvisionMessage), 12),
            }, recommendations));
        pages.Children.Add(Page(nameof(LocalMindViewModel.IsModels), new UIElement[]
            {
                Bound(nameof(LocalMindViewModel.ModelCountText), 12),
                Bound(nameof(LocalMindViewModel.ModelsRootPath), 12),
                Buttons(models, ("启动", ViewModel.StartModelCommand), ("删除", ViewModel.DeleteModelCommand), ("打开所在目录", ViewModel.OpenModelFolderCommand), ("打开模型库", ViewModel.OpenModelsFolderCommand)),
            }, models));
        pages.Children.Add(Page(nameof(LocalMindViewModel.IsDiscover), new UIElement[]
            {
                Field("搜索", Input(nameof(LocalMindViewModel.SearchQuery), live: true)),
                Buttons(results, ("搜索", ViewModel.SearchCommand), ("下载所选", ViewModel.DownloadModelCommand), ("打开仓库", ViewModel.OpenRepoCommand)),
                Bound(nameof(LocalMindViewModel.SearchStatus), 12),
                results,
                Bound(nameof(LocalMindViewModel.DownloadSummary), 14),
                Buttons(downloads, ("暂停", ViewModel.PauseDownloadCommand), ("继续", ViewModel.ResumeDownloadCommand), ("取消", ViewModel.CancelDownloadCommand), ("清除已完成", ViewModel.ClearDownloadsCommand)),
            }, downloads));
        // Bottom items dock in order: the button row takes the lowest edge and the input sits
        // above it.
        pages.Children.Add(Page(nameof(LocalMindViewModel.IsChat), Array.Empty<UIElement>(), chat,
            Buttons(null, ("发送", ViewModel.SendChatCommand), ("停止", ViewModel.StopChatCommand), ("清空", ViewModel.ClearChatCommand)),
            Input(nameof(LocalMindViewModel.ChatInput), live: true)));
        pages.Children.Add(Page(nameof(LocalMindViewModel.IsSettings), new UIElement[]
            {
                Bound(nameof(LocalMindViewModel.RuntimeTitle), 14),
                Bound(nameof(LocalMindViewModel.RuntimeDetail), 12),
                Bound(nameof(LocalMindViewModel.RuntimeInstallText), 12),
                Bound(nameof(LocalMindViewModel.RuntimeUpdateText), 12),
                Buttons(null, ("安装运行时", ViewModel.InstallRuntimeCommand), ("检查更新", ViewModel.CheckRuntimeUpdateCommand), ("打开运行时目录", ViewModel.OpenRuntimeFolderCommand)),
                Buttons(null, ("复制诊断信息", ViewModel.CopyDiagnosticsCommand), ("打开日志目录", ViewModel.OpenLogsFolderCommand)),
            },
            new ScrollViewer { Content = settings }, Buttons(null, ("保存设置", ViewModel.SaveSettingsCommand))));

        var root = new DockPanel();
        DockPanel.SetDock(nav, Dock.Left);
        DockPanel.SetDock(body, Dock.Top);
        root.Children.Add(nav); root.Children.Add(body); root.Children.Add(pages);
        // LayoutTransform scales layout as well as rendering, so the window reflows at the
        // UiScale.
        root.SetBinding(LayoutTransformProperty, new Binding(nameof(LocalMindViewModel.UiLayoutTransform)));
        Content = root;
        // This async lambda returns void, so exceptions are caught here and shown rather than left
        // to escape.
        Loaded += async (_, _) =>
        {
            try { await ViewModel.RefreshAllAsync(force: false, notify: false); }
            catch (Exception ex) { ViewModel.ShowError(ex.Message); }
        };
        // Disposes the view model and clears the singleton, so the closed window is never reused.
        Closed += (_, _) => { ViewModel.Dispose(); _current = null; };
    }

    /// <summary>一页（或一条提示）：top 依次靠上，bottom 依次靠下，fill 占满其余；仅在 flag 为 true 时显示。</summary>
    private static DockPanel Page(string flag, UIElement[] top, UIElement fill, params UIElement[] bottom)
    {
        var page = new DockPanel();
        // When the flag is false, the converter yields Collapsed, so hidden pages and messages
        // take no space.
        page.SetBinding(VisibilityProperty, new Binding(flag) { Converter = new BooleanToVisibilityConverter() });
        foreach (var e in top) { DockPanel.SetDock(e, Dock.Top); page.Children.Add(e); }
        foreach (var e in bottom) { DockPanel.SetDock(e, Dock.Bottom); page.Children.Add(e); }
        // Added last so it fills the remaining space (LastChildFill).
        page.Children.Add(fill);
        return page;
    }

    /// <summary>绑定到集合的列表，每项一行文字（format 按 fields 填充）。</summary>
    private static ListBox List(string path, string format, params string[] fields)
    {
        var text = new FrameworkElementFactory(typeof(TextBlock));
        // Fields bind in order to {0}, {1} and so on in format, so the two must match in count and
        // order.
        var line = new MultiBinding { StringFormat = format };
        foreach (var f in fields) line.Bindings.Add(new Binding(f));
        text.SetBinding(TextBlock.TextProperty, line);
        text.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
        var list = new ListBox { ItemTemplate = new DataTemplate { VisualTree = text }, Margin = new Thickness(0, 4, 0, 4) };
        // Horizontal scrolling is disabled so long lines wrap instead of widening the list.
        ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
        list.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(path));
        return list;
    }

    /// <summary>一行命令按钮；给出 list 时以其选中项为命令参数。</summary>
    private static StackPanel Buttons(ListBox? list, params (string Label, System.Windows.Input.ICommand Command)[] buttons)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 4) };
        foreach (var (label, cmd) in buttons)
        {
            var button = new Button { Content = label, Command = cmd, Margin = new Thickness(0, 0, 6, 0), Padding = new Thickness(8, 2, 8, 2) };
            // Passes the list's current SelectedItem, which is null when nothing is selected.
            if (list != null) button.SetBinding(Button.CommandParameterProperty, new Binding(nameof(ListBox.SelectedItem)) { Source = list });
            row.Children.Add(button);
        }
        return row;
    }

    private static DockPanel Field(string label, UIElement input)
    {
        var name = new TextBlock { Text = label, Width = 140, VerticalAlignment = VerticalAlignment.Center };
        var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
        DockPanel.SetDock(name, Dock.Left);
        row.Children.Add(name); row.Children.Add(input);
        return row;
    }

    private static TextBox Input(string path, bool live = false)
    {
        var box = new TextBox();
        box.SetBinding(TextBox.TextProperty, new Binding(path)
        {
            Mode = BindingMode.TwoWay,
            UpdateSourceTrigger = live ? UpdateSourceTrigger.PropertyChanged : UpdateSourceTrigger.LostFocus,
        });
        return box;
    }

    private static ComboBox Combo(string items, string selected, string display)
    {
        var combo = new ComboBox { DisplayMemberPath = display };
        combo.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(items));
        combo.SetBinding(Selector.SelectedItemProperty, new Binding(selected) { Mode = BindingMode.TwoWay });
        return combo;
    }

    private static CheckBox Check(string label, string path)
    {
        var box = new CheckBox { Content = label, Margin = new Thickness(0, 2, 0, 2) };
        box.SetBinding(ToggleButton.IsCheckedProperty, new Binding(path) { Mode = BindingMode.TwoWay });
        return box;
    }

    private static TextBlock Bound(string path, double size)
    {
        var t = new TextBlock { FontSize = size, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 2) };
        // OneWay: these texts are display only and never write back.
        t.SetBinding(TextBlock.TextProperty, new Binding(path) { Mode = BindingMode.OneWay });
        return t;
    }

    public static LocMindWindow ShowWindow()
    {
        // Reuses the open window, showing it if hidden and restoring it if minimised.
        _current ??= new LocMindWindow();
        if (!_current.IsVisible) _current.Show();
        if (_current.WindowState == WindowState.Minimized) _current.WindowState = WindowState.Normal;
        return _current;
    }

    /// <summary>
    /// Closing raises Closed, which clears _current.
    /// </summary>
    public static void CloseWindow() => _current?.Close();
}
