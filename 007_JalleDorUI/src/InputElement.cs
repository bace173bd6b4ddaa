using System;
using System.Globalization;
using JalleDor.Platform;

namespace JalleDor.UI;

/// <summary>
/// The engine's text-editing element, backing &lt;input&gt; and &lt;textarea&gt;: editable
/// text, placeholders, a caret, and a selection-range model.
///
/// The selection keeps its ANCHOR and FOCUS ends distinct; selectionStart and
/// selectionEnd are the normalized view (min/max). Collapsed (anchor == focus)
/// is a caret.
///
/// Selection changes clamp to grapheme-cluster boundaries so a range end never
/// lands between code points.
/// </summary>
public sealed class InputElement : Element
{
    /// <summary>
    /// Never null: SetValue and SetEditState are the only writers shown, and both take sanitized or
    /// coalesced strings.
    /// </summary>
    private string _value = "";
    private string? _valueAtFocus;
    /// <summary>
    /// Anchor and focus are VALUE offsets, not document offsets. SetSelectionCore keeps them on
    /// grapheme-cluster boundaries.
    /// </summary>
    private int _anchor;
    private int _focus;

    // IME composition state: the marked text spliced into the value at
    // _compositionStart (a DOCUMENT offset), with a selection local to the
    // marked text. It leaves the committed value, the selection and the edit
    // history untouched.
    private string _composition = "";
    private int _compositionStart;
    private int _compositionSelStart;
    private int _compositionSelEnd;

    private InputTextClient? _client;

    // Per-element edit history; SetValue resets it, and a programmatic
    // selection or a focus arrival breaks coalescing.
    internal readonly TextEditHistory History = new("", 0, 0);

    public InputElement() : this("input") { }

    internal InputElement(string tag) : base(tag)
    {
        // With no placeholder yet, the pseudo-state starts off.
        SetState(PseudoStates.PlaceholderShown, false);
    }

    /// <summary>True for a &lt;textarea&gt;, false for &lt;input&gt;. Fixed by tag name.</summary>
    public bool IsMultiline => Tag == "textarea";

    /// <summary>
    /// Keeps line breaks only in a multiline element; single-line elements get
    /// single-line sanitized text.
    /// </summary>
    internal string SanitizeInsertedText(string text)
        => IsMultiline ? TextEditing.SanitizeMultiline(text) : TextEditing.SanitizeSingleLine(text);

    /// <summary>The committed editable value. Set via <see cref="SetValue(string)"/>.</summary>
    public string Value => _value;

    /// <summary>The <c>placeholder</c> attribute shown while the value is empty.</summary>
    public string? Placeholder { get; private set; }

    /// <summary>The normalized <c>type</c> attribute, or null when never set.</summary>
    public string? InputType { get; private set; }

    /// <summary>
    /// The normalized <c>inputmode</c> override: "none" | "text" | "decimal" |
    /// "numeric" | "tel" | "search" | "email" | "url", or null when the attribute is
    /// absent or unrecognized. Surfaced to the platform as
    /// <see cref="JalleDor.Platform.ITextInputClient.Options"/>.
    /// </summary>
    public string? InputMode { get; private set; }

    /// <summary>
    /// The normalized <c>enterkeyhint</c>: "enter" | "done" | "go" | "next" |
    /// "previous" | "search" | "send", or null to let the platform choose its
    /// default return key.
    /// </summary>
    public string? EnterKeyHint { get; private set; }

    /// <summary>
    /// The normalized <c>autocorrect</c> attribute, or null when it is absent.
    /// </summary>
    public string? AutoCorrect { get; private set; }

    /// <summary>
    /// The normalized <c>autocapitalize</c> attribute, or null when it is absent.
    /// </summary>
    public string? AutoCapitalize { get; private set; }

    /// <summary>
    /// Marks the field as sensitive entry; forwarded to the platform as a
    /// secure-input hint.
    /// </summary>
    public bool IsSensitive { get; private set; }

    /// <summary>
    /// The <c>readonly</c> boolean attribute: the field shows its value and can
    /// receive focus and be selected, but accepts no edits. Toggled by
    /// <see cref="SetReadOnly(bool)"/>.
    /// </summary>
    public bool ReadOnly { get; private set; }

