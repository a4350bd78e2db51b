/*
 * Converts points between screen space and the node canvas's logical space and supplies the fixed
 * node geometry used for ports, hit tests and connector paths. Both conversions first look for a
 * RenderTransform that is a TransformGroup whose first two children are a ScaleTransform then a
 * TranslateTransform, and compute the mapping by hand; any other transform goes through WPF's own
 * transform methods. Port and hit-test helpers assume a 160 by 90 node anchored at its top-left
 * PositionX/PositionY, with ports at half height on the left and right edges.
 */
using System;
using System.Windows;
using System.Windows.Media;
using BRINOTRO.TrayTool.SpryClaw.Infrastructure;

namespace BRINOTRO.TrayTool.UI.Canvas;

/// <summary>
/// 画布坐标转换工具 — 屏幕坐标 ↔ 画布坐标
/// 供 CanvasBlock 模块共享
/// </summary>
public static class CoordinateHelper
{
    /// <summary>
    /// 将屏幕坐标转换为画布逻辑坐标
    /// </summary>
    public static Point ScreenToCanvas(Point screenPoint, System.Windows.Controls.Canvas nodeCanvas)
    {
        var transform = nodeCanvas.RenderTransform;

        // 优先使用直接 TransformGroup 解构
        if (transform is TransformGroup tg && tg.Children.Count >= 2)
        {
            // Group children apply in order, scale then translate, so screen = canvas * s + t and
            // the inverse here is (screen - t) / s; with scale 2 and offset 100, screen X 300 maps
            // to canvas X 100.
            if (tg.Children[0] is ScaleTransform scale && tg.Children[1] is TranslateTransform trans)
            {
                // TransformGroup 求逆：(screenPoint - Translate) / Scale
                double canvasX = (screenPoint.X - trans.X) / scale.ScaleX;
                double canvasY = (screenPoint.Y - trans.Y) / scale.ScaleY;
                return new Point(canvasX, canvasY);
            }
        }

        // 退到 .Inverse（处理 ScaleTransform / MatrixTransform 等其他类型）
        var inverse = transform.Inverse;
        // Inverse is null when the transform cannot be inverted, such as a zero scale; the point
        // is then returned unchanged with a warning.
        if (inverse == null)
        {
            SpryLogger.Instance.Warn("[CoordinateHelper]", $"ScreenToCanvas: RenderTransform.Inverse is null for {transform.GetType().Name}, returning screenPoint as-is");
            return screenPoint;
        }
        return inverse.Transform(screenPoint);
    }

    /// <summary>
    /// 将画布逻辑坐标转换为屏幕坐标（直接解构 TransformGroup，不用 TransformToAncestor）
    /// </summary>
    public static Point CanvasToScreen(Point canvasPoint, System.Windows.Controls.Canvas nodeCanvas)
    {
        var transform = nodeCanvas.RenderTransform;
        if (transform is TransformGroup tg && tg.Children.Count >= 2)
        {
            if (tg.Children[0] is ScaleTransform scale && tg.Children[1] is TranslateTransform translate)
            {
                // Forward form of the same mapping: canvas X 100 with scale 2 and offset 100 gives
                // screen X 300, matching ScreenToCanvas.
                double screenX = canvasPoint.X * scale.ScaleX + translate.X;
                double screenY = canvasPoint.Y * scale.ScaleY + translate.Y;
                return new Point(screenX, screenY);
            }
        }
        return transform.Transform(canvasPoint);
    }

    /// <summary>
    /// 获取节点输出端口的画布坐标（右侧中间）
    /// </summary>
    public static Point GetOutputPortCanvas(CanvasNodeVm node)
        => new Point(node.PositionX + 160, node.PositionY + 45);

    /// <summary>
    /// 获取节点输入端口的画布坐标（左侧中间）
    /// </summary>
    public static Point GetInputPortCanvas(CanvasNodeVm node)
        => new Point(node.PositionX, node.PositionY + 45);

    /// <summary>
    /// 获取节点中心点的画布坐标（用于 Bézier 终点）
    /// </summary>
    public static Point GetNodeCenterCanvas(CanvasNodeVm node)
        => new Point(node.PositionX + 80, node.PositionY + 45);

    /// <summary>
    /// 在节点坐标之间构建 Bézier 路径数据
    /// </summary>
    public static string BuildBezierPathData(Point src, Point dst)
    {
        // Control points reach horizontally from both ends by 45% of the horizontal gap, at least
        // 30: a gap of 200 gives 90 and a gap of 40 gives 30, so the curve leaves the source to
        // the right and enters the target from the left.
        double dx = Math.Abs(dst.X - src.X);
        double cp = Math.Max(30, dx * 0.45);
        // Each number is formatted with F2 and the invariant culture, so the path string uses a
        // dot as decimal separator whatever the user's locale.
        return $"M {F(src.X)},{F(src.Y)} " +
               $"C {F(src.X + cp)},{F(src.Y)} {F(dst.X - cp)},{F(dst.Y)} {F(dst.X)},{F(dst.Y)}";
    }

    /// <summary>
    /// 判断画布点是否命中节点的输出端口
    /// </summary>
    public static bool HitTestOutputPort(Point canvasPoint, CanvasNodeVm node, double hitRadius = 12)
    {
        var port = GetOutputPortCanvas(node);
        // Comparing squared distance with the squared radius avoids a square root; the default
        // radius 12 makes a round hit area 24 units across.
        return DistSq(canvasPoint, port) <= hitRadius * hitRadius;
    }

    /// <summary>
    /// 判断画布点是否命中节点的输入端口
    /// </summary>
    public static bool HitTestInputPort(Point canvasPoint, CanvasNodeVm node, double hitRadius = 12)
    {
        var port = GetInputPortCanvas(node);
        return DistSq(canvasPoint, port) <= hitRadius * hitRadius;
    }

    /// <summary>
    /// 判断画布点是否命中节点主体矩形
    /// </summary>
    public static bool HitTestNode(Point canvasPoint, CanvasNodeVm node)
    {
        double x1 = node.PositionX;
        double y1 = node.PositionY;
        double x2 = x1 + 160; // NodeWidth
        double y2 = y1 + 90;  // NodeHeight
        // Edges are inclusive, so a point exactly on the border counts as inside the node.
        return canvasPoint.X >= x1 && canvasPoint.X <= x2 &&
               canvasPoint.Y >= y1 && canvasPoint.Y <= y2;
    }

    private static double DistSq(Point a, Point b)
    {
        double dx = a.X - b.X, dy = a.Y - b.Y;
        return dx * dx + dy * dy;
    }

    private static string F(double v) => v.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
}
