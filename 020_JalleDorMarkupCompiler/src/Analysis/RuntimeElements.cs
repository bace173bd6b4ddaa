using System;
using System.Collections.Generic;

namespace JalleDor.Markup.Compiler.Analysis;

/// <summary>How an intrinsic attribute is written onto its runtime node.</summary>
public enum RuntimeAttrKind
{
    /// <summary>Into the node's <c>Attributes</c> map under its own name.</summary>
    PassThrough,
    String,
    Class,
    Int,
    Number,
    Bool,
    Role,
}

/// <summary>An intrinsic attribute's runtime member (for PassThrough: none) and whether the runtime ignores its behaviour.</summary>
public sealed class RuntimeAttr
{
    public RuntimeAttr(RuntimeAttrKind kind, string member, bool unsupported = false)
    {
        Kind = kind;
        Member = member;
        Unsupported = unsupported;
    }

    public RuntimeAttrKind Kind { get; }
    public string Member { get; }
    public bool Unsupported { get; }
}

/// <summary>An event's handler property on a runtime node and its event-args type (in JalleDor.UI).</summary>
public sealed class RuntimeEvent
{
    public RuntimeEvent(string member, string argsType)
    {
        Member = member;
        ArgsType = argsType;
    }

    public string Member { get; }
    public string ArgsType { get; }
}

/// <summary>
/// The runtime (JalleDor.UI) surface of the intrinsic elements: which node class each tag
/// creates, the properties its attributes set and the handler properties its events set, as
/// declared by ElementNode and its subclasses (Div, Span, Button, Input, TextArea, Label, Image,
/// Svg, Text, DrawingSurface, PaintSurface).
/// </summary>
public static class RuntimeElements
{
    private const string UI = "global::JalleDor.UI.";

    private static readonly Dictionary<string, string> s_types = new(StringComparer.Ordinal)
    {
        ["div"] = UI + "Div", ["span"] = UI + "Span", ["button"] = UI + "Button", ["input"] = UI + "Input",
        ["textarea"] = UI + "TextArea", ["label"] = UI + "Label", ["img"] = UI + "Image", ["svg"] = UI + "Svg",
        ["text"] = UI + "Text", ["canvas"] = UI + "DrawingSurface", ["paint"] = UI + "PaintSurface",
    };

    // ElementNode's own members, valid on every element.
    private static readonly Dictionary<string, RuntimeAttr> s_global = new(StringComparer.Ordinal)
    {
        ["id"] = new(RuntimeAttrKind.String, "Id"),
        ["class"] = new(RuntimeAttrKind.Class, "Class"),
        ["style"] = new(RuntimeAttrKind.String, "Style"),
        ["role"] = new(RuntimeAttrKind.Role, "Role"),
        ["aria-label"] = new(RuntimeAttrKind.String, "AriaLabel"),
        ["tabindex"] = new(RuntimeAttrKind.Int, "TabIndex"),
        // dir gives the element its direction (the user-agent sheet) and feeds :dir().
        ["dir"] = new(RuntimeAttrKind.PassThrough, "dir"),
    };

    private static readonly RuntimeAttr[] s_none = Array.Empty<RuntimeAttr>();

    private static readonly Dictionary<string, Dictionary<string, RuntimeAttr>> s_perElement = new(StringComparer.Ordinal)
    {
        ["button"] = Table(("disabled", RuntimeAttrKind.Bool, "Disabled")),
        ["input"] = InputTable(),
        ["textarea"] = InputTable(),
        ["label"] = Table(("for", RuntimeAttrKind.String, "For")),
        ["img"] = Table(("src", RuntimeAttrKind.String, "Source"), ("alt", RuntimeAttrKind.String, "Alt"),
            ("width", RuntimeAttrKind.Number, "Width"), ("height", RuntimeAttrKind.Number, "Height")),
        ["svg"] = Table(("width", RuntimeAttrKind.Number, "Width"), ("height", RuntimeAttrKind.Number, "Height")),
        ["canvas"] = Table(("width", RuntimeAttrKind.Number, "Width"), ("height", RuntimeAttrKind.Number, "Height")),
        ["paint"] = Table(("width", RuntimeAttrKind.Number, "Width"), ("height", RuntimeAttrKind.Number, "Height")),
    };

    private static Dictionary<string, RuntimeAttr> InputTable() => Table(
        ("value", RuntimeAttrKind.String, "Value"), ("placeholder", RuntimeAttrKind.String, "Placeholder"),
        ("type", RuntimeAttrKind.String, "InputType"), ("inputmode", RuntimeAttrKind.String, "InputMode"),
        ("enterkeyhint", RuntimeAttrKind.String, "EnterKeyHint"), ("autocorrect", RuntimeAttrKind.String, "AutoCorrect"),
        ("autocapitalize", RuntimeAttrKind.String, "AutoCapitalize"), ("disabled", RuntimeAttrKind.Bool, "Disabled"),
        ("readonly", RuntimeAttrKind.Bool, "ReadOnly"));

