/*
 * Builds one computed style out of twelve property groups. Each group starts out pointing at a
 * group held by another style and is copied only when a value really changes. A caller first sets
 * the groups with ResetGroups, ResetGroupsFrom or CreateEmptyGroups. It then feeds properties one
 * at a time through Apply, which computes a declared value with a StyleComputer, or through
 * CopyFrom, which takes an already computed value from another style. Every write compares against
 * the current value and calls the matching Mutable method only on a difference, so untouched
 * groups stay shared. ShareEqualGroups can then swap equal groups back to a previous style's
 * instances, keeping the private copies it drops as spares that later Mutable calls reuse.
 */
using System;

using JalleDor.Css.Cascade;
using JalleDor.Css.Values;

namespace JalleDor.Css;

/// <summary>
/// Keeps three pieces of state for each group. The public field is what readers see, the owned flag
/// says whether that instance belongs to this builder alone, and a spare slot holds at most one
/// instance waiting for reuse. The rule the methods keep is that a group is written only after its
/// Mutable method has run. While the flag is false, the field may be the very object another
/// ComputedStyle holds, so writing into it directly would change that style as well.
/// </summary>
internal sealed class StyleBuilder {
    /// <summary>
    /// None of the reset, sharing or copy methods in this class reads or writes this field. Its
    /// value therefore survives ResetGroups, ResetGroupsFrom, ShareEqualGroups and
    /// CreateEmptyGroups unchanged, and a caller must set it itself when it should differ between
    /// builds.
    /// </summary>
    public float RootFontSize;
    /// <summary>
    /// Like RootFontSize, this is left as it is by every method of this class, so a value set for
    /// one style stays in place for the next build unless a caller replaces it.
    /// </summary>
    public float RootLineHeight;
    /// <summary>
    /// Not cleared by ResetGroups or ResetGroupsFrom. Those methods touch only the twelve group
    /// fields and their owned flags, so flags from an earlier build remain until a caller
    /// overwrites them.
    /// </summary>
    public ComputedStyleFlags Flags;
    /// <summary>
    /// Current box group. After ResetGroups this is the initial style's own instance, not a copy,
    /// and _boxOwned decides whether it may be written. Readers can use it freely, but writers must
    /// go through MutableBox.
    /// </summary>
    public BoxStyleGroup Box;
    /// <summary>
    /// Becomes true once this builder holds a private box group, set by MutableBox or
    /// CreateEmptyGroups. Every reset clears it, and ShareEqualGroups clears it when it swaps the
    /// group for the previous style's instance.
    /// </summary>
    bool _boxOwned;
    /// <summary>
    /// A private box group handed back by ShareEqualGroups. MutableBox takes it and nulls this
    /// field, so one instance is never given out twice. Only one spare is kept, so parking a second
    /// one replaces the first, which is then no longer referenced here.
    /// </summary>
    BoxStyleGroup? _boxSpare;
    /// <summary>
    /// Position group, under the same ownership and spare scheme as Box. ResetGroups starts it from
    /// the initial style, not from the parent.
    /// </summary>
    public PositionStyleGroup Position;
    bool _positionOwned;
    PositionStyleGroup? _positionSpare;
    /// <summary>
    /// Flex group, which also carries the grid and gap properties in the Apply and CopyFrom
    /// switches. It starts from the initial style in ResetGroups.
    /// </summary>
    public FlexStyleGroup Flex;
    bool _flexOwned;
    FlexStyleGroup? _flexSpare;
    /// <summary>
    /// Border group, holding the widths, styles, colors and radii, plus the border-image fields
    /// written near the end of both switches. It starts from the initial style.
    /// </summary>
    public BorderStyleGroup Border;
    bool _borderOwned;
    BorderStyleGroup? _borderSpare;
    /// <summary>
    /// Background group, most of whose fields are list values compared with the static Equals. It
    /// starts from the initial style.
    /// </summary>
    public BackgroundStyleGroup Background;
    bool _backgroundOwned;
    BackgroundStyleGroup? _backgroundSpare;
    /// <summary>
    /// Effects group, holding opacity, shadows, outline, filters, text decoration and the mask
    /// fields. It starts from the initial style.
    /// </summary>
    public EffectsStyleGroup Effects;
    bool _effectsOwned;
    EffectsStyleGroup? _effectsSpare;
    /// <summary>
    /// Transform group, whose inner field Transform.Transform is the transform list itself. It
    /// starts from the initial style.
    /// </summary>
    public TransformStyleGroup Transform;
    bool _transformOwned;
    TransformStyleGroup? _transformSpare;
    /// <summary>
    /// Animation group, holding the transition and animation lists. It starts from the initial
    /// style.
    /// </summary>
    public AnimationStyleGroup Animation;
    bool _animationOwned;
    AnimationStyleGroup? _animationSpare;
    /// <summary>
    /// Behavior group, holding the selection, touch, scroll and scrollbar settings. It starts from
    /// the initial style.
    /// </summary>
    public BehaviorStyleGroup Behavior;
    bool _behaviorOwned;
    BehaviorStyleGroup? _behaviorSpare;
    /// <summary>
    /// Font group. Unlike the groups above, ResetGroups starts it from the parent's instance, so an
    /// element that sets no font property, or sets only values equal to the parent's, keeps the
    /// parent's object by reference.
    /// </summary>
    public FontStyleGroup Font;
    bool _fontOwned;
    FontStyleGroup? _fontSpare;
    /// <summary>
    /// Text group, also started from the parent in ResetGroups. Apply's color case reads Text.Color
    /// as the value to use for currentcolor, so the order in which color declarations reach Apply
    /// affects the result.
    /// </summary>
    public TextStyleGroup Text;
    bool _textOwned;
    TextStyleGroup? _textSpare;
    /// <summary>
    /// Interaction group, the third group that ResetGroups takes from the parent rather than from
    /// the initial style.
    /// </summary>
    public InteractionStyleGroup Interaction;
    bool _interactionOwned;
    InteractionStyleGroup? _interactionSpare;
    /// <summary>
    /// Starts as CustomPropertyMap.Empty. Like the other non-group fields, no method in this class
    /// replaces it, so it keeps its value across resets.
    /// </summary>
    public CustomPropertyMap CustomProperties = CustomPropertyMap.Empty;

    /// <summary>
    /// Returns a box group that this builder alone owns, creating one on the first call after a
    /// reset. If a spare is parked, it is refilled with CopyFrom from the shared group and
    /// installed; otherwise Box.Clone() allocates a new one. Once _boxOwned is true, later calls
    /// return the same object without copying. Example: after ResetGroups, applying a new width and
    /// then a new height clones once, for width, and writes height into that same copy.
    /// </summary>
    public BoxStyleGroup MutableBox() {
        // The spare field is nulled before the spare is installed, so a later park by
        // ShareEqualGroups cannot alias the live group. CopyFrom reads Box before Box is
        // reassigned, so the private copy starts from exactly the values the builder was showing.
        if (!_boxOwned) { var spare = _boxSpare; if (spare == null) Box = Box.Clone(); else { _boxSpare = null; spare.CopyFrom(Box); Box = spare; } _boxOwned = true; }
        return Box;
    }
    /// <summary>
    /// The same copy-on-first-write steps as MutableBox, applied to the position group with its own
    /// flag and spare.
    /// </summary>
    public PositionStyleGroup MutablePosition() {
        // A spare is preferred over Clone, so after ShareEqualGroups has parked a position group,
        // the next write reuses that object instead of allocating.
        if (!_positionOwned) { var spare = _positionSpare; if (spare == null) Position = Position.Clone(); else { _positionSpare = null; spare.CopyFrom(Position); Position = spare; } _positionOwned = true; }
        return Position;
    }
    /// <summary>
    /// Gives a private flex group. The grid cases in Apply and CopyFrom come through here too, so
    /// one grid change copies the whole group once.
    /// </summary>
    public FlexStyleGroup MutableFlex() {
        if (!_flexOwned) { var spare = _flexSpare; if (spare == null) Flex = Flex.Clone(); else { _flexSpare = null; spare.CopyFrom(Flex); Flex = spare; } _flexOwned = true; }
        return Flex;
    }
    /// <summary>
    /// Gives a private border group. This is used both by the side and radius cases and by the
    /// border-image cases further down the switches.
    /// </summary>
    public BorderStyleGroup MutableBorder() {
        if (!_borderOwned) { var spare = _borderSpare; if (spare == null) Border = Border.Clone(); else { _borderSpare = null; spare.CopyFrom(Border); Border = spare; } _borderOwned = true; }
        return Border;
    }
    /// <summary>
    /// Gives a private background group. All ten background cases share the single copy made on the
    /// first write that differs.
    /// </summary>
    public BackgroundStyleGroup MutableBackground() {
        if (!_backgroundOwned) { var spare = _backgroundSpare; if (spare == null) Background = Background.Clone(); else { _backgroundSpare = null; spare.CopyFrom(Background); Background = spare; } _backgroundOwned = true; }
        return Background;
    }
    /// <summary>
    /// Gives a private effects group. Any one differing mask, filter, outline or decoration value
    /// copies the whole group once.
    /// </summary>
    public EffectsStyleGroup MutableEffects() {
        if (!_effectsOwned) { var spare = _effectsSpare; if (spare == null) Effects = Effects.Clone(); else { _effectsSpare = null; spare.CopyFrom(Effects); Effects = spare; } _effectsOwned = true; }
        return Effects;
    }
    /// <summary>
    /// Gives a private transform group, reusing a parked spare when ShareEqualGroups has left one.
    /// </summary>
    public TransformStyleGroup MutableTransform() {
        if (!_transformOwned) { var spare = _transformSpare; if (spare == null) Transform = Transform.Clone(); else { _transformSpare = null; spare.CopyFrom(Transform); Transform = spare; } _transformOwned = true; }
        return Transform;
    }
    /// <summary>
    /// Gives a private animation group. Its fields are lists, so the copy made here holds the same
    /// list references until a case assigns a new one.
    /// </summary>
    public AnimationStyleGroup MutableAnimation() {
        if (!_animationOwned) { var spare = _animationSpare; if (spare == null) Animation = Animation.Clone(); else { _animationSpare = null; spare.CopyFrom(Animation); Animation = spare; } _animationOwned = true; }
        return Animation;
    }
    /// <summary>
    /// Gives a private behavior group by the same spare-or-Clone rule.
    /// </summary>
    public BehaviorStyleGroup MutableBehavior() {
        if (!_behaviorOwned) { var spare = _behaviorSpare; if (spare == null) Behavior = Behavior.Clone(); else { _behaviorSpare = null; spare.CopyFrom(Behavior); Behavior = spare; } _behaviorOwned = true; }
        return Behavior;
    }
    /// <summary>
    /// Gives a private font group. Before this call Font is usually the parent's object, so this is
    /// where an element's fonts first stop being shared with its parent.
    /// </summary>
    public FontStyleGroup MutableFont() {
        if (!_fontOwned) { var spare = _fontSpare; if (spare == null) Font = Font.Clone(); else { _fontSpare = null; spare.CopyFrom(Font); Font = spare; } _fontOwned = true; }
        return Font;
    }
    /// <summary>
    /// Gives a private text group. Apply's color case reads Text.Color before calling this, which
    /// is why that read sees the inherited or earlier value rather than a fresh copy.
    /// </summary>
    public TextStyleGroup MutableText() {
        if (!_textOwned) { var spare = _textSpare; if (spare == null) Text = Text.Clone(); else { _textSpare = null; spare.CopyFrom(Text); Text = spare; } _textOwned = true; }
        return Text;
    }
    /// <summary>
    /// Gives a private interaction group. Like font and text, it usually starts as the parent's
    /// instance.
    /// </summary>
    public InteractionStyleGroup MutableInteraction() {
        if (!_interactionOwned) { var spare = _interactionSpare; if (spare == null) Interaction = Interaction.Clone(); else { _interactionSpare = null; spare.CopyFrom(Interaction); Interaction = spare; } _interactionOwned = true; }
        return Interaction;
    }

