/*
 * Shows a small window near the bottom-right of the work area with up to five recently played
 * games as clickable tiles. The constructor stores the CubitBarStore, positions the window and
 * hooks Loaded, where the tiles are first filled from the store; RefreshAsync repeats that load
 * later. Each tile and its rounded hover template are built in code. Clicking a tile opens the
 * plugin's main window and asks the plugin to launch that game. Other buttons expand the main
 * window or hide the bar, and dragging empty space moves the window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using BRINOTRO.TrayTool.Plugins.CubitBar.Models;
using BRINOTRO.TrayTool.Plugins.CubitBar.Services;

namespace BRINOTRO.TrayTool.Plugins.CubitBar.UI.Controls;

/// <summary>CubitBar Bar 常驻悬浮条 — 显示最近 5 款游戏。</summary>
public sealed partial class CubitBarBar : Window
{
    private readonly CubitBarStore _store;

    internal CubitBarBar(CubitBarStore store)
    {
        _store = store;
        InitializeComponent();
        // Tile loading waits for Loaded. OnLoaded catches and logs any failure, because an async
        // void handler has no caller to receive the exception.
        Loaded += OnLoaded;
        // Runs before layout, so PositionNearTaskbar may find no measured size yet and use its
        // fallback dimensions.
        PositionNearTaskbar();
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            await LoadRecentGamesAsync();
            CubitBarLogger.Core.Debug("CubitBarBar 加载完成");
        }
        catch (Exception ex)
        {
            CubitBarLogger.Core.Exception(ex, "CubitBarBar.OnLoaded 异常");
        }
    }

    private async Task LoadRecentGamesAsync()
    {
        var recent = await _store.GetRecentGamesAsync(5);
        CubitBarLogger.Core.Debug($"Bar 模式加载最近游戏: {recent.Count} 款");
        // Clearing first makes a refresh replace the tiles instead of appending to them. An empty
        // result leaves the panel empty and shows the label instead.
        RecentGamesPanel.Children.Clear();

        if (recent.Count == 0)
        {
            EmptyLabel.Visibility = Visibility.Visible;
            return;
        }

        EmptyLabel.Visibility = Visibility.Collapsed;
        foreach (var rec in recent)
        {
            var tile = CreateGameTile(rec);
            RecentGamesPanel.Children.Add(tile);
        }
    }

    /// <summary>为一款游戏创建紧凑 tile：圆角背景 + emoji + 标题 + hover + click。</summary>
    private UIElement CreateGameTile(GameRecord rec)
    {
        var btn = new Button
        {
            Width = 64,
            Height = 64,
            Margin = new Thickness(4, 0, 4, 0),
            ToolTip = rec.GameTitle,
            Cursor = Cursors.Hand,
            Tag = rec.GameId,
            Template = CreateTileTemplate(),
        };

        var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        stack.Children.Add(new TextBlock
        {
            Text = "\u25c8",
            FontSize = 28,
            Foreground = new SolidColorBrush(Color.FromRgb(0x5B, 0x6E, 0xF5)),
            HorizontalAlignment = HorizontalAlignment.Center,
        });
        stack.Children.Add(new TextBlock
        {
            Text = TruncTitle(rec.GameTitle),
            FontSize = 9,
            Foreground = new SolidColorBrush(Color.FromRgb(0xC8, 0xC8, 0xD8)),
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Width = 60,
        });
        btn.Content = stack;

        // The lambda captures rec, so each tile launches its own game. The main window is opened
        // before the launch is requested.
        btn.Click += (_, _) =>
        {
            CubitBarLogger.Core.Info($"Bar 模式启动游戏: {rec.GameId}");
            CubitBarPlugin.Instance.OpenWindow();
            CubitBarPlugin.Instance.LaunchGameFromBarAsync(rec.GameId);
        };

        return btn;
    }

    /// <summary>创建自定义模板：圆角面板 + hover 变暗高亮。</summary>
    private static ControlTemplate CreateTileTemplate()
    {
        var template = new ControlTemplate(typeof(Button));
        // The hover setter below targets this element by the name "TileBorder", so the two strings
        // must match.
        var borderFactory = new FrameworkElementFactory(typeof(Border), "TileBorder");
        borderFactory.SetValue(Border.BackgroundProperty, new SolidColorBrush(Colors.Transparent));
        borderFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
        var presenterFactory = new FrameworkElementFactory(typeof(ContentPresenter));
        presenterFactory.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        presenterFactory.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        borderFactory.AppendChild(presenterFactory);
        template.VisualTree = borderFactory;

        // Hover 触发器
        var hoverTrigger = new Trigger { Property = IsMouseOverProperty, Value = true };
        hoverTrigger.Setters.Add(new Setter(Border.BackgroundProperty, 
            new SolidColorBrush(Color.FromRgb(0x22, 0x22, 0x3C)), "TileBorder"));
        template.Triggers.Add(hoverTrigger);

        return template;
    }

    /// <summary>放置在屏幕底部靠右（贴近任务栏上方）。</summary>
    private void PositionNearTaskbar()
    {
        var workArea = SystemParameters.WorkArea;
        double w = double.IsNaN(Width) ? ActualWidth : Width;
        double h = double.IsNaN(Height) ? ActualHeight : Height;
        // Before the first layout, Width can be NaN and ActualWidth 0, so 480×96 is assumed.
        // Example: work area Right 1920 and Bottom 1040 with no size known gives Left =
        // 1920−480−12 = 1428 and Top = 1040−96−10 = 934.
        if (w <= 0) w = 480;
        if (h <= 0) h = 96;
        Left = workArea.Right - w - 12;
        Top = workArea.Bottom - h - 10;
    }

    private void BtnExpand_Click(object sender, RoutedEventArgs e)
    {
        CubitBarLogger.Core.Info("Bar → 展开主窗口");
        CubitBarPlugin.Instance.OpenWindow();
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        Hide();
        CubitBarLogger.Core.Debug("Bar 已隐藏");
    }

    /// <summary>允许拖动空白处。</summary>
    private void Bar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed)
            { try { DragMove(); } catch (System.InvalidOperationException) { /* 拖动中断 */ } }
    }

    /// <summary>刷新最近游戏（外部调用，唤起前刷新）。</summary>
    public async Task RefreshAsync() => await LoadRecentGamesAsync();

    private static string TruncTitle(string title)
        => title.Length <= 6 ? title : title.Substring(0, 6) + "…";
}