    private static Dictionary<string, RuntimeAttr> Table(params (string Name, RuntimeAttrKind Kind, string Member)[] attrs)
    {
        var table = new Dictionary<string, RuntimeAttr>(StringComparer.Ordinal);
        foreach (var (name, kind, member) in attrs) table[name] = new RuntimeAttr(kind, member);
        return table;
    }

    // ElementNode's handler properties, by DOM event name.
    private static readonly Dictionary<string, RuntimeEvent> s_events = Events(
        ("click", "OnClick", "PointerEvent"), ("pointerdown", "OnPointerDown", "PointerEvent"), ("pointerup", "OnPointerUp", "PointerEvent"),
        ("pointermove", "OnPointerMove", "PointerEvent"), ("pointerenter", "OnPointerEnter", "PointerEvent"),
        ("pointerleave", "OnPointerLeave", "PointerEvent"), ("pointercancel", "OnPointerCancel", "PointerEvent"),
        ("dragenter", "OnDragEnter", "DragEvent"), ("dragover", "OnDragOver", "DragEvent"), ("dragleave", "OnDragLeave", "DragEvent"),
        ("drop", "OnDrop", "DragEvent"), ("keydown", "OnKeyDown", "KeyEvent"), ("keyup", "OnKeyUp", "KeyEvent"),
        ("focus", "OnFocus", "FocusEvent"), ("blur", "OnBlur", "FocusEvent"), ("focusin", "OnFocusIn", "FocusEvent"),
        ("focusout", "OnFocusOut", "FocusEvent"), ("tap", "OnTap", "TapEvent"), ("pan", "OnPan", "PanEvent"),
        ("longpress", "OnLongPress", "LongPressEvent"), ("doubletap", "OnDoubleTap", "DoubleTapEvent"), ("swipe", "OnSwipe", "SwipeEvent"),
        ("pinch", "OnPinch", "PinchEvent"), ("rotate", "OnRotate", "RotateEvent"), ("edgeswipe", "OnEdgeSwipe", "EdgeSwipeEvent"),
        ("scroll", "OnScroll", "ScrollEvent"), ("wheel", "OnWheel", "WheelEvent"),
        ("animationstart", "OnAnimationStart", "AnimationEvent"), ("animationiteration", "OnAnimationIteration", "AnimationEvent"),
        ("animationend", "OnAnimationEnd", "AnimationEvent"), ("animationcancel", "OnAnimationCancel", "AnimationEvent"),
        ("transitionrun", "OnTransitionRun", "TransitionEvent"), ("transitionstart", "OnTransitionStart", "TransitionEvent"),
        ("transitionend", "OnTransitionEnd", "TransitionEvent"), ("transitioncancel", "OnTransitionCancel", "TransitionEvent"));

    // Input's (and TextArea's) own handlers.
    private static readonly Dictionary<string, RuntimeEvent> s_inputEvents = Events(
        ("input", "OnInput", "InputEvent"), ("change", "OnChange", "InputEvent"), ("submit", "OnSubmit", "SubmitEvent"));

    private static Dictionary<string, RuntimeEvent> Events(params (string Name, string Member, string Args)[] events)
    {
        var table = new Dictionary<string, RuntimeEvent>(StringComparer.Ordinal);
        foreach (var (name, member, args) in events) table[name] = new RuntimeEvent(member, args);
        return table;
    }

    // JalleDor.UI.Role members by ARIA token.
    private static readonly Dictionary<string, string> s_roles = new(StringComparer.Ordinal)
    {
        ["none"] = "None", ["generic"] = "Generic", ["button"] = "Button", ["link"] = "Link", ["text"] = "Text", ["img"] = "Image",
        ["textbox"] = "TextBox", ["checkbox"] = "CheckBox", ["radio"] = "Radio", ["switch"] = "Switch", ["slider"] = "Slider",
        ["progressbar"] = "ProgressBar", ["combobox"] = "ComboBox", ["listbox"] = "ListBox", ["option"] = "Option", ["list"] = "List",
        ["listitem"] = "ListItem", ["tree"] = "Tree", ["treeitem"] = "TreeItem", ["grid"] = "Grid", ["row"] = "Row", ["gridcell"] = "Cell",
        ["tab"] = "Tab", ["tablist"] = "TabList", ["tabpanel"] = "TabPanel", ["menu"] = "Menu", ["menubar"] = "MenuBar",
        ["menuitem"] = "MenuItem", ["dialog"] = "Dialog", ["alertdialog"] = "AlertDialog", ["alert"] = "Alert", ["status"] = "Status",
        ["tooltip"] = "Tooltip", ["toolbar"] = "Toolbar", ["separator"] = "Separator", ["group"] = "Group", ["region"] = "Region",
        ["navigation"] = "Navigation", ["heading"] = "Heading", ["presentation"] = "Presentation",
    };

    /// <summary>The node type a tag creates (<c>global::</c>-qualified), or null when the runtime has none.</summary>
    public static string? TypeOf(string tag) => s_types.TryGetValue(tag, out string? type) ? type : null;

