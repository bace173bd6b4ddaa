using JalleDor.Css;
using JalleDor.Css.Selectors;
using JalleDor.Css.Values;

namespace JalleDor.UI;

/// <summary>
/// State-derived, media-dependent, <b>time-independent</b> dynamic pseudo-class
/// semantics — the values that are a pure function of static element state under
/// the display's media context (a substitute needs no animation clock):
/// form validity and editability, selection state, <c>any-link</c>, and the
/// form-control interaction context. Each follows every media-independent
/// dynamic class's <see cref="SelectorMatcher"/> rule — not one does CSS reserve
/// a class for a constant.
///
/// <para><c>:checked</c> is answered from the <c>checked</c> and <c>selected</c>
/// attributes. The time-based and input-modality/state classes a substitute cannot
/// reproduce — <c>:active</c>, <c>:hover</c>, <c>:focus</c>, <c>:focus-within</c>,
/// <c>:focus-visible</c>, the scrollbar pseudo-classes, the tree-position family —
/// remain answered idle.</para>
/// </summary>
internal static class StatePseudoClasses {
    /// <summary>Whether element state matches <paramref name="pc"/>.</summary>
    public static bool Matches(Element e, PseudoClass pc) => pc switch {
        // `required` participates in validity only while it is set.
        PseudoClass.Required => IsFormControl(e) && e.GetAttribute("required") != null,
        PseudoClass.Optional => IsFormControl(e) && e.GetAttribute("required") == null,
        PseudoClass.Valid => IsFormControl(e) && !IsInvalid(e),
        PseudoClass.Invalid => IsFormControl(e) && IsInvalid(e),
        // Readability/editability of native form controls and editing hosts.
        PseudoClass.ReadWrite => IsReadWrite(e),
        PseudoClass.ReadOnly => !IsReadWrite(e),
        // Tristate: the `indeterminate` attribute or an ARIA mixed state.
        PseudoClass.Indeterminate => e.GetAttribute("indeterminate") != null
                || string.Equals(e.GetAttribute("aria-checked"), "mixed", StringComparison.OrdinalIgnoreCase),
        // :checked follows the `checked` attribute, and `selected` on options.
        PseudoClass.Checked => e.GetAttribute("checked") != null
                || e.GetAttribute("selected") != null,
        PseudoClass.Open => e.GetAttribute("open") != null,
        PseudoClass.Closed => e.GetAttribute("open") == null
                && (Is(e, "details") || Is(e, "dialog") || Is(e, "select")),
        PseudoClass.AnyLink or PseudoClass.Link =>
                (Is(e, "a") || Is(e, "area")) && e.GetAttribute("href") != null,
        // No custom-element registry ever exists here, so an element is never
        // :defined.
        PseudoClass.Defined => false,
        _ => false,
    };

    /// <summary>
    /// Tags compare case-insensitively, so DIALOG and dialog match alike.
    /// </summary>
    private static bool Is(Element e, string tag) =>
            string.Equals(e.Tag, tag, StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether this element is a form control (validity applies).</summary>
    private static bool IsFormControl(Element e) =>
            e is InputElement || Is(e, "textarea") || Is(e, "select");

    /// <summary>
    /// Whether a validity-participating control fails its (native) constraints:
    /// a <c>required</c>, enabled control whose value is empty.
    /// </summary>
    private static bool IsInvalid(Element e) {
        // Only a required, enabled control can be invalid. For an optional or disabled control,
        // :valid holds whatever its value is.
        if (e.GetAttribute("required") == null || e.IsDisabled) return false;
        // A textarea or select is judged by its value attribute, and a missing attribute counts as
        // empty.
        if (e is not InputElement inp) return string.IsNullOrEmpty(e.GetAttribute("value"));
        return inp.Value.Length == 0;
    }

    /// <summary>Native form controls and editing hosts: writable unless readonly/disabled.</summary>
    private static bool IsReadWrite(Element e) {
        // An InputElement is judged by its own properties rather than by its readonly attribute.
        if (e is InputElement inp) return !inp.ReadOnly && !inp.IsDisabled;
        if (Is(e, "textarea")) return e.GetAttribute("readonly") == null && !e.IsDisabled;
        // Any other element is writable only when contenteditable is present and is not false in
        // any casing. Every element failing this test matches :read-only.
        var editable = e.GetAttribute("contenteditable");
        return editable != null && !string.Equals(editable, "false", StringComparison.OrdinalIgnoreCase);
    }
}