    /// <summary>True when the element is a password field and its text must be masked.</summary>
    public bool IsPassword => !IsMultiline && string.Equals(InputType, "password", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The effective language tag for this field: the nearest <c>lang</c>
    /// attribute walking from this element toward the root, or null when no
    /// ancestor declares one.
    /// </summary>
    internal string? EffectiveLanguage
    {
        get
        {
            for (Element? e = this; e != null; e = e.Parent)
            {
                // A whitespace-only lang counts as absent, so the walk continues to the parent.
                string lang = e.GetAttribute("lang");
                if (!string.IsNullOrWhiteSpace(lang))
                    return lang;
            }
            return null;
        }
    }

    // --- Selection model ---------------------------------------------------

    /// <summary>Start of the normalized range (<c>selectionStart</c>).</summary>
    public int SelectionStart => Math.Min(_anchor, _focus);

    /// <summary>End of the normalized range (<c>selectionEnd</c>).</summary>
    public int SelectionEnd => Math.Max(_anchor, _focus);

    /// <summary>The fixed end of the range.</summary>
    public int SelectionAnchor => _anchor;

    /// <summary>The caret end of the range.</summary>
    public int SelectionFocus => _focus;

    /// <summary>The normalized selection text; empty for a collapsed selection or a password.</summary>
    public string SelectedText => IsPassword ? "" : _value[SelectionStart..SelectionEnd];

    /// <summary>True while an IME composition is marked.</summary>
    public bool IsComposing => _composition.Length > 0;

    /// <summary>The marked (preedit) text of the active composition, or "" when not composing.</summary>
    public string CompositionText => _composition;

    /// <summary>DOCUMENT offset where the marked text is spliced.</summary>
    public int CompositionStart => _compositionStart;

    /// <summary>Composition-local selection start, or 0 when not composing.</summary>
    public int CompositionSelectionStart => _compositionSelStart;

    /// <summary>Composition-local selection end, or 0 when not composing.</summary>
    public int CompositionSelectionEnd => _compositionSelEnd;

    /// <summary>
    /// Explicit caret blink period, or null to inherit the root's default.
    /// </summary>
    public TimeSpan? CaretBlinkInterval
    {
        get => _caretBlinkInterval;
        internal set
        {
            // Setting the same interval is a no-op and does not repaint.
            if (_caretBlinkInterval == value) return;
            _caretBlinkInterval = value;
            MarkDirty(ElementDirtyFlags.Paint);
            Root?.OnElementDirty();
        }
    }
    private TimeSpan? _caretBlinkInterval;

    /// <summary>Bumps on any caret/selection visual change so animation-driven frames repaint.</summary>
    internal long CaretBlinkVersion;

    // Scroll offsets that keep the caret in view.
	internal float ScrollX, ScrollY;

	// Wrapped-geometry cache: the text origin and caret rect in element-local
	// coordinates, and whether a paint has established them.
	internal Point TextOriginLocal;
	internal Rect CaretLocal;
	internal bool HasPaintedGeometry;

	// The last painted text and the caret visibility.
	internal string? PaintedText;
	internal bool CaretVisible = true;

    /// <summary>
    /// True when soft-keyboard suggestions/predictions are allowed. Toggled by
    /// <see cref="SetShowSuggestions(bool)"/>; defaults true.
    /// </summary>
    public bool ShowSuggestions { get; private set; } = true;

    public override bool IsFocusableByDefault => true;
    public override bool CanBeDisabled => true;

    /// <summary>The value with the marked composition text spliced in.</summary>
    internal string DisplayText
        => _composition.Length != 0 ? _value.Insert(_compositionStart, _composition) : _value;

    /// <summary>The platform text-input client for this element, created on first use.</summary>
    internal InputTextClient TextInputClient => _client ??= new InputTextClient(this);

    /// <summary>The platform text-input client, or null when it was never created.</summary>
    internal InputTextClient? TextInputClientOrNull => _client;

    protected override string? GetReflectedAttribute(string name)
    {
        switch (name)
        {
            case "value":
                return _value;
            case "type":
                // A textarea reflects no type. An input with no type attribute reflects "text".
                return IsMultiline ? null : InputType ?? "text";
            case "placeholder":
                return Placeholder;
            case "inputmode":
                return InputMode;
            case "enterkeyhint":
                return EnterKeyHint;
            case "autocorrect":
                return AutoCorrect;
            case "autocapitalize":
                return AutoCapitalize;
            case "selectionStart":
                return SelectionStart.ToString(CultureInfo.InvariantCulture);
            case "selectionEnd":
                return SelectionEnd.ToString(CultureInfo.InvariantCulture);
            case "disabled":
                // Boolean attributes reflect "" when set and null when absent.
                return IsDisabled ? "" : null;
            case "readonly":
                return ReadOnly ? "" : null;
            case "aria-multiline":
                if (IsMultiline)
                    return "true";
                // Only a textarea reflects aria-multiline here. An input falls through to the base
                // lookup.
                break;
        }

        return base.GetReflectedAttribute(name);
    }

    /// <summary>
    /// Sets the selection's anchor and focus ends (each clamped to the value and
    /// snapped to a grapheme-cluster boundary).
    /// </summary>
    public void SetSelectionRange(int anchor, int focus)
    {
        // A programmatic selection is a hard boundary in the edit history.
        if (IsComposing)
            Root?.Input.FinishComposition(this, commit: true, notifyPlatform: true);
        // The marked text is committed first, because the new range is measured against the
        // committed value.
        History.BreakCoalescing();
        SetSelectionCore(anchor, focus);
    }

    /// <summary>Selects the whole value (Ctrl+A).</summary>
    public void SelectAll() => SetSelectionRange(0, _value.Length);

    internal void SetSelectionCore(int anchor, int focus)
    {
        // Snapping runs before the equality test. A request that snaps onto the current range then
        // neither bumps the blink version nor repaints.
        anchor = TextEditing.Snap(_value, anchor);
        focus = TextEditing.Snap(_value, focus);
        if (anchor == _anchor && focus == _focus)
            return;
        _anchor = anchor;
        _focus = focus;
        CaretBlinkVersion++;
        MarkDirty(ElementDirtyFlags.Paint);
    }

    /// <summary>
    /// Applies one value+selection change with no composition or history side
    /// effect: at most one Layout+Paint dirty and one <c>value</c> notification.
    /// <c>:placeholder-shown</c> is refreshed inside.
    /// </summary>
    internal bool SetEditState(string value, int anchor, int focus)
    {
        // Ordinal comparison. Only a real change marks layout and raises the "value" notification.
        bool changed = !string.Equals(_value, value, StringComparison.Ordinal);
        if (changed)
        {
            _value = value;
            UpdatePlaceholderShown();
            MarkDirty(ElementDirtyFlags.Layout | ElementDirtyFlags.Paint);
            Root?.NotifyPropertyChanged(this, "value");
        }

        // The selection is applied after the value is stored, because Snap measures against
        // _value. Reversing the order would clamp to the old text.
        SetSelectionCore(anchor, focus);
        return changed;
    }

    /// <summary>
    /// Sets the composition state: the marked text, its DOCUMENT start offset and
    /// a selection relative to the marked text (used by
    /// <see cref="InputTextClient.SetComposition"/> and <see cref="SetValue(string)"/>).
    /// Empty text collapses to the all-zero clear state (start is ignored).
    /// </summary>
    internal void SetCompositionState(string text, int start, int selStart, int selEnd)
    {
        text ??= "";
        // Example: text "ab", selStart 5, selEnd 1 gives selStart 2 and selEnd 2. The end is never
        // before the start, and both stay within the marked text.
        start = text.Length == 0 ? 0 : TextEditing.Snap(_value, start);
        selStart = Math.Max(0, Math.Min(selStart, text.Length));
        selEnd = Math.Max(selStart, Math.Min(selEnd, text.Length));

        if (string.Equals(_composition, text, StringComparison.Ordinal) &&
            start == _compositionStart &&
            selStart == _compositionSelStart &&
            selEnd == _compositionSelEnd)
            return;

        _composition = text;
        _compositionStart = start;
        _compositionSelStart = text.Length == 0 ? 0 : selStart;
        _compositionSelEnd = text.Length == 0 ? 0 : selEnd;
        // The placeholder also hides while marked text exists, so the state is refreshed on
        // composition changes.
        UpdatePlaceholderShown();
        MarkDirty(ElementDirtyFlags.Layout | ElementDirtyFlags.Paint);
    }

    internal void SetValue(string value)
    {
        // A textarea value is sanitized for multiline text; a single-line value is
        // taken as given, with null reading as empty.
        value = IsMultiline ? TextEditing.SanitizeMultiline(value) : (value ?? "");

        // The comparison runs after sanitizing, so assigning an equal value keeps the composition
        // and the history intact.
        if (string.Equals(_value, value, StringComparison.Ordinal))
            return;

        // The composition is cleared before the value changes, because its start offset refers to
        // the old value. The input system is told it was discarded, not committed.
        if (IsComposing)
        {
            SetCompositionState("", 0, 0, 0);
            Root?.Input.OnCompositionDiscarded(this);
        }

        // The caret collapses at the end. For "hello", anchor and focus are both 5.
        SetEditState(value, value.Length, value.Length);

        // SetValue is a hard history boundary: the new content is the fresh
        // origin. Cursor lands at end.
        History.Reset(value, value.Length, value.Length);
    }

    internal void SetPlaceholder(string? placeholder)
    {
        if (string.Equals(Placeholder, placeholder, StringComparison.Ordinal))
            return;

        Placeholder = placeholder;
        UpdatePlaceholderShown();
        PropertyChanged("placeholder", ElementDirtyFlags.Style | ElementDirtyFlags.Layout | ElementDirtyFlags.Paint | ElementDirtyFlags.Semantics);
    }

    internal void SetInputType(string type)
    {
        if (string.Equals(InputType, type, StringComparison.Ordinal))
            return;

        InputType = type;
        PropertyChanged("type", ElementDirtyFlags.Style | ElementDirtyFlags.Layout | ElementDirtyFlags.Paint | ElementDirtyFlags.Semantics);
        // type selects the default soft-keyboard kind (email/number/url/tel), so a
        // type transition changes input options too.
        Root?.Input.OnTextInputOptionsChanged(this);
    }

    internal void SetInputMode(string? inputMode)
    {
        if (string.Equals(InputMode, inputMode, StringComparison.Ordinal))
            return;
        InputMode = inputMode;
        // Input options mark Style and Semantics only, because they do not affect measure or
        // paint.
        InputOptionChanged("inputmode");
    }

    internal void SetEnterKeyHint(string? enterKeyHint)
    {
        if (string.Equals(EnterKeyHint, enterKeyHint, StringComparison.Ordinal))
            return;
        EnterKeyHint = enterKeyHint;
        InputOptionChanged("enterkeyhint");
    }

    internal void SetAutoCorrect(string? autoCorrect)
    {
        if (string.Equals(AutoCorrect, autoCorrect, StringComparison.Ordinal))
            return;
        AutoCorrect = autoCorrect;
        InputOptionChanged("autocorrect");
    }

    internal void SetAutoCapitalize(string? autoCapitalize)
    {
        if (string.Equals(AutoCapitalize, autoCapitalize, StringComparison.Ordinal))
            return;
        AutoCapitalize = autoCapitalize;
        InputOptionChanged("autocapitalize");
    }

    internal void SetShowSuggestions(bool showSuggestions)
    {
        if (ShowSuggestions == showSuggestions)
            return;
        ShowSuggestions = showSuggestions;
        // ShowSuggestions and IsSensitive are not reflected attributes, so only the platform
        // options are refreshed and no property change is raised.
        Root?.Input.OnTextInputOptionsChanged(this);
    }

    internal void SetIsSensitive(bool sensitive)
    {
        if (IsSensitive == sensitive)
            return;
        IsSensitive = sensitive;
        Root?.Input.OnTextInputOptionsChanged(this);
    }

    private void InputOptionChanged(string name)
    {
        PropertyChanged(name, ElementDirtyFlags.Style | ElementDirtyFlags.Semantics);
        Root?.Input.OnTextInputOptionsChanged(this);
    }

    internal void SetDisabled(bool disabled)
    {
        if (IsDisabled == disabled)
            return;

        // Disabled is recorded through the pseudo-state. No field in this class holds it.
        SetState(PseudoStates.Disabled, disabled);
        PropertyChanged("disabled", ElementDirtyFlags.Semantics);
    }

    internal void SetReadOnly(bool readOnly)
    {
        if (ReadOnly == readOnly)
            return;

        ReadOnly = readOnly;
        // Readonly affects style, paint and semantics, but not measure.
        PropertyChanged("readonly", ElementDirtyFlags.Style | ElementDirtyFlags.Paint | ElementDirtyFlags.Semantics);
    }

    /// <summary>
    /// Shown only when both the value and the marked text are empty and the placeholder is
    /// non-empty.
    /// </summary>
    private void UpdatePlaceholderShown()
        => SetState(PseudoStates.PlaceholderShown, _value.Length == 0 && _composition.Length == 0 &&
            !string.IsNullOrEmpty(Placeholder));

    /// <summary>
    /// Snapshots the committed value for the HTML change event when focus arrives;
    /// blur consumes the snapshot through TakeChangedSinceFocus. A null snapshot
    /// means the field never had focus and must not report a phantom change.
    /// </summary>
    internal void OnFocused()
    {
        // The snapshot is of the committed value only. Marked text at focus time is not part of
        // it.
        _valueAtFocus = _value;
        History.BreakCoalescing();
        CaretBlinkVersion++; // the caret resumes its visible blink phase on focus
    }

    /// <summary>
    /// Returns true, once, when the committed value differs from what was there at the
    /// last focus; then clears the snapshot.
    /// </summary>
    internal bool TakeChangedSinceFocus()
    {
        // With no snapshot the result is false. The snapshot is cleared on every call, so a second
        // call without a new focus reports false.
        bool changed = _valueAtFocus != null && !string.Equals(_valueAtFocus, _value, StringComparison.Ordinal);
        _valueAtFocus = null;
        return changed;
    }

    /// <summary>
    /// Maps a DOCUMENT offset (value + spliced composition) to a VALUE offset.
    /// The two coincide when not composing or for offsets at/before the
    /// composition start; an offset inside (start, start + length] maps to the
    /// composition start, later offsets shift back by its length. Always
    /// returns a value-local offset in [0, Value.Length].
    /// </summary>
    internal int DocumentToValue(int offset)
    {
        // Example: value "abef", composition "cd" at 2 (document "abcdef"). Document 1 maps to 1,
        // 3 and 4 map to 2, and 5 maps to 3. Only this first branch clamps negative offsets to 0.
        if (_composition.Length == 0 || offset <= _compositionStart)
            return Math.Min(Math.Max(0, offset), _value.Length);
        if (offset <= _compositionStart + _composition.Length)
            return _compositionStart;
        return Math.Min(offset - _composition.Length, _value.Length);
    }

    /// <summary>
    /// Maps a VALUE offset up into the document space: identity when not
    /// composing, at the composition start, or before it; shifted by the
    /// composition length after it.
    /// </summary>
    internal int ValueToDocument(int offset)
    {
        // Not clamped. Example with "cd" at 2: value 3 maps to 5, and value 2 maps to 2.
        if (_composition.Length == 0 || offset < _compositionStart)
            return offset;
        // An offset exactly at the composition start stays before the marked text, matching
        // DocumentToValue.
        if (offset == _compositionStart)
            return offset;
        return offset + _composition.Length;
    }
}

/// <summary>
/// The platform text-input client for an <see cref="InputElement"/>. Every
/// mutation runs inside the owning root's dispatch scope and is gated on the
/// element still being attached and editable. The getters (Length, Selection,
/// Composition) read the element's current state.
/// </summary>
internal sealed class InputTextClient : ITextInputClient
{
    private readonly InputElement _element;

