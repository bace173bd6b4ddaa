using System.Globalization;
using JalleDor.Controls.Primitives;
using JalleDor.Platform;
using JalleDor.UI;

namespace JalleDor.Controls;

/// <summary>
/// Text box that projects its value through a mask and keeps the caret on edit positions. Without a
/// mask the raw value passes through unchanged.
/// </summary>
public sealed class MaskedTextBox : Control
{
    /// <summary>
    /// Ordinal comparison, so values differing only by culture or case rules still count as
    /// changes.
    /// </summary>
    private readonly ControllableState<string> _text = new(StringComparer.Ordinal);
    private readonly FormControlBehavior _form = new();
    private readonly Ref<Element> _inputRef = new();
    private InputElement? _inputElement;
    private string? _mask;
    private CultureInfo? _culture;
    /// <summary>
    /// Empty-mask provider for use before the first SyncProvider call replaces it.
    /// </summary>
    private MaskedTextProvider _provider = new("", null, '_');
    private string _formatted = "";
    private char _promptChar = '_';
    private int _caret;
    private int _selectionAnchor;
    private int _selectionFocus;
    private int _preEditCaret;
    private PhysicalKey? _editKey;
    private long _editVersion;

    public string? Mask { get; set; }
    public CultureInfo? Culture { get; set; } = CultureInfo.CurrentCulture;

    public string? Text { get; set; }
    public string DefaultText { get; set; } = "";
    public Action<string>? TextChanged { get; set; }

    public char PromptChar { get; set; } = '_';
    public string? Watermark { get; set; }
    public bool IsReadOnly { get; set; }
    public bool IsEnabled { get; set; } = true;

    // Form participation
    public string? Name { get; set; }
    public bool Required { get; set; }
    public string? RequiredMessage { get; set; }
    public IReadOnlyList<FormValidator>? Validators { get; set; }
    public IReadOnlyList<AsyncFormValidator>? AsyncValidators { get; set; }
    public bool Invalid { get; set; }
    public string? ValidationMessage { get; set; }
    public bool Disabled { get; set; }
    public bool ReadOnly { get; set; }

    /// <summary>Whether every editable position of the mask holds a content character.</summary>
    public bool MaskFull => _provider.MaskFull;

    /// <summary>
    /// Whether the mask is complete: filled and unambiguous.
    /// </summary>
    public bool MaskCompleted => _provider.MaskCompleted;
    // Formatted offsets, clamped to the document:
    public int SelectionStart => ClampIndex(Math.Min(LiveAnchor, LiveFocus));
    public int SelectionEnd => ClampIndex(Math.Max(LiveAnchor, LiveFocus));
    public int SelectionLength => SelectionEnd - SelectionStart;
    public int CaretIndex => ClampIndex(LiveFocus);

    /// <summary>The mounted input element (for focus), or <c>null</c> before it mounts.</summary>
    private InputElement? HeldInput => _inputRef.Current as InputElement
                                         ?? Ref?.Current as InputElement ?? _inputElement;

    /// <summary>
    /// The live selection, read from the held input element when it is mounted, else the
    /// last committed selection state.
    /// </summary>
    private int LiveAnchor => HeldInput?.SelectionAnchor ?? _selectionAnchor;
    private int LiveFocus => HeldInput?.SelectionFocus ?? _selectionFocus;

