/*
 * Wires a floating-element group into the component tree. `Popper` owns a `PopperScope` and
 * provides it to its subtree while rendering its children as a plain fragment. `PopperAnchor` must
 * sit inside that subtree. On each build it fetches the scope, registers itself and its optional
 * virtual rectangle there, and then renders either a wrapping Div or the single child with extra
 * props merged in. On unmount it clears the registration only if it is still the registered
 * anchor. Both components compare their props in `PropsEqual` and copy them in `AdoptProps`.
 */
using JalleDor.UI;

namespace JalleDor.Controls.Primitives;

/// <summary>
/// 浮层群组的容器：所有 <c>Popper*</c> 部件组件都要包在它里面，它的作用是把共享状态
/// （<see cref="PopperScope"/>）递给下面。
/// <para/>
/// 这个组件本体不产生 DOM，只把 <c>Children</c> 原样嵌进去（片段）。
/// </summary>
public sealed class Popper : JalleDor.UI.Component
{
    /// <summary>
    /// Created once per Popper instance, so every Build provides the same scope object to
    /// descendants.
    /// </summary>
    private readonly PopperScope _scope = new();

    /// <summary>群组 <see cref="Popper"/> 里嵌的部件组件。</summary>
    public NodeList? Children { get; set; }

    /// <summary>群组的共享状态；下面的组件用 <c>Use&lt;PopperScope&gt;()</c> 拿。</summary>
    public PopperScope Scope => _scope;

    /// <summary>
    /// Null Children is rendered as an empty fragment rather than failing.
    /// </summary>
    protected override Node Build() =>
        Provide(_scope, new Fragment(Children ?? []));

    protected override bool PropsEqual(Component other)
    {
        if (other is not Popper o)
        {
            return false;
        }
        // Only Children is a prop here; the scope belongs to the instance and is neither compared
        // nor adopted.
        return Equals(Children, o.Children);
    }

    protected override void AdoptProps(Component other)
    {
        var o = (Popper)other;
        // Only Children is copied, so this instance keeps its own `_scope`.
        Children = o.Children;
    }
}

/// <summary>
/// 浮层群组里的「锚点」部件组件：渲染出参照元素，并把自己登记给 <see cref="PopperScope"/>。
/// </summary>
public sealed class PopperAnchor : JalleDor.UI.Component
{
    /// <summary>
    /// Holds the scope seen in the last Build so OnUnmount can reach the scope it registered with;
    /// it stays null if Build never ran.
    /// </summary>
    private PopperScope? _scope;

    /// <summary>
    /// 为 <see langword="true"/> 时不生成自己的 <see cref="JalleDor.UI.Div"/>，而是把 <c>Class</c>/<c>Style</c>/<c>Attributes</c>
    /// 合并到唯一的子节点上。
    /// </summary>
    public bool AsChild { get; set; }

    /// <summary>内容：通常就是作为参照的那个元素。</summary>
    public NodeList? Children { get; set; } = new();

    /// <summary>
    /// 「虚拟锚点」：返回参照矩形的回调，给没有锚元素的浮层
    /// （指向鼠标的 tooltip、指向选区的右键菜单）用。
    /// </summary>
    public Func<Rect>? VirtualRect { get; set; }

    /// <summary>透传到合成的默认元素（<see cref="AsChild"/> 为 <see langword="false"/> 时）：附加的 CSS 类。</summary>
    public JalleDor.UI.ClassValue Class { get; set; }

    /// <summary>透传到合成的默认元素：内联样式。</summary>
    public JalleDor.UI.StyleValue Style { get; set; }

    /// <summary>透传到合成的默认元素：未被上面参数接管的属性。</summary>
    [CaptureUnmatchedAttributes]
    public AttributeDictionary? Attributes { get; set; }

    protected override Node Build()
    {
        // Registration runs on every Build. Anchor is overwritten with this, and VirtualAnchor
        // with VirtualRect even when that is null, so with several anchors the last one built
        // wins.
        var scope = Use<PopperScope>();
        _scope = scope;
        scope.Anchor = this;
        scope.VirtualAnchor = VirtualRect;

        // Any non-empty class, any non-empty style, or at least one attribute counts as props that
        // must be carried onto an element.
        bool hasProps = !Class.IsEmpty || !Style.IsEmpty || Attributes is { Count: > 0 };
        if (AsChild)
        {
            // 单子元素形态：有属性时合并到唯一子元素上；没有属性时原样返回子元素（没有则为空片段）。
            var child = Slot.SingleChild(Children);
            if (!hasProps)
            {
                return child ?? new Fragment();
            }
            // The Div is only a carrier for the props, which `Slot.Merge` combines with the child.
            return Slot.Merge(PartProps.Apply(new Div(), Class, Style, Attributes), child);
        }
        // Default form: a wrapper Div holds the children and receives the props, and null children
        // become an empty list.
        return PartProps.Apply(new Div { Children = Children ?? [] }, Class, Style, Attributes);
    }

    protected override void OnUnmount()
    {
        // 卸载即注销（只在登记的仍是自己时才清掉）。
        if (_scope is not null && ReferenceEquals(_scope.Anchor, this))
        {
            // VirtualAnchor was written by this anchor's Build, so it is cleared together with
            // Anchor.
            _scope.Anchor = null;
            _scope.VirtualAnchor = null;
        }
    }

    protected override bool PropsEqual(JalleDor.UI.Component other)
    {
        if (other is not PopperAnchor o)
        {
            return false;
        }
        // Compares the same six props that `AdoptProps` copies.
        return Equals(AsChild, o.AsChild)
            && Equals(Children, o.Children)
            && Equals(VirtualRect, o.VirtualRect)
            && Equals(Class, o.Class)
            && Equals(Style, o.Style)
            && Equals(Attributes, o.Attributes);
    }

    protected override void AdoptProps(JalleDor.UI.Component other)
    {
        // Copies every prop compared in `PropsEqual`; `_scope` is left alone and is refreshed by
        // the next Build.
        var o = (PopperAnchor)other;
        AsChild = o.AsChild;
        Children = o.Children;
        VirtualRect = o.VirtualRect;
        Class = o.Class;
        Style = o.Style;
        Attributes = o.Attributes;
    }
}
