/*
 * Holds the built-in state shared by tag-style element nodes and pushes it into a target Element.
 * Rarely set values live in a lazily created NodeExtras object, event handlers sit in a
 * HandlerStore keyed by EventKind, and Class and Style stay as plain fields. MergeAttributes folds
 * name/value pairs in by sending each one through MergeAttribute; names that method declines go to
 * MergeCustomAttribute. Diff compares an older node with this one and writes only the changed
 * values to the element, while PlainElementFieldsEqual reports whether two nodes carry identical
 * built-in state and children.
 */
using JalleDor.Platform;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace JalleDor.UI;

/// <summary>
/// 标签模式节点的公共基类：携带内置公共属性（<see cref="Id"/>、<see cref="Class"/>、<see cref="OnClick"/>……）的类型都派生
/// 自它。渲染器以 <see cref="CreateElement"/> 产出目标元素，以 <see cref="Diff"/> 把内置属性差分进元素。
/// </summary>
/// <remarks>
/// <para><b>内置属性的存储</b>要尽量省内存：</para>
/// <list type="bullet">
///   <item>事件处理器存于 <see cref="_handlers"/> 仓。</item>
///   <item>几乎总是未设的属性（<see cref="Id"/>、<see cref="Attributes"/>、<see cref="Ref"/>、<see cref="Role"/>、<see cref="AriaLabel"/>、
///   <see cref="TabIndex"/>、<see cref="__Scope"/>、<see cref="ScrollController"/>、<see cref="BindClass"/>、<see cref="BindStyle"/>）
///   收拢进惰性分配的 <see cref="NodeExtras"/>；设入「未设」值时不分配。无任一配置的节点只多一个引用槽。</item>
///   <item><see cref="Class"/>、<see cref="Style"/> 保持字段存储。</item>
/// </list>
/// <para><b>属性表合并（不覆盖）</b>：<see cref="MergeAttributes(IEnumerable{KeyValuePair{string, object}})"/> 合并进来的同名内置属性
/// 一律不覆盖本节点已有的声明；<c>class</c> 追加、<c>style</c> 置于本节点声明之前；其余自定义属性先占先得。
/// 子类可重写 <see cref="MergeAttribute"/> 处理自定义属性类型。</para>
/// </remarks>
public abstract class ElementNode : Node
{
    /// <summary>子节点集合（惰性）。</summary>
    private NodeList? _children;

    /// <summary>本节点注册的事件处理器仓；null 仓的 <c>Get</c> 返回 null。</summary>
    internal HandlerStore _handlers;

    /// <summary>几乎总是未设的内置属性的惰性容器。</summary>
    private NodeExtras? _extras;

    /// <summary>产出本节点对应的目标元素。</summary>
    protected internal abstract Element CreateElement();

    /// <summary>取得（必要时分配）<see cref="_extras"/>。</summary>
    private NodeExtras Extras => _extras ?? (_extras = new NodeExtras());

    /// <summary>元素标识（<c>id</c>）。</summary>
    public string? Id
    {
        get => _extras?.Id;
        set
        {
            // Assigning null while no extras exist does nothing, so clearing a never-set Id
            // allocates nothing. Once extras exist, null is stored, so a value that was set can
            // really be cleared.
            if (_extras is not null || value is not null) Extras.Id = value;
        }
    }

    /// <summary>元素的类列表。</summary>
    public ClassValue Class { get; set; }

    /// <summary>内联样式声明。</summary>
    public StyleValue Style { get; set; }

    /// <summary>
    /// 响应式类绑定：设了绑定后渲染器以绑定求值，忽略静态 <see cref="Class"/>。
    /// </summary>
    public Func<string>? BindClass
    {
        get => _extras?.BindClass;
        // Same allocation rule as Id: a binding is stored only once extras exist or the delegate
        // is non-null.
        set { if (_extras is not null || value is not null) Extras.BindClass = value; }
    }

    /// <summary>响应式样式绑定：设了绑定后渲染器以绑定求值，忽略静态 <see cref="Style"/>。</summary>
    public Func<string>? BindStyle
    {
        get => _extras?.BindStyle;
        set { if (_extras is not null || value is not null) Extras.BindStyle = value; }
    }

    /// <summary>子节点集合（惰性）。</summary>
    public NodeList Children
    {
        // The first read allocates an empty list. The setter may store null, and the next read
        // then allocates a fresh list.
        get => _children ?? (_children = new NodeList());
        set => _children = value;
    }

    /// <summary>子节点集合；未分配时为 null，不分配。</summary>
    internal NodeList? ChildrenOrNull => _children;

