/*
 * Holds overlay layers as children of one overlay element, kept in step with a private list of
 * (layer, z-order) pairs sorted by z-order. The overlay element joins the app root when the first
 * layer is created and leaves when the last layer is removed. LayerOf and IsWithinOrAbove walk
 * parent chains to decide whether an element sits in a later, higher layer than another.
 * RootRegistration is a separate handle that removes itself from its list and calls back when the
 * list empties.
 */
using System;
using System.Collections.Generic;

namespace JalleDor.UI;

/// <summary>
/// 挂在根元素下的<strong>覆盖层根</strong>,以及其下按 z 序排列的<strong>图层</strong>。
///
/// 覆盖层(模态框、吐司、气泡)的组件节点留在其声明位置的常规组件树中;
/// 渲染时它们的元素挂到 <c>&lt;aw-overlay&gt;</c> 下各自的 <c>&lt;aw-portal&gt;</c> 图层中。
/// 图层按 z 序排列,同一 z 序按创建顺序排列。
/// </summary>
public sealed class OverlayRoot
{
    internal OverlayRoot(UIRoot root)
    {
        _root = root;
        // Not attached until the first CreateLayer call.
        _element = new Element(ElementTag);
        _element.SetInlineStyle(RootStyle);
    }

    private readonly UIRoot _root;
    private readonly Element _element;
    /// <summary>
    /// Same order as the overlay element's children: entry i is child i, as long as layers change
    /// only through CreateLayer and RemoveLayer.
    /// </summary>
    private readonly List<(Element Layer, int ZOrder)> _layers = new();

    /// <summary>覆盖层根元素的标记名。</summary>
    public const string ElementTag = "aw-overlay";

    /// <summary>图层元素的标记名(<c>&lt;aw-overlay&gt;</c> 根下的各图层)。</summary>
    public const string LayerTag = "aw-portal";

    /// <summary>
    /// 覆盖层根的内联样式:铺满视口并置于最上层;<c>pointer-events: none</c> 使根本身不拦截点按;
    /// 同时声明各类覆盖层的默认 z 序量纲(<c>--aw-z-*</c>)。</summary>
    private const string RootStyle =
        "display: block; position: fixed; left: 0; top: 0; right: 0; bottom: 0; z-index: 2147483000;" +
        " pointer-events: none; --aw-z-popup: 50; --aw-z-modal: 50; --aw-z-toast: 100; --aw-z-tooltip: 110";

    /// <summary><c>display: contents</c> 使图层不生成自身盒子,<c>pointer-events: auto</c> 覆盖根的 <c>none</c> 以便子节点可点按。</summary>
    private const string LayerStyle =
        "display: contents; pointer-events: auto";

    /// <summary>覆盖层根元素。各图层以它为父元素;最后一个图层移除后它也从应用根上移除。</summary>
    public Element Element => _element;

    /// <summary>覆盖层根是否已挂到应用根下。</summary>
    public bool IsAttached => _element._parent == _root.RootElement;

    /// <summary>按 z 序排列的图层元素。</summary>
    public IReadOnlyList<Element> Layers => _element.Children;

    /// <summary>沿父链找到 <paramref name="element"/> 所属的图层元素;不在本根之下时返回 null。</summary>
    public Element? LayerOf(Element? element)
    {
        for (Element? e = element; e != null; e = e._parent)
        {
            // The ancestor whose parent is the overlay element is the layer; an element that is
            // itself a layer returns itself.
            if (e._parent == _element)
            {
                return e;
            }
        }
        return null;
    }

    /// <summary>图层在覆盖层根内的位置;非本根图层返回 -1。</summary>
    public int IndexOfLayer(Element? layer)
    {
        // Anything not a direct child of the overlay element, including null, gives -1.
        return layer != null && layer._parent == _element ? layer.IndexInParent : -1;
    }

    /// <summary>按 z 序(稳定,同序按创建顺序)为组件申请一层。首次调用时把覆盖层根挂到应用根下(末尾)。</summary>
    internal Element CreateLayer(int zOrder, Component owner)
    {
        var layer = new Element(LayerTag) { _owner = owner };
        layer.SetInlineStyle(LayerStyle);
        int index = _layers.Count;
        // Layers at z [50, 50, 100] with a new 50: the index moves from 3 to 2, placing the layer
        // after both 50s and before 100.
        while (index > 0 && _layers[index - 1].ZOrder > zOrder)
        {
            index--;
        }
        _layers.Insert(index, (layer, zOrder));
        EnsureAttached();
        // The same index keeps the list and the children aligned.
        _element.InsertChildDirect(layer, index);
        return layer;
    }

    /// <summary>移除图层;覆盖层根无图层时一并从应用根移除。</summary>
    internal void RemoveLayer(Element layer)
    {
        for (int i = 0; i < _layers.Count; i++)
        {
            if (_layers[i].Layer == layer)
            {
                _layers.RemoveAt(i);
                break;
            }
        }
        // The child is removed even if the layer was not found in the list.
        _element.RemoveChildDirect(layer);
        if (_layers.Count == 0 && IsAttached)
        {
            // Leaving the app root when empty keeps an app without overlays free of the extra
            // element.
            _root.RootElement.RemoveChildDirect(_element);
        }
    }

    private void EnsureAttached()
    {
        if (!IsAttached)
        {
            _root.RootElement.InsertChildDirect(_element, -1);
        }
    }

    /// <summary>
    /// 判定 <paramref name="target"/> 是否处于 <paramref name="boundary"/> <strong>之内或之上</strong>:
    /// 它是 <paramref name="boundary"/> 自身或其后代,或者它所属的图层排在 <paramref name="boundary"/> 所属图层之后。
    /// </summary>
    internal bool IsWithinOrAbove(Element target, Element boundary)
    {
        if (boundary.IsInclusiveAncestorOf(target))
        {
            return true;
        }
        var layer = LayerOf(target);
        // A boundary outside every layer gives -1, so any target in a layer counts as above it; a
        // target outside the overlay and outside the boundary gives false.
        return layer != null && layer.IndexInParent > IndexOfLayer(LayerOf(boundary));
    }
}

/// <summary>
/// 根注册的句柄;释放后从所属列表移除,列表变空时调用回调。
/// </summary>
internal sealed class RootRegistration : IDisposable
{
    private readonly List<RootRegistration> _owner;
    private readonly Action? _onEmpty;

    public RootRegistration(List<RootRegistration> owner, Element subtree, Action? onEmpty)
    {
        _owner = owner;
        Subtree = subtree;
        _onEmpty = onEmpty;
    }

    public Element Subtree { get; }

    public bool Disposed { get; private set; }

    public void Dispose()
    {
        if (Disposed)
        {
            return;
        }
        Disposed = true;
        _owner.Remove(this);
        // Fires only when this removal empties the list; a repeated Dispose returns earlier.
        if (_owner.Count == 0)
        {
            _onEmpty?.Invoke();
        }
    }
}