    public InputTextClient(InputElement element) => _element = element;

    /// <summary>The captured editing element.</summary>
    public InputElement Element => _element;

    // The committing-edit availability gate (composition has its own discard path,
    // so it deliberately does not check IsComposing).
    private bool Editable => _element.IsAttached && !_element.IsDisabled && !_element.ReadOnly;

    // Everything advertised to the platform is derived from the element state at
    // read time, so a changed attribute surfaces without re-creating the client.
    public JalleDor.Platform.TextInputOptions Options
    {
        get
        {
            JalleDor.Platform.TextInputContentType content = ResolveContentType(_element.InputType, _element.GetAttribute("autocomplete"));

            // Lang reaches the platform as a locale hint, nearest ancestor wins.
            string? language = _element.EffectiveLanguage;

            // A multiline field always advertises Text. IsSensitive and ShowSuggestions still use
            // the resolved content, so a textarea with autocomplete "one-time-code" is sensitive
            // and shows no suggestions.
            JalleDor.Platform.TextInputOptions options = new(
                _element.IsMultiline ? JalleDor.Platform.TextInputContentType.Text : content,
                _element.IsMultiline,
                ParseAutoCorrect(_element.GetAttribute("autocorrect")))
            {
                InputMode = ParseInputMode(_element.GetAttribute("inputmode")),
                ReturnKeyType = ParseReturnKeyType(_element.GetAttribute("enterkeyhint")),
                AutoCapitalization = ParseAutoCapitalization(_element.GetAttribute("autocapitalize")),

                // Password, new-password and one-time-code content, or an explicit
                // sensitive flag, request secure entry.
                IsSensitive = _element.IsSensitive || content is JalleDor.Platform.TextInputContentType.Password or JalleDor.Platform.TextInputContentType.OneTimeCode or JalleDor.Platform.TextInputContentType.NewPassword,

                // Suggestions are off for one-time-code content and under the
                // per-element suggestion opt-out.
                ShowSuggestions = _element.ShowSuggestions && content != JalleDor.Platform.TextInputContentType.OneTimeCode,
                IsReadOnly = _element.ReadOnly,
                LocaleHints = language is null ? null : new[] { language },
            };

            return options;
        }
    }

