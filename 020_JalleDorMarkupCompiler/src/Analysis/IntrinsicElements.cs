/*
 * Answers the questions a markup compiler asks about built-in elements: whether an element name is
 * intrinsic, which attribute descriptor applies to an attribute on that element, and whether an
 * event name is known. Lookups go through three static tables: a per-element attribute table keyed
 * by element name, a global attribute table shared by every element, and a set of bare event
 * names. TryGetAttribute checks the element's own table first, then the global one, and finally
 * accepts open aria- and data- names. All comparisons are ordinal, so names are case-sensitive,
 * and the tables are built once by static initializers and only read by the members here.
 */
using System;
using System.Collections.Generic;

namespace JalleDor.Markup.Compiler.Analysis {
  /// <summary>
  /// The intrinsic element catalogue: an intrinsic exists, an attribute belongs to it, or it does not.
  /// </summary>
  public static class IntrinsicElements {
    /// <summary>
    /// Exposes the same nine names that key PerElement, but IsIntrinsic consults PerElement rather
    /// than this list, so the two must be kept in step when an element is added.
    /// </summary>
    public static IReadOnlyList<string> Names { get { return ElementNames; } }

    /// <summary>
    /// The lookup is ordinal, so "Div" or "DIV" is not intrinsic, and a null name throws from the
    /// dictionary lookup.
    /// </summary>
    public static bool IsIntrinsic(string name) { return PerElement.ContainsKey(name); }

    /// <summary>
    /// Returns false for any attribute on a non-intrinsic element, even a global or aria- one. An
    /// element-specific entry is found before a global entry of the same name. For example,
    /// ("input","type") gives the Enum descriptor, ("div","tabindex") falls through to Global, and
    /// ("div","value") fails.
    /// </summary>
    public static bool TryGetAttribute(string element, string attribute, out IntrinsicAttributeInfo info) {
      info = null;
      Dictionary<string, IntrinsicAttributeInfo> per;
      if (!PerElement.TryGetValue(element, out per)) return false;
      if (per.TryGetValue(attribute, out info) || Global.TryGetValue(attribute, out info)) return true;
      // For the open prefixes, "aria-label" gets a fresh String descriptor with no allowed values,
      // while the bare prefix "data-" (length 5) is rejected by the length check.
      if ((attribute.StartsWith("aria-", StringComparison.Ordinal) || attribute.StartsWith("data-", StringComparison.Ordinal))
          && attribute.Length > 5) { info = new IntrinsicAttributeInfo(attribute, AttributeValueType.String, Array.Empty<string>()); return true; }
      return false;
    }

    /// <summary>
    /// Takes the event name without the "on" prefix, such as "click", and matches it ordinally.
    /// </summary>
    public static bool IsKnownEvent(string eventName) { return EventNames.Contains(eventName); }

    /// <summary>Every attribute name valid on `element` (element-specific plus global; `aria-`/`data-` are open).</summary>
    public static IEnumerable<string> AttributeNames(string element) {
      // An unknown element yields only the global names, and open aria-/data- names are never
      // enumerated. The sequence is lazy, so the lookup runs only when iteration starts.
      Dictionary<string, IntrinsicAttributeInfo> per;
      if (PerElement.TryGetValue(element, out per)) foreach (string k in per.Keys) yield return k;
      foreach (string k in Global.Keys) yield return k;
    }

    /// <summary>Every `on*` event attribute name.</summary>
    internal static IEnumerable<string> EventAttributeNames() { foreach (string e in EventNames) yield return "on" + e; }

    // --- catalogue ---
    private static IntrinsicAttributeInfo S(string name) { return new IntrinsicAttributeInfo(name, AttributeValueType.String, Array.Empty<string>()); }

    /// <summary>
    /// The order here is the order Names reports, and it plays no part in lookup.
    /// </summary>
    private static readonly string[] ElementNames = { "div", "span", "text", "img", "input", "textarea", "canvas", "svg", "path" };