    protected override Node Build()
    {
        // Runs first. A mask, culture or prompt change clears _formatted, so any non-empty value
        // below counts as new and is projected through the new provider.
        SyncProvider();
        var form = UseFormContext();
        var value = _text.Sync(Text, DefaultText, TextChanged);
        if (_provider.Mask.Length == 0)
        {
            _formatted = value;
        }
        else if (!string.Equals(value, _formatted, StringComparison.Ordinal))
        {
            // A genuinely new value (controlled update, reset or surrounding-form read):
            // re-project it through the mask so the invariant holds.
            _provider.Set(value);
            _formatted = _provider.Text;
            // An externally supplied value puts the caret at the end of the formatted text.
            _caret = _selectionAnchor = _selectionFocus = _formatted.Length;
        }
        else
        {
            _formatted = _provider.Text;
        }

        // The form reads the formatted text. A form write goes into _text, with non-strings
        // converted by ToString and null turned into "".
        UseFormControl(_form, form, Name, Required, RequiredMessage, Validators, AsyncValidators,
            () => _formatted, _formatted, v => _text.Set(v is string s ? s : v?.ToString() ?? ""),
            disabled: !IsEnabled || Disabled, readOnly: IsReadOnly || ReadOnly);

        // Re-apply the committed selection after the pass has applied the edit: rebuilt
        // nodes reset the element's selection state.
        var editVersion = _editVersion;
        // Copied into locals so the effect applies this pass's selection and re-runs when any of
        // them changes.
        var anchor = _selectionAnchor;
        var focus = _selectionFocus;
        UseEffect(() =>
        {
            // Only masked mode restores the selection. Unmasked input keeps the element's own
            // selection.
            if (_provider.Mask.Length != 0)
                HeldInput?.SetSelectionRange(ClampIndex(anchor), ClampIndex(focus));
            return null;
        }, editVersion, _formatted, anchor, focus);

        var input = new Input
        {
            Id = Id,
            AriaLabel = AriaLabel,
            Role = JalleDor.UI.Role.TextBox,
            Value = _formatted,
            Placeholder = Watermark,
            ReadOnly = IsReadOnly || ReadOnly,
            Disabled = !IsEnabled || Disabled,
            InputType = "text",
            Ref = Ref ?? _inputRef,
            OnInput = OnInput,
            // Capture the physical edit key and the caret before the edit.
            OnKeyDown = OnEditKeyDown,
        };
        input.Attributes["part"] = "input";
        input.Attributes["aria-valuetext"] = _formatted;
        input.Attributes["data-mask-complete"] = MaskCompleted ? "true" : null;
        input.MergeAttributes(Attributes);

        var invalid = _form.IsInvalid(Invalid);
        var message = _form.ValidationMessage(Invalid, ValidationMessage);
        _form.ApplyContract(input, Name, Required, invalid, message);

        var wrapper = PartProps.Apply(new Div { Class = "aw-textbox aw-masked-textbox" }, Class, Style, null);
        wrapper.Attributes["aria-disabled"] = input.Disabled ? "true" : null;
        wrapper.Attributes["data-invalid"] = invalid ? "true" : null;
        wrapper.Children.Add(input);

        return new Fragment(new NodeList { wrapper, _form.BuildMessage(invalid, message) });
    }

    /// <summary>
    /// Records only the edit keys (Backspace / Delete) and the caret, captured before the
    /// edit. Every other key leaves that record intact.
    /// </summary>
    private void OnEditKeyDown(KeyEvent e)
    {
        var key = e.PhysicalKey;
        if (key is PhysicalKey.Backspace or PhysicalKey.Delete)
        {
            // The element's live caret takes precedence over the last committed one.
            _preEditCaret = HeldInput?.SelectionFocus ?? _caret;
            _editKey = e.PhysicalKey;
        }
    }