    // An autocomplete token (one-time-code / new-password / current-password /
    // username) wins; otherwise type selects the content kind, and an unknown
    // type falls back to an email/tel/url autocomplete token, then to text.
    private static JalleDor.Platform.TextInputContentType ResolveContentType(string? inputType, string? autoComplete)
    {
        // The whole trimmed, lower-cased value must match. A value holding several tokens matches
        // none of these.
        string? ac = autoComplete?.Trim().ToLowerInvariant();
        if (ac == "one-time-code") return JalleDor.Platform.TextInputContentType.OneTimeCode;
        if (ac == "new-password") return JalleDor.Platform.TextInputContentType.NewPassword;
        if (ac == "current-password") return JalleDor.Platform.TextInputContentType.Password;
        if (ac == "username") return JalleDor.Platform.TextInputContentType.Username;

        // The type is lower-cased but not trimmed.
        return (inputType ?? "text").ToLowerInvariant() switch
        {
            "password" => JalleDor.Platform.TextInputContentType.Password,
            "number" => JalleDor.Platform.TextInputContentType.Number,
            "email" => JalleDor.Platform.TextInputContentType.Email,
            "url" => JalleDor.Platform.TextInputContentType.Url,
            "search" => JalleDor.Platform.TextInputContentType.Search,
            "tel" => JalleDor.Platform.TextInputContentType.Phone,
            _ => ac switch
            {
                "email" => JalleDor.Platform.TextInputContentType.Email,
                "tel" => JalleDor.Platform.TextInputContentType.Phone,
                "url" => JalleDor.Platform.TextInputContentType.Url,
                _ => JalleDor.Platform.TextInputContentType.Text,
            },
        };
    }