    // Inherited groups (font, text, interaction) start from the parent, all others from the initial style.
    public void ResetGroups(ComputedStyle parent, ComputedStyle initial) {
        // Only each field and its flag are reset. The spare fields keep whatever ShareEqualGroups
        // parked, so the next element can reuse them. Any instance the builder owned at this point
        // is replaced here without being moved into a spare.
        Box = initial.BoxGroup; _boxOwned = false;
        Position = initial.PositionGroup; _positionOwned = false;
        Flex = initial.FlexGroup; _flexOwned = false;
        Border = initial.BorderGroup; _borderOwned = false;
        Background = initial.BackgroundGroup; _backgroundOwned = false;
        Effects = initial.EffectsGroup; _effectsOwned = false;
        Transform = initial.TransformGroup; _transformOwned = false;
        Animation = initial.AnimationGroup; _animationOwned = false;
        Behavior = initial.BehaviorGroup; _behaviorOwned = false;
        // Taken by reference from the parent. With no declarations that change it, the finished
        // style ends up holding the same font object as the parent.
        Font = parent.FontGroup; _fontOwned = false;
        Text = parent.TextGroup; _textOwned = false;
        Interaction = parent.InteractionGroup; _interactionOwned = false;
    }
    // Point every group at the source style's shared instance.
    public void ResetGroupsFrom(ComputedStyle source) {
        // Unlike ResetGroups, every group, including font, text and interaction, comes from the
        // one source style, and nothing is copied. The first differing write to any group then
        // clones or reuses a spare through its Mutable method. Spares again survive the reset.
        Box = source.BoxGroup; _boxOwned = false;
        Position = source.PositionGroup; _positionOwned = false;
        Flex = source.FlexGroup; _flexOwned = false;
        Border = source.BorderGroup; _borderOwned = false;
        Background = source.BackgroundGroup; _backgroundOwned = false;
        Effects = source.EffectsGroup; _effectsOwned = false;
        Transform = source.TransformGroup; _transformOwned = false;
        Animation = source.AnimationGroup; _animationOwned = false;
        Behavior = source.BehaviorGroup; _behaviorOwned = false;
        Font = source.FontGroup; _fontOwned = false;
        Text = source.TextGroup; _textOwned = false;
        Interaction = source.InteractionGroup; _interactionOwned = false;
    }
    // Replace every group that is content-equal to the previous style's with the shared instance, keeping owned copies as spares.
    public bool ShareEqualGroups(ComputedStyle previous) {
        // Starts true and turns false at the first group that neither is previous's object nor
        // equals it. The checks still visit all twelve groups, so equal groups are shared even
        // when the result is false.
        bool equal = true;
        // Already the very same object, so there is nothing to swap and the group counts as equal.
        // Its owned flag is left as it was.
        if (!ReferenceEquals(Box, previous.BoxGroup)) {
            // Only an owned copy is parked. A group that was not owned points at another style's
            // instance, and keeping it as a spare would let a later MutableBox overwrite that
            // style through CopyFrom. Clearing _boxOwned makes the next write copy again instead
            // of changing previous's group. Example: if only the width differed, Box stays owned
            // and the result becomes false.
            if (Box.Equals(previous.BoxGroup)) { if (_boxOwned) _boxSpare = Box; Box = previous.BoxGroup; _boxOwned = false; }
            else equal = false;
        }
        // Handled exactly like Box: if previous's position group is equal, it is adopted and any
        // private copy is kept as the position spare.
        if (!ReferenceEquals(Position, previous.PositionGroup)) {
            if (Position.Equals(previous.PositionGroup)) { if (_positionOwned) _positionSpare = Position; Position = previous.PositionGroup; _positionOwned = false; }
            else equal = false;
        }
        // The flex group is swapped or kept in the same way. A difference in any grid field alone
        // is enough to keep the private copy.
        if (!ReferenceEquals(Flex, previous.FlexGroup)) {
            if (Flex.Equals(previous.FlexGroup)) { if (_flexOwned) _flexSpare = Flex; Flex = previous.FlexGroup; _flexOwned = false; }
            else equal = false;
        }
        if (!ReferenceEquals(Border, previous.BorderGroup)) {
            if (Border.Equals(previous.BorderGroup)) { if (_borderOwned) _borderSpare = Border; Border = previous.BorderGroup; _borderOwned = false; }
            else equal = false;
        }
        if (!ReferenceEquals(Background, previous.BackgroundGroup)) {
            if (Background.Equals(previous.BackgroundGroup)) { if (_backgroundOwned) _backgroundSpare = Background; Background = previous.BackgroundGroup; _backgroundOwned = false; }
            else equal = false;
        }
        // The effects group follows the same rule. Only a group left unowned after the swap shares
        // previous's instance.
        if (!ReferenceEquals(Effects, previous.EffectsGroup)) {
            if (Effects.Equals(previous.EffectsGroup)) { if (_effectsOwned) _effectsSpare = Effects; Effects = previous.EffectsGroup; _effectsOwned = false; }
            else equal = false;
        }
        if (!ReferenceEquals(Transform, previous.TransformGroup)) {
            if (Transform.Equals(previous.TransformGroup)) { if (_transformOwned) _transformSpare = Transform; Transform = previous.TransformGroup; _transformOwned = false; }
            else equal = false;
        }
        if (!ReferenceEquals(Animation, previous.AnimationGroup)) {
            if (Animation.Equals(previous.AnimationGroup)) { if (_animationOwned) _animationSpare = Animation; Animation = previous.AnimationGroup; _animationOwned = false; }
            else equal = false;
        }
        if (!ReferenceEquals(Behavior, previous.BehaviorGroup)) {
            if (Behavior.Equals(previous.BehaviorGroup)) { if (_behaviorOwned) _behaviorSpare = Behavior; Behavior = previous.BehaviorGroup; _behaviorOwned = false; }
            else equal = false;
        }
        // The inherited groups are compared against previous as well, not against the parent, so
        // font, text and interaction can end up sharing previous's objects.
        if (!ReferenceEquals(Font, previous.FontGroup)) {
            if (Font.Equals(previous.FontGroup)) { if (_fontOwned) _fontSpare = Font; Font = previous.FontGroup; _fontOwned = false; }
            else equal = false;
        }
        if (!ReferenceEquals(Text, previous.TextGroup)) {
            if (Text.Equals(previous.TextGroup)) { if (_textOwned) _textSpare = Text; Text = previous.TextGroup; _textOwned = false; }
            else equal = false;
        }
        // The last group. Apart from what it returns, the method's effect is all in the field,
        // flag and spare assignments made above.
        if (!ReferenceEquals(Interaction, previous.InteractionGroup)) {
            if (Interaction.Equals(previous.InteractionGroup)) { if (_interactionOwned) _interactionSpare = Interaction; Interaction = previous.InteractionGroup; _interactionOwned = false; }
            else equal = false;
        }
        // True means every group field now refers to the same object as the matching group of
        // previous, so nothing in the builder's groups differs from that style.
        return equal;
    }
    /// <summary>
    /// True when at least one group is a private copy or a fresh instance. It is false right after
    /// ResetGroups or ResetGroupsFrom. After ShareEqualGroups it stays true only for groups that
    /// differed, or that were already previous's object while owned.
    /// </summary>
    public bool AnyGroupOwned => _boxOwned || _positionOwned || _flexOwned || _borderOwned || _backgroundOwned || _effectsOwned || _transformOwned || _animationOwned || _behaviorOwned || _fontOwned || _textOwned || _interactionOwned;

    /// <summary>
    /// Gives all twelve groups a new default-constructed instance and marks each as owned, so later
    /// writes go straight into them with no clone. Spares are neither used nor cleared. Unlike the
    /// resets, no group is shared with any other style afterwards.
    /// </summary>
    public void CreateEmptyGroups() {
        // Because these instances count as owned, ShareEqualGroups will park any of them that
        // equals previous's group as a spare for later reuse.
        Box = new(); _boxOwned = true;
        Position = new(); _positionOwned = true;
        Flex = new(); _flexOwned = true;
        Border = new(); _borderOwned = true;
        Background = new(); _backgroundOwned = true;
        Effects = new(); _effectsOwned = true;
        Transform = new(); _transformOwned = true;
        Animation = new(); _animationOwned = true;
        Behavior = new(); _behaviorOwned = true;
        Font = new(); _fontOwned = true;
        Text = new(); _textOwned = true;
        Interaction = new(); _interactionOwned = true;
    }

