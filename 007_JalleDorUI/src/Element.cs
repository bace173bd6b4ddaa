using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using JalleDor.Css;
using JalleDor.Css.Values;
using JalleDor.Graphics;
using JalleDor.Platform;
using ScrollAxes = JalleDor.Layout.ScrollAxes;

namespace JalleDor.UI;

/// <summary>
/// 元素：一个 DOM 节点，承载标签、属性、类、风格与状态，组成文档树。<br />
/// Element: a DOM node carrying a tag, attributes, classes, style and state, organized into a document tree.
/// </summary>
public class Element
{
    private static readonly List<Element> s_noChildren = new(0);

    private static long s_nextId;
    /// <summary>
    /// Shared by all elements on all threads and keyed by the exact class text. The cached arrays
    /// are handed to many elements at once, so nothing may write into _classes.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string[]> s_classSplitCache
        = new(StringComparer.Ordinal);
    private const int MaxClassSplitCacheEntries = 2048;

    private const int MaxOverrides = 256;
    private const int MaxOverrideValueLength = 4096;
    private static readonly char[] s_forbiddenStyleChars = { ';', '{', '}' };
    private static readonly char[] s_structuralStyleChars = { '"', '\'', '(', ')', '[', ']', '\\', '/' };

    /// <summary>异步拖放开始的任务；未拖放时立即以 None 完成。<br />Task of async drag-and-drop start; completes immediately with None when not dragging.</summary>
    private static readonly Task<DragDropEffects> CompletedNone = Task.FromResult(DragDropEffects.None);

    private readonly string _tag;
    internal Element? _parent;
    internal int _index;         // 在父节点中的序号（含文本节点）
    internal int _elementIndex;  // 仅元素子节点的序号；无文本子节点时为 _index
    private string[] _classes = Array.Empty<string>();
    private string _classText = ""; // class 属性的原样文本（序列化 / ClassName）
    internal List<Element> _children = s_noChildren;
    private PseudoStates _states;
    private ElementDirtyFlags _dirty = ElementDirtyFlags.All;   // 新节点脏：首绘前全量处理
    private ElementDirtyFlags _descendantDirty = ElementDirtyFlags.None;
    /// <summary>
    /// Indices start valid because a new element has no children.
    /// </summary>
    private byte _elemFlags = 1; // _indicesValid；文本节点位
    private const byte ElemFlagIndicesValid = 1;
    private const byte ElemFlagIsTextNode = 2;
    private const byte ElemFlagHasTextChildren = 4;

    private bool _indicesValid
    {
        get => (_elemFlags & ElemFlagIndicesValid) != 0;
        set => _elemFlags = value ? (byte)(_elemFlags | ElemFlagIndicesValid) : (byte)(_elemFlags & ~ElemFlagIndicesValid);
    }

    private bool _hasTextChildren
    {
        get => (_elemFlags & ElemFlagHasTextChildren) != 0;
        set => _elemFlags = value ? (byte)(_elemFlags | ElemFlagHasTextChildren) : (byte)(_elemFlags & ~ElemFlagHasTextChildren);
    }

    internal UIRoot? _root;
    internal Component? _owner;
    internal long _syncStamp;   // 调和同步标记（现有节点复用判定）
    internal RenderBox? Render;

    // 低频字段（Id/Attributes/InlineStyle/覆盖层等）集中到惰性附属对象，减小每个元素的体积。
    private ElementRare? _rare;
    private ElementRare Rare => _rare ??= new ElementRare();
    internal ref HandlerStore HandlersRef => ref Rare.Handlers;
    internal BackgroundImageSet? BackgroundImages { get => _rare?.BackgroundImages; set { if (_rare != null || value != null) Rare.BackgroundImages = value; } }
    private sealed class ElementRare
    {
        public string? Id;
        public AttributeMap? Attributes;
        public string[]? Parts;
        public string? InlineStyle;
        public string? Scope;
        public List<KeyValuePair<string, string>>? StyleOverrides;
        public string? EffectiveStyle;
        public AttributeMap? AttributeOverrides;
        public List<Element>? ElementChildren; // 混合子节点（含文本节点）时的仅元素子列表
        public PseudoStates ForcedStates; // 内部强制状态（编辑禁用等，不写回源码）
        public Element? InvalidatedBy; // 本样式脏由哪个源点引起
        public string? InvalidatedByProperty; // 源点变化的属性名（无原因链时为 null）
        public Role Role;
        public string? AriaLabel;
        public int? TabIndex;
        public HandlerStore Handlers;
        public List<GestureRecognizer>? GestureRecognizers;
        public BackgroundImageSet? BackgroundImages;
        public ScrollController? Scroll;
        public bool ScrollFromNode; // true：复用外部控制器；false：本地创建
        public ITextInputClient? CustomTextInputClient;
        public ElementBindingObserver? Bindings; // 元素级绑定：「元素 + 属性名 + 响应单元」
    }

    /// <summary>创建指定标签的元素 / Create an element with the specified tag.</summary>
    public Element(string tag)
    {
        _tag = tag ?? throw new ArgumentNullException(nameof(tag));
        UniqueId = Interlocked.Increment(ref s_nextId);
        // The text-node flag comes from the runtime type, so IsTextNode is fixed for the object's
        // lifetime.
        if (this is TextNodeElement) _elemFlags |= ElemFlagIsTextNode;
    }

    #region 基本信息 / Basic Information
    /// <summary>标签名 / The tag name.</summary>
    public string Tag => _tag;

    /// <summary>出生序号（创建顺序的单调 ID，样式排序的树顺序判据）；不复用 / Creation sequence number (monotonic ID for cascade tree-order tiebreak); not reused.</summary>
    public long UniqueId { get; }

    /// <summary>id 属性 / The id attribute.</summary>
    public string? Id => _rare?.Id;

    /// <summary>类集合（只读） / The classes (read-only).</summary>
    public IReadOnlyList<string> Classes => _classes;

    /// <summary>class 属性的原样文本（保证序列化往返） / The raw text of the class attribute (for round-trip serialization).</summary>
    public string ClassName => _classText;

    /// <summary>是否包含指定的类（区分大小写） / Whether the specified class is present (case-sensitively).</summary>
    public bool HasClass(string name)
    {
        // Linear ordinal scan: "A" and "a" are different classes.
        foreach (var c in _classes)
            if (string.Equals(c, name, StringComparison.Ordinal)) return true;
        return false;
    }

    /// <summary>style 属性原始值 / The raw value of the style attribute.</summary>
    public string? InlineStyle => _rare?.StyleOverrides != null ? _rare.EffectiveStyle : _rare?.InlineStyle;

    /// <summary>范围名（作用域标记）；无作用域则为 null / Scope name (the scope marker); null when unscoped.</summary>
    public string? Scope => _rare?.Scope;

    /// <summary>显式属性（只读，不含 id/class/style）；框架决不自动写入 / Explicit attributes (read-only, excluding id/class/style); never automatically written by the framework.</summary>
    public IReadOnlyList<KeyValuePair<string, string>> Attributes
    {
        get
        {
            var rare = _rare;
            if (rare is null) return Array.Empty<KeyValuePair<string, string>>();
            if (rare.AttributeOverrides is null)
                return (IReadOnlyList<KeyValuePair<string, string>>?)rare.Attributes ?? Array.Empty<KeyValuePair<string, string>>();
            // With overlays present, a merged map is built on every read, so each call allocates.
            var merged = new AttributeMap(rare.Attributes);
            foreach (var kv in rare.AttributeOverrides) merged[kv.Key] = kv.Value;
            return merged;
        }
    }

    /// <summary>获取属性值：id/class/style/role/aria-label/tabindex 走原生存储（文本化），其余查显式属性集；作用域标记属性返回空串 / Get the attribute value: id/class/style/role/aria-label/tabindex use native storage (stringified), everything else consults the explicit attribute set; the scope marker attribute returns an empty string.</summary>
    public string? GetAttribute(string name)
    {
        var rare = _rare;
        if (rare is not null)
        {
            // Overlays shadow explicit attributes, which shadow the scope marker and native
            // fields. An explicit attribute named like a native one is therefore returned first.
            var v = rare.AttributeOverrides?[name] ?? rare.Attributes?[name];
            if (v != null) return v;
            if (rare.Scope != null && string.Equals(name, rare.Scope, StringComparison.Ordinal)) return "";
        }
        // Native names are matched in lowercase, so "ID" and "Id" also reach the id field.
        return GetReflectedAttribute(ToLowerAscii(name));
    }

