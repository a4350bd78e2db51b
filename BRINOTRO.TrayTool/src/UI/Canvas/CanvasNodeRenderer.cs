using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace BRINOTRO.TrayTool.UI.Canvas;

/// <summary>画布节点卡片（160 宽，Tag = 节点）的构建与原地刷新。</summary>
public static class CanvasNodeRenderer
{
    public const double CardWidth = 160;

    public static Border Build(CanvasNodeVm node, MouseButtonEventHandler down, MouseButtonEventHandler up,
        MouseEventHandler move, MouseButtonEventHandler doubleClick)
    {
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock { FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = Brush("#F0F9FF"), TextTrimming = TextTrimming.CharacterEllipsis });
        stack.Children.Add(new TextBlock { FontSize = 10, Foreground = Brush("#6A90A8"), TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 3, 0, 0) });
        stack.Children.Add(new TextBlock { FontSize = 10, Margin = new Thickness(0, 3, 0, 0) });
        var card = new Border
        {
            Width = CardWidth, MinHeight = 90, CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1.5),
            Background = Brush("#0D1822"), Padding = new Thickness(10, 8, 10, 8), Cursor = Cursors.Hand, Child = stack,
        };
        card.MouseLeftButtonDown += (s, e) => { if (e.ClickCount == 2) doubleClick(s, e); else down(s, e); };
        card.MouseLeftButtonUp += up;
        card.MouseMove += move;
        // 实际高度写回节点，供视口适配与端口计算使用
        card.SizeChanged += (_, e) => { if (card.Tag is CanvasNodeVm n) n.Metadata["ui.cardHeight"] = e.NewSize.Height; };
        UpdateInPlace(card, node);
        return card;
    }

    public static void UpdateInPlace(Border card, CanvasNodeVm node)
    {
        card.Tag = node;
        card.BorderBrush = Brush(StateColor(node.State));
        if (card.Child is not StackPanel { Children: [TextBlock title, TextBlock sub, TextBlock state] }) return;
        title.Text = $"{node.ChannelIcon} {node.DisplayName}";
        sub.Text = node.NodeType == CanvasNodeType.Router ? node.RouterLabel : $"{node.NodeType} · {node.ChannelType}";
        state.Text = node.ErrorMessage ?? node.State.ToString();
        state.Foreground = Brush(StateColor(node.State));
    }

    public static string StateColor(CanvasNodeState s) => s switch
    {
        CanvasNodeState.Connected => "#4CAF50",
        CanvasNodeState.ActiveSession => "#2D8040",
        CanvasNodeState.Streaming => "#4DDB6F",
        CanvasNodeState.Connecting => "#FFC107",
        CanvasNodeState.Error => "#F44336",
        CanvasNodeState.SshFailed => "#E91E63",
        CanvasNodeState.AuthFailed => "#CE93D8",
        _ => "#757575",
    };

    private static SolidColorBrush Brush(string hex) => new((Color)ColorConverter.ConvertFromString(hex));
}

/// <summary>节点的渲染派生量（端口位置、卡片高度、图标）。</summary>
public static class CanvasNodeVmRenderExtensions
{
    extension(CanvasNodeVm node)
    {
        /// <summary>卡片实测高度（未渲染前取 90）。</summary>
        public double ActualCardHeight => node.Metadata.TryGetValue("ui.cardHeight", out var h) ? (double)h : 90;
        public Point OutputPort => CoordinateHelper.GetOutputPortCanvas(node);
        public Point InputPort => CoordinateHelper.GetInputPortCanvas(node);
        public string ChannelIcon => node.NodeType switch
        {
            CanvasNodeType.Router => "↔",
            CanvasNodeType.OcInstance or CanvasNodeType.RemoteTTNode => "⬡",
            CanvasNodeType.RemoteOcInstance => "🌐",
            CanvasNodeType.BridgeRule => "🔀",
            CanvasNodeType.Capability => "⚙",
            CanvasNodeType.MobileBrinotro => "📱",
            CanvasNodeType.SmartDevice => "🔌",
            CanvasNodeType.Session => "💬",
            _ => node.ChannelType.ToLowerInvariant() switch
            {
                "telegram" => "✈", "discord" => "🎮", "wechat" => "💚", "slack" => "#", _ => "●",
            },
        };
    }
}

/// <summary>左侧节点列表/树的模板：图标 + 名称，边框颜色随状态。</summary>
public sealed class OcNodeDataTemplateSelector : DataTemplateSelector
{
    private static DataTemplate? _template;

    public override DataTemplate? SelectTemplate(object item, DependencyObject container)
    {
        if (item is not CanvasNodeVm) return base.SelectTemplate(item, container);
        if (_template != null) return _template;
        var tb = new FrameworkElementFactory(typeof(TextBlock));
        tb.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(nameof(CanvasNodeVm.DisplayName)));
        tb.SetValue(TextBlock.ForegroundProperty, new SolidColorBrush(Color.FromRgb(0xD0, 0xE8, 0xF4)));
        tb.SetValue(TextBlock.FontSizeProperty, 12.0);
        tb.SetValue(FrameworkElement.MarginProperty, new Thickness(6, 4, 6, 4));
        return _template = new DataTemplate(typeof(CanvasNodeVm)) { VisualTree = tb };
    }
}