    /// <summary>差分后指向本节点的目标 <see cref="Element"/>。</summary>
    public Ref<Element>? Ref
    {
        get => _extras?.Ref;
        set
        {
            if (_extras is not null || value is not null) Extras.Ref = value;
        }
    }

    /// <summary>无障碍角色。</summary>
    public Role Role
    {
        get => _extras?.Role ?? Role.None;
        set
        {
            // Role.None is the unset value, matching the getter's fallback, so setting None on a
            // fresh node allocates nothing.
            if (_extras is not null || value != Role.None) Extras.Role = value;
        }
    }

    /// <summary>无障碍标签（<c>aria-label</c>）。</summary>
    public string? AriaLabel
    {
        get => _extras?.AriaLabel;
        set
        {
            if (_extras is not null || value is not null) Extras.AriaLabel = value;
        }
    }

    /// <summary>焦点顺序（<c>tabindex</c>）。默认 <c>null</c>。</summary>
    public int? TabIndex
    {
        get => _extras?.TabIndex;
        set
        {
            if (_extras is not null || value is not null) Extras.TabIndex = value;
        }
    }

    /// <summary>
    /// 本节点的自定义属性表（<c>data-*</c>、<c>aria-*</c>……），首次访问即分配。
    /// </summary>
    public AttributeMap Attributes
    {
        get
        {
            // Reading this property always allocates both the extras and the map. Internal readers
            // therefore use AttributesOrNull to avoid creating them.
            NodeExtras e = Extras;
            return e.Attributes ??= new AttributeMap();
        }
    }

    /// <summary>内部读取路径：未配置即 null，不创建 extras。</summary>
    internal AttributeMap? AttributesOrNull => _extras?.Attributes;

    /// <summary>样式作用域标识。</summary>
    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    public string? __Scope
    {
        get => _extras?.Scope;
        // The style-scope string follows the same allocate-only-on-non-null rule as the other
        // extras.
        set { if (_extras is not null || value is not null) Extras.Scope = value; }
    }

    // ---- 事件处理器：设值直送处理器仓中对应种类的槽 ---------------------------------------

    /// <summary>单击：<c>@click</c> 同槽。</summary>
    public Action<PointerEvent>? OnClick { get => Get<PointerEvent>(EventKind.Click); set => Set(EventKind.Click, value); }

    /// <summary>指针按下：<c>@pointerdown</c> 同槽。</summary>
    public Action<PointerEvent>? OnPointerDown { get => Get<PointerEvent>(EventKind.PointerDown); set => Set(EventKind.PointerDown, value); }

    /// <summary>指针抬起：<c>@pointerup</c> 同槽。</summary>
    public Action<PointerEvent>? OnPointerUp { get => Get<PointerEvent>(EventKind.PointerUp); set => Set(EventKind.PointerUp, value); }

    /// <summary>指针移动：<c>@pointermove</c> 同槽。</summary>
    public Action<PointerEvent>? OnPointerMove { get => Get<PointerEvent>(EventKind.PointerMove); set => Set(EventKind.PointerMove, value); }

    /// <summary>指针进入：<c>@pointerenter</c> 同槽。</summary>
    public Action<PointerEvent>? OnPointerEnter { get => Get<PointerEvent>(EventKind.PointerEnter); set => Set(EventKind.PointerEnter, value); }

    /// <summary>指针离开：<c>@pointerleave</c> 同槽。</summary>
    public Action<PointerEvent>? OnPointerLeave { get => Get<PointerEvent>(EventKind.PointerLeave); set => Set(EventKind.PointerLeave, value); }

    /// <summary>指针取消：<c>@pointercancel</c> 同槽。</summary>
    public Action<PointerEvent>? OnPointerCancel { get => Get<PointerEvent>(EventKind.PointerCancel); set => Set(EventKind.PointerCancel, value); }

    /// <summary>拖入：<c>@dragenter</c> 同槽。</summary>
    public Action<DragEvent>? OnDragEnter { get => Get<DragEvent>(EventKind.DragEnter); set => Set(EventKind.DragEnter, value); }

    /// <summary>拖过：<c>@dragover</c> 同槽。</summary>
    public Action<DragEvent>? OnDragOver { get => Get<DragEvent>(EventKind.DragOver); set => Set(EventKind.DragOver, value); }

    /// <summary>拖出：<c>@dragleave</c> 同槽。</summary>
    public Action<DragEvent>? OnDragLeave { get => Get<DragEvent>(EventKind.DragLeave); set => Set(EventKind.DragLeave, value); }

    /// <summary>投放：<c>@drop</c> 同槽。</summary>
    public Action<DragEvent>? OnDrop { get => Get<DragEvent>(EventKind.Drop); set => Set(EventKind.Drop, value); }