    // inputmode closed set: unknown or absent values fall back to Normal
    // (default keyboard behavior).
    private static JalleDor.Platform.TextInputMode ParseInputMode(string? value) => value?.Trim().ToLowerInvariant() switch
    {
        "none" => JalleDor.Platform.TextInputMode.None,
        "text" => JalleDor.Platform.TextInputMode.Text,
        "decimal" => JalleDor.Platform.TextInputMode.Decimal,
        "numeric" => JalleDor.Platform.TextInputMode.Numeric,
        "tel" => JalleDor.Platform.TextInputMode.Tel,
        "search" => JalleDor.Platform.TextInputMode.Search,
        "email" => JalleDor.Platform.TextInputMode.Email,
        "url" => JalleDor.Platform.TextInputMode.Url,
        _ => JalleDor.Platform.TextInputMode.Default
    };

    // enterkeyhint closed set: unknown or absent values miss the match and fall
    // back to Unspecified (the platform default return key).
    private static JalleDor.Platform.TextInputReturnKeyType ParseReturnKeyType(string? value) => value?.Trim().ToLowerInvariant() switch
    {
        "done" => JalleDor.Platform.TextInputReturnKeyType.Done,
        "go" => JalleDor.Platform.TextInputReturnKeyType.Go,
        "next" => JalleDor.Platform.TextInputReturnKeyType.Next,
        "previous" => JalleDor.Platform.TextInputReturnKeyType.Previous,
        "enter" => JalleDor.Platform.TextInputReturnKeyType.Return,
        "search" => JalleDor.Platform.TextInputReturnKeyType.Search,
        "send" => JalleDor.Platform.TextInputReturnKeyType.Send,
        _ => JalleDor.Platform.TextInputReturnKeyType.Default
    };