    // Copy one property's value from another computed style onto the builder.
    public void CopyFrom(CssPropertyId id, ComputedStyle source) {
        // Each case reads one value from source's matching group, compares it with the builder's
        // current value, and only on a difference calls the Mutable method and assigns. Copying a
        // value that already matches therefore leaves the group shared. Enum and scalar fields
        // compare with !=, struct-like fields with their own Equals, and list fields with the
        // static object.Equals.
        switch (id) {
            // Example: if Box is still the initial group and source's display equals it, nothing
            // is copied. If it differs, MutableBox clones once, and any later box case writes into
            // that same copy.
            case CssPropertyId.Display: { var v = source.BoxGroup.Display; if (Box.Display != v) MutableBox().Display = v; break; }
            case CssPropertyId.BoxSizing: { var v = source.BoxGroup.BoxSizing; if (Box.BoxSizing != v) MutableBox().BoxSizing = v; break; }
            // Sizes are compared by calling Equals on the builder's current value, so what counts
            // as equal is whatever that value type defines.
            case CssPropertyId.Width: { var v = source.BoxGroup.Width; if (!Box.Width.Equals(v)) MutableBox().Width = v; break; }
            case CssPropertyId.Height: { var v = source.BoxGroup.Height; if (!Box.Height.Equals(v)) MutableBox().Height = v; break; }
            case CssPropertyId.MinWidth: { var v = source.BoxGroup.MinWidth; if (!Box.MinWidth.Equals(v)) MutableBox().MinWidth = v; break; }
            case CssPropertyId.MinHeight: { var v = source.BoxGroup.MinHeight; if (!Box.MinHeight.Equals(v)) MutableBox().MinHeight = v; break; }
            case CssPropertyId.MaxWidth: { var v = source.BoxGroup.MaxWidth; if (!Box.MaxWidth.Equals(v)) MutableBox().MaxWidth = v; break; }
            case CssPropertyId.MaxHeight: { var v = source.BoxGroup.MaxHeight; if (!Box.MaxHeight.Equals(v)) MutableBox().MaxHeight = v; break; }
            case CssPropertyId.MarginTop: { var v = source.BoxGroup.MarginTop; if (!Box.MarginTop.Equals(v)) MutableBox().MarginTop = v; break; }
            case CssPropertyId.MarginRight: { var v = source.BoxGroup.MarginRight; if (!Box.MarginRight.Equals(v)) MutableBox().MarginRight = v; break; }
            case CssPropertyId.MarginBottom: { var v = source.BoxGroup.MarginBottom; if (!Box.MarginBottom.Equals(v)) MutableBox().MarginBottom = v; break; }
            case CssPropertyId.MarginLeft: { var v = source.BoxGroup.MarginLeft; if (!Box.MarginLeft.Equals(v)) MutableBox().MarginLeft = v; break; }
            case CssPropertyId.PaddingTop: { var v = source.BoxGroup.PaddingTop; if (!Box.PaddingTop.Equals(v)) MutableBox().PaddingTop = v; break; }
            case CssPropertyId.PaddingRight: { var v = source.BoxGroup.PaddingRight; if (!Box.PaddingRight.Equals(v)) MutableBox().PaddingRight = v; break; }
            case CssPropertyId.PaddingBottom: { var v = source.BoxGroup.PaddingBottom; if (!Box.PaddingBottom.Equals(v)) MutableBox().PaddingBottom = v; break; }
            case CssPropertyId.PaddingLeft: { var v = source.BoxGroup.PaddingLeft; if (!Box.PaddingLeft.Equals(v)) MutableBox().PaddingLeft = v; break; }
            case CssPropertyId.OverflowX: { var v = source.BoxGroup.OverflowX; if (Box.OverflowX != v) MutableBox().OverflowX = v; break; }
            case CssPropertyId.OverflowY: { var v = source.BoxGroup.OverflowY; if (Box.OverflowY != v) MutableBox().OverflowY = v; break; }
            case CssPropertyId.AspectRatio: { var v = source.BoxGroup.AspectRatio; if (!Box.AspectRatio.Equals(v)) MutableBox().AspectRatio = v; break; }
            case CssPropertyId.VerticalAlign: { var v = source.BoxGroup.VerticalAlign; if (!Box.VerticalAlign.Equals(v)) MutableBox().VerticalAlign = v; break; }
            case CssPropertyId.FieldSizing: { var v = source.BoxGroup.FieldSizing; if (Box.FieldSizing != v) MutableBox().FieldSizing = v; break; }
            case CssPropertyId.ContainerType: { var v = source.BoxGroup.ContainerType; if (Box.ContainerType != v) MutableBox().ContainerType = v; break; }
            // The static object.Equals returns true when both values are null, false when only one
            // is, and otherwise calls the first value's Equals. A null list on either side is thus
            // compared without a call on null.
            case CssPropertyId.ContainerName: { var v = source.BoxGroup.ContainerName; if (!Equals(Box.ContainerName, v)) MutableBox().ContainerName = v; break; }
            case CssPropertyId.WebkitLineClamp: { var v = source.BoxGroup.WebkitLineClamp; if (Box.WebkitLineClamp != v) MutableBox().WebkitLineClamp = v; break; }
            case CssPropertyId.WebkitBoxOrient: { var v = source.BoxGroup.WebkitBoxOrient; if (Box.WebkitBoxOrient != v) MutableBox().WebkitBoxOrient = v; break; }
            case CssPropertyId.Content: { var v = source.BoxGroup.Content; if (!Equals(Box.Content, v)) MutableBox().Content = v; break; }
            case CssPropertyId.CounterReset: { var v = source.BoxGroup.CounterReset; if (!Equals(Box.CounterReset, v)) MutableBox().CounterReset = v; break; }
            case CssPropertyId.CounterIncrement: { var v = source.BoxGroup.CounterIncrement; if (!Equals(Box.CounterIncrement, v)) MutableBox().CounterIncrement = v; break; }
            case CssPropertyId.CounterSet: { var v = source.BoxGroup.CounterSet; if (!Equals(Box.CounterSet, v)) MutableBox().CounterSet = v; break; }
            case CssPropertyId.TableLayout: { var v = source.BoxGroup.TableLayout; if (Box.TableLayout != v) MutableBox().TableLayout = v; break; }
            case CssPropertyId.Appearance: { var v = source.BoxGroup.Appearance; if (Box.Appearance != v) MutableBox().Appearance = v; break; }
            case CssPropertyId.Resize: { var v = source.BoxGroup.Resize; if (Box.Resize != v) MutableBox().Resize = v; break; }
            case CssPropertyId.Contain: { var v = source.BoxGroup.Contain; if (Box.Contain != v) MutableBox().Contain = v; break; }

            // Position.Position is the position keyword inside the position group. The outer name
            // is the builder field and the inner one is the group's member.
            case CssPropertyId.Position: { var v = source.PositionGroup.Position; if (Position.Position != v) MutablePosition().Position = v; break; }
            case CssPropertyId.Top: { var v = source.PositionGroup.Top; if (!Position.Top.Equals(v)) MutablePosition().Top = v; break; }
            case CssPropertyId.Right: { var v = source.PositionGroup.Right; if (!Position.Right.Equals(v)) MutablePosition().Right = v; break; }
            case CssPropertyId.Bottom: { var v = source.PositionGroup.Bottom; if (!Position.Bottom.Equals(v)) MutablePosition().Bottom = v; break; }
            case CssPropertyId.Left: { var v = source.PositionGroup.Left; if (!Position.Left.Equals(v)) MutablePosition().Left = v; break; }
            case CssPropertyId.ZIndex: { var v = source.PositionGroup.ZIndex; if (!Position.ZIndex.Equals(v)) MutablePosition().ZIndex = v; break; }
            case CssPropertyId.Isolation: { var v = source.PositionGroup.Isolation; if (Position.Isolation != v) MutablePosition().Isolation = v; break; }

            // The flex, gap, order and grid cases all write to the flex group, so a differing grid
            // line copies the same instance that flex-direction would.
            case CssPropertyId.FlexDirection: { var v = source.FlexGroup.FlexDirection; if (Flex.FlexDirection != v) MutableFlex().FlexDirection = v; break; }
            case CssPropertyId.FlexWrap: { var v = source.FlexGroup.FlexWrap; if (Flex.FlexWrap != v) MutableFlex().FlexWrap = v; break; }
            case CssPropertyId.FlexGrow: { var v = source.FlexGroup.FlexGrow; if (Flex.FlexGrow != v) MutableFlex().FlexGrow = v; break; }
            case CssPropertyId.FlexShrink: { var v = source.FlexGroup.FlexShrink; if (Flex.FlexShrink != v) MutableFlex().FlexShrink = v; break; }
            case CssPropertyId.FlexBasis: { var v = source.FlexGroup.FlexBasis; if (!Flex.FlexBasis.Equals(v)) MutableFlex().FlexBasis = v; break; }
            case CssPropertyId.JustifyContent: { var v = source.FlexGroup.JustifyContent; if (Flex.JustifyContent != v) MutableFlex().JustifyContent = v; break; }
            case CssPropertyId.AlignItems: { var v = source.FlexGroup.AlignItems; if (Flex.AlignItems != v) MutableFlex().AlignItems = v; break; }
            case CssPropertyId.AlignSelf: { var v = source.FlexGroup.AlignSelf; if (Flex.AlignSelf != v) MutableFlex().AlignSelf = v; break; }
            case CssPropertyId.AlignContent: { var v = source.FlexGroup.AlignContent; if (Flex.AlignContent != v) MutableFlex().AlignContent = v; break; }
            case CssPropertyId.RowGap: { var v = source.FlexGroup.RowGap; if (!Flex.RowGap.Equals(v)) MutableFlex().RowGap = v; break; }
            case CssPropertyId.ColumnGap: { var v = source.FlexGroup.ColumnGap; if (!Flex.ColumnGap.Equals(v)) MutableFlex().ColumnGap = v; break; }
            case CssPropertyId.Order: { var v = source.FlexGroup.Order; if (Flex.Order != v) MutableFlex().Order = v; break; }
            case CssPropertyId.JustifyItems: { var v = source.FlexGroup.JustifyItems; if (Flex.JustifyItems != v) MutableFlex().JustifyItems = v; break; }
            case CssPropertyId.JustifySelf: { var v = source.FlexGroup.JustifySelf; if (Flex.JustifySelf != v) MutableFlex().JustifySelf = v; break; }
            // Grid track lists and areas are compared with the static Equals, so two lists count
            // as equal only if their own Equals says so, not merely because their contents look
            // alike.
            case CssPropertyId.GridTemplateColumns: { var v = source.FlexGroup.GridTemplateColumns; if (!Equals(Flex.GridTemplateColumns, v)) MutableFlex().GridTemplateColumns = v; break; }
            case CssPropertyId.GridTemplateRows: { var v = source.FlexGroup.GridTemplateRows; if (!Equals(Flex.GridTemplateRows, v)) MutableFlex().GridTemplateRows = v; break; }
            case CssPropertyId.GridTemplateAreas: { var v = source.FlexGroup.GridTemplateAreas; if (!Equals(Flex.GridTemplateAreas, v)) MutableFlex().GridTemplateAreas = v; break; }
            case CssPropertyId.GridAutoColumns: { var v = source.FlexGroup.GridAutoColumns; if (!Equals(Flex.GridAutoColumns, v)) MutableFlex().GridAutoColumns = v; break; }
            case CssPropertyId.GridAutoRows: { var v = source.FlexGroup.GridAutoRows; if (!Equals(Flex.GridAutoRows, v)) MutableFlex().GridAutoRows = v; break; }
            case CssPropertyId.GridAutoFlow: { var v = source.FlexGroup.GridAutoFlow; if (Flex.GridAutoFlow != v) MutableFlex().GridAutoFlow = v; break; }
            case CssPropertyId.GridRowStart: { var v = source.FlexGroup.GridRowStart; if (Flex.GridRowStart != v) MutableFlex().GridRowStart = v; break; }
            case CssPropertyId.GridRowEnd: { var v = source.FlexGroup.GridRowEnd; if (Flex.GridRowEnd != v) MutableFlex().GridRowEnd = v; break; }
            case CssPropertyId.GridColumnStart: { var v = source.FlexGroup.GridColumnStart; if (Flex.GridColumnStart != v) MutableFlex().GridColumnStart = v; break; }
            case CssPropertyId.GridColumnEnd: { var v = source.FlexGroup.GridColumnEnd; if (Flex.GridColumnEnd != v) MutableFlex().GridColumnEnd = v; break; }

            // Border widths and styles compare with !=, while colors and radii below use Equals.
            // Each case only ever touches MutableBorder.
            case CssPropertyId.BorderTopWidth: { var v = source.BorderGroup.BorderTopWidth; if (Border.BorderTopWidth != v) MutableBorder().BorderTopWidth = v; break; }
            case CssPropertyId.BorderRightWidth: { var v = source.BorderGroup.BorderRightWidth; if (Border.BorderRightWidth != v) MutableBorder().BorderRightWidth = v; break; }
            case CssPropertyId.BorderBottomWidth: { var v = source.BorderGroup.BorderBottomWidth; if (Border.BorderBottomWidth != v) MutableBorder().BorderBottomWidth = v; break; }
            case CssPropertyId.BorderLeftWidth: { var v = source.BorderGroup.BorderLeftWidth; if (Border.BorderLeftWidth != v) MutableBorder().BorderLeftWidth = v; break; }
            case CssPropertyId.BorderTopStyle: { var v = source.BorderGroup.BorderTopStyle; if (Border.BorderTopStyle != v) MutableBorder().BorderTopStyle = v; break; }
            case CssPropertyId.BorderRightStyle: { var v = source.BorderGroup.BorderRightStyle; if (Border.BorderRightStyle != v) MutableBorder().BorderRightStyle = v; break; }
            case CssPropertyId.BorderBottomStyle: { var v = source.BorderGroup.BorderBottomStyle; if (Border.BorderBottomStyle != v) MutableBorder().BorderBottomStyle = v; break; }
            case CssPropertyId.BorderLeftStyle: { var v = source.BorderGroup.BorderLeftStyle; if (Border.BorderLeftStyle != v) MutableBorder().BorderLeftStyle = v; break; }
            case CssPropertyId.BorderTopColor: { var v = source.BorderGroup.BorderTopColor; if (!Border.BorderTopColor.Equals(v)) MutableBorder().BorderTopColor = v; break; }
            case CssPropertyId.BorderRightColor: { var v = source.BorderGroup.BorderRightColor; if (!Border.BorderRightColor.Equals(v)) MutableBorder().BorderRightColor = v; break; }
            case CssPropertyId.BorderBottomColor: { var v = source.BorderGroup.BorderBottomColor; if (!Border.BorderBottomColor.Equals(v)) MutableBorder().BorderBottomColor = v; break; }
            case CssPropertyId.BorderLeftColor: { var v = source.BorderGroup.BorderLeftColor; if (!Border.BorderLeftColor.Equals(v)) MutableBorder().BorderLeftColor = v; break; }
            case CssPropertyId.BorderTopLeftRadius: { var v = source.BorderGroup.BorderTopLeftRadius; if (!Border.BorderTopLeftRadius.Equals(v)) MutableBorder().BorderTopLeftRadius = v; break; }
            case CssPropertyId.BorderTopRightRadius: { var v = source.BorderGroup.BorderTopRightRadius; if (!Border.BorderTopRightRadius.Equals(v)) MutableBorder().BorderTopRightRadius = v; break; }
            case CssPropertyId.BorderBottomRightRadius: { var v = source.BorderGroup.BorderBottomRightRadius; if (!Border.BorderBottomRightRadius.Equals(v)) MutableBorder().BorderBottomRightRadius = v; break; }
            case CssPropertyId.BorderBottomLeftRadius: { var v = source.BorderGroup.BorderBottomLeftRadius; if (!Border.BorderBottomLeftRadius.Equals(v)) MutableBorder().BorderBottomLeftRadius = v; break; }

            // Only background-color is compared with an instance Equals. The remaining background
            // fields are lists and go through the static Equals.
            case CssPropertyId.BackgroundColor: { var v = source.BackgroundGroup.BackgroundColor; if (!Background.BackgroundColor.Equals(v)) MutableBackground().BackgroundColor = v; break; }
            case CssPropertyId.BackgroundImage: { var v = source.BackgroundGroup.BackgroundImage; if (!Equals(Background.BackgroundImage, v)) MutableBackground().BackgroundImage = v; break; }
            case CssPropertyId.BackgroundBlendMode: { var v = source.BackgroundGroup.BackgroundBlendMode; if (!Equals(Background.BackgroundBlendMode, v)) MutableBackground().BackgroundBlendMode = v; break; }
            case CssPropertyId.BackgroundPositionX: { var v = source.BackgroundGroup.BackgroundPositionX; if (!Equals(Background.BackgroundPositionX, v)) MutableBackground().BackgroundPositionX = v; break; }
            case CssPropertyId.BackgroundPositionY: { var v = source.BackgroundGroup.BackgroundPositionY; if (!Equals(Background.BackgroundPositionY, v)) MutableBackground().BackgroundPositionY = v; break; }
            case CssPropertyId.BackgroundSize: { var v = source.BackgroundGroup.BackgroundSize; if (!Equals(Background.BackgroundSize, v)) MutableBackground().BackgroundSize = v; break; }
            case CssPropertyId.BackgroundRepeat: { var v = source.BackgroundGroup.BackgroundRepeat; if (!Equals(Background.BackgroundRepeat, v)) MutableBackground().BackgroundRepeat = v; break; }
            case CssPropertyId.BackgroundAttachment: { var v = source.BackgroundGroup.BackgroundAttachment; if (!Equals(Background.BackgroundAttachment, v)) MutableBackground().BackgroundAttachment = v; break; }
            case CssPropertyId.BackgroundOrigin: { var v = source.BackgroundGroup.BackgroundOrigin; if (!Equals(Background.BackgroundOrigin, v)) MutableBackground().BackgroundOrigin = v; break; }
            case CssPropertyId.BackgroundClip: { var v = source.BackgroundGroup.BackgroundClip; if (!Equals(Background.BackgroundClip, v)) MutableBackground().BackgroundClip = v; break; }

            // Opacity is compared with !=. The effects cases that follow mix != for keywords with
            // Equals for colors, offsets, positions and lists.
            case CssPropertyId.Opacity: { var v = source.EffectsGroup.Opacity; if (Effects.Opacity != v) MutableEffects().Opacity = v; break; }
            case CssPropertyId.BoxShadow: { var v = source.EffectsGroup.BoxShadow; if (!Equals(Effects.BoxShadow, v)) MutableEffects().BoxShadow = v; break; }
            case CssPropertyId.TextOverflow: { var v = source.EffectsGroup.TextOverflow; if (Effects.TextOverflow != v) MutableEffects().TextOverflow = v; break; }
            case CssPropertyId.OutlineWidth: { var v = source.EffectsGroup.OutlineWidth; if (Effects.OutlineWidth != v) MutableEffects().OutlineWidth = v; break; }
            case CssPropertyId.OutlineStyle: { var v = source.EffectsGroup.OutlineStyle; if (Effects.OutlineStyle != v) MutableEffects().OutlineStyle = v; break; }
            case CssPropertyId.OutlineColor: { var v = source.EffectsGroup.OutlineColor; if (!Effects.OutlineColor.Equals(v)) MutableEffects().OutlineColor = v; break; }
            case CssPropertyId.OutlineOffset: { var v = source.EffectsGroup.OutlineOffset; if (!Effects.OutlineOffset.Equals(v)) MutableEffects().OutlineOffset = v; break; }
            case CssPropertyId.ObjectFit: { var v = source.EffectsGroup.ObjectFit; if (Effects.ObjectFit != v) MutableEffects().ObjectFit = v; break; }
            case CssPropertyId.ObjectPosition: { var v = source.EffectsGroup.ObjectPosition; if (!Effects.ObjectPosition.Equals(v)) MutableEffects().ObjectPosition = v; break; }
            case CssPropertyId.Filter: { var v = source.EffectsGroup.Filter; if (!Equals(Effects.Filter, v)) MutableEffects().Filter = v; break; }
            case CssPropertyId.BackdropFilter: { var v = source.EffectsGroup.BackdropFilter; if (!Equals(Effects.BackdropFilter, v)) MutableEffects().BackdropFilter = v; break; }
            case CssPropertyId.ClipPath: { var v = source.EffectsGroup.ClipPath; if (!Equals(Effects.ClipPath, v)) MutableEffects().ClipPath = v; break; }
            case CssPropertyId.MixBlendMode: { var v = source.EffectsGroup.MixBlendMode; if (Effects.MixBlendMode != v) MutableEffects().MixBlendMode = v; break; }
            case CssPropertyId.TextDecorationLine: { var v = source.EffectsGroup.TextDecorationLine; if (Effects.TextDecorationLine != v) MutableEffects().TextDecorationLine = v; break; }
            case CssPropertyId.TextDecorationStyle: { var v = source.EffectsGroup.TextDecorationStyle; if (Effects.TextDecorationStyle != v) MutableEffects().TextDecorationStyle = v; break; }
            case CssPropertyId.TextDecorationColor: { var v = source.EffectsGroup.TextDecorationColor; if (!Effects.TextDecorationColor.Equals(v)) MutableEffects().TextDecorationColor = v; break; }
            case CssPropertyId.TextDecorationThickness: { var v = source.EffectsGroup.TextDecorationThickness; if (!Effects.TextDecorationThickness.Equals(v)) MutableEffects().TextDecorationThickness = v; break; }
            case CssPropertyId.MaskImage: { var v = source.EffectsGroup.MaskImage; if (!Equals(Effects.MaskImage, v)) MutableEffects().MaskImage = v; break; }
            case CssPropertyId.MaskMode: { var v = source.EffectsGroup.MaskMode; if (!Equals(Effects.MaskMode, v)) MutableEffects().MaskMode = v; break; }
            // MaskRepeat, MaskPosition and MaskSize hold strings, as Apply's Pre<string> shows.
            // String != compares characters rather than references, so equal text copied from
            // another style never forces a clone.
            case CssPropertyId.MaskRepeat: { var v = source.EffectsGroup.MaskRepeat; if (Effects.MaskRepeat != v) MutableEffects().MaskRepeat = v; break; }
            case CssPropertyId.MaskPosition: { var v = source.EffectsGroup.MaskPosition; if (Effects.MaskPosition != v) MutableEffects().MaskPosition = v; break; }
            case CssPropertyId.MaskClip: { var v = source.EffectsGroup.MaskClip; if (!Equals(Effects.MaskClip, v)) MutableEffects().MaskClip = v; break; }
            case CssPropertyId.MaskOrigin: { var v = source.EffectsGroup.MaskOrigin; if (!Equals(Effects.MaskOrigin, v)) MutableEffects().MaskOrigin = v; break; }
            case CssPropertyId.MaskSize: { var v = source.EffectsGroup.MaskSize; if (Effects.MaskSize != v) MutableEffects().MaskSize = v; break; }
            case CssPropertyId.MaskComposite: { var v = source.EffectsGroup.MaskComposite; if (!Equals(Effects.MaskComposite, v)) MutableEffects().MaskComposite = v; break; }
            case CssPropertyId.MaskType: { var v = source.EffectsGroup.MaskType; if (Effects.MaskType != v) MutableEffects().MaskType = v; break; }

            // Transform.Transform is the list inside the transform group. The other transform
            // cases compare origins, translate, rotate and scale with Equals.
            case CssPropertyId.Transform: { var v = source.TransformGroup.Transform; if (!Equals(Transform.Transform, v)) MutableTransform().Transform = v; break; }
            case CssPropertyId.TransformOrigin: { var v = source.TransformGroup.TransformOrigin; if (!Transform.TransformOrigin.Equals(v)) MutableTransform().TransformOrigin = v; break; }
            case CssPropertyId.TransformBox: { var v = source.TransformGroup.TransformBox; if (Transform.TransformBox != v) MutableTransform().TransformBox = v; break; }
            case CssPropertyId.Translate: { var v = source.TransformGroup.Translate; if (!Transform.Translate.Equals(v)) MutableTransform().Translate = v; break; }
            case CssPropertyId.Rotate: { var v = source.TransformGroup.Rotate; if (!Transform.Rotate.Equals(v)) MutableTransform().Rotate = v; break; }
            case CssPropertyId.Scale: { var v = source.TransformGroup.Scale; if (!Transform.Scale.Equals(v)) MutableTransform().Scale = v; break; }
            case CssPropertyId.Perspective: { var v = source.TransformGroup.Perspective; if (Transform.Perspective != v) MutableTransform().Perspective = v; break; }
            case CssPropertyId.PerspectiveOrigin: { var v = source.TransformGroup.PerspectiveOrigin; if (!Transform.PerspectiveOrigin.Equals(v)) MutableTransform().PerspectiveOrigin = v; break; }
            case CssPropertyId.BackfaceVisibility: { var v = source.TransformGroup.BackfaceVisibility; if (Transform.BackfaceVisibility != v) MutableTransform().BackfaceVisibility = v; break; }
            case CssPropertyId.TransformStyle: { var v = source.TransformGroup.TransformStyle; if (Transform.TransformStyle != v) MutableTransform().TransformStyle = v; break; }

            // Every animation field is a list compared with the static Equals, so a single
            // differing list among fourteen copies the whole group.
            case CssPropertyId.TransitionProperty: { var v = source.AnimationGroup.TransitionProperty; if (!Equals(Animation.TransitionProperty, v)) MutableAnimation().TransitionProperty = v; break; }
            case CssPropertyId.TransitionDuration: { var v = source.AnimationGroup.TransitionDuration; if (!Equals(Animation.TransitionDuration, v)) MutableAnimation().TransitionDuration = v; break; }
            case CssPropertyId.TransitionTimingFunction: { var v = source.AnimationGroup.TransitionTimingFunction; if (!Equals(Animation.TransitionTimingFunction, v)) MutableAnimation().TransitionTimingFunction = v; break; }
            case CssPropertyId.TransitionDelay: { var v = source.AnimationGroup.TransitionDelay; if (!Equals(Animation.TransitionDelay, v)) MutableAnimation().TransitionDelay = v; break; }
            case CssPropertyId.TransitionBehavior: { var v = source.AnimationGroup.TransitionBehavior; if (!Equals(Animation.TransitionBehavior, v)) MutableAnimation().TransitionBehavior = v; break; }
            case CssPropertyId.AnimationName: { var v = source.AnimationGroup.AnimationName; if (!Equals(Animation.AnimationName, v)) MutableAnimation().AnimationName = v; break; }
            case CssPropertyId.AnimationDuration: { var v = source.AnimationGroup.AnimationDuration; if (!Equals(Animation.AnimationDuration, v)) MutableAnimation().AnimationDuration = v; break; }
            case CssPropertyId.AnimationTimingFunction: { var v = source.AnimationGroup.AnimationTimingFunction; if (!Equals(Animation.AnimationTimingFunction, v)) MutableAnimation().AnimationTimingFunction = v; break; }
            case CssPropertyId.AnimationDelay: { var v = source.AnimationGroup.AnimationDelay; if (!Equals(Animation.AnimationDelay, v)) MutableAnimation().AnimationDelay = v; break; }
            case CssPropertyId.AnimationIterationCount: { var v = source.AnimationGroup.AnimationIterationCount; if (!Equals(Animation.AnimationIterationCount, v)) MutableAnimation().AnimationIterationCount = v; break; }
            case CssPropertyId.AnimationDirection: { var v = source.AnimationGroup.AnimationDirection; if (!Equals(Animation.AnimationDirection, v)) MutableAnimation().AnimationDirection = v; break; }
            case CssPropertyId.AnimationFillMode: { var v = source.AnimationGroup.AnimationFillMode; if (!Equals(Animation.AnimationFillMode, v)) MutableAnimation().AnimationFillMode = v; break; }
            case CssPropertyId.AnimationPlayState: { var v = source.AnimationGroup.AnimationPlayState; if (!Equals(Animation.AnimationPlayState, v)) MutableAnimation().AnimationPlayState = v; break; }
            case CssPropertyId.AnimationComposition: { var v = source.AnimationGroup.AnimationComposition; if (!Equals(Animation.AnimationComposition, v)) MutableAnimation().AnimationComposition = v; break; }

            // The behavior cases compare scroll margins with != and scroll paddings with Equals,
            // matching the types that Apply produces for them.
            case CssPropertyId.UserSelect: { var v = source.BehaviorGroup.UserSelect; if (Behavior.UserSelect != v) MutableBehavior().UserSelect = v; break; }
            case CssPropertyId.TouchAction: { var v = source.BehaviorGroup.TouchAction; if (Behavior.TouchAction != v) MutableBehavior().TouchAction = v; break; }
            case CssPropertyId.WillChange: { var v = source.BehaviorGroup.WillChange; if (!Equals(Behavior.WillChange, v)) MutableBehavior().WillChange = v; break; }
            case CssPropertyId.ScrollBehavior: { var v = source.BehaviorGroup.ScrollBehavior; if (Behavior.ScrollBehavior != v) MutableBehavior().ScrollBehavior = v; break; }
            case CssPropertyId.OverscrollBehaviorX: { var v = source.BehaviorGroup.OverscrollBehaviorX; if (Behavior.OverscrollBehaviorX != v) MutableBehavior().OverscrollBehaviorX = v; break; }
            case CssPropertyId.OverscrollBehaviorY: { var v = source.BehaviorGroup.OverscrollBehaviorY; if (Behavior.OverscrollBehaviorY != v) MutableBehavior().OverscrollBehaviorY = v; break; }
            case CssPropertyId.ScrollSnapType: { var v = source.BehaviorGroup.ScrollSnapType; if (!Behavior.ScrollSnapType.Equals(v)) MutableBehavior().ScrollSnapType = v; break; }
            case CssPropertyId.ScrollSnapAlign: { var v = source.BehaviorGroup.ScrollSnapAlign; if (!Behavior.ScrollSnapAlign.Equals(v)) MutableBehavior().ScrollSnapAlign = v; break; }
            case CssPropertyId.ScrollSnapStop: { var v = source.BehaviorGroup.ScrollSnapStop; if (Behavior.ScrollSnapStop != v) MutableBehavior().ScrollSnapStop = v; break; }
            case CssPropertyId.ScrollMarginTop: { var v = source.BehaviorGroup.ScrollMarginTop; if (Behavior.ScrollMarginTop != v) MutableBehavior().ScrollMarginTop = v; break; }
            case CssPropertyId.ScrollMarginRight: { var v = source.BehaviorGroup.ScrollMarginRight; if (Behavior.ScrollMarginRight != v) MutableBehavior().ScrollMarginRight = v; break; }
            case CssPropertyId.ScrollMarginBottom: { var v = source.BehaviorGroup.ScrollMarginBottom; if (Behavior.ScrollMarginBottom != v) MutableBehavior().ScrollMarginBottom = v; break; }
            case CssPropertyId.ScrollMarginLeft: { var v = source.BehaviorGroup.ScrollMarginLeft; if (Behavior.ScrollMarginLeft != v) MutableBehavior().ScrollMarginLeft = v; break; }
            case CssPropertyId.ScrollPaddingTop: { var v = source.BehaviorGroup.ScrollPaddingTop; if (!Behavior.ScrollPaddingTop.Equals(v)) MutableBehavior().ScrollPaddingTop = v; break; }
            case CssPropertyId.ScrollPaddingRight: { var v = source.BehaviorGroup.ScrollPaddingRight; if (!Behavior.ScrollPaddingRight.Equals(v)) MutableBehavior().ScrollPaddingRight = v; break; }
            case CssPropertyId.ScrollPaddingBottom: { var v = source.BehaviorGroup.ScrollPaddingBottom; if (!Behavior.ScrollPaddingBottom.Equals(v)) MutableBehavior().ScrollPaddingBottom = v; break; }
            case CssPropertyId.ScrollPaddingLeft: { var v = source.BehaviorGroup.ScrollPaddingLeft; if (!Behavior.ScrollPaddingLeft.Equals(v)) MutableBehavior().ScrollPaddingLeft = v; break; }
            case CssPropertyId.ScrollbarWidth: { var v = source.BehaviorGroup.ScrollbarWidth; if (Behavior.ScrollbarWidth != v) MutableBehavior().ScrollbarWidth = v; break; }
            case CssPropertyId.ScrollbarGutter: { var v = source.BehaviorGroup.ScrollbarGutter; if (Behavior.ScrollbarGutter != v) MutableBehavior().ScrollbarGutter = v; break; }

            // Copying an inherited font property from the parent while Font is still the parent's
            // group finds the values equal and leaves the shared group in place.
            case CssPropertyId.FontFamily: { var v = source.FontGroup.FontFamily; if (!Equals(Font.FontFamily, v)) MutableFont().FontFamily = v; break; }
            case CssPropertyId.FontSize: { var v = source.FontGroup.FontSize; if (Font.FontSize != v) MutableFont().FontSize = v; break; }
            case CssPropertyId.FontWeight: { var v = source.FontGroup.FontWeight; if (Font.FontWeight != v) MutableFont().FontWeight = v; break; }
            case CssPropertyId.FontStyle: { var v = source.FontGroup.FontStyle; if (Font.FontStyle != v) MutableFont().FontStyle = v; break; }
            case CssPropertyId.FontStretch: { var v = source.FontGroup.FontStretch; if (Font.FontStretch != v) MutableFont().FontStretch = v; break; }
            case CssPropertyId.LineHeight: { var v = source.FontGroup.LineHeight; if (!Font.LineHeight.Equals(v)) MutableFont().LineHeight = v; break; }
            case CssPropertyId.FontFeatureSettings: { var v = source.FontGroup.FontFeatureSettings; if (!Equals(Font.FontFeatureSettings, v)) MutableFont().FontFeatureSettings = v; break; }
            case CssPropertyId.FontVariationSettings: { var v = source.FontGroup.FontVariationSettings; if (!Equals(Font.FontVariationSettings, v)) MutableFont().FontVariationSettings = v; break; }
            case CssPropertyId.FontVariantNumeric: { var v = source.FontGroup.FontVariantNumeric; if (Font.FontVariantNumeric != v) MutableFont().FontVariantNumeric = v; break; }
            case CssPropertyId.FontVariantCaps: { var v = source.FontGroup.FontVariantCaps; if (Font.FontVariantCaps != v) MutableFont().FontVariantCaps = v; break; }
            case CssPropertyId.FontKerning: { var v = source.FontGroup.FontKerning; if (Font.FontKerning != v) MutableFont().FontKerning = v; break; }
            case CssPropertyId.FontOpticalSizing: { var v = source.FontGroup.FontOpticalSizing; if (Font.FontOpticalSizing != v) MutableFont().FontOpticalSizing = v; break; }
            case CssPropertyId.WebkitFontSmoothing: { var v = source.FontGroup.WebkitFontSmoothing; if (Font.WebkitFontSmoothing != v) MutableFont().WebkitFontSmoothing = v; break; }
            case CssPropertyId.MozOsxFontSmoothing: { var v = source.FontGroup.MozOsxFontSmoothing; if (Font.MozOsxFontSmoothing != v) MutableFont().MozOsxFontSmoothing = v; break; }

            // Copied verbatim. The currentcolor substitution that Apply performs for color is not
            // repeated here, so whatever source's text group holds is what the builder gets.
            case CssPropertyId.Color: { var v = source.TextGroup.Color; if (!Text.Color.Equals(v)) MutableText().Color = v; break; }
            case CssPropertyId.TextAlign: { var v = source.TextGroup.TextAlign; if (Text.TextAlign != v) MutableText().TextAlign = v; break; }
            case CssPropertyId.Direction: { var v = source.TextGroup.Direction; if (Text.Direction != v) MutableText().Direction = v; break; }
            case CssPropertyId.WhiteSpace: { var v = source.TextGroup.WhiteSpace; if (Text.WhiteSpace != v) MutableText().WhiteSpace = v; break; }
            case CssPropertyId.WordBreak: { var v = source.TextGroup.WordBreak; if (Text.WordBreak != v) MutableText().WordBreak = v; break; }
            case CssPropertyId.OverflowWrap: { var v = source.TextGroup.OverflowWrap; if (Text.OverflowWrap != v) MutableText().OverflowWrap = v; break; }
            case CssPropertyId.Visibility: { var v = source.TextGroup.Visibility; if (Text.Visibility != v) MutableText().Visibility = v; break; }
            case CssPropertyId.ImageRendering: { var v = source.TextGroup.ImageRendering; if (Text.ImageRendering != v) MutableText().ImageRendering = v; break; }
            case CssPropertyId.LetterSpacing: { var v = source.TextGroup.LetterSpacing; if (Text.LetterSpacing != v) MutableText().LetterSpacing = v; break; }
            case CssPropertyId.WordSpacing: { var v = source.TextGroup.WordSpacing; if (Text.WordSpacing != v) MutableText().WordSpacing = v; break; }
            case CssPropertyId.TextIndent: { var v = source.TextGroup.TextIndent; if (!Text.TextIndent.Equals(v)) MutableText().TextIndent = v; break; }
            case CssPropertyId.TabSize: { var v = source.TextGroup.TabSize; if (!Text.TabSize.Equals(v)) MutableText().TabSize = v; break; }
            case CssPropertyId.TextWrapMode: { var v = source.TextGroup.TextWrapMode; if (Text.TextWrapMode != v) MutableText().TextWrapMode = v; break; }
            case CssPropertyId.TextWrapStyle: { var v = source.TextGroup.TextWrapStyle; if (Text.TextWrapStyle != v) MutableText().TextWrapStyle = v; break; }
            case CssPropertyId.TextTransform: { var v = source.TextGroup.TextTransform; if (Text.TextTransform != v) MutableText().TextTransform = v; break; }
            case CssPropertyId.TextShadow: { var v = source.TextGroup.TextShadow; if (!Equals(Text.TextShadow, v)) MutableText().TextShadow = v; break; }
            case CssPropertyId.TextUnderlineOffset: { var v = source.TextGroup.TextUnderlineOffset; if (!Text.TextUnderlineOffset.Equals(v)) MutableText().TextUnderlineOffset = v; break; }
            case CssPropertyId.TextUnderlinePosition: { var v = source.TextGroup.TextUnderlinePosition; if (Text.TextUnderlinePosition != v) MutableText().TextUnderlinePosition = v; break; }
            case CssPropertyId.Hyphens: { var v = source.TextGroup.Hyphens; if (Text.Hyphens != v) MutableText().Hyphens = v; break; }
            case CssPropertyId.WebkitTextFillColor: { var v = source.TextGroup.WebkitTextFillColor; if (!Text.WebkitTextFillColor.Equals(v)) MutableText().WebkitTextFillColor = v; break; }
            case CssPropertyId.Quotes: { var v = source.TextGroup.Quotes; if (!Equals(Text.Quotes, v)) MutableText().Quotes = v; break; }
            case CssPropertyId.ListStyleType: { var v = source.TextGroup.ListStyleType; if (!Text.ListStyleType.Equals(v)) MutableText().ListStyleType = v; break; }
            case CssPropertyId.ListStylePosition: { var v = source.TextGroup.ListStylePosition; if (Text.ListStylePosition != v) MutableText().ListStylePosition = v; break; }
            case CssPropertyId.ListStyleImage: { var v = source.TextGroup.ListStyleImage; if (!Equals(Text.ListStyleImage, v)) MutableText().ListStyleImage = v; break; }
            case CssPropertyId.BorderCollapse: { var v = source.TextGroup.BorderCollapse; if (Text.BorderCollapse != v) MutableText().BorderCollapse = v; break; }
            case CssPropertyId.BorderSpacing: { var v = source.TextGroup.BorderSpacing; if (!Text.BorderSpacing.Equals(v)) MutableText().BorderSpacing = v; break; }
            case CssPropertyId.CaptionSide: { var v = source.TextGroup.CaptionSide; if (Text.CaptionSide != v) MutableText().CaptionSide = v; break; }
            case CssPropertyId.EmptyCells: { var v = source.TextGroup.EmptyCells; if (Text.EmptyCells != v) MutableText().EmptyCells = v; break; }
            case CssPropertyId.CaretColor: { var v = source.TextGroup.CaretColor; if (!Text.CaretColor.Equals(v)) MutableText().CaretColor = v; break; }
            case CssPropertyId.AccentColor: { var v = source.TextGroup.AccentColor; if (!Text.AccentColor.Equals(v)) MutableText().AccentColor = v; break; }
            case CssPropertyId.ScrollbarColor: { var v = source.TextGroup.ScrollbarColor; if (!Text.ScrollbarColor.Equals(v)) MutableText().ScrollbarColor = v; break; }
            case CssPropertyId.ColorScheme: { var v = source.TextGroup.ColorScheme; if (Text.ColorScheme != v) MutableText().ColorScheme = v; break; }
            case CssPropertyId.Fill: { var v = source.TextGroup.Fill; if (!Text.Fill.Equals(v)) MutableText().Fill = v; break; }
            case CssPropertyId.Stroke: { var v = source.TextGroup.Stroke; if (!Text.Stroke.Equals(v)) MutableText().Stroke = v; break; }
            case CssPropertyId.StrokeWidth: { var v = source.TextGroup.StrokeWidth; if (!Text.StrokeWidth.Equals(v)) MutableText().StrokeWidth = v; break; }
            case CssPropertyId.ForcedColorAdjust: { var v = source.TextGroup.ForcedColorAdjust; if (Text.ForcedColorAdjust != v) MutableText().ForcedColorAdjust = v; break; }

            // The three interaction fields are compared with !=. Copying them from the parent
            // after ResetGroups normally writes nothing.
            case CssPropertyId.Cursor: { var v = source.InteractionGroup.Cursor; if (Interaction.Cursor != v) MutableInteraction().Cursor = v; break; }
            case CssPropertyId.PointerEvents: { var v = source.InteractionGroup.PointerEvents; if (Interaction.PointerEvents != v) MutableInteraction().PointerEvents = v; break; }
            case CssPropertyId.InterpolateSize: { var v = source.InteractionGroup.InterpolateSize; if (Interaction.InterpolateSize != v) MutableInteraction().InterpolateSize = v; break; }

            // These border-image cases come after the interaction cases but still write to the
            // border group through MutableBorder.
            case CssPropertyId.BorderImageSource: { var v = source.BorderGroup.BorderImageSource; if (!Equals(Border.BorderImageSource, v)) MutableBorder().BorderImageSource = v; break; }
            case CssPropertyId.BorderImageSlice: { var v = source.BorderGroup.BorderImageSlice; if (!Border.BorderImageSlice.Equals(v)) MutableBorder().BorderImageSlice = v; break; }
            case CssPropertyId.BorderImageWidth: { var v = source.BorderGroup.BorderImageWidth; if (!Border.BorderImageWidth.Equals(v)) MutableBorder().BorderImageWidth = v; break; }
            case CssPropertyId.BorderImageOutset: { var v = source.BorderGroup.BorderImageOutset; if (!Border.BorderImageOutset.Equals(v)) MutableBorder().BorderImageOutset = v; break; }
            case CssPropertyId.BorderImageRepeat: { var v = source.BorderGroup.BorderImageRepeat; if (!Border.BorderImageRepeat.Equals(v)) MutableBorder().BorderImageRepeat = v; break; }

            // Logical properties are not stored on the builder.
            case CssPropertyId.MarginInlineStart:
            case CssPropertyId.MarginInlineEnd:
            case CssPropertyId.PaddingInlineStart:
            case CssPropertyId.PaddingInlineEnd:
            case CssPropertyId.InsetInlineStart:
            case CssPropertyId.InsetInlineEnd:
            case CssPropertyId.BorderInlineStartWidth:
            case CssPropertyId.BorderInlineStartStyle:
            case CssPropertyId.BorderInlineStartColor:
            case CssPropertyId.BorderInlineEndWidth:
            case CssPropertyId.BorderInlineEndStyle:
            case CssPropertyId.BorderInlineEndColor:
            case CssPropertyId.BorderStartStartRadius:
            case CssPropertyId.BorderStartEndRadius:
            case CssPropertyId.BorderEndStartRadius:
            case CssPropertyId.BorderEndEndRadius:
            case CssPropertyId.ScrollMarginInlineStart:
            case CssPropertyId.ScrollMarginInlineEnd:
            case CssPropertyId.ScrollPaddingInlineStart:
            case CssPropertyId.ScrollPaddingInlineEnd:
                // Breaking without any write, these ids leave every group untouched and unowned,
                // which is the same outcome as the default branch.
                break;

            // Any id without a case is ignored without error, so a property absent from this
            // switch never reaches the built style.
            default: break;
        }
    }