    /// <summary>键按下：<c>@keydown</c> 同槽。</summary>
    public Action<KeyEvent>? OnKeyDown { get => Get<KeyEvent>(EventKind.KeyDown); set => Set(EventKind.KeyDown, value); }

    /// <summary>键抬起：<c>@keyup</c> 同槽。</summary>
    public Action<KeyEvent>? OnKeyUp { get => Get<KeyEvent>(EventKind.KeyUp); set => Set(EventKind.KeyUp, value); }

    /// <summary>获焦：<c>@focus</c> 同槽。</summary>
    public Action<FocusEvent>? OnFocus { get => Get<FocusEvent>(EventKind.Focus); set => Set(EventKind.Focus, value); }

    /// <summary>失焦：<c>@blur</c> 同槽。</summary>
    public Action<FocusEvent>? OnBlur { get => Get<FocusEvent>(EventKind.Blur); set => Set(EventKind.Blur, value); }

    /// <summary>获焦（冒泡）：<c>@focusin</c> 同槽。</summary>
    public Action<FocusEvent>? OnFocusIn { get => Get<FocusEvent>(EventKind.FocusIn); set => Set(EventKind.FocusIn, value); }

    /// <summary>失焦（冒泡）：<c>@focusout</c> 同槽。</summary>
    public Action<FocusEvent>? OnFocusOut { get => Get<FocusEvent>(EventKind.FocusOut); set => Set(EventKind.FocusOut, value); }

    /// <summary>轻触手势：<c>@tap</c> 同槽。</summary>
    public Action<TapEvent>? OnTap { get => Get<TapEvent>(EventKind.Tap); set => Set(EventKind.Tap, value); }

    /// <summary>拖动手势：<c>@pan</c> 同槽。</summary>
    public Action<PanEvent>? OnPan { get => Get<PanEvent>(EventKind.Pan); set => Set(EventKind.Pan, value); }

    /// <summary>长按手势：<c>@longpress</c> 同槽。</summary>
    public Action<LongPressEvent>? OnLongPress { get => Get<LongPressEvent>(EventKind.LongPress); set => Set(EventKind.LongPress, value); }

    /// <summary>双击手势：<c>@doubletap</c> 同槽。</summary>
    public Action<DoubleTapEvent>? OnDoubleTap { get => Get<DoubleTapEvent>(EventKind.DoubleTap); set => Set(EventKind.DoubleTap, value); }

    /// <summary>轻扫手势：<c>@swipe</c> 同槽。</summary>
    public Action<SwipeEvent>? OnSwipe { get => Get<SwipeEvent>(EventKind.Swipe); set => Set(EventKind.Swipe, value); }

    /// <summary>捏合手势：<c>@pinch</c> 同槽。</summary>
    public Action<PinchEvent>? OnPinch { get => Get<PinchEvent>(EventKind.Pinch); set => Set(EventKind.Pinch, value); }

    /// <summary>旋转手势：<c>@rotate</c> 同槽。</summary>
    public Action<RotateEvent>? OnRotate { get => Get<RotateEvent>(EventKind.Rotate); set => Set(EventKind.Rotate, value); }

    /// <summary>边缘轻扫手势：<c>@edgeswipe</c> 同槽。</summary>
    public Action<EdgeSwipeEvent>? OnEdgeSwipe { get => Get<EdgeSwipeEvent>(EventKind.EdgeSwipe); set => Set(EventKind.EdgeSwipe, value); }

    /// <summary>滚动偏移变更：<c>@scroll</c> 同槽。</summary>
    public Action<ScrollEvent>? OnScroll { get => Get<ScrollEvent>(EventKind.Scroll); set => Set(EventKind.Scroll, value); }

    /// <summary>滚轮：<c>@wheel</c> 同槽。</summary>
    public Action<WheelEvent>? OnWheel { get => Get<WheelEvent>(EventKind.Wheel); set => Set(EventKind.Wheel, value); }

    /// <summary>CSS 动画开始：<c>@animationstart</c> 同槽。</summary>
    public Action<AnimationEvent>? OnAnimationStart { get => Get<AnimationEvent>(EventKind.AnimationStart); set => Set(EventKind.AnimationStart, value); }

    /// <summary>CSS 动画一次迭代结束：<c>@animationiteration</c> 同槽。</summary>
    public Action<AnimationEvent>? OnAnimationIteration { get => Get<AnimationEvent>(EventKind.AnimationIteration); set => Set(EventKind.AnimationIteration, value); }

    /// <summary>CSS 动画结束：<c>@animationend</c> 同槽。</summary>
    public Action<AnimationEvent>? OnAnimationEnd { get => Get<AnimationEvent>(EventKind.AnimationEnd); set => Set(EventKind.AnimationEnd, value); }

