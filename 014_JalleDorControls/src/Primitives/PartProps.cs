using System.Collections.Generic;
using JalleDor;
using JalleDor.Css;
using JalleDor.Platform;
using JalleDor.UI;

namespace JalleDor.Controls.Primitives;

/// <summary>
/// Composes a part's own bindings with what its consumer passed: merged class and style, plus every
/// other attribute. Handlers for known event slots are composed with the part's own handlers instead
/// of replacing them.
/// </summary>
internal static class PartProps
{
    /// <summary>The same for parts whose Class and Style are optional: null applies nothing.</summary>
    public static T Apply<T>(T node, ClassValue? cls, StyleValue? style, AttributeDictionary? attributes)
        where T : ElementNode => Apply(node, cls ?? default, style ?? default, attributes);

    /// <summary>
    /// The consumer's class is appended after the part's own class. Style texts are joined with ";
    /// " after the trailing semicolon is trimmed, so "color:red;" plus "margin:0" gives "color:red;
    /// margin:0".
    /// </summary>
    public static T Apply<T>(T node, ClassValue cls, StyleValue style, AttributeDictionary? attributes)
        where T : ElementNode
    {
        if (!cls.IsEmpty)
            node.Class = node.Class.IsEmpty ? cls : new ClassValue(node.Class.Text + " " + cls.Text);

        if (!style.IsEmpty)
        {
            var text = style.Text.Trim();
            node.Style = node.Style.IsEmpty
                ? new StyleValue(text)
                : new StyleValue(node.Style.Text.Trim().TrimEnd(';') + "; " + text);
        }

        if (attributes == null || attributes.Count == 0) return node;
        List<KeyValuePair<string, object?>>? rest = null;
        foreach (var kv in attributes)
        {
            // A handler for a known event slot is composed only when ComposeExternal accepts it.
            // Otherwise it falls through and is merged as a plain attribute.
            if (kv.Value is Delegate handler && EventSlots.Find(kv.Key) is { } slot && slot.ComposeExternal(node, handler))
                continue;
            (rest ??= new()).Add(kv);
        }
        if (rest != null) node.MergeAttributes(rest);
        return node;
    }

    /// <summary>
    /// Wraps an internal handler so that it runs only while the event's default has not been prevented.
    /// </summary>
    public static Action<T> Internal<T>(Action action) where T : JalleDor.UI.Event =>
        e =>
        {
            // Skipped once any earlier handler has prevented the default.
            if (!e.DefaultPrevented)
                action();
        };

    public static Action<PointerEvent> Internal(Action action) => Internal<PointerEvent>(action);

    /// <summary>
    /// True for a secondary-button press, or for a primary-button press with Ctrl held, since a
    /// context click may arrive in either encoding.
    /// </summary>
    public static bool IsRightClick(DismissableLayerEvent<Element> e) => e.OriginalEvent is PointerEvent pointer
        && (pointer.Button == PointerButtons.Right
            || pointer.Button == PointerButtons.Left && (pointer.Modifiers & KeyModifiers.Control) != 0);

    /// <summary>Formats a boolean as the attribute values <c>true</c>/<c>false</c>.</summary>
    public static string Bool(bool value) => value ? "true" : "false";
    /// <summary>
    /// Produces the state attribute values "open" and "closed".
    /// </summary>
    public static string OpenState(bool open) => open ? "open" : "closed";
}