    private static string ToLowerAscii(string name)
    {
        for (int i = 0; i < name.Length; i++)
        {
            char c = name[i];
            // Returns the same instance when there is no ASCII uppercase, so the common path does
            // not allocate.
            if (c is >= 'A' and <= 'Z') return name.ToLowerInvariant();
        }
        return name;
    }

    /// <summary>子类可反射公开的原生属性覆写点 / The override point for native attributes that subclasses may reflect publicly.</summary>
    protected virtual string? GetReflectedAttribute(string name) => name switch
    {
        "id" => _rare?.Id,
        "class" => _classes.Length > 0 ? _classText : null,
        "style" => _rare?.InlineStyle,
        "role" => _rare is { Role: not Role.None } r ? RoleNames.Get(r.Role) : null,
        "aria-label" => _rare?.AriaLabel,
        "tabindex" => _rare?.TabIndex is { } ti ? ti.ToString(CultureInfo.InvariantCulture) : null,
        _ => null,
    };
    #endregion

    #region 共享式样网关 / Style-sharing gateway

    /// <summary>
    /// 是否「朴素」元素：类型可共享式样（Element、TextElement、SvgElement 或未禁用的 ButtonElement），
    /// 且无 id、内联式样、覆层、作用域、属性、角色、aria-label 与 tabindex。
    /// </summary>
    internal bool IsPlainForStyleSharing
        => IsShareableElementType && (_rare is null || HasNoCssAttributes(_rare, allowScope: false));

    /// <summary>
    /// 是否可在 style 解析前运行：可共享类型且没有 id/内联式样/运行时覆盖，显式属性不超过 8 个且不含影响式样的名称。
    /// </summary>
    internal bool CanPreMatchShare
        => IsShareableElementType && (_rare is null || CanPreMatchShareRare(_rare));

    /// <summary>
    /// 提供共享式样候选键所需的显式属性（无则 null）、角色、aria-label 与 tabindex。
    /// </summary>
    internal void GetStyleSharingExtras(out IReadOnlyList<KeyValuePair<string, string>>? attributes,
        out int role, out string? ariaLabel, out int? tabIndex)
    {
        var rare = _rare;
        if (rare is null) { attributes = null; role = 0; ariaLabel = null; tabIndex = null; return; }
        var attrMap = rare.Attributes;
        // Empty and absent attribute maps both yield null, so they produce the same sharing key.
        attributes = attrMap is not null && attrMap.Count > 0 ? attrMap : null;
        role = (int)rare.Role;
        ariaLabel = rare.AriaLabel;
        tabIndex = rare.TabIndex;
    }

    /// <summary>
    /// These are exact type checks, so subclasses of Element, TextElement and SvgElement never
    /// share. Any ButtonElement, subclasses included, qualifies only while not disabled.
    /// </summary>
    private bool IsShareableElementType => GetType() == typeof(Element)
        || GetType() == typeof(TextElement)
        || GetType() == typeof(SvgElement)
        || (this is ButtonElement { IsDisabled: false });