    // autocapitalize closed set: "on" and "sentences" are the same behavior;
    // "words"/"characters" map directly; anything else falls back to Default.
    private static JalleDor.Platform.TextInputAutoCapitalization ParseAutoCapitalization(string? value) => value?.Trim().ToLowerInvariant() switch
    {
        "on" or "sentences" => JalleDor.Platform.TextInputAutoCapitalization.Sentences,
        "words" => JalleDor.Platform.TextInputAutoCapitalization.Words,
        "characters" => JalleDor.Platform.TextInputAutoCapitalization.Characters,
        _ => JalleDor.Platform.TextInputAutoCapitalization.None
    };

    // autocorrect: "off", "false", "no" or "0" suppress correction; any other
    // or absent value leaves it enabled.
    private static bool ParseAutoCorrect(string? value)
    {
        string? normalized = value?.Trim().ToLowerInvariant();
        // Absent (null) is not in the set, so autocorrect stays enabled.
        bool disabled = normalized is "off" or "false" or "no" or "0";
        return !disabled;
    }

    /// <summary>
    /// Length is in document space: committed value plus marked text.
    /// </summary>
    public int Length => _element.Value.Length + _element.CompositionText.Length;

    public JalleDor.Platform.TextInputRange Selection
    {
        get
        {
            InputElement element = _element;
            // Composition-local offsets are shifted into document space. Start 2 with a local
            // selection of 1..1 reports 3..3.
            if (element.IsComposing)
                return new JalleDor.Platform.TextInputRange(element.CompositionStart + element.CompositionSelectionStart, element.CompositionStart + element.CompositionSelectionEnd);
            return new JalleDor.Platform.TextInputRange(element.SelectionStart, element.SelectionEnd);
        }

        set
        {
            InputElement element = _element;
            // Only attachment is checked, not editability, so the platform can still move the
            // selection in a read-only or disabled field.
            if (!element.IsAttached)
                return;
            Run(() =>
            {
                // The range is clamped to the document length, since platform offsets include
                // marked text.
                JalleDor.Platform.TextInputRange range = value.Clamp(Length);
                if (element.IsComposing)
                {
                    int compStart = element.CompositionStart, compEnd = compStart + element.CompositionText.Length;
                    // A range inside the marked text moves only the composition selection. The
                    // value selection is untouched.
                    if (range.Start >= compStart && range.End <= compEnd)
                    {
                        element.SetCompositionState(
                            element.CompositionText, compStart,
                            range.Start - compStart, range.End - compStart);
                        return;
                    }
                    // Any range reaching outside the marked text commits it, then becomes the
                    // value selection.
                    element.Root.Input.FinishComposition(element, commit: true, notifyPlatform: false);
                }
                element.SetSelectionCore(range.Start, range.End);
            });
        }
    }