    /// <summary>CSS 动画取消：<c>@animationcancel</c> 同槽。</summary>
    public Action<AnimationEvent>? OnAnimationCancel { get => Get<AnimationEvent>(EventKind.AnimationCancel); set => Set(EventKind.AnimationCancel, value); }

    /// <summary>CSS 过渡起算：<c>@transitionrun</c> 同槽。</summary>
    public Action<TransitionEvent>? OnTransitionRun { get => Get<TransitionEvent>(EventKind.TransitionRun); set => Set(EventKind.TransitionRun, value); }

    /// <summary>CSS 过渡开始：<c>@transitionstart</c> 同槽。</summary>
    public Action<TransitionEvent>? OnTransitionStart { get => Get<TransitionEvent>(EventKind.TransitionStart); set => Set(EventKind.TransitionStart, value); }

    /// <summary>CSS 过渡结束：<c>@transitionend</c> 同槽。</summary>
    public Action<TransitionEvent>? OnTransitionEnd { get => Get<TransitionEvent>(EventKind.TransitionEnd); set => Set(EventKind.TransitionEnd, value); }

    /// <summary>CSS 过渡取消：<c>@transitioncancel</c> 同槽。</summary>
    public Action<TransitionEvent>? OnTransitionCancel { get => Get<TransitionEvent>(EventKind.TransitionCancel); set => Set(EventKind.TransitionCancel, value); }

    /// <summary>滚动控制器。</summary>
    public ScrollController? ScrollController
    {
        get => _extras?.ScrollController;
        set { if (_extras is not null || value is not null) Extras.ScrollController = value; }
    }

    // ---- 捕获阶段事件 ----

    /// <summary>指针单击捕获：<c>@clickcapture</c> 同槽。</summary>
    public Action<PointerEvent>? OnClickCapture { get => Get<PointerEvent>(EventKind.ClickCapture); set => Set(EventKind.ClickCapture, value); }

    /// <summary>指针按下捕获：<c>@pointerdowncapture</c> 同槽。</summary>
    public Action<PointerEvent>? OnPointerDownCapture { get => Get<PointerEvent>(EventKind.PointerDownCapture); set => Set(EventKind.PointerDownCapture, value); }

    /// <summary>指针抬起捕获：<c>@pointerupcapture</c> 同槽。</summary>
    public Action<PointerEvent>? OnPointerUpCapture { get => Get<PointerEvent>(EventKind.PointerUpCapture); set => Set(EventKind.PointerUpCapture, value); }

    /// <summary>指针移动捕获：<c>@pointermovecapture</c> 同槽。</summary>
    public Action<PointerEvent>? OnPointerMoveCapture { get => Get<PointerEvent>(EventKind.PointerMoveCapture); set => Set(EventKind.PointerMoveCapture, value); }

    /// <summary>按键按下捕获：<c>@keydowncapture</c> 同槽。</summary>
    public Action<KeyEvent>? OnKeyDownCapture { get => Get<KeyEvent>(EventKind.KeyDownCapture); set => Set(EventKind.KeyDownCapture, value); }

    /// <summary>按键抬起捕获：<c>@keyupcapture</c> 同槽。</summary>
    public Action<KeyEvent>? OnKeyUpCapture { get => Get<KeyEvent>(EventKind.KeyUpCapture); set => Set(EventKind.KeyUpCapture, value); }

    /// <summary>读取该种类处理器；类型不符或未设时返回 null。</summary>
    private protected Action<T>? Get<T>(EventKind kind) where T : Event =>
        _handlers.Get(kind) as Action<T>;

    /// <summary>设置 / 清除该种类处理器。</summary>
    private protected void Set(EventKind kind, Delegate? handler) => _handlers.Set(kind, handler);

    /// <summary>
    /// 把一组名-值对折入本节点（null 名/值跳过）——
    /// 每条先走 <see cref="MergeAttribute"/>；未被消费的名作自定义属性。
    /// </summary>
    public void MergeAttributes(IEnumerable<KeyValuePair<string, object?>>? attributes)
    {
        // A null sequence is ignored. Pairs are handled in enumeration order, which matters
        // because built-in scalars and custom attributes both keep the first value seen.
        if (attributes is null) return;
        foreach (KeyValuePair<string, object?> kv in attributes)
        {
            // Null keys or values are dropped before any dispatch, so this path can never clear an
            // existing value with a null.
            if (kv.Key is null || kv.Value is null) continue;
            // Anything MergeAttribute declines becomes a custom attribute. A handler of the wrong
            // type throws from MergeHandler instead of falling through to the custom path.
            if (!MergeAttribute(kv.Key, kv.Value)) MergeCustomAttribute(kv.Key, kv.Value);
        }
    }