    /// <summary>
    /// How an attribute of <paramref name="element"/> (<c>""</c>: any element) is written: a node
    /// member, or the Attributes map. Attributes the runtime has no behaviour for are marked
    /// unsupported, except <c>data-*</c> and <c>aria-*</c>, which are plain attributes by design.
    /// </summary>
    public static RuntimeAttr? Attribute(string element, string attribute)
    {
        if (s_perElement.TryGetValue(element, out Dictionary<string, RuntimeAttr>? table) && table.TryGetValue(attribute, out RuntimeAttr? own))
            return own;
        if (s_global.TryGetValue(attribute, out RuntimeAttr? global))
            return global;
        bool open = attribute.StartsWith("data-", StringComparison.Ordinal) || attribute.StartsWith("aria-", StringComparison.Ordinal);
        return new RuntimeAttr(RuntimeAttrKind.PassThrough, attribute, unsupported: !open);
    }

    /// <summary>The handler property for an event on <paramref name="element"/>, or null.</summary>
    public static RuntimeEvent? Event(string element, string eventName)
    {
        if ((element == "input" || element == "textarea") && s_inputEvents.TryGetValue(eventName, out RuntimeEvent? own))
            return own;
        return s_types.ContainsKey(element) && s_events.TryGetValue(eventName, out RuntimeEvent? e) ? e : null;
    }

    /// <summary>The handler property for an event on any runtime element, or null.</summary>
    public static RuntimeEvent? AnyEvent(string eventName)
        => s_events.TryGetValue(eventName, out RuntimeEvent? e) ? e : s_inputEvents.TryGetValue(eventName, out e) ? e : null;

    /// <summary>The Role member for an ARIA role token, or null.</summary>
    public static string? RoleMember(string role) => s_roles.TryGetValue(role.Trim(), out string? member) ? member : null;

    public static IEnumerable<string> RoleNames => s_roles.Keys;

    /// <summary>Whether an attribute on an inline <c>&lt;svg&gt;</c> belongs to the host node rather than the SVG document.</summary>
    public static bool IsSvgHostAttribute(string attribute)
        => s_global.ContainsKey(attribute) || attribute.StartsWith("data-", StringComparison.Ordinal) || attribute.StartsWith("aria-", StringComparison.Ordinal);

    /// <summary>The event-args type a handler type takes (<c>Action&lt;PointerEvent&gt;</c> gives <c>PointerEvent</c>), or null.</summary>
    public static string? EventArgsOfHandlerType(string? handlerType)
    {
        if (handlerType == null) return null;
        int open = handlerType.IndexOf('<');
        if (open < 0 || !handlerType.EndsWith(">", StringComparison.Ordinal)) return null;
        string arg = handlerType.Substring(open + 1, handlerType.Length - open - 2).Trim();
        if (arg.IndexOf(',') >= 0) return null;
        int dot = arg.LastIndexOf('.');
        string name = dot >= 0 ? arg.Substring(dot + 1) : arg;
        foreach (RuntimeEvent e in s_events.Values) if (e.ArgsType == name) return name;
        foreach (RuntimeEvent e in s_inputEvents.Values) if (e.ArgsType == name) return name;
        return null;
    }
}

/// <summary>SVG's case-sensitive element and attribute names, restored from markup spelled in any case.</summary>
public static class SvgNames
{
    private static readonly Dictionary<string, string> s_elements = Map(
        "altGlyph animateColor animateMotion animateTransform clipPath feBlend feColorMatrix feComponentTransfer feComposite " +
        "feConvolveMatrix feDiffuseLighting feDisplacementMap feDistantLight feDropShadow feFlood feFuncA feFuncB feFuncG feFuncR " +
        "feGaussianBlur feImage feMerge feMergeNode feMorphology feOffset fePointLight feSpecularLighting feSpotLight feTile " +
        "feTurbulence foreignObject glyphRef linearGradient radialGradient textPath");

    private static readonly Dictionary<string, string> s_attributes = Map(
        "attributeName attributeType baseFrequency baseProfile calcMode clipPathUnits contentScriptType contentStyleType " +
        "diffuseConstant edgeMode filterUnits glyphRef gradientTransform gradientUnits kernelMatrix kernelUnitLength keyPoints " +
        "keySplines keyTimes lengthAdjust limitingConeAngle markerHeight markerUnits markerWidth maskContentUnits maskUnits " +
        "numOctaves pathLength patternContentUnits patternTransform patternUnits pointsAtX pointsAtY pointsAtZ preserveAlpha " +
        "preserveAspectRatio primitiveUnits refX refY repeatCount repeatDur requiredExtensions requiredFeatures specularConstant " +
        "specularExponent spreadMethod startOffset stdDeviation stitchTiles surfaceScale systemLanguage tableValues targetX " +
        "targetY textLength viewBox viewTarget xChannelSelector yChannelSelector zoomAndPan");

    private static Dictionary<string, string> Map(string names)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (string name in names.Split(' ')) map[name] = name;
        return map;
    }

    public static string Element(string name) => s_elements.TryGetValue(name, out string? svg) ? svg : name;

    public static string Attribute(string name) => s_attributes.TryGetValue(name, out string? svg) ? svg : name;
}