    private void OnInput(InputEvent e)
    {
        // Remembered so HeldInput still finds the element when neither ref is set.
        if (e.CurrentTarget is InputElement ce) _inputElement = ce;
        var editKey = _editKey;
        // The recorded key is consumed here, so it applies only to this input event.
        _editKey = null;
        if (_provider.Mask.Length == 0)
        {
            _formatted = e.Value;
            _text.Set(_formatted);
            return;
        }

        // The browser edited the raw value directly. Diff it against the formatted value to
        // isolate the changed span, remove the whole deleted span, type the inserted text
        // over it from its first edit position, then snap to the formatted result.
        var old = _formatted;
        var now = e.Value;
        var leftCommon = 0;
        // Common prefix of the old and new text. Example: old "ab_", new "abX_" gives leftCommon
        // 2.
        while (leftCommon < old.Length && leftCommon < now.Length && old[leftCommon] == now[leftCommon])
            leftCommon++;
        var rightCommon = 0;
        // Common suffix, limited so it never overlaps the prefix. Example: old "aa", new "aaa"
        // gives leftCommon 2, rightCommon 0 and inserted "a".
        while (rightCommon < old.Length - leftCommon && rightCommon < now.Length - leftCommon
               && old[old.Length - 1 - rightCommon] == now[now.Length - 1 - rightCommon])
            rightCommon++;

        var deletedStart = leftCommon;
        var deletedEnd = old.Length - rightCommon;
        var inserted = now[leftCommon..(now.Length - rightCommon)];

        // The changed span is removed first. A positive result is treated below as content having
        // been removed.
        var literalShift = _provider.RemoveRange(deletedStart, deletedEnd - deletedStart);
        int target;

        if (inserted.Length > 0)
        {
            // Insertion. Type `inserted` over the editable positions, starting at the first
            // edit position at or after the insertion point. Characters the provider rejects
            // are skipped without advancing.
            var pos = _provider.FindEditPositionFrom(leftCommon, forward: true);
            // With no edit position after the insertion point, typing falls back to the first
            // empty one.
            if (pos < 0)
                pos = _provider.FindEmptyEditPositionFrom(0, forward: true);
            int? lastWritten = null;
            // Stops once edit positions run out, so leftover inserted characters are dropped.
            for (var i = 0; i < inserted.Length && pos >= 0; i++)
            {
                var raw = inserted[i];
                if (raw == PromptChar)
                {
                    // A prompt char leaves its position empty and moves on to the next one.
                    pos = _provider.FindEditPositionFrom(pos + 1, forward: true);
                }
                else
                {
                    var editIndex = _provider.GetEditPosition(pos);
                    // A rejected character leaves pos unchanged, and the next character tries the
                    // same position.
                    if (_provider.Replace(raw, editIndex))
                    {
                        lastWritten = pos;
                        pos = _provider.FindEditPositionFrom(pos + 1, forward: true);
                    }
                }
            }

            if (lastWritten is { } written)
            {
                var next = _provider.FindEmptyEditPositionFrom(written + 1, forward: true);
                // The caret lands on the next empty edit position after the last character
                // written, or at the end when none is left.
                target = next >= 0 ? next : _provider.FormattedLength;
            }
            else
            {
                target = SnapForward(literalShift > 0 ? deletedStart : leftCommon);
            }
        }
        else if (literalShift > 0)
        {
            // A pure deletion that removed content: snap forward to the first edit position
            // from the start of the deleted span.
            target = SnapForward(deletedStart);
        }
        else if (deletedEnd - deletedStart == 1)
        {
            // A single character deleted that held no content (a literal or an empty slot).
            // Backspace removes the content of the edit position before it, Delete that of
            // the one after it; without a recorded key the element's live caret decides.
            var caret = HeldInput?.SelectionFocus ?? _caret;
            // Backspace deletes backward. Without a recorded key, a caret at or after the deleted
            // span also counts as backward.
            var backward = editKey == PhysicalKey.Backspace || (editKey is null && caret >= deletedEnd);
            var editPos = backward
                ? _provider.FindEditPositionFrom(Math.Max(0, deletedStart - 1), forward: false)
                : _provider.FindEditPositionFrom(deletedEnd, forward: true);
            if (editPos >= 0)
            {
                _provider.RemoveAt(_provider.GetEditPosition(editPos));
                target = editPos;
            }
            else
            {
                target = SnapForward(deletedStart);
            }
        }
        else
        {
            // A pure deletion that never touched an editable position.
            target = SnapForward(deletedStart);
        }

        _formatted = _provider.Text;
        // The caret must stay within the formatted text just produced.
        target = ClampIndex(target);
        _caret = _selectionAnchor = _selectionFocus = target;
        // Bumped so the selection effect re-runs even when the text and caret are unchanged.
        _editVersion++;
        _text.Set(_formatted);
        Invalidate();
    }

    /// <summary>
    /// The first edit position at or after a formatted index, else the end of the formatted text.
    /// </summary>
    private int SnapForward(int formattedIndex)
    {
        var pos = _provider.FindEditPositionFrom(formattedIndex, forward: true);
        return pos >= 0 ? pos : _provider.FormattedLength;
    }

