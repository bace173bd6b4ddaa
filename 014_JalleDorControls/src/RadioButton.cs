/*
 * Implements a radio button whose mutual exclusion is kept by a per-root registry of groups, keyed
 * by group name, by form plus name, or by parent element. Build renders the button, wires keyboard
 * and activation handlers, and registers an effect that puts the control in its group and marks
 * that group dirty. After each layout of the root, the registry reconciles every group: it picks
 * one checked member as selected, unchecks the other uncontrolled members and chooses a single tab
 * stop. Select and arrow keys change the selection directly and report it through
 * IsCheckedChanged, while controlled members only report the request. Form participation reads and
 * writes the group's value through FormValue and SetFormValue.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

using JalleDor.Controls.Primitives;
using JalleDor.UI;
using JalleDor.Platform;
using JalleDor.Layout;

namespace JalleDor.Controls;

/// <summary>A mutually exclusive choice control. Similar to Html &lt;input type="radio" /&gt;.</summary>
/// <remarks>
/// <conformance status="partial" reference="WAI-ARIA APG Radio Group Pattern; WPF RadioButton; Avalonia RadioButton; Blazor InputRadio; Html input radio semantics; Html form participation">
/// Participates in JalleDor form validation contracts and persisted participation. Controlled checked state, selection-in-effect, disabled exclusions, shared ArrowKey roving focus, and native Space selection are implemented. No native radio peer, token theming, automation wrappers, or native radiogroup context.
/// </conformance>
/// </remarks>
public sealed class RadioButton : Control {
    /// <summary>
    /// Focus options for arrow-key moves, so the new focus is reported as keyboard-originated.
    /// </summary>
    private static readonly FocusOptions s_keyboardFocus = new() { Origin = FocusOrigin.Keyboard };
    /// <summary>
    /// Group key for named radios inside a form: keys match only for the same form instance, by
    /// reference, and the same name compared ordinally, so one name used in two forms gives two
    /// groups.
    /// </summary>
    private readonly struct RadioFormKey : IEquatable<RadioFormKey> {
        private readonly FormContext _form;
        private readonly string _name;
        internal RadioFormKey(FormContext form, string name) { _form = form; _name = name; }
        public bool Equals(RadioFormKey other) => ReferenceEquals(_form, other._form) && string.Equals(_name, other._name, StringComparison.Ordinal);
        public override bool Equals(object obj) => obj is RadioFormKey key && Equals(key);
        public override int GetHashCode() => HashCodeCompat.Combine(_form.GetHashCode(), StringComparer.Ordinal.GetHashCode(_name));
    }
    /// <summary>
    /// Registry of groups for one root; it stays subscribed to the root's LayoutCompleted only
    /// while at least one group exists.
    /// </summary>
    private sealed class Groups {
        private readonly UIRoot _root;
        private readonly Dictionary<object, Group> _groups = new();
        internal Groups(UIRoot root) => _root = root;
        internal Group Get(object key) {
            if (_groups.TryGetValue(key, out Group group)) { return group; }
            // Only the first group subscribes, and Remove unsubscribes when the last group goes,
            // so the handler is never attached twice.
            if (_groups.Count == 0) { _root.LayoutCompleted += Update; }
            _groups.Add(key, group = new Group(this, key));
            return group;
        }
        internal void Remove(object key) {
            _groups.Remove(key);
            if (_groups.Count == 0) { _root.LayoutCompleted -= Update; }
        }
        /// <summary>
        /// Runs after every layout; a focused element owned by a RadioButton is passed to each
        /// group, which may make it the tab stop.
        /// </summary>
        private void Update(UIRoot root) {
            RadioButton focused = root.FocusManager.FocusedElement?.Owner as RadioButton;
            foreach (Group group in _groups.Values) { group.Update(focused); }
        }
    }
    /// <summary>
    /// One exclusive set: members in join order, the member drawn as selected, the member given tab
    /// index 0, and a flag asking the next layout to reconcile the checked states again.
    /// </summary>
    private sealed class Group {
        private readonly Groups _owner;
        private readonly object _key;
        internal readonly List<RadioButton> Members;
        internal RadioButton Selected { get; private set; }
        internal RadioButton TabStop { get; private set; }
        internal bool SelectionDirty { get; set; }
        public Group(Groups owner, object key) { _owner = owner; _key = key; Members = new(); }
        /// <summary>
        /// Clears references to the leaving member and marks the group dirty so the next layout
        /// picks again; an emptied group is dropped from the registry.
        /// </summary>
        internal void Remove(RadioButton member) {
            Members.Remove(member);
            if (Selected == member) { Selected = null; }
            if (TabStop == member) { TabStop = null; }
            SelectionDirty = true;
            if (Members.Count == 0) { _owner.Remove(_key); }
        }
        /// <summary>
        /// Both the old and the new member are invalidated because Build reads Selected to decide
        /// whether to draw the mark.
        /// </summary>
        internal void SetSelected(RadioButton member) {
            if (Selected == member) { return; }
            RadioButton old = Selected;
            Selected = member;
            old?.InvalidateFromLayout();
            member?.InvalidateFromLayout();
        }
        internal void Update(RadioButton focused) {
            if (SelectionDirty) {
                SelectionDirty = false;
                // The current Selected keeps its place while it is still checked, so a later
                // checked member does not replace it.
                RadioButton selected = Selected?._checked.Value == true ? Selected : null;
                foreach (RadioButton member in Members) {
                    if (!member._checked.Value) { continue; }
                    // A controlled member beats an uncontrolled one. Example: A is uncontrolled,
                    // checked and selected, and B has IsChecked true; B wins and A is unchecked
                    // below. Between two controlled members the earlier one stays.
                    if (selected is null || member._checked.IsControlled && !selected._checked.IsControlled) { selected = member; }
                }
                SetSelected(selected);
                // Only uncontrolled members are unchecked here; a controlled member keeps its
                // supplied value even when another member is selected.
                foreach (RadioButton member in Members) {
                    if (member != selected && !member._checked.IsControlled && member._checked.Value) { member._checked.Set(false); }
                }
            }
            // Tab stop priority: the focused member of this group, then Selected, each only if it
            // can be navigated to.
            RadioButton stop = focused is not null && focused.CanNavigate && ReferenceEquals(focused._group, this) ? focused : Selected is not null && Selected.CanNavigate ? Selected : null;
            // Otherwise the earliest navigable member in tree order is used; if none can be
            // navigated to, TabStop becomes null.
            if (stop is null) {
                foreach (RadioButton member in Members) {
                    if (member.CanNavigate && (stop is null || Element.CompareTreeOrder(member._element, stop._element) < 0)) { stop = member; }
                }
            }
            // An unchanged tab stop causes no rebuild.
            if (stop == TabStop) { return; }
            RadioButton old = TabStop;
            TabStop = stop;
            old?.InvalidateFromLayout();
            stop?.InvalidateFromLayout();
        }
    }
    /// <summary>
    /// Registries are held weakly per root, so a registry does not keep its root alive.
    /// </summary>
    private static readonly ConditionalWeakTable<UIRoot, Groups> s_groups = new();
    /// <summary>
    /// Checked state, either taken from IsChecked or kept internally.
    /// </summary>
    private readonly ControllableState<bool> _checked = new();
    private readonly FormControlBehavior _form = new();
    /// <summary>
    /// First root element of this control, found lazily; used for tree order, focus and key-target
    /// checks.
    /// </summary>
    private Element _element;
    /// <summary>
    /// Null before the first membership update and after unmount.
    /// </summary>
    private Group _group;
    /// <summary>Optional shared mutually exclusive register within the root. A named control claims an entire form; an unnamed one remains within its parent.</summary>
    public string GroupName { get; set; }
    /// <summary>The Html name submitted for the selected member.</summary>
    public string Name { get; set; }
    /// <summary>The Html value submitted for the selected member. Defaults to Html "on" and remains value for an unchecked member.</summary>
    public string Value { get; set; } = "on";
    /// <summary>Requires one enabled member in the form's named radio group to be selected.</summary>
    public bool Required { get; set; }
    /// <summary>Validation message for a missing selection.</summary>
    public string RequiredMessage { get; set; }
    /// <summary>Value validators applied to the selected member in this form.</summary>
    public IReadOnlyList<FormValidator> Validators { get; set; }
    /// <summary>Asynchronous value validators applied to the selected member in this form.</summary>
    public IReadOnlyList<AsyncFormValidator> AsyncValidators { get; set; }
    /// <summary>External invalid state, commonly supplied by FormField.</summary>
    public bool Invalid { get; set; }
    /// <summary>External validation message associated with the selected member.</summary>
    public string ValidationMessage { get; set; }
    /// <summary>Disables this member and excludes it from selection and activation.</summary>
    public bool Disabled { get; set; }
    /// <summary>Whether the control is enabled. Defaults to true.</summary>
    public bool IsEnabled { get; set; } = true;
    /// <summary>Allows keyboard focus and form validation/inspection without changing selection.</summary>
    public bool ReadOnly { get; set; }
    /// <summary>External checked state. If null, the radio keeps its selected state internally.</summary>
    public bool? IsChecked { get; set; }
    /// <summary>Initial selection for an internally managed mutually exclusive group.</summary>
    public bool DefaultIsChecked { get; set; }
    /// <summary>Callback invoked when selection changes. This is a C# state-change observer hook, not an Html form submission event.</summary>
    public Action<bool> IsCheckedChanged { get; set; }
    /// <summary>Adds custom visual markup inside the radio control while preserving the radio role and its participating input.</summary>
    public NodeList Children { get; set; }
    protected override Node Build() {
        FormContext form = UseFormContext();
        bool isChecked = _checked.Sync(IsChecked, DefaultIsChecked, null);
        // Once in a group, the drawn selection comes from the group, so a checked member that lost
        // reconciliation is drawn unselected.
        bool selected = _group is null ? isChecked : ReferenceEquals(_group.Selected, this);
        Div indicator = new();
        indicator.Attributes["part"] = "indicator";
        indicator.Attributes["aria-hidden"] = "true";
        if (selected) {
            Div mark = new();
            mark.Attributes["part"] = "mark";
            indicator.Children.Add(mark);
        }
        UI.Button radio = ControlParts.BinaryButton(Role.Radio, selected, IsEnabled && !Disabled, indicator, Children);
        radio.OnKeyDown = Move;
        Apply(radio, "aw-radio-button");
        // Roving tab index: in a group only the tab stop is reachable with Tab; an ungrouped radio
        // always is.
        radio.TabIndex = _group is null || ReferenceEquals(_group.TabStop, this) ? 0 : -1;
        radio.Attributes["aria-disabled"] = radio.Disabled ? "true" : null;
        bool invalid = _form.IsInvalid(Invalid);
        string message = _form.ValidationMessage(Invalid, ValidationMessage);
        _form.ApplyContract(radio, Name, Required, invalid, message);
        radio.Attributes["data-invalid"] = invalid ? "" : null;
        radio.Attributes["aria-readonly"] = ReadOnly ? "true" : null;
        // Read-only radios can be focused, but activating them does not change the selection.
        ControlParts.OnActivate(radio, () => { if (!ReadOnly) { Select(); } });
        // Reruns when the form, GroupName, Name, controlled mode or checked value changes, so a
        // change of key moves the member and a change of checked value is reconciled at the next
        // layout.
        UseEffect(() => { UpdateMembership(form); return null; }, form, GroupName, Name, IsChecked.HasValue, isChecked);
        // Registers with the form: a value getter, the current value, a setter, the disabled flag
        // and the read-only flag.
        UseFormControl(_form, form, Name, Required, RequiredMessage, Validators, AsyncValidators,
            () => FormValue(), FormValue(), value => SetFormValue(value), !IsEnabled || Disabled, ReadOnly);
        return new Fragment(new NodeList { radio, _form.BuildMessage(invalid, message) });
    }
    /// <summary>
    /// Leaving the group removes this member from selection, tab stop and form value; clearing the
    /// element forces a new lookup if it mounts again.
    /// </summary>
    protected override void OnUnmount() {
        _group?.Remove(this);
        _group = null;
        _element = null;
    }
    private void UpdateMembership(FormContext form) {
        UIRoot root = Root;
        if (root is null) { return; }
        if (_element is null) {
            IReadOnlyList<Element> elements = GetRootElements();
            // With no element yet there is no group; the lookup is retried only when the effect
            // runs again.
            if (elements.Count == 0) { return; }
            _element = elements[0];
        }
        // Key choice: a non-empty GroupName string, shared across the whole root even across
        // forms; else form plus Name; else the parent element; else the root element.
        object key = GroupName is { Length: > 0 }
            ? GroupName
            : form is not null && Name is { Length: > 0 } ? new RadioFormKey(form, Name) : _element.Parent ?? (object)root.RootElement;
        Group group = s_groups.GetValue(root, r => new Groups(r)).Get(key);
        // Joining a different group leaves the old one and rebuilds after layout so the tab index
        // is recomputed.
        if (group != _group) {
            _group?.Remove(this);
            _group = group;
            group.Members.Add(this);
            root.RequestAfterLayout(InvalidateFromLayout);
        }
        // Marked dirty even when the group is unchanged, so a new checked value is reconciled.
        group.SelectionDirty = true;
    }
    /// <summary>
    /// Returns the Value of the first checked member in join order, or null when none is checked.
    /// </summary>
    private object FormValue() {
        Group group = _group;
        if (group is not null) {
            for (int i = 0; i < group.Members.Count; i++) {
                if (group.Members[i]._checked.Value) { return group.Members[i].Value; }
            }
            return null;
        }
        return _checked.Value ? Value : null;
    }
    private void SetFormValue(object value) {
        // Non-string values are compared by their ToString; a null value matches a member whose
        // Value is null.
        string selected = value as string ?? value?.ToString();
        Group group = _group;
        if (group is not null) {
            for (int i = 0; i < group.Members.Count; i++) {
                // The first member whose Value matches is selected; no match leaves the selection
                // unchanged.
                if (string.Equals(group.Members[i].Value, selected, StringComparison.Ordinal)) {
                    group.Members[i].Select();
                    return;
                }
            }
        } else if (string.Equals(Value, selected, StringComparison.Ordinal)) {
            Select();
        }
    }
    private void Select() {
        // Selecting needs a group and a focusable element, and it does nothing for the member
        // already selected.
        if (_group is not { } group || _element is not { IsFocusable: true } || ReferenceEquals(group.Selected, this)) { return; }
        // A controlled member only raises the request; the group changes when IsChecked comes back
        // true and the effect reruns.
        if (_checked.IsControlled) {
            if (!_checked.Value) { IsCheckedChanged?.Invoke(true); }
            return;
        }
        RadioButton previous = group.Selected;
        // An uncontrolled member cannot take the selection from a controlled one, and no callback
        // fires.
        if (previous?._checked.IsControlled == true) { return; }
        // State is updated before the callbacks run, so both handlers already see the new
        // selection.
        _checked.Set(true);
        previous?._checked.Set(false);
        group.SetSelected(this);
        previous?.IsCheckedChanged?.Invoke(false);
        IsCheckedChanged?.Invoke(true);
    }
    private bool CanNavigate => _element is { IsFocusable: true } and { IsVisible: true };
    private void Move(KeyEvent e) {
        // Ignores handled events, any modifier key, events from descendants and radios that are
        // not grouped or cannot be focused.
        if (e.DefaultPrevented || (e.Modifiers & (KeyModifiers.Control | KeyModifiers.Alt | KeyModifiers.Shift | KeyModifiers.Meta)) != 0 || e.Target != _element || _element is not { IsFocusable: true } || _group is not { } group) { return; }
        Direction direction = default;
        // The nearest ancestor with dir set decides the direction; only "rtl" changes it from the
        // default.
        for (Element current = _element; current is not null; current = current.Parent) {
            string value = current.GetAttribute("dir");
            if (string.Equals(value, "rtl", StringComparison.OrdinalIgnoreCase)) { direction = Direction.Rtl; break; }
            if (string.Equals(value, "ltr", StringComparison.OrdinalIgnoreCase)) { break; }
        }
        // Other keys pass through without preventing their default action.
        if (e.Key is not ("ArrowLeft" or "ArrowRight" or "ArrowUp" or "ArrowDown")) { return; }
        e.PreventDefault();
        // Sorted in tree order, so arrows follow document order rather than join order.
        List<RadioButton> navigable = group.Members.FindAll(item => item.CanNavigate);
        navigable.Sort((a, b) => Element.CompareTreeOrder(a._element, b._element));
        FocusIntent intent = RovingFocus.GetFocusIntent(e.Key, null, direction, default);
        // Looping wraps past the ends; a negative result means no move.
        int next = RovingFocus.Navigate(intent, navigable.IndexOf(this), navigable.Count, null, loop: true);
        if (next < 0) { return; }
        Element element = navigable[next]._element;
        // Selects only if focus really landed and the target is not read-only, so a read-only
        // radio takes focus but keeps the selection.
        if (element is not null && element.Focus(s_keyboardFocus) && element.IsFocused && !navigable[next].ReadOnly) { navigable[next].Select(); }
    }
    /// <summary>
    /// Compares every public property with default equality, so a freshly created list or closure
    /// counts as a change.
    /// </summary>
    protected override bool PropsEqual(Component other) =>
        other is RadioButton radio &&
        base.PropsEqual(other) &&
        EqualityComparer<string>.Default.Equals(GroupName, radio.GroupName) &&
        EqualityComparer<string>.Default.Equals(Name, radio.Name) &&
        EqualityComparer<string>.Default.Equals(Value, radio.Value) &&
        EqualityComparer<bool>.Default.Equals(Required, radio.Required) &&
        EqualityComparer<string>.Default.Equals(RequiredMessage, radio.RequiredMessage) &&
        EqualityComparer<IReadOnlyList<FormValidator>>.Default.Equals(Validators, radio.Validators) &&
        EqualityComparer<IReadOnlyList<AsyncFormValidator>>.Default.Equals(AsyncValidators, radio.AsyncValidators) &&
        EqualityComparer<bool>.Default.Equals(Invalid, radio.Invalid) &&
        EqualityComparer<string>.Default.Equals(ValidationMessage, radio.ValidationMessage) &&
        EqualityComparer<bool>.Default.Equals(Disabled, radio.Disabled) &&
        EqualityComparer<bool>.Default.Equals(ReadOnly, radio.ReadOnly) &&
        EqualityComparer<bool?>.Default.Equals(IsChecked, radio.IsChecked) &&
        EqualityComparer<bool>.Default.Equals(DefaultIsChecked, radio.DefaultIsChecked) &&
        EqualityComparer<Action<bool>>.Default.Equals(IsCheckedChanged, radio.IsCheckedChanged) &&
        EqualityComparer<bool>.Default.Equals(IsEnabled, radio.IsEnabled) &&
        EqualityComparer<NodeList>.Default.Equals(Children, radio.Children);
    /// <summary>
    /// Copies all public properties from the incoming instance; checked state, group and element
    /// stay with this instance.
    /// </summary>
    protected override void AdoptProps(Component other) {
        base.AdoptProps(other);
        RadioButton radio = (RadioButton)other;
        GroupName = radio.GroupName; Name = radio.Name; Value = radio.Value; Required = radio.Required;
        RequiredMessage = radio.RequiredMessage; Validators = radio.Validators; AsyncValidators = radio.AsyncValidators;
        Invalid = radio.Invalid; ValidationMessage = radio.ValidationMessage; Disabled = radio.Disabled;
        ReadOnly = radio.ReadOnly; IsChecked = radio.IsChecked; DefaultIsChecked = radio.DefaultIsChecked;
        IsCheckedChanged = radio.IsCheckedChanged; IsEnabled = radio.IsEnabled; Children = radio.Children;
    }
}
