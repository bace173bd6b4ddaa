/*
 * Defines the contract between the layout engine and a node's own inline layout. An
 * InlineContentMeasure subclass measures, reports baselines and arranges, and it receives an
 * InlineLayoutContext through which it measures and places the node's children. The context
 * forwards these calls to the engine and throws when no node is attached. Child sizes come back as
 * InlineChildMetrics.
 */
namespace JalleDor.Layout;

/// <summary>
/// 节点私有的行内格式化上下文。LayoutNode 只拥有盒模型和子节点；换行、行框与文本
/// baseline 由实现该类型的布局家族负责。
/// </summary>
public abstract class InlineContentMeasure : LayoutMeasure
{
    public abstract Size MeasureInline(LayoutNode node, in MeasureConstraints constraints,
        InlineLayoutContext context);

    public abstract float GetInlineBaseline(LayoutNode node, Size contentSize,
        InlineLayoutContext context, bool last);

    public abstract void ArrangeInline(LayoutNode node, Size contentSize,
        InlineLayoutContext context);
}

/// <summary>子项度量结果：尺寸、外边距与基线。</summary>
public readonly struct InlineChildMetrics
{
    internal InlineChildMetrics(float width, float height, BoxEdges margin,
        float baseline, float lastBaseline)
    {
        Width = width;
        Height = height;
        Margin = margin;
        Baseline = baseline;
        LastBaseline = lastBaseline;
    }

    public float Width { get; }
    public float Height { get; }
    public BoxEdges Margin { get; }
    /// <summary>
    /// Margin-box size: a width of 100 with left and right margins of 5 and 7 gives 112.
    /// </summary>
    public float OuterWidth => Width + Margin.Left + Margin.Right;
    public float OuterHeight => Height + Margin.Top + Margin.Bottom;
    public float Baseline { get; }
    public float LastBaseline { get; }
}

/// <summary>
/// 行内家族可见的子节点 API。
/// </summary>
public sealed class InlineLayoutContext
{
    internal LayoutEngine? _engine;
    internal LayoutNode? _node;
    internal bool _widthOnly;
    internal bool _arranging;
    internal float _contentWidth;
    internal float _contentLeft;
    internal float _contentTop;
    internal float _extentRight;
    internal float _extentBottom;
    internal bool[] _placed = System.Array.Empty<bool>();

    internal InlineLayoutContext() { }

    /// <summary>
    /// Every child accessor goes through Node, so any call made while no node is attached throws
    /// InvalidOperationException.
    /// </summary>
    private LayoutNode Node => _node ?? throw new System.InvalidOperationException(
        "InlineLayoutContext 只在 InlineContentMeasure 的回调期间有效。");
    public int ChildCount => Node.ChildCount;
    public LayoutNode GetChild(int index) => Node.GetChild(index);

    /// <summary>
    /// true 时宿主请求的是只求宽度的度量。
    /// </summary>
    public bool WidthOnly => _widthOnly;

    public InlineChildMetrics MeasureChild(int index, AvailableSpace width,
        bool widthOnly = false, bool lastBaseline = false)
    {
        var node = Node;
        // Measuring is handed to the engine, with widthOnly and lastBaseline passed through for
        // this one child.
        return _engine!.MeasureInlineChild(node.GetChild(index), width, widthOnly, lastBaseline);
    }

    public void PlaceChild(int index, float x, float y)
    {
        var node = Node;
        // Placing is allowed only while _arranging is set. The index is marked in _placed before
        // the engine positions the child.
        if (!_arranging) { throw new System.InvalidOperationException(
            "PlaceChild 只能在 ArrangeInline 中调用。"); }
        _placed[index] = true;
        _engine!.PlaceInlineChild(this, node.GetChild(index), x, y);
    }
}