    private static bool CanPreMatchShareRare(ElementRare r)
    {
        // Unlike IsPlainForStyleSharing, a scope, role, aria-label or tabindex does not block
        // pre-match sharing.
        if (r.Id != null || r.InlineStyle != null || r.StyleOverrides != null ||
            (r.AttributeOverrides != null && r.AttributeOverrides.Count > 0))
            return false;
        var attrMap = r.Attributes;
        if (attrMap is not null && attrMap.Count > 0)
        {
            // More than 8 explicit attributes, or any of the listed names compared
            // case-insensitively, rules out pre-match sharing.
            if (attrMap.Count > 8) return false;
            for (int i = 0; i < attrMap.Count; i++)
            {
                var n = attrMap[i].Key;
                if (string.Equals(n, "dir", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(n, "lang", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(n, "part", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(n, "style", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(n, "id", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(n, "class", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(n, "disabled", StringComparison.OrdinalIgnoreCase))
                    return false;
            }
        }
        return true;
    }

    private static bool HasNoCssAttributes(Element.ElementRare r, bool allowScope)
        => r.Id == null
            && r.InlineStyle == null
            && r.StyleOverrides == null
            && (allowScope || r.Scope == null)
            && (r.Attributes == null || r.Attributes.Count == 0)
            && (r.AttributeOverrides == null || r.AttributeOverrides.Count == 0)
            && r.Role == Role.None
            && r.AriaLabel == null
            && r.TabIndex == null;
    #endregion

    #region 命名部件 / Named parts

    /// <summary>part 属性分词结果（缓存；缓存在 part 属性变化时清零） / The split result of the part attribute (cached; the cache is cleared when the part attribute changes).</summary>
    public IReadOnlyList<string> Parts
    {
        get
        {
            var rare = _rare;
            if (rare is null) return Array.Empty<string>();
            if (rare.Parts is not null) return rare.Parts;
            var text = rare.Attributes?["part"];
            // The part list comes only from the explicit attribute set and is split once until
            // cleared. Whitespace-only text yields an empty list.
            rare.Parts = string.IsNullOrWhiteSpace(text) ? Array.Empty<string>() : new ClassValue(text!).Split();
            return rare.Parts;
        }
    }
    #endregion

    #region 树结构 / Tree Structure
    /// <summary>所属组件 / The owning component.</summary>
    public Component? Owner => _owner;

    /// <summary>所属根（null 表示未接入文档） / The owning root (null while not attached to a document).</summary>
    public UIRoot? Root => _root;

    /// <summary>元素是否已接入文档 / Whether the element is attached to a document.</summary>
    public bool IsAttached => _root is not null;

    /// <summary>是否文本节点 / Whether it is a text node.</summary>
    public bool IsTextNode => (_elemFlags & ElemFlagIsTextNode) != 0;

    /// <summary>父节点 / The parent node.</summary>
    public Element? Parent => _parent;

    /// <summary>子节点（只读） / The child nodes (read-only).</summary>
    public IReadOnlyList<Element> Children => _children;

    /// <summary>子节点数量 / The number of child nodes.</summary>
    public int ChildCount => _children.Count;

    /// <summary>首个子节点（无则 null） / The first child node (null if none).</summary>
    public Element? FirstChild => _children.Count > 0 ? _children[0] : null;

    /// <summary>末个子节点（无则 null） / The last child node (null if none).</summary>
    public Element? LastChild => _children.Count > 0 ? _children[^1] : null;

    /// <summary>在父节点子序列中的下标（含文本节点）；无父时 -1 / Its index within the parent's child sequence (including text nodes); -1 if there is no parent.</summary>
    public int IndexInParent
    {
        get { if (_parent is null) return -1; _parent.EnsureIndices(); return _index; }
    }

    /// <summary>前一个兄弟节点（含文本节点）；无则 null / The previous sibling node (including text nodes); null if none.</summary>
    public Element? PreviousSibling
    {
        get
        {
            var p = _parent;
            if (p is null) return null;
            p.EnsureIndices();
            return _index > 0 ? p._children[_index - 1] : null;
        }
    }

    /// <summary>下一个兄弟节点（含文本节点）；无则 null / The next sibling node (including text nodes); null if none.</summary>
    public Element? NextSibling
    {
        get
        {
            var p = _parent;
            if (p is null) return null;
            p.EnsureIndices();
            return _index + 1 < p._children.Count ? p._children[_index + 1] : null;
        }
    }

    /// <summary>前一个元素兄弟节点（结构性伪类 :first-child/:nth-child 服务，跳过文本节点）；无则 null / The previous element sibling node (serving structural pseudo-classes :first-child/:nth-child, skipping text nodes); null if none.</summary>
    public Element? PreviousElementSibling
    {
        get
        {
            var p = _parent;
            if (p is null) return null;
            p.EnsureIndices();
            // Only text nodes have a negative _elementIndex, so their element neighbours are found
            // by scanning the raw child list.
            if (_elementIndex < 0) return ScanElementSibling(-1);
            var e = p.ElementChildrenList;
            return _elementIndex > 0 ? e[_elementIndex - 1] : null;
        }
    }

    /// <summary>下一个元素兄弟节点（结构性伪类 :last-child/:nth-last-child 服务，跳过文本节点）；无则 null / The next element sibling node (serving structural pseudo-classes :last-child/:nth-last-child, skipping text nodes); null if none.</summary>
    public Element? NextElementSibling
    {
        get
        {
            var p = _parent;
            if (p is null) return null;
            p.EnsureIndices();
            if (_elementIndex < 0) return ScanElementSibling(+1);
            var e = p.ElementChildrenList;
            return _elementIndex + 1 < e.Count ? e[_elementIndex + 1] : null;
        }
    }

    private Element? ScanElementSibling(int step)
    {
        var list = _parent!._children;
        for (int i = _index + step; i >= 0 && i < list.Count; i += step)
            if (!list[i].IsTextNode) return list[i];
        return null;
    }

    /// <summary>结构性伪类 :first-child/:nth-child 专用：元素子节点中从 1 开始的序号（无父/文本节点返 0） / For :first-child/:nth-child: the 1-based position among element children (returns 0 without a parent or for a text node).</summary>
    public int GetChildIndex()
    {
        var p = _parent;
        if (p is null || IsTextNode) return 0;
        p.EnsureIndices();
        return _elementIndex + 1;
    }

    /// <summary>:last-child/:nth-last-child 专用：自末尾起从 1 开始的序号 / For :last-child/:nth-last-child: the 1-based position counted from the end.</summary>
    public int GetChildIndexFromEnd()
    {
        var p = _parent;
        if (p is null || IsTextNode) return 0;
        p.EnsureIndices();
        // Example: with three element children, the one at _elementIndex 1 returns 2. Text nodes
        // and parentless elements returned 0 above.
        return p.ElementChildrenList.Count - _elementIndex;
    }

    /// <summary>
    /// Valid only after EnsureIndices. With text children it reads the side list built there.
    /// </summary>
    private List<Element> ElementChildrenList => _hasTextChildren ? _rare!.ElementChildren!
        : _children; // 无文本子节点：整张表即仅元素列表
    /// <summary>仅元素子节点；无文本子节点时即 Children / The element-only child nodes; equal to Children when there are no text child nodes.</summary>
    public IReadOnlyList<Element> ElementChildren { get { EnsureIndices(); return ElementChildrenList; } }

    /// <summary>
    /// Sibling indices are rebuilt lazily after a structural change: O(children) once, then index
    /// queries are O(1) until the next change.
    /// </summary>
    private void EnsureIndices()
    {
        if (_indicesValid) return;
        var list = _children;
        bool mixed = false;
        for (int i = 0; i < list.Count; i++)
        {
            var c = list[i];
            // _index is always the raw position. _elementIndex starts equal to it, which is
            // already right when there are no text nodes; text nodes get -1.
            c._index = i;
            if (c.IsTextNode) { mixed = true; c._elementIndex = -1; }
            else c._elementIndex = i;
        }
        if (mixed)
        {
            var arr = Rare.ElementChildren;
            // The element-only list is cleared and reused across rebuilds rather than reallocated.
            if (arr is null) Rare.ElementChildren = arr = new List<Element>(list.Count); else arr.Clear();
            for (int i = 0; i < list.Count; i++)
                if (!list[i].IsTextNode) { list[i]._elementIndex = arr.Count; arr.Add(list[i]); }
            _hasTextChildren = true;
        }
        else if (_hasTextChildren)
        {
            // Once text children are gone, ElementChildrenList switches back to _children itself,
            // so the side list only needs emptying.
            _rare?.ElementChildren?.Clear();
            _hasTextChildren = false;
        }
        _indicesValid = true;
    }

    /// <summary>是否为空（:empty 判据）：无子元素，且文本子节点均为空文本 / Whether it is empty (the :empty criterion): no element children, and all text child nodes are empty.</summary>
    public virtual bool IsEmpty
    {
        get
        {
            var c = _children;
            for (int i = 0; i < c.Count; i++)
            {
                var n = c[i];
                // Any element child, or a text child with at least one character (whitespace
                // included), makes the element non-empty.
                if (!n.IsTextNode || ((TextNodeElement)n).Text.Length > 0) return false;
            }
            return true;
        }
    }

    /// <summary>本元素是否为 other 自身或其祖先 / Whether this element is other itself or one of its ancestors.</summary>
    public bool IsInclusiveAncestorOf(Element other)
    {
        for (var t = other; t is not null; t = t._parent)
            if (ReferenceEquals(t, this)) return true;
        return false;
    }

    /// <summary>子树文本内容：文本节点贡献其文本（不再深入），TextElement 贡献其 Content 后继续收集子节点 / The subtree's text content: a text node contributes its text (without descending further), a TextElement contributes its Content and collection continues with its children.</summary>
    public string TextContent
    {
        get
        {
            var sb = new StringBuilder();
            AppendText(this, sb);
            return sb.ToString();
        }
    }

    // 显式栈版文本收集：避免深树递归耗尽调用栈。
    private static void AppendText(Element root, StringBuilder sb)
    {
        var stack = new Stack<(Element Node, int ChildIndex)>();
        // A frame with child index -1 is a first visit that emits the node's own text. Later
        // frames resume at the given child.
        stack.Push((root, -1));
        while (stack.Count > 0)
        {
            var (node, childIndex) = stack.Pop();
            if (childIndex < 0)
            {
                if (node is TextNodeElement tn) { sb.Append(tn.Text); continue; }
                if (node is TextElement te && te.Content is { } txt) sb.Append(txt);
                childIndex = 0;
            }
            var children = node._children;
            if (childIndex >= children.Count) continue;
            // The resume frame sits under the child, so the child's whole subtree is emitted
            // before the next sibling, keeping document order. Example: div["a", span["b"], "c"]
            // gives "abc".
            stack.Push((node, childIndex + 1));
            stack.Push((children[childIndex], -1));
        }
    }
    #endregion

    #region 状态 / State
    /// <summary>当前伪类状态集合（选择器服务）：实时 DOM 状态（`_states`）与内部强制状态（`ForcedStates`）的并集 / The current set of pseudo-class states (for selector matching): the union of real DOM state (`_states`) and forced internal state (`ForcedStates`).</summary>
    public PseudoStates States => (_rare is { } r) ? (_states | r.ForcedStates) : _states;

    /// <summary>程序（内部）强制的状态：并入 `States` 供选择器匹配 / Program (internal)-forced states: merged into `States` for selector matching.</summary>
    public PseudoStates ForcedStates
    {
        get => _rare?.ForcedStates ?? default;
        // Both the comparison and the captured old value use the full union, so the notification
        // sees forced and real states together.
        set { if (ForcedStates == value) return; var old = States; Rare.ForcedStates = value; OnStatesChanged(old); }
    }

    /// <summary>仅实时 DOM 状态（不含强制状态） / Real DOM state only (not forced state).</summary>
    internal PseudoStates RealStates => _states;

    internal void SetState(PseudoStates state, bool on)
    {
        var v = on ? _states | state : _states & ~state;
        if (v == _states) return;
        // old includes forced states. Turning on a state that is already forced changes only
        // _states and raises no notification.
        var old = States;
        _states = v;
        if (old != States) OnStatesChanged(old); // 状态真正变化（被强制状态掩盖时不触发）
    }

    // 状态切换走细粒度失效——只有选择器关心的（状态, 元素）对才标脏。
    private void OnStatesChanged(PseudoStates old)
    {
        // A detached element has no root to say which selectors care, so it is always marked
        // style-dirty.
        if (_root is null || _root.PseudoStatesAffectStyle(this, old ^ States))
            MarkDirty(ElementDirtyFlags.Style);
        _root?.NotifyPseudoStatesChanged(this, old);
    }

    /// <summary>是否禁用 / Whether the element is disabled.</summary>
    public bool IsDisabled => (_states & PseudoStates.Disabled) != 0;

    /// <summary>此元素类型能否进入禁用态：默认 false；交互控件元素覆写 / Whether this element type can enter the disabled state: false by default; interactive control elements override it.</summary>
    public virtual bool CanBeDisabled => false;

    /// <summary>开始一次拖放：返回可 await 的会话句柄；未接入文档时立即以 None 完成。须在 UI 线程发起 / Start a drag-and-drop: returns an awaitable session handle; completes immediately with None when not attached to a document. Must be initiated on the UI thread.</summary>
    public Task<DragDropEffects> StartDragAsync(DataTransfer data,
        DragDropEffects allowedEffects = DragDropEffects.Copy)
    {
        // data is checked even when the element is detached.
        if (data is null) throw new ArgumentNullException(nameof(data));
        return _root is { } root ? root.Input.StartDrag(this, data, allowedEffects) : CompletedNone;
    }

    /// <summary>显式可访问角色（未设置为 Role.None） / The explicit accessibility role (Role.None when unset).</summary>
    public Role Role => _rare?.Role ?? Role.None;
    public string? AriaLabel => _rare?.AriaLabel;
    /// <summary>未设置时为 null / null when unset.</summary>
    public int? TabIndex => _rare?.TabIndex;

    /// <summary>是否具有天生默认可聚焦类型（控件、Link、可获焦 SVG）。/ Whether the element is inherently focusable by default (controls, links, and focusable SVG content).</summary>
    public virtual bool IsFocusableByDefault => false;

    /// <summary>自身或任一祖先是否带 inert 属性 / Whether this element or any ancestor carries the inert attribute.</summary>
    public bool IsInert
    {
        get
        {
            // Each step does a full GetAttribute lookup, so IsInert and IsFocusable cost O(depth).
            for (var e = this; e is not null; e = e.Parent)
                if (e.GetAttribute("inert") is not null) return true;
            return false;
        }
    }

    /// <summary>可聚焦：连到根、未禁用、非文本节点、未处于 inert 子树，且显式带 tabindex 或天生属于可聚焦类型 / Focusable: connected to the root, not disabled, not a text node, not inside an inert subtree, and either explicitly has tabindex or inherently belongs to a focusable type.</summary>
    public bool IsFocusable => _root is not null && !IsDisabled && !IsTextNode && !IsInert &&
                               (TabIndex is not null || IsFocusableByDefault);

    /// <summary>可聚焦且其 tabindex≥0（未设置视为 0） / Focusable and its tabindex≥0 (unset counts as 0).</summary>
    public bool IsTabStop => IsFocusable && (TabIndex ?? 0) >= 0;
    public bool IsFocused => _root is not null && ReferenceEquals(_root.FocusManager.FocusedElement, this);

    /// <summary>以程序方式赋焦 / Give focus programmatically.</summary>
    public bool Focus()
        => _root is not null && _root.FocusManager.Focus(this, FocusOrigin.Programmatic);

    /// <summary>赋焦（完整选项） / Give focus (complete options).</summary>
    public bool Focus(FocusOptions options)
        => _root is not null && _root.FocusManager.Focus(this, options);

    /// <summary>失焦（若本元素持焦） / Remove focus (if this element holds it).</summary>
    public void Blur()
    {
        if (IsFocused) _root!.FocusManager.ClearFocus();
    }

    /// <summary>是否实际渲染：未接入文档为 false；非本框架管线的根恒 true；否则自身（文本节点从父节点起）到祖先链上任一节点无计算式样或为 display:none 即 false / Whether it is actually rendered: false when detached; always true for roots not using this framework's pipeline; otherwise false if any node from itself (from the parent for text nodes) up the ancestor chain has no computed style or is display:none.</summary>
    public bool IsRendered
    {
        get
        {
            var root = _root;
            if (root is null) return false;
            if (root.Pipeline is not RenderPipeline) return true;
            for (var e = IsTextNode ? _parent : this; e is not null; e = e._parent)
                if (e.Render?.Style is not { } s || s.Display == CssDisplay.None) return false;
            return true;
        }
    }

    /// <summary>是否可见：已渲染且（文本节点取父节点的）visibility 为 visible / Whether it is visible: rendered, and its visibility (the parent's for text nodes) is visible.</summary>
    public bool IsVisible
    {
        get
        {
            if (!IsRendered) return false;
            var e = IsTextNode ? _parent : this;
            var style = e?.Render?.Style;
            return style is null || style.Visibility == CssVisibility.Visible;
        }
    }

    // ---- 指针捕获（DOM 语义：一次按下锁定目标 / Pointer capture (DOM semantics: a single press locks the target)） ----

    /// <summary>将该 pointerId 绑定到本元素（之后的 move/up 直接投递本元素） / Bind this pointerId to this element (subsequent move/up are delivered directly to it).</summary>
    public void SetPointerCapture(long pointerId) => _root?.Input.SetCapture(pointerId, this);

    /// <summary>释放该 pointerId 的捕获（若本元素持有） / Release the capture of this pointerId (if this element holds it).</summary>
    public void ReleasePointerCapture(long pointerId) => _root?.Input.ReleaseCapture(pointerId, this);

    /// <summary>此 pointerId 的捕获目标是否本元素 / Whether the capture target of this pointerId is this element.</summary>
    public bool HasPointerCapture(long pointerId) => _root is not null && ReferenceEquals(_root.Input.GetCapture(pointerId), this);
    #endregion

    #region 语义手势识别器 / Semantic gesture recognizers

    /// <summary>语义手势识别器只读列表（初始为空） / The read-only list of semantic gesture recognizers (empty initially).</summary>
    public IReadOnlyList<GestureRecognizer> GestureRecognizers => (IReadOnlyList<GestureRecognizer>?)_rare?.GestureRecognizers ?? Array.Empty<GestureRecognizer>();

    /// <summary>附加识别器；识别器一次只能属于一个元素 / Attach a recognizer; a recognizer can belong to only one element at a time.</summary>
    public void AddGestureRecognizer(GestureRecognizer recognizer)
    {
        if (recognizer is null) throw new ArgumentNullException(nameof(recognizer));
        var owner = recognizer.Target;
        if (owner is not null && !ReferenceEquals(owner, this))
            throw new InvalidOperationException("识别器已属于另一个元素。");
        var list = Rare.GestureRecognizers ??= new List<GestureRecognizer>();
        // Adding the same recognizer twice is a no-op.
        if (list.Contains(recognizer)) return;
        recognizer.Target = this;
        list.Add(recognizer);
    }

    /// <summary>移除识别器（存在返回 true；并清除它的 Target） / Remove a recognizer (returns true if it existed; also clears its Target).</summary>
    public bool RemoveGestureRecognizer(GestureRecognizer recognizer)
    {
        if (recognizer is null) throw new ArgumentNullException(nameof(recognizer));
        var list = _rare?.GestureRecognizers;
        if (list is null || !list.Remove(recognizer)) return false;
        // Target is cleared only while it still points here.
        if (ReferenceEquals(recognizer.Target, this)) recognizer.Target = null;
        return true;
    }

    /// <summary>移除全部识别器 / Remove all recognizers.</summary>
    public void ClearGestureRecognizers()
    {
        var list = _rare?.GestureRecognizers;
        if (list is null) return;
        foreach (var r in list) if (ReferenceEquals(r.Target, this)) r.Target = null;
        list.Clear();
    }
    #endregion

    #region 几何（布局后有效；指针命中与渲染边界）/ Geometry (valid after layout; pointer hit and render boundary)
    /// <summary>渲染盒的计算式样（未渲染时 null） / The computed style of the render box (null when not rendered).</summary>
    public ComputedStyle? ComputedStyle => Render?.Style;

    /// <summary>最近一次布局算出的坐标与尺寸。 / The coordinates and size computed by the most recent layout.</summary>
    public Rect BoundingRect { get; internal set; }
    public Rect GetBoundingRect() => BoundingRect;

    /// <summary>几何边界：经 transform 变换后的渲染盒包围盒；非本框架管线或无渲染盒时为 <see cref="BoundingRect"/> / Geometry boundary: the render box's bounding box after transformation; <see cref="BoundingRect"/> when not using this framework's pipeline or when there is no render box.</summary>
    public Rect GetBoundingClientRect()
        => _root?.Pipeline is RenderPipeline { } pipe && Render is not null
            ? pipe.GetTransformedBounds(this) : BoundingRect;

    /// <summary>元素快照：元素渲染盒渲染到位图；未接入文档返 null。须在 UI 线程调用 / Element snapshot: the element's render box rendered to a bitmap; returns null when not attached. Must be called on the UI thread.</summary>
    public Bitmap? CaptureSnapshot(float? scale = null) => _root?.CaptureElementSnapshot(this, scale);

    /// <summary>元素子树快照：<paramref name="clear"/> 为底色，<paramref name="exclude"/> 排除的子孙子树不绘制；未接入文档返 null /
    /// Element subtree snapshot: <paramref name="clear"/> is the background colour, descendant subtrees in <paramref name="exclude"/> are not painted; returns null when not attached.</summary>
    public Bitmap? CaptureSubtreeSnapshot(float? scale = null, Color? clear = null,
        IReadOnlySet<Element>? exclude = null)
        => _root?.CaptureSubtreeSnapshot(this, scale, clear, exclude);

    /// <summary>渲染裁剪矩形：以视口为初值，与祖先 overflow 非 visible 的容器的滚动视口（经变换）逐级求交；非本框架管线时为 Rect.Empty /
    /// The render clipping rect: starting from the viewport, intersected level by level with the (transformed) scroll viewports of ancestor containers whose overflow is not visible; Rect.Empty when not using this framework's pipeline.</summary>
    public Rect GetClippingRect()
    {
        if (_root?.Pipeline is not RenderPipeline pipe) return Rect.Empty;
        var vp = pipe.Viewport;
        var r = new Rect(0, 0, vp.Width, vp.Height);
        // 绝对定位跳过 position:static 祖先，直接裁到包含块
        var anc = IsTextNode ? _parent : this;
        // The guard caps the upward walk at 100,000 steps.
        int guard = 0;
        while (anc is not null && guard++ < 100_000)
        {
            var s = anc.Render?.Style;
            // The walk stops at a fixed-position node or one without a computed style, so
            // containers above it do not clip.
            if (s is null || s.Position == CssPosition.Fixed) break;
            var next = anc._parent;
            if (s.Position == CssPosition.Absolute)
                while (next is not null && next._parent is not null)
                {
                    var ns = next.Render?.Style;
                    if (ns is not null && ns.Position != CssPosition.Static) break;
                    next = next._parent;
                }
            // The top-level node never clips; the starting viewport rectangle already stands for
            // it.
            if (next is null || next._parent is null) break; // 到达根 / reached the root
            if (next.Render is { HasBox: true } box && box.Style is { Display: var d }
                && d != CssDisplay.None
                && (box.Style.OverflowX != CssOverflow.Visible
                    || box.Style.OverflowY != CssOverflow.Visible))
                r = Intersect(r, pipe.ScrollViewportRect(next).TransformBounds(pipe.GetElementTransform(next)));
            anc = next;
        }
        return r;
    }

    private static Rect Intersect(Rect a, Rect b)
    {
        float l = Math.Max(a.Left, b.Left), t = Math.Max(a.Top, b.Top);
        float r = Math.Min(a.Right, b.Right), bo = Math.Min(a.Bottom, b.Bottom);
        // Disjoint rects give a zero-size rect at the overlap corner, never an inverted one.
        // Example: (0,0,100,100) and (150,0,50,50) give (150,0,0,0).
        return r <= l || bo <= t ? new Rect(l, t, 0, 0) : Rect.FromLTRB(l, t, r, bo);
    }
    #endregion

    #region 文档顺序（DOM compareDocumentPosition）/ Document order (DOM compareDocumentPosition)

    /// <summary>other 相对本节点的位置位图（DOM Node.compareDocumentPosition）。
    /// 祖先链逐级比兄弟下标——查询期 O(depth) / The position bitmap of other relative to this node (DOM Node.compareDocumentPosition).
    /// Ancestor chains are compared level by level by sibling index—O(depth) at query time.</summary>
    public DocumentPosition CompareDocumentPosition(Element other)
    {
        if (other is null) throw new ArgumentNullException(nameof(other));
        if (ReferenceEquals(this, other)) return DocumentPosition.None;
        // 沿父链收祖先链（自底向上）
        var a = new List<Element>();
        var b = new List<Element>();
        // Both chains run from the node itself up to its top ancestor, so a[^1] and b[^1] are the
        // tree tops.
        for (var e = this; e is not null; e = e._parent) a.Add(e);
        for (var e = other; e is not null; e = e._parent) b.Add(e);
        // Different tops mean different trees. Ordering by the tops' UniqueId gives an answer that
        // stays the same while both trees remain apart.
        if (!ReferenceEquals(a[^1], b[^1]))
            // 独立子树（无共同祖先）：按构造顺序给稳定伪序 / Independent subtrees (no common ancestors): give a stable pseudo-order by construction order
            return DocumentPosition.Disconnected | (a[^1].UniqueId < b[^1].UniqueId
                ? DocumentPosition.Following : DocumentPosition.Preceding);
        int i = a.Count - 1, j = b.Count - 1;
        // Strips the shared upper part. Afterwards a[i] and b[j] are distinct children of the
        // nearest common ancestor, or one index is -1 when one node contains the other.
        while (i >= 0 && j >= 0 && ReferenceEquals(a[i], b[j])) { i--; j--; }
        if (j < 0) return DocumentPosition.Preceding | DocumentPosition.Contains;   // other 是本祖先
        if (i < 0) return DocumentPosition.Following | DocumentPosition.ContainedBy; // 本是 other 祖先
        // 最近共同祖先处比下标：other 祖先所在分支序更后 ⇒ other 在本元素之后
        return b[j].IndexInParent >= a[i].IndexInParent ? DocumentPosition.Following : DocumentPosition.Preceding;
    }

    /// <summary>文档顺序比较：
    /// <c>&lt;0</c> a 在前、<c>0</c> 同一节点、<c>&gt;0</c> a 在后 / The document-order comparison:
    /// <c>&lt;0</c> means a is first, <c>0</c> the same node, <c>&gt;0</c> means a is after.</summary>
    public static int CompareTreeOrder(Element a, Element b)
    {
        if (a is null) throw new ArgumentNullException(nameof(a));
        if (b is null) throw new ArgumentNullException(nameof(b));
        if (ReferenceEquals(a, b)) return 0;
        // Following means b comes after a, so a sorts first. Every other result, including
        // Preceding, Contains and a disconnected Preceding, yields 1.
        return a.CompareDocumentPosition(b).HasFlag(DocumentPosition.Following) ? -1 : 1;
    }
    #endregion

    #region 滚动 / Scrolling
    // 滚动控制器存于附属对象；仅持有控制器的节点携带
    internal ScrollController? _scroll
    {
        get => _rare?.Scroll;
        // Assigning null when there is no rare data allocates nothing.
        set { if (_rare != null || value != null) Rare.Scroll = value; }
    }

    private bool _scrollFromNode // true：复用外部控制器；false：本地创建；rare 缺席即默认
    {
        get => _rare?.ScrollFromNode == true;
        set { if (_rare != null || value) Rare.ScrollFromNode = value; }
    }

    /// <summary>滚动控制器（程序化滚动；未持有则按需懒建）/ The scroll controller (programmatic scrolling; lazily created on demand if not held).</summary>
    public ScrollController ScrollController
    {
        get
        {
            // The first read allocates and attaches a local controller.
            if (_scroll is null)
            {
                _scroll = new ScrollController();
                _scroll.Attach(this);
            }
            return _scroll;
        }
    }

    /// <summary>最近的滚动容器控制器（顶层节点视为滚动容器）；未接入文档时为 null / The nearest scrolling container's controller (the top-level node counts as one); null when not attached.</summary>
    public ScrollController? GetScrollContainer()
    {
        if (_root is null) return null;
        // The search starts at the parent, so an element is never its own container and a
        // top-level element gets null. Returning a controller may create one.
        for (var a = _parent; a is not null; a = a._parent)
            if (a._parent is null || RenderPipeline.ScrollAxes(a) != ScrollAxes.None)
                return a.ScrollController;
        return null;
    }
    #endregion

    #region 文本输入 / Text Input
    /// <summary>自定义文本输入客户端（IME 等文本输入的目标）；变更时通知输入管理 / The custom text input client (the target of IME and other text input); the input manager is notified on change.</summary>
    public ITextInputClient? CustomTextInputClient
    {
        get => _rare?.CustomTextInputClient;
        set
        {
            if (ReferenceEquals(_rare?.CustomTextInputClient, value)) return;
            if (_rare != null || value != null) Rare.CustomTextInputClient = value;
            _root?.Input.OnCustomTextInputClientChanged(this);
        }
    }

    /// <summary>ITextInputClient 状态变更通知 / The ITextInputClient state-change notification.</summary>
    public void NotifyTextInputStateChanged() => _root?.Input.NotifyCustomTextInputStateChanged(this);

    /// <summary>重置合成状态 / Reset the composition state.</summary>
    public void ResetTextInputComposition() => _root?.Input.ResetCustomTextInputComposition(this);

    /// <summary>调和/克隆路径专用：把控制器挂到本节点（替换已有控制器时拷贝其状态）；
    /// controller=null 表示回到隐式控制器 / Used only for the reconciliation/clone path: attach the controller to this node (copying state when replacing an existing controller); controller=null means reverting to the implicit controller.</summary>
    internal void SetScrollController(ScrollController? controller)
    {
        // A null controller only matters while an external controller is in use. The new local
        // controller takes over its full state, offsets included.
        if (controller is null)
        {
            if (!_scrollFromNode) return;
            _scrollFromNode = false;
            var old = _scroll;
            if (old is null) return;
            var fresh = new ScrollController(); fresh.Attach(this);
            CopyScrollState(old, fresh);
            old.Detach();
            _scroll = fresh;
            return;
        }
        _scrollFromNode = true;
        if (ReferenceEquals(_scroll, controller)) return;
        var prev = _scroll;
        // This is read before Attach, so it describes the controller as handed in. A controller
        // that was never attached and has no explicit offset inherits the previous offsets as well
        // as the geometry.
        bool virginTarget = !controller._everAttached && !controller._explicitOffset;
        controller.Attach(this);
        if (prev is not null)
        {
            if (virginTarget) CopyScrollState(prev, controller);
            else
            {
                // 有意复用的控制器保留声明偏移，只接收几何并钳制到边界
                // An intentionally reused controller keeps its declared offset; it only takes the geometry and is clamped to the bounds.
                CopyGeometryState(prev, controller);
                // Axis 0 is x and 1 is y. Clamping keeps a declared offset inside the range of the
                // geometry just copied.
                controller._x = controller.Clamp(controller._x, 0);
                controller._y = controller.Clamp(controller._y, 1);
            }
            prev.Detach();
        }
        else { controller._appliedX = controller._appliedY = 0; controller._hasMetrics = false; }
        _scroll = controller;
        controller.Manager?.OffsetChanged(controller); // 新偏移驱动下一次重排
    }

    private static void CopyScrollState(ScrollController from, ScrollController to)
    {
        to._x = from._x; to._y = from._y;
        to._reportedX = from._reportedX; to._reportedY = from._reportedY;
        CopyGeometryState(from, to);
    }

    private static void CopyGeometryState(ScrollController from, ScrollController to)
    {
        to._appliedX = from._appliedX; to._appliedY = from._appliedY;
        to._viewportW = from._viewportW; to._viewportH = from._viewportH;
        to._contentW = from._contentW; to._contentH = from._contentH;
        to._hasMetrics = from._hasMetrics;
    }

    /// <summary>外部控制器脱离时：换上新的本地控制器（继承几何状态）并标脏重绘 / When the external controller detaches: switch to a new local controller (inheriting the geometry state) and mark dirty for repaint.</summary>
    internal void DetachScrollController(ScrollController controller)
    {
        if (!ReferenceEquals(_scroll, controller)) return;
        _scrollFromNode = false;
        var fresh = new ScrollController();
        fresh.Attach(this);
        // Only geometry carries over here; the detached controller's declared offsets are not
        // copied into the fresh one.
        CopyGeometryState(controller, fresh);
        _scroll = fresh;
        fresh.Manager?.OffsetChanged(fresh);
        MarkDirty(ElementDirtyFlags.Paint);
    }
    #endregion

    #region 内联式样覆层 / Inline Style Overlay
    /// <summary>写入单属性内联覆层并失效；值为 null/空白表示移除 / Write a single-property inline overlay and invalidate; a value of null/whitespace means remove.</summary>
    public void SetStyleOverride(string property, string? value)
    {
        ValidateOverrideName(property, nameof(property));
        // Whitespace-only values take the removal path, so "  " clears an override instead of
        // storing it.
        if (value is not null && value.Trim().Length == 0) value = null; // 空白视为移除
        if (value is not null)
        {
            if (value.Length > MaxOverrideValueLength)
                throw new ArgumentException("样式值过长。", nameof(value));
            // This check runs before the pair scan, so a semicolon or brace is rejected even
            // inside quotes or brackets.
            if (value.IndexOfAny(s_forbiddenStyleChars) >= 0) // 拼接内联文本必须防注入
                throw new ArgumentException("样式值不能包含 ; { }。", nameof(value));
            if (!IsSelfContainedValue(value)) // 不配对的引号/括号也会让分号逃逸拼接
                throw new ArgumentException("样式值的引号或括号不配对，或含有注释。", nameof(value));
        }
        var list = _rare?.StyleOverrides;
        int idx = -1;
        if (list != null)
            for (int i = 0; i < list.Count; i++)
                if (string.Equals(list[i].Key, property, StringComparison.Ordinal)) { idx = i; break; }
        if (value is null)
        {
            if (idx < 0) return;
            list!.RemoveAt(idx);
            if (list!.Count == 0) _rare!.StyleOverrides = null;
        }
        else
        {
            if (idx >= 0 && string.Equals(list![idx].Value, value, StringComparison.Ordinal)) return; // 不变化不标脏
            list ??= Rare.StyleOverrides = new List<KeyValuePair<string, string>>();
            // The 256-entry cap applies only when adding a new property. Replacing an existing one
            // still works when the list is full.
            if (list.Count >= MaxOverrides && idx < 0)
                throw new InvalidOperationException("运行时样式覆盖过多。");
            var kvp = new KeyValuePair<string, string>(property, value);
            if (idx >= 0) list[idx] = kvp; else list.Add(kvp);
        }
        // EffectiveStyle is rebuilt from the whole list on every change and dropped with the last
        // override, after which InlineStyle returns the raw text.
        _rare!.EffectiveStyle = _rare.StyleOverrides is null ? null : ComposeStyle();
        MarkDirty(ElementDirtyFlags.Style, "style"); // 任何覆层变化都必须重算式样
        _root?.NotifyInlineStyleChanged(this);
    }

    /// <summary>读取单属性内联覆层，未覆盖返回 null / Read the single-property inline overlay, returning null if not overridden.</summary>
    public string? GetStyleOverride(string property)
    {
        var list = _rare?.StyleOverrides;
        // A null property returns null here instead of throwing.
        if (list is null || property is null) return null;
        foreach (var kv in list)
            if (string.Equals(kv.Key, property, StringComparison.Ordinal)) return kv.Value;
        return null;
    }

    /// <summary>清除全部内联覆层并失效 / Clear all inline overlays and invalidate.</summary>
    public void ClearStyleOverrides()
    {
        if (_rare?.StyleOverrides is null) return;
        _rare.StyleOverrides = null;
        _rare.EffectiveStyle = null;
        MarkDirty(ElementDirtyFlags.Style, "style");
        _root?.NotifyInlineStyleChanged(this);
    }

    /// <summary>写入属性覆层并在有效值变化时失效（值为 null 表示移除该覆层） / Write an attribute overlay and invalidate when the effective value changes (a value of null removes the overlay).</summary>
    public void SetAttributeOverride(string name, string? value)
    {
        ValidateOverrideName(name, nameof(name));
        if (value != null && value.Length > MaxOverrideValueLength)
            throw new ArgumentException("属性值过长。", nameof(value));
        // The effective value is captured first, so invalidation fires only when GetAttribute
        // actually changes. An overlay equal to the explicit value marks nothing.
        var before = GetAttribute(name);
        var map = _rare?.AttributeOverrides;
        if (value is null)
        {
            if (map is null || !map.Contains(name)) return;
            map[name] = null;
            if (map.Count == 0) _rare!.AttributeOverrides = null;
        }
        else
        {
            if (map != null && string.Equals(map[name], value, StringComparison.Ordinal)) return;
            map ??= Rare.AttributeOverrides = new AttributeMap();
            if (map.Count >= MaxOverrides && !map.Contains(name))
                throw new InvalidOperationException("运行时属性覆盖过多。");
            map[name] = value;
        }
        if (!string.Equals(before, GetAttribute(name), StringComparison.Ordinal))
            AttributeChanged(name, before);
    }

    /// <summary>仅读取属性覆层原值；注意不等于 <see cref="GetAttribute"/> 的有效值 / Read only the raw value of the attribute overlay; note this is not equal to the effective value from <see cref="GetAttribute"/>.</summary>
    public string? GetAttributeOverride(string name) => name is null ? null : _rare?.AttributeOverrides?[name];

    // 配对扫描：引号、括号不配对，悬挂反斜线或注释起始都会让值逃逸属性边界 /
    // Pair-matching scan: unpaired quotes or brackets, a dangling backslash or a comment start would let the value escape the property boundary.
    private static bool IsSelfContainedValue(string v)
    {
        // Values with no quotes, brackets, backslashes or slashes cannot break out of the
        // declaration, so the pair scan is skipped; "10px" or "red" return here.
        if (v.IndexOfAny(s_structuralStyleChars) < 0) return true; // 无字符串/括号/反斜线的常见值快速通道
        var stack = new Stack<char>();
        char quote = '\0';
        for (int i = 0; i < v.Length; i++)
        {
            char ch = v[i];
            // Inside a string, brackets are ignored and a backslash skips the next character. An
            // escape at the very end leaves the quote open, so the final check fails.
            if (quote != '\0')
            {
                if (ch == '\\') i++;
                else if (ch == quote) quote = '\0';
                else if (ch is '\n' or '\f' or '\r') return false; // CSS 字符串不可含字面换行
                continue;
            }
            switch (ch)
            {
                case '\\':
                    if (++i >= v.Length) return false; // 悬挂反斜线
                    break;
                case '"': case '\'': quote = ch; break;
                case '(': stack.Push(')'); break;
                case '[': stack.Push(']'); break;
                case ')': case ']':
                    if (stack.Count == 0 || stack.Pop() != ch) return false;
                    break;
                case '/': if (i + 1 < v.Length && v[i + 1] == '*') return false; break;
            }
        }
        // Every string and bracket must be closed. "rgb(1, 2, 3)" passes; "\"abc" and "(a]" fail.
        return quote == '\0' && stack.Count == 0;
    }

    private static void ValidateOverrideName(string name, string paramName)
    {
        if (name is null) throw new ArgumentNullException(paramName);
        // Names must be 1 to 256 characters of ASCII letters, digits, '-' or '_'. Anything else,
        // including spaces and colons, throws.
        if (name.Length == 0 || name.Length > MaxOverrides) throw new ArgumentException("名称为空或过长。", paramName);
        foreach (var ch in name)
            if (!(ch is >= 'a' and <= 'z' or >= 'A' and <= 'Z' or >= '0' and <= '9' or '-' or '_'))
                throw new ArgumentException("名称只能包含字母、数字、- 与 _：" + name, paramName);
    }

    // 整段重组：内联体（补分号）+ 各覆层属性
    private string ComposeStyle()
    {
        var sb = new System.Text.StringBuilder();
        var rare = _rare!;
        var inline = rare.InlineStyle;
        if (!string.IsNullOrWhiteSpace(inline))
        {
            // Trailing whitespace is trimmed and a semicolon is added only if missing. Example:
            // inline "color: red" plus override width=10px gives "color: red; width: 10px;".
            sb.Append(inline.TrimEnd());
            if (sb[^1] != ';') sb.Append(';');
        }
        // Overrides follow the inline text in insertion order, so for a property set in both, the
        // override comes later.
        foreach (var kv in rare.StyleOverrides!)
            sb.Append(sb.Length > 0 ? " " : "").Append(kv.Key).Append(": ").Append(kv.Value).Append(';');
        return sb.ToString();
    }

    #endregion

    #region 脏标记 / Dirty Flags
    public ElementDirtyFlags DirtyFlags => _dirty;
    public ElementDirtyFlags DescendantDirtyFlags => _descendantDirty;

    // 诊断链起点元素与属性名（无链时 null）
    internal Element? InvalidatedBy => _rare?.InvalidatedBy;
    internal string? InvalidatedByProperty => _rare?.InvalidatedByProperty;

    // 不仅置自身脏，还沿父链蔓延描述脏标记，供增量重排决策用
    public void MarkDirty(ElementDirtyFlags flags) => MarkDirty(flags, this, null);

    /// <summary>携带引起失效的属性名标脏 / Mark dirty, carrying the name of the property that caused the invalidation.</summary>
    internal void MarkDirty(ElementDirtyFlags flags, string? property) => MarkDirty(flags, this, property);

    // 跟踪失效原因时，整条祖先链都记下源元素与属性名；否则遇到已脏的祖先即停止蔓延
    private void MarkDirty(ElementDirtyFlags flags, Element source, string? property)
    {
        if (flags == ElementDirtyFlags.None) return; // 空标脏不污染祖先
        _dirty |= flags;
        var root = _root;
        // With cause tracking on, every ancestor is overwritten with the newest source and
        // property, so this walk cannot stop at an already-dirty ancestor.
        if (root is not null && root.TrackInvalidation)
        {
            var mine = Rare;
            mine.InvalidatedBy = source;
            mine.InvalidatedByProperty = property;
            for (var a = _parent; a is not null; a = a._parent)
            {
                var r = a.Rare;
                r.InvalidatedBy = source;
                r.InvalidatedByProperty = property;
                a._descendantDirty |= flags;
            }
        }
        else
        {
            for (var a = _parent; a is not null; a = a._parent)
            {
                // Stopping here relies on every ancestor above a node already carrying the flags
                // that node carries in its descendant flags.
                if ((a._descendantDirty & flags) == flags) break;
                a._descendantDirty |= flags;
            }
        }
        _root?.OnElementDirty();
    }

    /// <summary>布局期间标脏：仅做脏蔓延，不唤醒渲染周期 / Mark dirty during layout: only does dirty propagation, without waking the render cycle.</summary>
    internal void MarkDirtyQuiet(ElementDirtyFlags flags)
    {
        // Same propagation as the untracked path of MarkDirty, but no cause is recorded and
        // OnElementDirty is not called.
        if (flags == ElementDirtyFlags.None) return;
        _dirty |= flags;
        Element? a = _parent;
        while (a is not null)
        {
            if ((a._descendantDirty & flags) == flags) break;
            a._descendantDirty |= flags;
            a = a._parent;
        }
    }

    public void ClearDirty(ElementDirtyFlags flags, bool includeDescendantFlags = true)
    {
        _dirty &= ~flags;
        if (includeDescendantFlags) _descendantDirty &= ~flags;
        // The recorded cause is kept until neither this element nor any descendant has style or
        // layout dirt left, so a partial clear keeps the diagnostic chain.
        if (_rare is { InvalidatedBy: not null } && (flags & (ElementDirtyFlags.Style | ElementDirtyFlags.Layout)) != 0
            && ((_dirty | _descendantDirty) & (ElementDirtyFlags.Style | ElementDirtyFlags.Layout)) == 0)
        { _rare.InvalidatedBy = null; _rare.InvalidatedByProperty = null; } // 原因已消费，归位 null
    }
    #endregion

    #region 属性变更 / Attribute Modification
    internal void SetId(string? id)
    {
        var old = _rare?.Id;
        if (string.Equals(old, id, StringComparison.Ordinal)) return;
        Rare.Id = id;
        MarkDirty(ElementDirtyFlags.Style, "id");
        _root?.NotifyIdChanged(this, old);
    }

    internal void SetClasses(ClassValue value)
    {
        var text = value.Text;
        // Compared as raw text, so "a b" and "a  b" count as a change even though they split the
        // same.
        if (string.Equals(_classText, text, StringComparison.Ordinal)) return;
        _classText = text;
        _classes = text.Length == 0 ? Array.Empty<string>()
            : s_classSplitCache.TryGetValue(text, out var cached) ? cached
            : CacheClassSplit(text, value);
        MarkDirty(ElementDirtyFlags.Style, "class");
        _root?.NotifyClassesChanged(this);
    }

    // 拆分缓存：仅限制条目数，热循环下高动态类集不能无限长驻。
    private string[] CacheClassSplit(string text, ClassValue value)
    {
        var split = value.Split();
        // Once 2048 texts are cached, new texts are split on every call and not stored. Existing
        // entries are never evicted.
        if (s_classSplitCache.Count < MaxClassSplitCacheEntries)
            s_classSplitCache.TryAdd(text, split);
        return split;
    }

    internal void SetInlineStyle(string? text)
    {
        if (string.Equals(_rare?.InlineStyle, text, StringComparison.Ordinal)) return;
        var r = Rare;
        r.InlineStyle = text;
        if (r.StyleOverrides != null) r.EffectiveStyle = ComposeStyle();
        MarkDirty(ElementDirtyFlags.Style, "style");
        _root?.NotifyInlineStyleChanged(this);
    }

    internal void SetScope(string? scope)
    {
        if (string.Equals(_rare?.Scope, scope, StringComparison.Ordinal)) return;
        Rare.Scope = scope;
        MarkDirty(ElementDirtyFlags.Style, "scope");
    }
    internal void SetRole(Role role) { if (Role == role) return; Rare.Role = role; PropertyChanged("role", ElementDirtyFlags.Style | ElementDirtyFlags.Semantics); }
    internal void SetAriaLabel(string? label) { if (string.Equals(_rare?.AriaLabel, label, StringComparison.Ordinal)) return; Rare.AriaLabel = label; PropertyChanged("aria-label", ElementDirtyFlags.Style | ElementDirtyFlags.Semantics); }

    internal void SetTabIndex(int? tabIndex)
    {
        var old = _rare?.TabIndex;
        if (old == tabIndex) return;
        Rare.TabIndex = tabIndex;
        // Only attached elements are counted, and only crossing the above-zero boundary changes
        // the count: 0 to 3 adds one, 3 to 5 leaves it, 3 to null removes one.
        if (_root is { } root && IsPositive(old) != IsPositive(tabIndex))
            root.PositiveTabIndexCount += IsPositive(tabIndex) ? 1 : -1;
        PropertyChanged("tabindex", ElementDirtyFlags.Style | ElementDirtyFlags.Semantics); // 是否仍可聚焦可能改变
    }

    private static bool IsPositive(int? value) => value is > 0;

    // 原生属性变更：标脏并通知根
    private protected void PropertyChanged(string name, ElementDirtyFlags flags)
    {
        MarkDirty(flags, name);
        _root?.NotifyPropertyChanged(this, name);
    }

    internal void SetAttributes(AttributeMap? map)
    {
        var oldMap = _rare?.Attributes;
        if (AttributeMap.ContentEquals(oldMap, map)) return;
        // Empty maps are stored as null, giving "no attributes" a single representation.
        Rare.Attributes = map is null || map.Count == 0 ? null : new AttributeMap(map);
        // 旧的不在新的里 → 失效；共有的逐条比较
        if (oldMap is not null)
            foreach (var kv in oldMap)
                if (map is null || !map.Contains(kv.Key)) AttributeChanged(kv.Key, kv.Value);
        if (map is not null)
            foreach (var kv in map)
            {
                var before = oldMap?[kv.Key];
                // New and changed keys are reported with the previous value, or null when the key
                // is new.
                if (!string.Equals(before, kv.Value, StringComparison.Ordinal)) AttributeChanged(kv.Key, before);
            }
    }

    private void AttributeChanged(string name, string? oldValue)
    {
        // The cached part list is cleared so the next Parts read splits the attribute again.
        if (_rare is not null && string.Equals(name, "part", StringComparison.OrdinalIgnoreCase)) _rare.Parts = null;
        MarkDirty(ElementDirtyFlags.Style, name);
        _root?.NotifyAttributeChanged(this, name, oldValue);
    }

    internal void SetHandlers(in HandlerStore handlers)
    {
        // 空包：仅在已有附属对象时写入，不为此创建附属对象
        if (!handlers.HasValue) { _rare?.Handlers.CopyFrom(in handlers); return; }
        Rare.Handlers.CopyFrom(in handlers);
    }

    internal Delegate? GetHandler(EventKind kind) => _rare?.Handlers.Get(kind);
    #endregion

    #region 底层结构变更（供引擎/克隆使用） / Low-level Structural Changes (for the engine/cloning)
    internal void ReplaceChildren(List<Element> children)
    {
        // The list is used as given; the parent, root and dirty state of its elements are not
        // touched here.
        _children = children;   // 整体交换（避免逐个插入）
        _indicesValid = false;
    }

    internal List<Element> MutableChildren => _children;

    // 使子节点序号失效，下次访问时整体重算
    internal void InvalidateIndices() => _indicesValid = false;
    #endregion

    #region 绑定 / Bindings
    internal virtual void OnRootChanged(UIRoot? oldRoot, UIRoot? newRoot) { }

    /// <summary>设置元素级绑定（getter 非空建立/替换，null 解除）；新建时立即求值并应用 /
    /// Set an element-level binding (a non-null getter establishes/replaces it; null clears it); a new binding is evaluated and applied immediately.</summary>
    internal void SetBinding(ElementBindingTarget target, Func<string>? getter)
    {
        if (getter is null)
        {
            if (_rare?.Bindings is null) return;
            // 从单链表中摘除该目标的观察者并释放
            ElementBindingObserver? prev = null;
            for (var n = _rare.Bindings; n is not null; n = n._next)
            {
                if (n.Target != target) { prev = n; continue; }
                // Unlinks and disposes the single observer for this target. A target never has two
                // observers, because setting an existing target replaces its getter in place.
                if (prev is null) _rare.Bindings = n._next; else prev._next = n._next;
                n._next = null; n.Dispose();
                return;
            }
            return;
        }
        {
            var rare = Rare;
            for (var n = rare.Bindings; n is not null; n = n._next)
                if (n.Target == target) { n.UpdateGetter(getter); return; }
            // New observers go to the head of the list and are applied at once.
            var created = new ElementBindingObserver(this, target, getter) { _next = rare.Bindings };
            rare.Bindings = created;
            created.EvaluateAndApply(); // 建立绑定立即作用
        }
    }

    private void NotifyBindingsRootChanged(UIRoot? newRoot)
    {
        for (var n = _rare?.Bindings; n is not null; n = n._next)
        {
            if (newRoot is not null) n.OnAttached(newRoot);
            else n.OnDetached();
        }
    }

    /// <summary>将一棵子树的根指针一次性重设为 root（跳过未改变的子树）；配合批量插入/移除使用 /
    /// Set the root pointer of a subtree to root all at once (skipping unchanged subtrees); used with bulk insertion/removal.</summary>
    internal static void SetRootRecursive(Element top, UIRoot? root)
    {
        var oldRoot = top._root;
        // Returning when the root is unchanged also keeps positive tabindex counts from being
        // moved twice.
        if (ReferenceEquals(oldRoot, root)) return;
        // 无子节点的叶子快路径：省掉栈分配
        if (top._children.Count == 0)
        {
            top._root = root;
            // 维护各根的正 tabindex 计数
            var rr = top._rare;
            if (rr is not null)
            {
                if (rr.TabIndex is > 0)
                {
                    // Each positive tabindex counts on exactly one root: it leaves the old root's
                    // count and joins the new one's.
                    if (oldRoot is not null) oldRoot.PositiveTabIndexCount--;
                    if (root is not null) root.PositiveTabIndexCount++;
                }
                if (rr.Bindings is not null) top.NotifyBindingsRootChanged(root);
            }
            top.OnRootChanged(oldRoot, root);
            return;
        }
        // 显式栈迭代（避免深树递归栈溢出）；仅遍历根发生变化的子树 /
        // Explicit-stack iteration (to avoid deep-tree recursion stack overflow); only subtrees whose root changed are traversed.
        var stack = new Stack<Element>();
        stack.Push(top);
        while (stack.Count > 0)
        {
            var node = stack.Pop();
            var nodeRoot = node._root;
            if (ReferenceEquals(nodeRoot, root)) continue;
            node._root = root;
            // 维护各根的正 tabindex 计数
            var nr = node._rare;
            if (nr is not null)
            {
                if (nr.TabIndex is > 0)
                {
                    if (nodeRoot is not null) nodeRoot.PositiveTabIndexCount--;
                    if (root is not null) root.PositiveTabIndexCount++;
                }
                if (nr.Bindings is not null) node.NotifyBindingsRootChanged(root);
            }
            node.OnRootChanged(nodeRoot,root);
            var list = node._children;
            for (int i = 0; i < list.Count; i++)
                if (!ReferenceEquals(list[i]._root, root)) stack.Push(list[i]);
        }
    }

    internal void InsertChildDirect(Element child, int index = -1)
    {
        if (child._parent is not null) throw new InvalidOperationException($"元素 {child} 已有父节点。");
        // The shared empty list is swapped out before the first insert. It must never be mutated,
        // since every childless element points at it.
        if (ReferenceEquals(_children, s_noChildren)) _children = new List<Element>();
        var children = _children;
        // The unsigned compare turns -1, or any index past the end, into an append.
        if ((uint)index > (uint)children.Count) index = children.Count;
        children.Insert(index, child);
        child._parent = this;
        _indicesValid = false;
        // The root is assigned before MarkInsertedDirty, so the propagated marks reach the root
        // and wake the render cycle.
        if (_root is not null) SetRootRecursive(child, _root);
        child.MarkInsertedDirty();
        _root?.NotifyChildInserted(this, child); // 结构变更通知
        MarkDirty(ElementDirtyFlags.Style | ElementDirtyFlags.Layout | ElementDirtyFlags.Semantics);
    }

    internal bool RemoveChildDirect(Element child)
    {
        if (!ReferenceEquals(child._parent, this)) return false;
        int idx = _children.IndexOf(child);
        if (idx < 0) return false;
        _children.RemoveAt(idx);
        child._parent = null;
        _indicesValid = false;
        var root = _root;
        root?.OnSubtreeRemoved(this, child); // 必须先于 SetRootRecursive 清 _root
        SetRootRecursive(child, null);
        root?.NotifyChildRemoved(this, child);
        // The parent is marked only after the child's subtree has left this root.
        MarkDirty(ElementDirtyFlags.Style | ElementDirtyFlags.Layout | ElementDirtyFlags.Semantics);
        return true;
    }

    internal void MarkInsertedDirty()
    {
        // The child's own flags are reset to fully dirty, then MarkDirty carries All up to the new
        // ancestors.
        _dirty = ElementDirtyFlags.All;
        _descendantDirty = _children.Count > 0 ? ElementDirtyFlags.All : ElementDirtyFlags.None;
        MarkDirty(ElementDirtyFlags.All);
    }
    #endregion

    public override string ToString()
    {
        var sb = new System.Text.StringBuilder(_tag);
        // Example: tag "div" with id "main" and classes a and b gives "div#main.a.b".
        if (Id is { } id) sb.Append('#').Append(id);
        foreach (var c in _classes) sb.Append('.').Append(c);
        return sb.ToString();
    }
}