    // Compute a declared value and store it on the builder.
    public void Apply(CssPropertyId id, CssValue value, StyleComputer c) {
        // Each case turns the declared value into its computed form with one StyleComputer method,
        // then writes only on a difference, as CopyFrom does. Keyword properties cast the number
        // from Keyword straight to the target enum. C# enum casts do not check range, so the
        // stored value is exactly what Keyword returned.
        switch (id) {
            // Example: on an element whose Box is still the initial group, a display value
            // different from the initial one clones Box once. Applying that same value again finds
            // the two equal and writes nothing.
            case CssPropertyId.Display: { var v = (CssDisplay)c.Keyword(value); if (Box.Display != v) MutableBox().Display = v; break; }
            case CssPropertyId.BoxSizing: { var v = (CssBoxSizing)c.Keyword(value); if (Box.BoxSizing != v) MutableBox().BoxSizing = v; break; }
            // Widths and heights, their min and max, the four margins, the insets, flex-basis,
            // gaps and scroll paddings all go through ComputeSize. Padding and stroke-width go
            // through ComputeLengthPercentage instead.
            case CssPropertyId.Width: { var v = c.ComputeSize(value); if (!Box.Width.Equals(v)) MutableBox().Width = v; break; }
            case CssPropertyId.Height: { var v = c.ComputeSize(value); if (!Box.Height.Equals(v)) MutableBox().Height = v; break; }
            case CssPropertyId.MinWidth: { var v = c.ComputeSize(value); if (!Box.MinWidth.Equals(v)) MutableBox().MinWidth = v; break; }
            case CssPropertyId.MinHeight: { var v = c.ComputeSize(value); if (!Box.MinHeight.Equals(v)) MutableBox().MinHeight = v; break; }
            case CssPropertyId.MaxWidth: { var v = c.ComputeSize(value); if (!Box.MaxWidth.Equals(v)) MutableBox().MaxWidth = v; break; }
            case CssPropertyId.MaxHeight: { var v = c.ComputeSize(value); if (!Box.MaxHeight.Equals(v)) MutableBox().MaxHeight = v; break; }
            case CssPropertyId.MarginTop: { var v = c.ComputeSize(value); if (!Box.MarginTop.Equals(v)) MutableBox().MarginTop = v; break; }
            case CssPropertyId.MarginRight: { var v = c.ComputeSize(value); if (!Box.MarginRight.Equals(v)) MutableBox().MarginRight = v; break; }
            case CssPropertyId.MarginBottom: { var v = c.ComputeSize(value); if (!Box.MarginBottom.Equals(v)) MutableBox().MarginBottom = v; break; }
            case CssPropertyId.MarginLeft: { var v = c.ComputeSize(value); if (!Box.MarginLeft.Equals(v)) MutableBox().MarginLeft = v; break; }
            // Padding passes true as the second argument, while outline-offset further down passes
            // false. The flag is interpreted inside ComputeLengthPercentage.
            case CssPropertyId.PaddingTop: { var v = c.ComputeLengthPercentage(value, true); if (!Box.PaddingTop.Equals(v)) MutableBox().PaddingTop = v; break; }
            case CssPropertyId.PaddingRight: { var v = c.ComputeLengthPercentage(value, true); if (!Box.PaddingRight.Equals(v)) MutableBox().PaddingRight = v; break; }
            case CssPropertyId.PaddingBottom: { var v = c.ComputeLengthPercentage(value, true); if (!Box.PaddingBottom.Equals(v)) MutableBox().PaddingBottom = v; break; }
            case CssPropertyId.PaddingLeft: { var v = c.ComputeLengthPercentage(value, true); if (!Box.PaddingLeft.Equals(v)) MutableBox().PaddingLeft = v; break; }
            case CssPropertyId.OverflowX: { var v = (CssOverflow)c.Keyword(value); if (Box.OverflowX != v) MutableBox().OverflowX = v; break; }
            case CssPropertyId.OverflowY: { var v = (CssOverflow)c.Keyword(value); if (Box.OverflowY != v) MutableBox().OverflowY = v; break; }
            case CssPropertyId.AspectRatio: { var v = c.ComputeAspectRatio(value); if (!Box.AspectRatio.Equals(v)) MutableBox().AspectRatio = v; break; }
            case CssPropertyId.VerticalAlign: { var v = c.ComputeVerticalAlign(value); if (!Box.VerticalAlign.Equals(v)) MutableBox().VerticalAlign = v; break; }
            case CssPropertyId.FieldSizing: { var v = (CssFieldSizing)c.Keyword(value); if (Box.FieldSizing != v) MutableBox().FieldSizing = v; break; }
            case CssPropertyId.ContainerType: { var v = (CssContainerType)c.Keyword(value); if (Box.ContainerType != v) MutableBox().ContainerType = v; break; }
            // Pre<T> returns a value already typed for the field. The type argument must match the
            // field's type for the assignment to compile, and the compare step is the same as for
            // computed values.
            case CssPropertyId.ContainerName: { var v = c.Pre<CssList<string>>(value); if (!Equals(Box.ContainerName, v)) MutableBox().ContainerName = v; break; }
            // ComputeInteger is used here and for order. Its result is compared with !=.
            case CssPropertyId.WebkitLineClamp: { var v = c.ComputeInteger(value); if (Box.WebkitLineClamp != v) MutableBox().WebkitLineClamp = v; break; }
            case CssPropertyId.WebkitBoxOrient: { var v = (CssBoxOrient)c.Keyword(value); if (Box.WebkitBoxOrient != v) MutableBox().WebkitBoxOrient = v; break; }
            case CssPropertyId.Content: { var v = c.ComputeContent(value); if (!Equals(Box.Content, v)) MutableBox().Content = v; break; }
            case CssPropertyId.CounterReset: { var v = c.Pre<CssCounterList>(value); if (!Equals(Box.CounterReset, v)) MutableBox().CounterReset = v; break; }
            case CssPropertyId.CounterIncrement: { var v = c.Pre<CssCounterList>(value); if (!Equals(Box.CounterIncrement, v)) MutableBox().CounterIncrement = v; break; }
            case CssPropertyId.CounterSet: { var v = c.Pre<CssCounterList>(value); if (!Equals(Box.CounterSet, v)) MutableBox().CounterSet = v; break; }
            case CssPropertyId.TableLayout: { var v = (CssTableLayout)c.Keyword(value); if (Box.TableLayout != v) MutableBox().TableLayout = v; break; }
            case CssPropertyId.Appearance: { var v = (CssAppearance)c.Keyword(value); if (Box.Appearance != v) MutableBox().Appearance = v; break; }
            case CssPropertyId.Resize: { var v = (CssResize)c.Keyword(value); if (Box.Resize != v) MutableBox().Resize = v; break; }
            // Contain is taken through Pre and compared with !=, unlike the list-valued counter
            // fields above it, which use the static Equals.
            case CssPropertyId.Contain: { var v = c.Pre<CssContain>(value); if (Box.Contain != v) MutableBox().Contain = v; break; }

            case CssPropertyId.Position: { var v = (CssPosition)c.Keyword(value); if (Position.Position != v) MutablePosition().Position = v; break; }
            case CssPropertyId.Top: { var v = c.ComputeSize(value); if (!Position.Top.Equals(v)) MutablePosition().Top = v; break; }
            case CssPropertyId.Right: { var v = c.ComputeSize(value); if (!Position.Right.Equals(v)) MutablePosition().Right = v; break; }
            case CssPropertyId.Bottom: { var v = c.ComputeSize(value); if (!Position.Bottom.Equals(v)) MutablePosition().Bottom = v; break; }
            case CssPropertyId.Left: { var v = c.ComputeSize(value); if (!Position.Left.Equals(v)) MutablePosition().Left = v; break; }
            // z-index uses ComputeIntegerOrAuto and Equals, not the plain integer path used for
            // order and line clamp.
            case CssPropertyId.ZIndex: { var v = c.ComputeIntegerOrAuto(value); if (!Position.ZIndex.Equals(v)) MutablePosition().ZIndex = v; break; }
            case CssPropertyId.Isolation: { var v = (CssIsolation)c.Keyword(value); if (Position.Isolation != v) MutablePosition().Isolation = v; break; }

            case CssPropertyId.FlexDirection: { var v = (CssFlexDirection)c.Keyword(value); if (Flex.FlexDirection != v) MutableFlex().FlexDirection = v; break; }
            case CssPropertyId.FlexWrap: { var v = (CssFlexWrap)c.Keyword(value); if (Flex.FlexWrap != v) MutableFlex().FlexWrap = v; break; }
            // FlexGrow and FlexShrink both call ComputeNumber with true, whereas FlexBasis is
            // computed as a size.
            case CssPropertyId.FlexGrow: { var v = c.ComputeNumber(value, true); if (Flex.FlexGrow != v) MutableFlex().FlexGrow = v; break; }
            case CssPropertyId.FlexShrink: { var v = c.ComputeNumber(value, true); if (Flex.FlexShrink != v) MutableFlex().FlexShrink = v; break; }
            case CssPropertyId.FlexBasis: { var v = c.ComputeSize(value); if (!Flex.FlexBasis.Equals(v)) MutableFlex().FlexBasis = v; break; }
            case CssPropertyId.JustifyContent: { var v = (CssJustifyContent)c.Keyword(value); if (Flex.JustifyContent != v) MutableFlex().JustifyContent = v; break; }
            case CssPropertyId.AlignItems: { var v = (CssAlignItems)c.Keyword(value); if (Flex.AlignItems != v) MutableFlex().AlignItems = v; break; }
            case CssPropertyId.AlignSelf: { var v = (CssAlignSelf)c.Keyword(value); if (Flex.AlignSelf != v) MutableFlex().AlignSelf = v; break; }
            case CssPropertyId.AlignContent: { var v = (CssAlignContent)c.Keyword(value); if (Flex.AlignContent != v) MutableFlex().AlignContent = v; break; }
            case CssPropertyId.RowGap: { var v = c.ComputeSize(value); if (!Flex.RowGap.Equals(v)) MutableFlex().RowGap = v; break; }
            case CssPropertyId.ColumnGap: { var v = c.ComputeSize(value); if (!Flex.ColumnGap.Equals(v)) MutableFlex().ColumnGap = v; break; }
            case CssPropertyId.Order: { var v = c.ComputeInteger(value); if (Flex.Order != v) MutableFlex().Order = v; break; }
            case CssPropertyId.JustifyItems: { var v = (CssJustifyItems)c.Keyword(value); if (Flex.JustifyItems != v) MutableFlex().JustifyItems = v; break; }
            case CssPropertyId.JustifySelf: { var v = (CssJustifySelf)c.Keyword(value); if (Flex.JustifySelf != v) MutableFlex().JustifySelf = v; break; }
            // ComputeGridTrackList serves both template and auto track lists, for rows and for
            // columns.
            case CssPropertyId.GridTemplateColumns: { var v = c.ComputeGridTrackList(value); if (!Equals(Flex.GridTemplateColumns, v)) MutableFlex().GridTemplateColumns = v; break; }
            case CssPropertyId.GridTemplateRows: { var v = c.ComputeGridTrackList(value); if (!Equals(Flex.GridTemplateRows, v)) MutableFlex().GridTemplateRows = v; break; }
            case CssPropertyId.GridTemplateAreas: { var v = c.ComputeGridAreas(value); if (!Equals(Flex.GridTemplateAreas, v)) MutableFlex().GridTemplateAreas = v; break; }
            case CssPropertyId.GridAutoColumns: { var v = c.ComputeGridTrackList(value); if (!Equals(Flex.GridAutoColumns, v)) MutableFlex().GridAutoColumns = v; break; }
            case CssPropertyId.GridAutoRows: { var v = c.ComputeGridTrackList(value); if (!Equals(Flex.GridAutoRows, v)) MutableFlex().GridAutoRows = v; break; }
            case CssPropertyId.GridAutoFlow: { var v = (CssGridAutoFlow)c.Keyword(value); if (Flex.GridAutoFlow != v) MutableFlex().GridAutoFlow = v; break; }
            // All four grid line cases use ComputeGridLine and compare with !=.
            case CssPropertyId.GridRowStart: { var v = c.ComputeGridLine(value); if (Flex.GridRowStart != v) MutableFlex().GridRowStart = v; break; }
            case CssPropertyId.GridRowEnd: { var v = c.ComputeGridLine(value); if (Flex.GridRowEnd != v) MutableFlex().GridRowEnd = v; break; }
            case CssPropertyId.GridColumnStart: { var v = c.ComputeGridLine(value); if (Flex.GridColumnStart != v) MutableFlex().GridColumnStart = v; break; }
            case CssPropertyId.GridColumnEnd: { var v = c.ComputeGridLine(value); if (Flex.GridColumnEnd != v) MutableFlex().GridColumnEnd = v; break; }

            // Border widths and outline-width use ComputeLength. Border styles and outline-style
            // share the CssLineStyle keyword cast.
            case CssPropertyId.BorderTopWidth: { var v = c.ComputeLength(value); if (Border.BorderTopWidth != v) MutableBorder().BorderTopWidth = v; break; }
            case CssPropertyId.BorderRightWidth: { var v = c.ComputeLength(value); if (Border.BorderRightWidth != v) MutableBorder().BorderRightWidth = v; break; }
            case CssPropertyId.BorderBottomWidth: { var v = c.ComputeLength(value); if (Border.BorderBottomWidth != v) MutableBorder().BorderBottomWidth = v; break; }
            case CssPropertyId.BorderLeftWidth: { var v = c.ComputeLength(value); if (Border.BorderLeftWidth != v) MutableBorder().BorderLeftWidth = v; break; }
            case CssPropertyId.BorderTopStyle: { var v = (CssLineStyle)c.Keyword(value); if (Border.BorderTopStyle != v) MutableBorder().BorderTopStyle = v; break; }
            case CssPropertyId.BorderRightStyle: { var v = (CssLineStyle)c.Keyword(value); if (Border.BorderRightStyle != v) MutableBorder().BorderRightStyle = v; break; }
            case CssPropertyId.BorderBottomStyle: { var v = (CssLineStyle)c.Keyword(value); if (Border.BorderBottomStyle != v) MutableBorder().BorderBottomStyle = v; break; }
            case CssPropertyId.BorderLeftStyle: { var v = (CssLineStyle)c.Keyword(value); if (Border.BorderLeftStyle != v) MutableBorder().BorderLeftStyle = v; break; }
            // Only the color case further down replaces a currentcolor result. Border, outline,
            // background and decoration colors are stored exactly as ComputeColor returns them.
            case CssPropertyId.BorderTopColor: { var v = c.ComputeColor(value); if (!Border.BorderTopColor.Equals(v)) MutableBorder().BorderTopColor = v; break; }
            case CssPropertyId.BorderRightColor: { var v = c.ComputeColor(value); if (!Border.BorderRightColor.Equals(v)) MutableBorder().BorderRightColor = v; break; }
            case CssPropertyId.BorderBottomColor: { var v = c.ComputeColor(value); if (!Border.BorderBottomColor.Equals(v)) MutableBorder().BorderBottomColor = v; break; }
            case CssPropertyId.BorderLeftColor: { var v = c.ComputeColor(value); if (!Border.BorderLeftColor.Equals(v)) MutableBorder().BorderLeftColor = v; break; }
            // ComputeRadius is used for each of the four physical corners. The logical corner ids
            // are among the ids ignored at the end of the switch.
            case CssPropertyId.BorderTopLeftRadius: { var v = c.ComputeRadius(value); if (!Border.BorderTopLeftRadius.Equals(v)) MutableBorder().BorderTopLeftRadius = v; break; }
            case CssPropertyId.BorderTopRightRadius: { var v = c.ComputeRadius(value); if (!Border.BorderTopRightRadius.Equals(v)) MutableBorder().BorderTopRightRadius = v; break; }
            case CssPropertyId.BorderBottomRightRadius: { var v = c.ComputeRadius(value); if (!Border.BorderBottomRightRadius.Equals(v)) MutableBorder().BorderBottomRightRadius = v; break; }
            case CssPropertyId.BorderBottomLeftRadius: { var v = c.ComputeRadius(value); if (!Border.BorderBottomLeftRadius.Equals(v)) MutableBorder().BorderBottomLeftRadius = v; break; }

            case CssPropertyId.BackgroundColor: { var v = c.ComputeColor(value); if (!Background.BackgroundColor.Equals(v)) MutableBackground().BackgroundColor = v; break; }
            // ComputeImageList serves background-image, mask-image, list-style-image and
            // border-image-source.
            case CssPropertyId.BackgroundImage: { var v = c.ComputeImageList(value); if (!Equals(Background.BackgroundImage, v)) MutableBackground().BackgroundImage = v; break; }
            case CssPropertyId.BackgroundBlendMode: { var v = c.Pre<CssList<CssBlendMode>>(value); if (!Equals(Background.BackgroundBlendMode, v)) MutableBackground().BackgroundBlendMode = v; break; }
            case CssPropertyId.BackgroundPositionX: { var v = c.ComputeBackgroundPositionList(value); if (!Equals(Background.BackgroundPositionX, v)) MutableBackground().BackgroundPositionX = v; break; }
            case CssPropertyId.BackgroundPositionY: { var v = c.ComputeBackgroundPositionList(value); if (!Equals(Background.BackgroundPositionY, v)) MutableBackground().BackgroundPositionY = v; break; }
            case CssPropertyId.BackgroundSize: { var v = c.ComputeBackgroundSizeList(value); if (!Equals(Background.BackgroundSize, v)) MutableBackground().BackgroundSize = v; break; }
            case CssPropertyId.BackgroundRepeat: { var v = c.Pre<CssList<CssBackgroundRepeat>>(value); if (!Equals(Background.BackgroundRepeat, v)) MutableBackground().BackgroundRepeat = v; break; }
            case CssPropertyId.BackgroundAttachment: { var v = c.Pre<CssList<CssBackgroundAttachment>>(value); if (!Equals(Background.BackgroundAttachment, v)) MutableBackground().BackgroundAttachment = v; break; }
            case CssPropertyId.BackgroundOrigin: { var v = c.Pre<CssList<CssBackgroundOrigin>>(value); if (!Equals(Background.BackgroundOrigin, v)) MutableBackground().BackgroundOrigin = v; break; }
            case CssPropertyId.BackgroundClip: { var v = c.Pre<CssList<CssBackgroundClip>>(value); if (!Equals(Background.BackgroundClip, v)) MutableBackground().BackgroundClip = v; break; }

            // Opacity goes through ComputeAlpha and is compared with !=.
            case CssPropertyId.Opacity: { var v = c.ComputeAlpha(value); if (Effects.Opacity != v) MutableEffects().Opacity = v; break; }
            case CssPropertyId.BoxShadow: { var v = c.ComputeShadowList(value); if (!Equals(Effects.BoxShadow, v)) MutableEffects().BoxShadow = v; break; }
            case CssPropertyId.TextOverflow: { var v = (CssTextOverflow)c.Keyword(value); if (Effects.TextOverflow != v) MutableEffects().TextOverflow = v; break; }
            case CssPropertyId.OutlineWidth: { var v = c.ComputeLength(value); if (Effects.OutlineWidth != v) MutableEffects().OutlineWidth = v; break; }
            case CssPropertyId.OutlineStyle: { var v = (CssLineStyle)c.Keyword(value); if (Effects.OutlineStyle != v) MutableEffects().OutlineStyle = v; break; }
            case CssPropertyId.OutlineColor: { var v = c.ComputeColor(value); if (!Effects.OutlineColor.Equals(v)) MutableEffects().OutlineColor = v; break; }
            case CssPropertyId.OutlineOffset: { var v = c.ComputeLengthPercentage(value, false); if (!Effects.OutlineOffset.Equals(v)) MutableEffects().OutlineOffset = v; break; }
            case CssPropertyId.ObjectFit: { var v = (CssObjectFit)c.Keyword(value); if (Effects.ObjectFit != v) MutableEffects().ObjectFit = v; break; }
            // ComputePosition is shared by object-position and perspective-origin.
            case CssPropertyId.ObjectPosition: { var v = c.ComputePosition(value); if (!Effects.ObjectPosition.Equals(v)) MutableEffects().ObjectPosition = v; break; }
            // filter and backdrop-filter both use ComputeFilterList and are compared with the
            // static Equals.
            case CssPropertyId.Filter: { var v = c.ComputeFilterList(value); if (!Equals(Effects.Filter, v)) MutableEffects().Filter = v; break; }
            case CssPropertyId.BackdropFilter: { var v = c.ComputeFilterList(value); if (!Equals(Effects.BackdropFilter, v)) MutableEffects().BackdropFilter = v; break; }
            case CssPropertyId.ClipPath: { var v = c.ComputeClipPath(value); if (!Equals(Effects.ClipPath, v)) MutableEffects().ClipPath = v; break; }
            case CssPropertyId.MixBlendMode: { var v = (CssBlendMode)c.Keyword(value); if (Effects.MixBlendMode != v) MutableEffects().MixBlendMode = v; break; }
            case CssPropertyId.TextDecorationLine: { var v = c.Pre<CssTextDecorationLine>(value); if (Effects.TextDecorationLine != v) MutableEffects().TextDecorationLine = v; break; }
            case CssPropertyId.TextDecorationStyle: { var v = (CssTextDecorationStyle)c.Keyword(value); if (Effects.TextDecorationStyle != v) MutableEffects().TextDecorationStyle = v; break; }
            case CssPropertyId.TextDecorationColor: { var v = c.ComputeColor(value); if (!Effects.TextDecorationColor.Equals(v)) MutableEffects().TextDecorationColor = v; break; }
            case CssPropertyId.TextDecorationThickness: { var v = c.ComputeDecorationThickness(value); if (!Effects.TextDecorationThickness.Equals(v)) MutableEffects().TextDecorationThickness = v; break; }
            case CssPropertyId.MaskImage: { var v = c.ComputeImageList(value); if (!Equals(Effects.MaskImage, v)) MutableEffects().MaskImage = v; break; }
            case CssPropertyId.MaskMode: { var v = c.Pre<CssList<CssMaskMode>>(value); if (!Equals(Effects.MaskMode, v)) MutableEffects().MaskMode = v; break; }
            // Three mask fields are plain strings taken through Pre and compared with string !=,
            // which compares their text.
            case CssPropertyId.MaskRepeat: { var v = c.Pre<string>(value); if (Effects.MaskRepeat != v) MutableEffects().MaskRepeat = v; break; }
            case CssPropertyId.MaskPosition: { var v = c.Pre<string>(value); if (Effects.MaskPosition != v) MutableEffects().MaskPosition = v; break; }
            case CssPropertyId.MaskClip: { var v = c.Pre<CssList<CssMaskClip>>(value); if (!Equals(Effects.MaskClip, v)) MutableEffects().MaskClip = v; break; }
            case CssPropertyId.MaskOrigin: { var v = c.Pre<CssList<CssMaskOrigin>>(value); if (!Equals(Effects.MaskOrigin, v)) MutableEffects().MaskOrigin = v; break; }
            case CssPropertyId.MaskSize: { var v = c.Pre<string>(value); if (Effects.MaskSize != v) MutableEffects().MaskSize = v; break; }
            case CssPropertyId.MaskComposite: { var v = c.Pre<CssList<CssMaskComposite>>(value); if (!Equals(Effects.MaskComposite, v)) MutableEffects().MaskComposite = v; break; }
            case CssPropertyId.MaskType: { var v = (CssMaskType)c.Keyword(value); if (Effects.MaskType != v) MutableEffects().MaskType = v; break; }

            // Transform uses ComputeTransformList, while rotate and scale below are taken through
            // Pre with no compute step in this method.
            case CssPropertyId.Transform: { var v = c.ComputeTransformList(value); if (!Equals(Transform.Transform, v)) MutableTransform().Transform = v; break; }
            case CssPropertyId.TransformOrigin: { var v = c.ComputeTransformOrigin(value); if (!Transform.TransformOrigin.Equals(v)) MutableTransform().TransformOrigin = v; break; }
            case CssPropertyId.TransformBox: { var v = (CssTransformBox)c.Keyword(value); if (Transform.TransformBox != v) MutableTransform().TransformBox = v; break; }
            case CssPropertyId.Translate: { var v = c.ComputeTranslate(value); if (!Transform.Translate.Equals(v)) MutableTransform().Translate = v; break; }
            case CssPropertyId.Rotate: { var v = c.Pre<CssRotate>(value); if (!Transform.Rotate.Equals(v)) MutableTransform().Rotate = v; break; }
            case CssPropertyId.Scale: { var v = c.Pre<CssScale>(value); if (!Transform.Scale.Equals(v)) MutableTransform().Scale = v; break; }
            case CssPropertyId.Perspective: { var v = c.ComputePerspective(value); if (Transform.Perspective != v) MutableTransform().Perspective = v; break; }
            case CssPropertyId.PerspectiveOrigin: { var v = c.ComputePosition(value); if (!Transform.PerspectiveOrigin.Equals(v)) MutableTransform().PerspectiveOrigin = v; break; }
            case CssPropertyId.BackfaceVisibility: { var v = (CssBackfaceVisibility)c.Keyword(value); if (Transform.BackfaceVisibility != v) MutableTransform().BackfaceVisibility = v; break; }
            case CssPropertyId.TransformStyle: { var v = (CssTransformStyle)c.Keyword(value); if (Transform.TransformStyle != v) MutableTransform().TransformStyle = v; break; }

            // Every transition and animation case takes its list through Pre. Durations, delays
            // and iteration counts are lists of float.
            case CssPropertyId.TransitionProperty: { var v = c.Pre<CssList<string>>(value); if (!Equals(Animation.TransitionProperty, v)) MutableAnimation().TransitionProperty = v; break; }
            case CssPropertyId.TransitionDuration: { var v = c.Pre<CssList<float>>(value); if (!Equals(Animation.TransitionDuration, v)) MutableAnimation().TransitionDuration = v; break; }
            case CssPropertyId.TransitionTimingFunction: { var v = c.Pre<CssList<CssEasingFunction>>(value); if (!Equals(Animation.TransitionTimingFunction, v)) MutableAnimation().TransitionTimingFunction = v; break; }
            case CssPropertyId.TransitionDelay: { var v = c.Pre<CssList<float>>(value); if (!Equals(Animation.TransitionDelay, v)) MutableAnimation().TransitionDelay = v; break; }
            case CssPropertyId.TransitionBehavior: { var v = c.Pre<CssList<CssTransitionBehavior>>(value); if (!Equals(Animation.TransitionBehavior, v)) MutableAnimation().TransitionBehavior = v; break; }
            case CssPropertyId.AnimationName: { var v = c.Pre<CssList<string>>(value); if (!Equals(Animation.AnimationName, v)) MutableAnimation().AnimationName = v; break; }
            case CssPropertyId.AnimationDuration: { var v = c.Pre<CssList<float>>(value); if (!Equals(Animation.AnimationDuration, v)) MutableAnimation().AnimationDuration = v; break; }
            case CssPropertyId.AnimationTimingFunction: { var v = c.Pre<CssList<CssEasingFunction>>(value); if (!Equals(Animation.AnimationTimingFunction, v)) MutableAnimation().AnimationTimingFunction = v; break; }
            case CssPropertyId.AnimationDelay: { var v = c.Pre<CssList<float>>(value); if (!Equals(Animation.AnimationDelay, v)) MutableAnimation().AnimationDelay = v; break; }
            case CssPropertyId.AnimationIterationCount: { var v = c.Pre<CssList<float>>(value); if (!Equals(Animation.AnimationIterationCount, v)) MutableAnimation().AnimationIterationCount = v; break; }
            case CssPropertyId.AnimationDirection: { var v = c.Pre<CssList<CssAnimationDirection>>(value); if (!Equals(Animation.AnimationDirection, v)) MutableAnimation().AnimationDirection = v; break; }
            case CssPropertyId.AnimationFillMode: { var v = c.Pre<CssList<CssAnimationFillMode>>(value); if (!Equals(Animation.AnimationFillMode, v)) MutableAnimation().AnimationFillMode = v; break; }
            case CssPropertyId.AnimationPlayState: { var v = c.Pre<CssList<CssAnimationPlayState>>(value); if (!Equals(Animation.AnimationPlayState, v)) MutableAnimation().AnimationPlayState = v; break; }
            case CssPropertyId.AnimationComposition: { var v = c.Pre<CssList<CssAnimationComposition>>(value); if (!Equals(Animation.AnimationComposition, v)) MutableAnimation().AnimationComposition = v; break; }

            // The behavior cases mix keyword casts with Pre values for touch-action, will-change
            // and scroll snapping.
            case CssPropertyId.UserSelect: { var v = (CssUserSelect)c.Keyword(value); if (Behavior.UserSelect != v) MutableBehavior().UserSelect = v; break; }
            case CssPropertyId.TouchAction: { var v = c.Pre<CssTouchAction>(value); if (Behavior.TouchAction != v) MutableBehavior().TouchAction = v; break; }
            case CssPropertyId.WillChange: { var v = c.Pre<CssList<string>>(value); if (!Equals(Behavior.WillChange, v)) MutableBehavior().WillChange = v; break; }
            case CssPropertyId.ScrollBehavior: { var v = (CssScrollBehavior)c.Keyword(value); if (Behavior.ScrollBehavior != v) MutableBehavior().ScrollBehavior = v; break; }
            case CssPropertyId.OverscrollBehaviorX: { var v = (CssOverscrollBehavior)c.Keyword(value); if (Behavior.OverscrollBehaviorX != v) MutableBehavior().OverscrollBehaviorX = v; break; }
            case CssPropertyId.OverscrollBehaviorY: { var v = (CssOverscrollBehavior)c.Keyword(value); if (Behavior.OverscrollBehaviorY != v) MutableBehavior().OverscrollBehaviorY = v; break; }
            case CssPropertyId.ScrollSnapType: { var v = c.Pre<CssScrollSnapType>(value); if (!Behavior.ScrollSnapType.Equals(v)) MutableBehavior().ScrollSnapType = v; break; }
            case CssPropertyId.ScrollSnapAlign: { var v = c.Pre<CssScrollSnapAlign>(value); if (!Behavior.ScrollSnapAlign.Equals(v)) MutableBehavior().ScrollSnapAlign = v; break; }
            case CssPropertyId.ScrollSnapStop: { var v = (CssScrollSnapStop)c.Keyword(value); if (Behavior.ScrollSnapStop != v) MutableBehavior().ScrollSnapStop = v; break; }
            // Scroll margins use ComputeSignedLength and !=, while scroll paddings use ComputeSize
            // and Equals.
            case CssPropertyId.ScrollMarginTop: { var v = c.ComputeSignedLength(value); if (Behavior.ScrollMarginTop != v) MutableBehavior().ScrollMarginTop = v; break; }
            case CssPropertyId.ScrollMarginRight: { var v = c.ComputeSignedLength(value); if (Behavior.ScrollMarginRight != v) MutableBehavior().ScrollMarginRight = v; break; }
            case CssPropertyId.ScrollMarginBottom: { var v = c.ComputeSignedLength(value); if (Behavior.ScrollMarginBottom != v) MutableBehavior().ScrollMarginBottom = v; break; }
            case CssPropertyId.ScrollMarginLeft: { var v = c.ComputeSignedLength(value); if (Behavior.ScrollMarginLeft != v) MutableBehavior().ScrollMarginLeft = v; break; }
            case CssPropertyId.ScrollPaddingTop: { var v = c.ComputeSize(value); if (!Behavior.ScrollPaddingTop.Equals(v)) MutableBehavior().ScrollPaddingTop = v; break; }
            case CssPropertyId.ScrollPaddingRight: { var v = c.ComputeSize(value); if (!Behavior.ScrollPaddingRight.Equals(v)) MutableBehavior().ScrollPaddingRight = v; break; }
            case CssPropertyId.ScrollPaddingBottom: { var v = c.ComputeSize(value); if (!Behavior.ScrollPaddingBottom.Equals(v)) MutableBehavior().ScrollPaddingBottom = v; break; }
            case CssPropertyId.ScrollPaddingLeft: { var v = c.ComputeSize(value); if (!Behavior.ScrollPaddingLeft.Equals(v)) MutableBehavior().ScrollPaddingLeft = v; break; }
            case CssPropertyId.ScrollbarWidth: { var v = (CssScrollbarWidth)c.Keyword(value); if (Behavior.ScrollbarWidth != v) MutableBehavior().ScrollbarWidth = v; break; }
            case CssPropertyId.ScrollbarGutter: { var v = (CssScrollbarGutter)c.Keyword(value); if (Behavior.ScrollbarGutter != v) MutableBehavior().ScrollbarGutter = v; break; }

            // Font family, size, weight and stretch each have their own compute method. The
            // remaining font cases are keyword casts or Pre values.
            case CssPropertyId.FontFamily: { var v = c.ComputeFontFamily(value); if (!Equals(Font.FontFamily, v)) MutableFont().FontFamily = v; break; }
            case CssPropertyId.FontSize: { var v = c.ComputeFontSize(value); if (Font.FontSize != v) MutableFont().FontSize = v; break; }
            case CssPropertyId.FontWeight: { var v = c.ComputeFontWeight(value); if (Font.FontWeight != v) MutableFont().FontWeight = v; break; }
            case CssPropertyId.FontStyle: { var v = (CssFontStyle)c.Keyword(value); if (Font.FontStyle != v) MutableFont().FontStyle = v; break; }
            case CssPropertyId.FontStretch: { var v = c.ComputeFontStretch(value); if (Font.FontStretch != v) MutableFont().FontStretch = v; break; }
            case CssPropertyId.LineHeight: { var v = c.ComputeLineHeight(value); if (!Font.LineHeight.Equals(v)) MutableFont().LineHeight = v; break; }
            case CssPropertyId.FontFeatureSettings: { var v = c.Pre<CssList<CssFontFeature>>(value); if (!Equals(Font.FontFeatureSettings, v)) MutableFont().FontFeatureSettings = v; break; }
            case CssPropertyId.FontVariationSettings: { var v = c.Pre<CssList<CssFontVariation>>(value); if (!Equals(Font.FontVariationSettings, v)) MutableFont().FontVariationSettings = v; break; }
            case CssPropertyId.FontVariantNumeric: { var v = c.Pre<CssFontVariantNumeric>(value); if (Font.FontVariantNumeric != v) MutableFont().FontVariantNumeric = v; break; }
            case CssPropertyId.FontVariantCaps: { var v = (CssFontVariantCaps)c.Keyword(value); if (Font.FontVariantCaps != v) MutableFont().FontVariantCaps = v; break; }
            case CssPropertyId.FontKerning: { var v = (CssFontKerning)c.Keyword(value); if (Font.FontKerning != v) MutableFont().FontKerning = v; break; }
            case CssPropertyId.FontOpticalSizing: { var v = (CssFontOpticalSizing)c.Keyword(value); if (Font.FontOpticalSizing != v) MutableFont().FontOpticalSizing = v; break; }
            case CssPropertyId.WebkitFontSmoothing: { var v = (CssFontSmoothing)c.Keyword(value); if (Font.WebkitFontSmoothing != v) MutableFont().WebkitFontSmoothing = v; break; }
            case CssPropertyId.MozOsxFontSmoothing: { var v = (CssOsxFontSmoothing)c.Keyword(value); if (Font.MozOsxFontSmoothing != v) MutableFont().MozOsxFontSmoothing = v; break; }

            // When ComputeColor yields currentcolor, v becomes the builder's current Text.Color,
            // which right after ResetGroups is the parent's color. The comparison then finds the
            // two equal, so nothing is written. Example: parent color red and declared
            // currentcolor give v equal to red and no MutableText call. If an earlier declaration
            // on this element already changed Text.Color, currentcolor takes that value instead.
            case CssPropertyId.Color: { var v = c.ComputeColor(value); if (v.IsCurrentColor) v = Text.Color; /* color: currentcolor is color: inherit */ if (!Text.Color.Equals(v)) MutableText().Color = v; break; }
            case CssPropertyId.TextAlign: { var v = (CssTextAlign)c.Keyword(value); if (Text.TextAlign != v) MutableText().TextAlign = v; break; }
            case CssPropertyId.Direction: { var v = (CssDirection)c.Keyword(value); if (Text.Direction != v) MutableText().Direction = v; break; }
            case CssPropertyId.WhiteSpace: { var v = (CssWhiteSpace)c.Keyword(value); if (Text.WhiteSpace != v) MutableText().WhiteSpace = v; break; }
            case CssPropertyId.WordBreak: { var v = (CssWordBreak)c.Keyword(value); if (Text.WordBreak != v) MutableText().WordBreak = v; break; }
            case CssPropertyId.OverflowWrap: { var v = (CssOverflowWrap)c.Keyword(value); if (Text.OverflowWrap != v) MutableText().OverflowWrap = v; break; }
            case CssPropertyId.Visibility: { var v = (CssVisibility)c.Keyword(value); if (Text.Visibility != v) MutableText().Visibility = v; break; }
            case CssPropertyId.ImageRendering: { var v = (CssImageRendering)c.Keyword(value); if (Text.ImageRendering != v) MutableText().ImageRendering = v; break; }
            // letter-spacing and word-spacing use ComputeSignedLength and compare with !=.
            case CssPropertyId.LetterSpacing: { var v = c.ComputeSignedLength(value); if (Text.LetterSpacing != v) MutableText().LetterSpacing = v; break; }
            case CssPropertyId.WordSpacing: { var v = c.ComputeSignedLength(value); if (Text.WordSpacing != v) MutableText().WordSpacing = v; break; }
            // text-indent and tab-size have dedicated compute methods and compare with Equals.
            case CssPropertyId.TextIndent: { var v = c.ComputeTextIndent(value); if (!Text.TextIndent.Equals(v)) MutableText().TextIndent = v; break; }
            case CssPropertyId.TabSize: { var v = c.ComputeTabSize(value); if (!Text.TabSize.Equals(v)) MutableText().TabSize = v; break; }
            case CssPropertyId.TextWrapMode: { var v = (CssTextWrapMode)c.Keyword(value); if (Text.TextWrapMode != v) MutableText().TextWrapMode = v; break; }
            case CssPropertyId.TextWrapStyle: { var v = (CssTextWrapStyle)c.Keyword(value); if (Text.TextWrapStyle != v) MutableText().TextWrapStyle = v; break; }
            case CssPropertyId.TextTransform: { var v = (CssTextTransform)c.Keyword(value); if (Text.TextTransform != v) MutableText().TextTransform = v; break; }
            case CssPropertyId.TextShadow: { var v = c.ComputeShadowList(value); if (!Equals(Text.TextShadow, v)) MutableText().TextShadow = v; break; }
            // text-underline-offset is computed as a size, like width, rather than through
            // ComputeSignedLength.
            case CssPropertyId.TextUnderlineOffset: { var v = c.ComputeSize(value); if (!Text.TextUnderlineOffset.Equals(v)) MutableText().TextUnderlineOffset = v; break; }
            case CssPropertyId.TextUnderlinePosition: { var v = c.Pre<CssTextUnderlinePosition>(value); if (Text.TextUnderlinePosition != v) MutableText().TextUnderlinePosition = v; break; }
            case CssPropertyId.Hyphens: { var v = (CssHyphens)c.Keyword(value); if (Text.Hyphens != v) MutableText().Hyphens = v; break; }
            case CssPropertyId.WebkitTextFillColor: { var v = c.ComputeColor(value); if (!Text.WebkitTextFillColor.Equals(v)) MutableText().WebkitTextFillColor = v; break; }
            case CssPropertyId.Quotes: { var v = c.Pre<CssQuotes>(value); if (!Equals(Text.Quotes, v)) MutableText().Quotes = v; break; }
            case CssPropertyId.ListStyleType: { var v = c.Pre<CssListStyleType>(value); if (!Text.ListStyleType.Equals(v)) MutableText().ListStyleType = v; break; }
            case CssPropertyId.ListStylePosition: { var v = (CssListStylePosition)c.Keyword(value); if (Text.ListStylePosition != v) MutableText().ListStylePosition = v; break; }
            case CssPropertyId.ListStyleImage: { var v = c.ComputeImageList(value); if (!Equals(Text.ListStyleImage, v)) MutableText().ListStyleImage = v; break; }
            case CssPropertyId.BorderCollapse: { var v = (CssBorderCollapse)c.Keyword(value); if (Text.BorderCollapse != v) MutableText().BorderCollapse = v; break; }
            case CssPropertyId.BorderSpacing: { var v = c.ComputeBorderSpacing(value); if (!Text.BorderSpacing.Equals(v)) MutableText().BorderSpacing = v; break; }
            case CssPropertyId.CaptionSide: { var v = (CssCaptionSide)c.Keyword(value); if (Text.CaptionSide != v) MutableText().CaptionSide = v; break; }
            case CssPropertyId.EmptyCells: { var v = (CssEmptyCells)c.Keyword(value); if (Text.EmptyCells != v) MutableText().EmptyCells = v; break; }
            // caret-color and accent-color are taken through Pre<CssAutoColor>, not ComputeColor,
            // so the currentcolor substitution made for color does not apply to them.
            case CssPropertyId.CaretColor: { var v = c.Pre<CssAutoColor>(value); if (!Text.CaretColor.Equals(v)) MutableText().CaretColor = v; break; }
            case CssPropertyId.AccentColor: { var v = c.Pre<CssAutoColor>(value); if (!Text.AccentColor.Equals(v)) MutableText().AccentColor = v; break; }
            case CssPropertyId.ScrollbarColor: { var v = c.Pre<CssScrollbarColor>(value); if (!Text.ScrollbarColor.Equals(v)) MutableText().ScrollbarColor = v; break; }
            case CssPropertyId.ColorScheme: { var v = c.Pre<CssColorScheme>(value); if (Text.ColorScheme != v) MutableText().ColorScheme = v; break; }
            case CssPropertyId.Fill: { var v = c.Pre<CssSvgPaint>(value); if (!Text.Fill.Equals(v)) MutableText().Fill = v; break; }
            case CssPropertyId.Stroke: { var v = c.Pre<CssSvgPaint>(value); if (!Text.Stroke.Equals(v)) MutableText().Stroke = v; break; }
            // stroke-width passes true to ComputeLengthPercentage, as padding does.
            case CssPropertyId.StrokeWidth: { var v = c.ComputeLengthPercentage(value, true); if (!Text.StrokeWidth.Equals(v)) MutableText().StrokeWidth = v; break; }
            case CssPropertyId.ForcedColorAdjust: { var v = (CssForcedColorAdjust)c.Keyword(value); if (Text.ForcedColorAdjust != v) MutableText().ForcedColorAdjust = v; break; }

            // The interaction cases are all keyword casts. When they match the inherited values,
            // the parent's group is kept.
            case CssPropertyId.Cursor: { var v = (CssCursor)c.Keyword(value); if (Interaction.Cursor != v) MutableInteraction().Cursor = v; break; }
            case CssPropertyId.PointerEvents: { var v = (CssPointerEvents)c.Keyword(value); if (Interaction.PointerEvents != v) MutableInteraction().PointerEvents = v; break; }
            case CssPropertyId.InterpolateSize: { var v = (CssInterpolateSize)c.Keyword(value); if (Interaction.InterpolateSize != v) MutableInteraction().InterpolateSize = v; break; }

            // border-image width and outset share ComputeBorderImageSides. Slice and repeat are
            // taken through Pre.
            case CssPropertyId.BorderImageSource: { var v = c.ComputeImageList(value); if (!Equals(Border.BorderImageSource, v)) MutableBorder().BorderImageSource = v; break; }
            case CssPropertyId.BorderImageSlice: { var v = c.Pre<CssBorderImageSlice>(value); if (!Border.BorderImageSlice.Equals(v)) MutableBorder().BorderImageSlice = v; break; }
            case CssPropertyId.BorderImageWidth: { var v = c.ComputeBorderImageSides(value); if (!Border.BorderImageWidth.Equals(v)) MutableBorder().BorderImageWidth = v; break; }
            case CssPropertyId.BorderImageOutset: { var v = c.ComputeBorderImageSides(value); if (!Border.BorderImageOutset.Equals(v)) MutableBorder().BorderImageOutset = v; break; }
            case CssPropertyId.BorderImageRepeat: { var v = c.Pre<CssBorderImageRepeat>(value); if (!Border.BorderImageRepeat.Equals(v)) MutableBorder().BorderImageRepeat = v; break; }

            // Logical properties are not stored on the builder.
            case CssPropertyId.MarginInlineStart:
            case CssPropertyId.MarginInlineEnd:
            case CssPropertyId.PaddingInlineStart:
            case CssPropertyId.PaddingInlineEnd:
            case CssPropertyId.InsetInlineStart:
            case CssPropertyId.InsetInlineEnd:
            case CssPropertyId.BorderInlineStartWidth:
            case CssPropertyId.BorderInlineStartStyle:
            case CssPropertyId.BorderInlineStartColor:
            case CssPropertyId.BorderInlineEndWidth:
            case CssPropertyId.BorderInlineEndStyle:
            case CssPropertyId.BorderInlineEndColor:
            case CssPropertyId.BorderStartStartRadius:
            case CssPropertyId.BorderStartEndRadius:
            case CssPropertyId.BorderEndStartRadius:
            case CssPropertyId.BorderEndEndRadius:
            case CssPropertyId.ScrollMarginInlineStart:
            case CssPropertyId.ScrollMarginInlineEnd:
            case CssPropertyId.ScrollPaddingInlineStart:
            case CssPropertyId.ScrollPaddingInlineEnd:
                // As in CopyFrom, these ids end in a break without any write, so declaring one of
                // them here changes nothing on the builder.
                break;

            // Ids with no case are dropped without error, and the value passed in is never handed
            // to the StyleComputer.
            default: break;
        }
    }
}