    /// <inheritdoc cref="MergeAttributes(IEnumerable{KeyValuePair{string, object}})"/>
    public void MergeAttributes(IEnumerable<KeyValuePair<string, string?>>? attributes)
    {
        if (attributes is null) return;
        foreach (KeyValuePair<string, string?> kv in attributes)
        {
            if (kv.Key is null || kv.Value is null) continue;
            // String values take the string branches of the helpers below. For example, an on*
            // name paired with a string value throws in MergeHandler.
            if (!MergeAttribute(kv.Key, kv.Value)) MergeCustomAttribute(kv.Key, kv.Value);
        }
    }

    /// <summary>
    /// 处理内置属性（<c>class</c>/<c>style</c>/<c>id</c>/<c>aria-label</c>/<c>role</c>/<c>tabindex</c>/<c>on*</c> 事件）；
    /// 返回 true 表示已消费，false 时该属性记为自定义属性。子类可重写以处理更多属性。
    /// <para><c>class</c> 追加在本节点类之后；<c>style</c> 置于本节点声明之前；其余内置属性仅在本节点尚未设置时写入。</para>
    /// </summary>
    protected virtual bool MergeAttribute(string name, object value)
    {
        // Names match case-insensitively, so "CLASS" and "OnClick" hit the same cases. The
        // original-case name is still passed on for messages and for the aria-/data- prefix check.
        switch (name.ToLowerInvariant())
        {
            case "class":
            {
                // A ClassValue passes its text through. Other values are converted with the
                // invariant culture, and a null conversion becomes empty text.
                string clsText = value is ClassValue cv ? cv.Text : Convert.ToString(value, CultureInfo.InvariantCulture)
                    ?? "";
                // Example: an existing Class "a b" merged with "c" gives "a b c". Empty incoming
                // text leaves Class untouched, but the name still counts as consumed.
                if (clsText.Length > 0) Class = Class.IsEmpty ? new ClassValue(clsText) : new ClassValue(Class.Text + " " + clsText);
                return true;
            }
            case "style":
            {
                string? styText = value is StyleValue sv ? sv.Text : Convert.ToString(value, CultureInfo.InvariantCulture);
                // Trailing semicolons and surrounding whitespace are stripped, so the join below
                // produces exactly one separator. Example: incoming " color: red; " with an
                // existing "margin: 0" gives "color: red; margin: 0", which keeps this node's own
                // declarations last.
                string styDecl = styText?.Trim().TrimEnd(';').Trim() ?? "";
                if (styDecl.Length > 0) Style = Style.IsEmpty ? new StyleValue(styDecl) : new StyleValue(styDecl + "; " + Style.Text);
                return true;
            }
            case "id":
                // This only fills an unset Id, and an empty string counts as set. A false bool
                // turns into null via AttributeText, which leaves Id unset so a later pair may
                // still fill it.
                if (Id is null) Id = AttributeText(name, value)!;
                return true;
            case "aria-label":
                if (AriaLabel is null) AriaLabel = AttributeText(name, value)!;
                return true;
            case "role":
                // A Role value is used directly. Anything else goes through AttributeText and
                // ParseRole, so unknown text leaves Role at None and a later pair may still set
                // it.
                if (Role == Role.None) Role = value switch
                {
                    Role role => role,
                    _ => ParseRole(AttributeText(name, value)),
                };
                return true;
            case "tabindex":
                if (TabIndex is null)
                {
                    // An int is taken directly. Other values are parsed from invariant text with a
                    // leading sign allowed. Trim is needed because that number style permits no
                    // surrounding whitespace: " -1 " becomes -1. Unparsable text leaves TabIndex
                    // unset but still consumes the name.
                    if (value is int i) TabIndex = i;
                    else if (int.TryParse(AttributeText(name, value)?.Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int ti)) TabIndex = ti;
                }
                return true;
            // Each on* case maps the lowercased name to an EventKind and a payload type. These
            // cases never return false, because MergeHandler either stores the handler, keeps an
            // existing one, or throws.
            case "onclick":
                return MergeHandler<PointerEvent>(EventKind.Click, name, value);
            case "onpointerdown":
                return MergeHandler<PointerEvent>(EventKind.PointerDown, name, value);
            case "onpointerup":
                return MergeHandler<PointerEvent>(EventKind.PointerUp, name, value);
            case "onpointermove":
                return MergeHandler<PointerEvent>(EventKind.PointerMove, name, value);
            case "onpointerenter":
                return MergeHandler<PointerEvent>(EventKind.PointerEnter, name, value);
            case "onpointerleave":
                return MergeHandler<PointerEvent>(EventKind.PointerLeave, name, value);
            case "onpointercancel":
                return MergeHandler<PointerEvent>(EventKind.PointerCancel, name, value);
            case "ondragenter":
                return MergeHandler<DragEvent>(EventKind.DragEnter, name, value);
            case "ondragover":
                return MergeHandler<DragEvent>(EventKind.DragOver, name, value);
            case "ondragleave":
                return MergeHandler<DragEvent>(EventKind.DragLeave, name, value);
            case "ondrop":
                return MergeHandler<DragEvent>(EventKind.Drop, name, value);
            case "onkeydown":
                return MergeHandler<KeyEvent>(EventKind.KeyDown, name, value);
            case "onkeyup":
                return MergeHandler<KeyEvent>(EventKind.KeyUp, name, value);
            case "onfocus":
                return MergeHandler<FocusEvent>(EventKind.Focus, name, value);
            case "onblur":
                return MergeHandler<FocusEvent>(EventKind.Blur, name, value);
            case "onfocusin":
                return MergeHandler<FocusEvent>(EventKind.FocusIn, name, value);
            case "onfocusout":
                return MergeHandler<FocusEvent>(EventKind.FocusOut, name, value);
            // A form element hears the submit events of its inputs and submit buttons here.
            case "onsubmit":
                return MergeHandler<SubmitEvent>(EventKind.Submit, name, value);
            case "ontap":
                return MergeHandler<TapEvent>(EventKind.Tap, name, value);
            case "onpan":
                return MergeHandler<PanEvent>(EventKind.Pan, name, value);
            case "onlongpress":
                return MergeHandler<LongPressEvent>(EventKind.LongPress, name, value);
            case "ondoubletap":
                return MergeHandler<DoubleTapEvent>(EventKind.DoubleTap, name, value);
            case "onswipe":
                return MergeHandler<SwipeEvent>(EventKind.Swipe, name, value);
            case "onpinch":
                return MergeHandler<PinchEvent>(EventKind.Pinch, name, value);
            case "onrotate":
                return MergeHandler<RotateEvent>(EventKind.Rotate, name, value);
            case "onedgeswipe":
                return MergeHandler<EdgeSwipeEvent>(EventKind.EdgeSwipe, name, value);
            case "onscroll":
                return MergeHandler<ScrollEvent>(EventKind.Scroll, name, value);
            case "onwheel":
                return MergeHandler<WheelEvent>(EventKind.Wheel, name, value);
            case "onanimationstart":
                return MergeHandler<AnimationEvent>(EventKind.AnimationStart, name, value);
            case "onanimationiteration":
                return MergeHandler<AnimationEvent>(EventKind.AnimationIteration, name, value);
            case "onanimationend":
                return MergeHandler<AnimationEvent>(EventKind.AnimationEnd, name, value);
            case "onanimationcancel":
                return MergeHandler<AnimationEvent>(EventKind.AnimationCancel, name, value);
            case "ontransitionrun":
                return MergeHandler<TransitionEvent>(EventKind.TransitionRun, name, value);
            case "ontransitionstart":
                return MergeHandler<TransitionEvent>(EventKind.TransitionStart, name, value);
            case "ontransitionend":
                return MergeHandler<TransitionEvent>(EventKind.TransitionEnd, name, value);
            case "ontransitioncancel":
                return MergeHandler<TransitionEvent>(EventKind.TransitionCancel, name, value);
            default:
                // Unrecognised names return false so that MergeAttributes records them as custom
                // attributes. Overrides can claim further names before falling back to this
                // switch.
                return false;
        }
    }