    public JalleDor.Platform.TextInputRange? Composition => _element.IsComposing ? new JalleDor.Platform.TextInputRange(_element.CompositionStart, _element.CompositionStart + _element.CompositionText.Length)
        : null;

    public string GetText(JalleDor.Platform.TextInputRange range)
    {
        // The text comes from DisplayText, so marked text is included. For a password, the slice
        // is masked.
        string text = _element.DisplayText;
        JalleDor.Platform.TextInputRange clamped = range.Clamp(text.Length);
        // The range can land between code points; snap each end to its
        // grapheme-cluster boundary so the slice never splits a cluster.
        int start = TextEditing.Snap(text, clamped.Start), end = TextEditing.Snap(text, clamped.End);
        // A range that collapses or reverses after snapping yields "".
        if (end <= start) return "";
        string sub = text[start..end];
        return _element.IsPassword ? TextEditing.Mask(sub) : sub;
    }

    public Rect GetCaretRect()
    {
        JalleDor.Platform.TextInputRange range = Selection;
        // The caret rect is the bounds of an empty range at the selection end. A detached element
        // gives the default rect.
        return _element.Root?.Input.GetTextBounds(_element, JalleDor.Platform.TextInputRange.Caret(range.End))
            ?? default;
    }

    public Rect GetTextBounds(JalleDor.Platform.TextInputRange range) =>
        _element.Root?.Input.GetTextBounds(_element, range) ?? default;

