using JalleDor.Layout;
using JalleDor.UI;

namespace JalleDor.Controls.Primitives;

/// <summary>
/// 浮层群组的共享状态：由 <see cref="Popper"/> 组件通过 <see cref="MountableBase.Provide"/>
/// 递给下面（对应前端框架的 Context）。<see cref="PopperAnchor"/> 把自己登记进来，
/// 浮层内容量锚点时从这里拿。
/// </summary>
public sealed class PopperScope
{
    /// <summary>
    /// Written by PopperAnchor on every Build. It is cleared on unmount only if that anchor is
    /// still the one registered.
    /// </summary>
    internal Component? Anchor;
    internal Func<Rect>? VirtualAnchor;
    internal PopperArrow? Arrow;

    /// <summary>
    /// 兜底的参照元素：没有用 <see cref="PopperAnchor"/> 标锚点时，
    /// 以这里登记的组件作为参照。
    /// </summary>
    public Component? DefaultAnchor { get; set; }

    /// <summary>参照元素的首个 DOM 元素：优先取登记的锚点，没有就取兜底的参照元素。</summary>
    public Element? AnchorElement => FirstElementOf(Anchor) ?? FirstElementOf(DefaultAnchor);

    /// <summary>浮层最近一次布局的结果（还没量出过尺寸时是 <see langword="null"/>）。</summary>
    public PopperLayoutResult? LastLayout { get; internal set; }

    /// <summary>
    /// An unmounted component yields null, which lets AnchorElement fall back to DefaultAnchor.
    /// </summary>
    private static Element? FirstElementOf(Component? c) =>
        c is { IsMounted: true } ? DismissableLayer.FirstElement(c) : null;
}