    /// <summary>
    /// These attributes are valid on every intrinsic element. Enum descriptors carry their allowed
    /// values, and the other types carry an empty list.
    /// </summary>
    private static readonly Dictionary<string, IntrinsicAttributeInfo> Global = Table(
      S("id"), S("class"), S("style"), S("role"), S("title"), S("lang"),
      new IntrinsicAttributeInfo("hidden", AttributeValueType.Boolean, Array.Empty<string>()),
      new IntrinsicAttributeInfo("draggable", AttributeValueType.Enum, new[] { "true", "false" }),
      new IntrinsicAttributeInfo("tabindex", AttributeValueType.Integer, Array.Empty<string>()),
      new IntrinsicAttributeInfo("dir", AttributeValueType.Enum, new[] { "ltr", "rtl", "auto" }));

    /// <summary>
    /// Static initializers run in textual order, and this one uses only methods and a property, so
    /// it reads no field declared after it, such as EventNames. The same attribute name can have a
    /// different type per element: width is Number on img, Integer on canvas and String on svg.
    /// Elements with an empty table accept only global and open attributes.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, IntrinsicAttributeInfo>> PerElement =
      new Dictionary<string, Dictionary<string, IntrinsicAttributeInfo>>(StringComparer.Ordinal) {
        ["div"] = Table(),
        ["span"] = Table(),
        ["text"] = Table(),
        ["img"] = Table(S("src"), S("alt"), new IntrinsicAttributeInfo("width", AttributeValueType.Number, Array.Empty<string>()),
                        new IntrinsicAttributeInfo("height", AttributeValueType.Number, Array.Empty<string>()),
                        new IntrinsicAttributeInfo("loading", AttributeValueType.Enum, new[] { "eager", "lazy" })),
        ["input"] = Table(S("value"), S("placeholder"), S("name"), S("autocomplete"), S("pattern"), S("min"), S("max"), S("step"),
                        new IntrinsicAttributeInfo("type", AttributeValueType.Enum, new[] { "text", "password", "number", "email", "search", "tel", "url", "checkbox", "radio", "range" }),
                        new IntrinsicAttributeInfo("inputmode", AttributeValueType.Enum, new[] { "none", "text", "decimal", "numeric", "tel", "search", "email", "url" }),
                        new IntrinsicAttributeInfo("enterkeyhint", AttributeValueType.Enum, new[] { "enter", "done", "go", "next", "previous", "search", "send" }),
                        new IntrinsicAttributeInfo("autocorrect", AttributeValueType.Enum, new[] { "on", "off" }),
                        new IntrinsicAttributeInfo("autocapitalize", AttributeValueType.Enum, new[] { "off", "none", "on", "sentences", "words", "characters" }),
                        B("disabled"), B("readonly"), B("required"), B("autofocus"), B("checked"), SpellCheck,
                        new IntrinsicAttributeInfo("maxlength", AttributeValueType.Integer, Array.Empty<string>()),
                        new IntrinsicAttributeInfo("minlength", AttributeValueType.Integer, Array.Empty<string>())),
        ["textarea"] = Table(S("value"), S("placeholder"), S("name"),
                        new IntrinsicAttributeInfo("inputmode", AttributeValueType.Enum, new[] { "none", "text", "decimal", "numeric", "tel", "search", "email", "url" }),
                        new IntrinsicAttributeInfo("enterkeyhint", AttributeValueType.Enum, new[] { "enter", "done", "go", "next", "previous", "search", "send" }),
                        new IntrinsicAttributeInfo("autocorrect", AttributeValueType.Enum, new[] { "on", "off" }),
                        new IntrinsicAttributeInfo("autocapitalize", AttributeValueType.Enum, new[] { "off", "none", "on", "sentences", "words", "characters" }),
                        B("disabled"), B("readonly"), B("required"), B("autofocus"), SpellCheck,
                        new IntrinsicAttributeInfo("maxlength", AttributeValueType.Integer, Array.Empty<string>()),
                        new IntrinsicAttributeInfo("minlength", AttributeValueType.Integer, Array.Empty<string>()),
                        new IntrinsicAttributeInfo("rows", AttributeValueType.Integer, Array.Empty<string>()),
                        new IntrinsicAttributeInfo("cols", AttributeValueType.Integer, Array.Empty<string>()),
                        new IntrinsicAttributeInfo("wrap", AttributeValueType.Enum, new[] { "soft", "hard", "off" })),
        ["canvas"] = Table(new IntrinsicAttributeInfo("width", AttributeValueType.Integer, Array.Empty<string>()),
                        new IntrinsicAttributeInfo("height", AttributeValueType.Integer, Array.Empty<string>())),
        ["svg"] = Table(S("viewBox"), S("width"), S("height"), S("fill"), S("stroke"), S("stroke-width"), S("xmlns"), S("preserveAspectRatio"),
                        new IntrinsicAttributeInfo("opacity", AttributeValueType.Number, Array.Empty<string>())),
        ["path"] = Table(S("d"), S("fill"), S("stroke"), S("stroke-width"), S("transform"), S("stroke-dasharray"),
                        new IntrinsicAttributeInfo("stroke-linecap", AttributeValueType.Enum, new[] { "butt", "round", "square" }),
                        new IntrinsicAttributeInfo("stroke-linejoin", AttributeValueType.Enum, new[] { "miter", "round", "bevel" }),
                        new IntrinsicAttributeInfo("fill-rule", AttributeValueType.Enum, new[] { "nonzero", "evenodd" }),
                        new IntrinsicAttributeInfo("opacity", AttributeValueType.Number, Array.Empty<string>()),
                        new IntrinsicAttributeInfo("fill-opacity", AttributeValueType.Number, Array.Empty<string>()),
                        new IntrinsicAttributeInfo("stroke-opacity", AttributeValueType.Number, Array.Empty<string>())),
      };