    /// <summary>合并一条 <c>on*</c> 事件属性：仅当本节点该种类处理器尚未声明。</summary>
    private protected bool MergeHandler<T>(EventKind kind, string name, object value) where T : Event
    {
        // The check looks at the raw slot, so an existing handler of any delegate type blocks the
        // merge. In that case the incoming value is not type-checked at all.
        if (_handlers.Get(kind) is not null) return true; // 已有该种类处理器——本节点优先
        if (value is Action<T> handler)
        {
            Set(kind, handler);
            return true;
        }
        if (value is Action untyped) { Set(kind, new Action<T>(_ => untyped())); return true; } // 无参重载：忽略事件载荷
        // Any other value, including a string, throws with the attribute name and the expected
        // Action type in the message.
        throw new ArgumentException($"属性展开中的 {name} 必须是 Action<{typeof(T).Name}> 或 Action，实际为 {value.GetType().Name}。", nameof(value));
    }

    /// <summary>
    /// 合并一条未被 <see cref="MergeAttribute"/> 消费的自定义属性——仅当本节点属性表里尚无该名时。
    /// </summary>
    private void MergeCustomAttribute(string name, object value)
    {
        // This uses the allocating Attributes property, so merging any custom name creates the
        // extras and the map even if the value is then omitted.
        AttributeMap map = Attributes;
        // First come, first served: an entry already present is never replaced, whether it was set
        // directly or by an earlier pair.
        if (map.Contains(name)) return;
        string? text = AttributeText(name, value);
        // A null text is skipped, so no entry is created. This happens for a false boolean on a
        // name without an aria- or data- prefix.
        if (text is not null) map[name] = text;
    }

