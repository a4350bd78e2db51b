using System.Windows;
using System.Windows.Media;
using Path = System.Windows.Shapes.Path;

namespace BRINOTRO.TrayTool.UI.Canvas;

/// <summary>画布连线绘制：每条边一条 Bézier Path（输出端口 → 输入端口），放在连线图层里。</summary>
public sealed class EdgeRenderer : IDisposable
{
    private readonly System.Windows.Controls.Canvas _edgeCanvas;
    private readonly System.Windows.Controls.Canvas _nodeCanvas;
    private readonly Dictionary<string, Path> _paths = new(StringComparer.Ordinal);
    private string? _selectedId;

    public EdgeRenderer(System.Windows.Controls.Canvas edgeCanvas, System.Windows.Controls.Canvas nodeCanvas)
    {
        _edgeCanvas = edgeCanvas;
        _nodeCanvas = nodeCanvas;
    }

    public void RebuildEdges(IReadOnlyList<OcCanvasEdge> edges, IReadOnlyDictionary<string, CanvasNodeVm> nodes)
    {
        _edgeCanvas.Children.Clear();
        _paths.Clear();
        foreach (var edge in edges)
            if (nodes.TryGetValue(edge.SourceNodeId, out var src) && nodes.TryGetValue(edge.TargetNodeId, out var dst))
                UpdateEdge(edge, src, dst);
    }

    public void UpdateEdge(OcCanvasEdge edge, CanvasNodeVm src, CanvasNodeVm dst)
    {
        if (!_paths.TryGetValue(edge.EdgeId, out var path))
        {
            path = new Path { IsHitTestVisible = false };
            _paths[edge.EdgeId] = path;
            _edgeCanvas.Children.Add(path);
        }
        Style(path, edge, edge.EdgeId == _selectedId);
        path.Data = Geometry.Parse(CoordinateHelper.BuildBezierPathData(
            CoordinateHelper.GetOutputPortCanvas(src), CoordinateHelper.GetInputPortCanvas(dst)));
    }

    public void SetEdgeSelected(string edgeId, bool selected, OcCanvasEdge edge, CanvasNodeVm src, CanvasNodeVm dst)
    {
        _selectedId = selected ? edgeId : _selectedId == edgeId ? null : _selectedId;
        UpdateEdge(edge, src, dst);
    }

    /// <summary>返回距画布点 tolerance 以内的第一条边的 Id；无命中返回 null。</summary>
    public string? HitTestEdge(Point canvasPos, IReadOnlyList<OcCanvasEdge> edges, IReadOnlyDictionary<string, CanvasNodeVm> nodes, double tolerance)
    {
        var pen = new Pen(Brushes.Black, tolerance * 2);
        foreach (var edge in edges)
        {
            if (!nodes.TryGetValue(edge.SourceNodeId, out var src) || !nodes.TryGetValue(edge.TargetNodeId, out var dst)) continue;
            var g = Geometry.Parse(CoordinateHelper.BuildBezierPathData(
                CoordinateHelper.GetOutputPortCanvas(src), CoordinateHelper.GetInputPortCanvas(dst)));
            if (g.StrokeContains(pen, canvasPos)) return edge.EdgeId;
        }
        return null;
    }

    private static void Style(Path path, OcCanvasEdge edge, bool selected)
    {
        var hex = selected ? "#FFD54F" : edge.IsActive ? "#4DDB6F" : edge.EdgeType switch
        {
            EdgeType.Route => "#A78BFA",
            EdgeType.BelongsTo => "#2A5A7A",
            _ => edge.IsVerified ? "#22D3EE" : "#3A7A9A",
        };
        path.Stroke = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        path.StrokeThickness = selected ? 2.5 : 1.5;
        path.StrokeDashArray = edge.EdgeType == EdgeType.BelongsTo ? new DoubleCollection { 4, 3 } : null;
    }

    public void Dispose()
    {
        _edgeCanvas.Children.Clear();
        _paths.Clear();
    }
}