    /// <summary>
    /// Limits an offset to the range 0 to the formatted length inclusive.
    /// </summary>
    private int ClampIndex(int index) => Math.Max(0, Math.Min(index, _formatted.Length));

    /// <summary>
    /// Keeps the mask provider in step with the props, rebuilding it (and resetting the
    /// formatted value) when the mask or culture changes.
    /// </summary>
    private void SyncProvider()
    {
        var mask = Mask ?? "";
        var culture = Culture ?? CultureInfo.CurrentCulture;
        // A null _culture means nothing has been built yet, so the first call always rebuilds.
        if (string.Equals(mask, _mask, StringComparison.Ordinal) && _culture is not null
            && _culture.Equals(culture) && PromptChar == _promptChar)
            return;

        _mask = mask;
        _culture = culture;
        _promptChar = PromptChar;
        _provider = new MaskedTextProvider(mask, culture, PromptChar);
        // Cleared so Build re-projects the current value through the new provider.
        _formatted = "";
        _caret = _selectionAnchor = _selectionFocus = 0;
        _editVersion++;
    }

    protected override bool PropsEqual(Component other)
    {
        if (other is not MaskedTextBox o) return false;
        if (!base.PropsEqual(other)) return false;
        // Lists and delegates are compared with Equals, so a fresh instance each render counts as
        // a change even with the same contents.
        return EqualityComparer<string>.Default.Equals(Mask, o.Mask)
            && EqualityComparer<CultureInfo>.Default.Equals(Culture, o.Culture)
            && EqualityComparer<string>.Default.Equals(Text, o.Text)
            && EqualityComparer<string>.Default.Equals(DefaultText, o.DefaultText)
            && EqualityComparer<Action<string>?>.Default.Equals(TextChanged, o.TextChanged)
            && EqualityComparer<char>.Default.Equals(PromptChar, o.PromptChar)
            && EqualityComparer<string?>.Default.Equals(Watermark, o.Watermark)
            && EqualityComparer<bool>.Default.Equals(IsReadOnly, o.IsReadOnly)
            && EqualityComparer<bool>.Default.Equals(IsEnabled, o.IsEnabled)
            && EqualityComparer<string?>.Default.Equals(Name, o.Name)
            && EqualityComparer<bool>.Default.Equals(Required, o.Required)
            && EqualityComparer<string?>.Default.Equals(RequiredMessage, o.RequiredMessage)
            && EqualityComparer<IReadOnlyList<FormValidator>?>.Default.Equals(Validators, o.Validators)
            && EqualityComparer<IReadOnlyList<AsyncFormValidator>?>.Default.Equals(AsyncValidators, o.AsyncValidators)
            && EqualityComparer<bool>.Default.Equals(Invalid, o.Invalid)
            && EqualityComparer<string?>.Default.Equals(ValidationMessage, o.ValidationMessage)
            && EqualityComparer<bool>.Default.Equals(Disabled, o.Disabled)
            && EqualityComparer<bool>.Default.Equals(ReadOnly, o.ReadOnly);
    }

    protected override void AdoptProps(Component other)
    {
        base.AdoptProps(other);
        // Called only with a MaskedTextBox, which PropsEqual checks for.
        var o = (MaskedTextBox)other;
        Mask = o.Mask;
        Culture = o.Culture;
        Text = o.Text;
        DefaultText = o.DefaultText;
        TextChanged = o.TextChanged;
        PromptChar = o.PromptChar;
        Watermark = o.Watermark;
        IsReadOnly = o.IsReadOnly;
        IsEnabled = o.IsEnabled;
        Name = o.Name;
        Required = o.Required;
        RequiredMessage = o.RequiredMessage;
        Validators = o.Validators;
        AsyncValidators = o.AsyncValidators;
        Invalid = o.Invalid;
        ValidationMessage = o.ValidationMessage;
        Disabled = o.Disabled;
        ReadOnly = o.ReadOnly;
    }
}