    /// <summary>属性的文本表示：字符串原样、布尔按 <c>aria-*</c>/<c>data-*</c>/其他区分、其余 Invariant 文本。</summary>
    private protected static string? AttributeText(string name, object value) => value switch
    {
        string text => text,
        bool flag when name.StartsWith("aria-", StringComparison.OrdinalIgnoreCase)
                       || name.StartsWith("data-", StringComparison.OrdinalIgnoreCase) => flag ? "true" : "false",
        bool flag => flag ? "" : null, // 布尔属性：true 写成空值、false 省略
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString(),
    };

    /// <summary>
    /// 把属性值解释为开关：布尔原样；其余仅当文本（忽略大小写与首尾空白）为 <c>false</c> 时为 false。
    /// </summary>
    private protected static bool AttributeFlag(object? value) =>
        value is bool flag ? flag : !string.Equals(Convert.ToString(value, CultureInfo.InvariantCulture)?.Trim(), "false", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// <c>role</c> 文本 → <see cref="Role"/>：识别少数规范短名（<c>img</c>/<c>none</c>/<c>gridcell</c>），
    /// 其余纯字母名按成员名（忽略大小写）解析；无法识别时为 <see cref="Role.None"/>。
    /// </summary>
    private static Role ParseRole(string? text)
    {
        text = text?.Trim();
        // Null, empty or whitespace-only text maps to Role.None.
        if (string.IsNullOrEmpty(text)) return Role.None;
        // Any character outside A–Z and a–z rejects the name. This also stops numeric text such as
        // "3" from being accepted by Enum.TryParse as an underlying value.
        foreach (char c in text)
            if (c is not ((>= 'a' and <= 'z') or (>= 'A' and <= 'Z'))) return Role.None; // 只接受纯字母名
        // These three names are mapped to specific members before the generic parse is tried.
        switch (text.ToLowerInvariant())
        {
            case "img": return Role.Image;
            case "none": return Role.Presentation;
            case "gridcell": return Role.Cell;
        }
        // Any other name must match a Role member name, ignoring case; otherwise the result is
        // None.
        return Enum.TryParse(text, ignoreCase: true, out Role parsed) ? parsed : Role.None;
    }

    /// <summary>
    /// 把本节点的内置属性差分进 <paramref name="element"/>（<paramref name="oldNode"/> 为 null 表示首次：全部写入）。
    /// 子类重写本方法时先调用基实现。
    /// </summary>
    protected internal virtual void Diff(ElementNode? oldNode, Element element)
    {
        // A null oldNode means a first render. Every "oldNode is null" test below is then true, so
        // all values are written.
        NodeExtras? oldExtras = oldNode?._extras;
        NodeExtras? newExtras = _extras;

        // class：有绑定即写入绑定，否则清除旧绑定并按需写入静态值。
        var bindClass = newExtras?.BindClass;
        // A bound class replaces the static Class entirely. The binding is re-sent on every diff,
        // not only when the delegate changes.
        if (bindClass is not null) element.SetBinding(ElementBindingTarget.Class, bindClass);
        else
        {
            if (oldExtras?.BindClass is not null) element.SetBinding(ElementBindingTarget.Class, null);
            // When a binding is dropped, the element's binding is cleared first. The static class
            // is then rewritten even if Class itself is unchanged, because the element was last
            // showing the bound value.
            if (oldNode is null || oldExtras?.BindClass is not null || oldNode.Class != Class) element.SetClasses(Class);
        }
        // style：规则同 class。
        var bindStyle = newExtras?.BindStyle;
        if (bindStyle is not null) element.SetBinding(ElementBindingTarget.Style, bindStyle);
        else
        {
            if (oldExtras?.BindStyle is not null) element.SetBinding(ElementBindingTarget.Style, null);
            // Same order as for class: clear a dropped binding, then write Style.Text when the
            // render is new, a binding was dropped, or the value changed.
            if (oldNode is null || oldExtras?.BindStyle is not null || oldNode.Style != Style) element.SetInlineStyle(Style.Text);
        }
        // 两侧 extras 皆为 null 时其中的属性都是未设值，无需差分。
        if (oldExtras is not null || newExtras is not null)
        {
            // A missing container on either side reads as unset values (null, Role.None), so a
            // node that gained or lost extras is compared against those defaults.
            if (oldNode is null || !string.Equals(oldExtras?.Id, newExtras?.Id)) element.SetId(newExtras?.Id);
            if (oldNode is null || !string.Equals(oldExtras?.Scope, newExtras?.Scope)) element.SetScope(newExtras?.Scope);
            if (oldNode is null || (oldExtras?.Role ?? Role.None) != (newExtras?.Role ?? Role.None))
                element.SetRole(newExtras?.Role ?? Role.None);
            if (oldNode is null || !string.Equals(oldExtras?.AriaLabel, newExtras?.AriaLabel)) element.SetAriaLabel(newExtras?.AriaLabel);
            if (oldNode is null || oldExtras?.TabIndex != newExtras?.TabIndex) element.SetTabIndex(newExtras?.TabIndex);
            // Attribute maps are compared by content, so a rebuilt but equal map causes no write.
            if (oldNode is null || !AttributeMap.ContentEquals(oldExtras?.Attributes, newExtras?.Attributes)) element.SetAttributes(newExtras?.Attributes);
            // 滚动控制器：按对象引用比较。
            if (oldNode is null || !ReferenceEquals(oldExtras?.ScrollController, newExtras?.ScrollController)) element.SetScrollController(newExtras?.ScrollController);
            // 引用：换了引用对象时，旧引用若仍指向本元素则清空，新引用指向本元素。
            Ref<Element>? oldRef = oldExtras?.Ref, newRef = newExtras?.Ref;
            // On a first render oldRef is null, so only the new ref is pointed at the element. The
            // old ref is cleared only if it still points here, which leaves alone a ref that has
            // already moved to another element.
            if (!ReferenceEquals(oldRef, newRef))
            {
                if (oldRef is not null && ReferenceEquals(oldRef.Current, element)) oldRef.Current = null;
                if (newRef is not null) newRef.Current = element;
            }
        }
        // 事件处理器：任一侧有处理器即整体写入。
        if (_handlers.HasValue || (oldNode?._handlers.HasValue ?? false)) element.SetHandlers(in _handlers);
    }

    /// <summary>
    /// 判断两节点的内置属性与子节点是否相同；任一侧有事件处理器时一律视作不同。
    /// </summary>
    internal bool PlainElementFieldsEqual(ElementNode other)
    {
        // Handlers on either side make the nodes unequal outright; the stores are never compared.
        if (_handlers.HasValue || other._handlers.HasValue) return false;
        if (Class != other.Class || Style != other.Style) return false;
        NodeExtras? oldExtras = _extras, newExtras = other._extras;
        if (oldExtras is not null || newExtras is not null)
        {
            // Ref and ScrollController compare by identity, as in Diff. The binding delegates use
            // delegate equality, meaning the same method and target.
            if (!ReferenceEquals(oldExtras?.Ref, newExtras?.Ref) || !ReferenceEquals(oldExtras?.ScrollController, newExtras?.ScrollController)) return false;
            if (!Equals(oldExtras?.BindClass, newExtras?.BindClass) || !Equals(oldExtras?.BindStyle, newExtras?.BindStyle)) return false;
            if (!string.Equals(oldExtras?.Id, newExtras?.Id) || !string.Equals(oldExtras?.Scope, newExtras?.Scope)) return false;
            if ((oldExtras?.Role ?? Role.None) != (newExtras?.Role ?? Role.None) || !string.Equals(oldExtras?.AriaLabel, newExtras?.AriaLabel)) return false;
            if (oldExtras?.TabIndex != newExtras?.TabIndex || !AttributeMap.ContentEquals(oldExtras?.Attributes, newExtras?.Attributes)) return false;
        }
        // Children are compared last, only after all the cheaper field checks have passed.
        return NodeList.NullableEquals(_children, other._children);
    }

    /// <summary>几乎总是未设的内置属性的容器。</summary>
    private sealed class NodeExtras
    {
        /// <summary>
        /// These are plain public fields read directly by Diff and PlainElementFieldsEqual. A new
        /// field here must be added to both comparisons to take effect.
        /// </summary>
        public string? Id;
        public AttributeMap? Attributes;
        public Ref<Element>? Ref;
        public Role Role;
        public string? AriaLabel;
        public int? TabIndex;
        public string? Scope;
        public ScrollController? ScrollController;
        public Func<string>? BindClass;
        public Func<string>? BindStyle;
    }
}

/// <summary>Chaining helpers for element nodes.</summary>
public static class ElementNodeExtensions
{
    /// <summary>Sets (or, with null, removes) one attribute and returns the node, for chaining.</summary>
    public static T Set<T>(this T node, string name, string? value) where T : ElementNode
    {
        // This goes through the allocating Attributes property and, unlike MergeAttributes,
        // overwrites any existing value for the name.
        node.Attributes[name] = value;
        return node;
    }
}