    public void SetComposition(string text, JalleDor.Platform.TextInputRange selection)
    {
        // A null text clears the marked text.
        text ??= "";
        // The null check runs first, so a null clear also obeys the editability gate.
        if (!Editable) return;
        // A secure field never raises a composition; refuse stray input so no
        // marked text lands inside the masked value.
        if (_element.IsPassword && text.Length > 0) return;
        // Marked text is sanitized like inserted text, so a single-line field gets single-line
        // marked text.
        Run(() => _element.Root.Input.UpdateComposition(_element, _element.SanitizeInsertedText(text), selection.Start, selection.End));
    }

    public void Commit(string text)
    {
        text ??= "";
        if (!Editable)
        {
            // A non-editable field drops any marked text (commit: false) instead of inserting it,
            // and the committed text is ignored.
            if (_element.IsComposing && _element.IsAttached)
                Run(() => _element.Root.Input.FinishComposition(_element, commit: false, notifyPlatform: false));
            return;
        }
        Run(() => _element.Root.Input.CommitText(_element, text));
    }

    public void ReplaceRange(JalleDor.Platform.TextInputRange range, string text)
    {
        text ??= "";
        if (!Editable) return;
        Run(() =>
        {
            InputElement element = _element;
            // The range is clamped in document space before it is compared with the composition
            // bounds.
            JalleDor.Platform.TextInputRange r = range.Clamp(Length);
            if (element.IsComposing)
            {
                // A range overlapping or touching the marked text commits it
                // first; any other range maps its document offsets back to
                // value offsets.
                int compStart = element.CompositionStart, compEnd = compStart + element.CompositionText.Length;
                // With marked text at 2..4, range 0..1 maps to value 0..1 and 5..6 maps to value
                // 3..4, with no commit.
                if ((r.End > compStart && r.Start < compEnd) || r.Start == compStart || r.End == compEnd)
                    element.Root.Input.FinishComposition(element, commit: true, notifyPlatform: true);
                else
                {
                    int vs = element.DocumentToValue(r.Start), ve = element.DocumentToValue(r.End);
                    element.Root.Input.ReplaceValueRange(element, vs, ve, text, keepComposition: true);
                    return;
                }
            }
            // When not composing, document and value offsets coincide, so no mapping is needed.
            element.Root.Input.ReplaceValueRange(element, r.Start, r.End, text, keepComposition: false);
        });
    }

    /// <summary>
    /// Mutations run inside one dispatch scope. EndDispatch runs even if the action throws, and a
    /// detached element is a no-op.
    /// </summary>
    private void Run(System.Action action)
    {
        UIRoot? root = _element.Root;
        if (root == null) return;
        root.BeginDispatch();
        try { action(); }
        finally { root.EndDispatch(); }
    }
}