    /// <summary>
    /// Builds a new descriptor on every read, so input and textarea each hold their own instance.
    /// </summary>
    private static IntrinsicAttributeInfo SpellCheck { get { return new IntrinsicAttributeInfo("spellcheck", AttributeValueType.Enum, new[] { "true", "false", "" }); } }  // "" = bare `<input spellcheck />`
    private static IntrinsicAttributeInfo B(string name) { return new IntrinsicAttributeInfo(name, AttributeValueType.Boolean, Array.Empty<string>()); }

    /// <summary>
    /// Builds an ordinal-keyed table by Name, and a repeated name overwrites the earlier entry
    /// rather than throwing.
    /// </summary>
    private static Dictionary<string, IntrinsicAttributeInfo> Table(params IntrinsicAttributeInfo[] attrs) {
      var d = new Dictionary<string, IntrinsicAttributeInfo>(StringComparer.Ordinal);
      foreach (IntrinsicAttributeInfo a in attrs) d[a.Name] = a;
      return d;
    }

    /// <summary>
    /// Holds bare event names, and EventAttributeNames prefixes each with "on", turning "click"
    /// into "onclick". Besides pointer, keyboard and focus events, it lists gesture names such as
    /// tap, pinch and swipe.
    /// </summary>
    private static readonly HashSet<string> EventNames = new HashSet<string>(new[] {
      "click", "dblclick", "contextmenu", "auxclick",
      "pointerdown", "pointerup", "pointermove", "pointerenter", "pointerleave", "pointerover", "pointerout", "pointercancel", "gotpointercapture", "lostpointercapture",
      "wheel",
      "keydown", "keyup", "beforeinput",
      "input", "change", "submit", "focus", "blur", "focusin", "focusout", "compositionstart", "compositionupdate", "compositionend",
      "scroll",
      "tap", "doubletap", "longpress", "pan", "pinch", "rotate", "swipe", "edgeswipe",
      "dragstart", "drag", "dragend", "dragenter", "dragleave", "dragover", "drop",
      "resize", "load", "error"
    }, StringComparer.Ordinal);
  }
}
