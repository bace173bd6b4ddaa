/*
 * Renders a two-pane layout whose open state is either controlled through IsPaneOpen or kept
 * internally, and rebuilds its tree from the public properties on each build. BuildTemplate uses
 * the display mode to decide whether the pane sits in the flex row or floats as an absolute
 * overlay inside a dismissable layer, and sizes it to the open or compact width. While the overlay
 * is open, a pointer press or keyboard focus leaving the pane and trigger can close it through the
 * layer's dismiss callback. SchedulePaneFocus reads focus during each build and, after layout,
 * either moves focus into a newly opened overlay or restores it when the pane closes around the
 * focused element. Between runs it keeps the element focused before the overlay opened in
 * _focusBeforeOverlay.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JalleDor.Controls.Primitives;
using JalleDor.UI;
using static System.FormattableString;

namespace JalleDor.Controls;

/// <summary>A two-pane layout whose secondary pane opens inline, beside content, or as a contained overlay.</summary>
public sealed class SplitView : ContentControl
{
  /// <summary>
  /// Focus moves made by this control ask the platform not to scroll the target into view.
  /// </summary>
  private static readonly FocusOptions s_focusOptions = new() { PreventScroll = true };
  /// <summary>
  /// Holds the open flag; Sync reconciles it with IsPaneOpen and DefaultIsPaneOpen on each build,
  /// and Set is called by the trigger and by dismissal.
  /// </summary>
  private readonly ControllableState<bool> _open = new();
  /// <summary>
  /// These refs are filled after the tree is built; the focus logic reads them to test containment
  /// and to pick fallback focus targets.
  /// </summary>
  private readonly Ref<Element> _trigger = new();
  private readonly Ref<Element> _pane = new();
  private readonly Ref<Element> _content = new();
  /// <summary>
  /// Generated once per instance, so the trigger's aria-controls keeps pointing at the same pane
  /// across rebuilds.
  /// </summary>
  private readonly string _paneId = PrimitiveIds.Next("split-view-pane");
  /// <summary>
  /// Holds the element that had focus when the overlay last opened from outside the pane; it is
  /// restored on close and cleared on unmount.
  /// </summary>
  private Element? _focusBeforeOverlay;
  /// <summary>
  /// Both lengths are in pixels and are checked at build time.
  /// </summary>
  public double OpenPaneLength { get; set; } = 320;
  public double CompactPaneLength { get; set; } = 48;
  public SplitViewDisplayMode DisplayMode { get; set; }
  public SplitViewPanePlacement PanePlacement { get; set; }
  public bool IsLightDismissEnabled { get; set; } = true;
  public NodeList? Pane { get; set; }
  public NodeList? CompactPane { get; set; }
  public string? PaneAriaLabel { get; set; }
  public object? Trigger { get; set; }
  public string? TriggerAriaLabel { get; set; }
  public bool? IsPaneOpen { get; set; }
  public bool DefaultIsPaneOpen { get; set; }
  public Action<bool>? IsPaneOpenChanged { get; set; }

  /// <summary>Default layout rules for the trigger, body, pane, pane track, and content parts.</summary>
  protected override string GlobalStyleSheet =>
    "@layer aw-controls-defaults {\n" +
    "  :where(.aw-split-view) {\n" +
    "    display: flex;\n" +
    "    flex-direction: column;\n" +
    "    min-width: 0;\n" +
    "    min-height: 0;\n" +
    "  }\n" +
    "  :where(.aw-split-view > [part=\"trigger\"]) { align-self: flex-start; flex-shrink: 0; }\n" +
    "  :where(.aw-split-view > [part=\"body\"]) {\n" +
    "    display: flex;\n" +
    "    flex: 1 1 auto;\n" +
    "    min-width: 0;\n" +
    "    min-height: 0;\n" +
    "    position: relative;\n" +
    "    z-index: 0;\n" +
    "  }\n" +
    "  :where(.aw-split-view[data-pane-placement=\"right\"] > [part=\"body\"]) { flex-direction: row-reverse; }\n" +
    "  :where(.aw-split-view > [part=\"body\"] > [part=\"pane\"],\n" +
    "         .aw-split-view > [part=\"body\"] > [part=\"pane-track\"]) {\n" +
    "    flex: 0 1 auto;\n" +
    "    min-width: 0;\n" +
    "    min-height: 0;\n" +
    "    max-width: 100%;\n" +
    "    box-sizing: border-box;\n" +
    "  }\n" +
    "  :where(.aw-split-view > [part=\"body\"] > [part=\"pane\"]) { position: relative; overflow: auto; }\n" +
    "  :where(.aw-split-view > [part=\"body\"] > [part=\"pane\"][data-overlay]) {\n" +
    "    position: absolute;\n" +
    "    top: 0;\n" +
    "    bottom: 0;\n" +
    "    left: 0;\n" +
    "    z-index: 1;\n" +
    "    background-color: var(--aw-surface, #ffffff);\n" +
    "  }\n" +
    "  :where(.aw-split-view[data-pane-placement=\"right\"] > [part=\"body\"] > [part=\"pane\"][data-overlay]) {\n" +
    "    left: auto;\n" +
    "    right: 0;\n" +
    "  }\n" +
    "  :where(.aw-split-view > [part=\"body\"] > [part=\"content\"]) {\n" +
    "    flex: 1 1 0%;\n" +
    "    min-width: 0;\n" +
    "    min-height: 0;\n" +
    "    position: relative;\n" +
    "    z-index: 0;\n" +
    "  }\n" +
    "}";

  /// <summary>Builds one platform-neutral root with trigger, pane, and content parts.</summary>
  protected override Node BuildTemplate()
  {
    // The checks are written as negated comparisons so that NaN, which fails every comparison, is
    // rejected along with zero, negatives and values too large for a float.
    if (!(OpenPaneLength > 0) || !(OpenPaneLength <= float.MaxValue))
      throw new ArgumentOutOfRangeException(nameof(OpenPaneLength));
    // Zero is allowed here and means a compact mode shows nothing while the pane is closed.
    if (!(CompactPaneLength >= 0) || !(CompactPaneLength <= float.MaxValue))
      throw new ArgumentOutOfRangeException(nameof(CompactPaneLength));

    var open = _open.Sync(IsPaneOpen, DefaultIsPaneOpen, IsPaneOpenChanged);
    var overlay = DisplayMode is SplitViewDisplayMode.Overlay or SplitViewDisplayMode.CompactOverlay;
    var overlayOpen = open && overlay;
    // Only compact modes keep a strip while closed, and it is clamped to the open length: compact
    // 48 with open 320 gives 48, and compact 400 with open 320 gives 320.
    var compactWidth = DisplayMode is SplitViewDisplayMode.CompactInline or SplitViewDisplayMode.CompactOverlay
      ? Math.Min(CompactPaneLength, OpenPaneLength) : 0;
    // A closed pane is hidden and marked aria-hidden in Inline or Overlay mode, and also in a
    // compact mode whose compact length is zero.
    var paneVisible = open || compactWidth > 0;
    var state = PartProps.OpenState(open);
    // Called during the build so it observes focus before the new tree is applied.
    SchedulePaneFocus(open, overlayOpen, paneVisible);

    // TabIndex -1 lets the overlay pane itself take focus when it holds no tabbable child, and
    // data-overlay switches the stylesheet to absolute positioning over the content.
    var pane = new Div
    {
      Ref = _pane, Id = _paneId, Role = Role.Region, AriaLabel = PaneAriaLabel,
      TabIndex = overlayOpen ? -1 : null,
      Style = paneVisible ? Width(open ? OpenPaneLength : compactWidth) : "display:none;",
    }.Set("part", "pane").Set("data-state", state)
      .Set("data-overlay", overlayOpen ? "true" : null)
      .Set("aria-hidden", paneVisible ? null : "true");
    if (paneVisible)
    {
      // An open pane shows Pane and a closed one shows CompactPane; keying the fragment by the
      // state value keeps the two subtrees apart when that value changes.
      var content = open ? Pane : CompactPane;
      if (content != null) pane.Children.Add(new Fragment(content) { Key = state });
    }
    // The layer only listens while the overlay is open; the two handlers can veto dismissal, and a
    // dismiss that is not vetoed closes the pane.
    var overlayLayer = new DismissableLayer
    {
      Active = overlayOpen,
      OnPointerDownOutside = HandlePointerDownOutside,
      OnFocusOutside = HandleFocusOutside,
      OnDismiss = _ => _open.Set(false),
      Children = [pane],
    };
    // When a compact overlay opens, the pane leaves the flex row, so this spacer holds the compact
    // width and the content keeps its place. In plain Overlay mode the width is 0 and the spacer
    // stays hidden.
    var track = new Div { Style = overlayOpen && compactWidth > 0 ? Width(compactWidth) : "display:none;" }
      .Set("part", "pane-track").Set("aria-hidden", "true");
    // TabIndex -1 makes the content part the last focus fallback when the pane closes.
    var contentPart = new Div
    {
      Ref = _content, TabIndex = -1, Children = BuildContent(),
    }.Set("part", "content");
    // The fixed key keeps the body matched across rebuilds when the trigger before it appears or
    // disappears.
    var body = new Div { Key = "body", Children = [overlayLayer, track, contentPart] }.Set("part", "body");
    var root = new Div().Set("data-state", state)
      .Set("data-display-mode", DisplayMode switch
      {
        SplitViewDisplayMode.Overlay => "overlay",
        SplitViewDisplayMode.CompactInline => "compact-inline",
        SplitViewDisplayMode.CompactOverlay => "compact-overlay",
        _ => "inline",
      })
      .Set("data-pane-placement", PanePlacement == SplitViewPanePlacement.Right ? "right" : "left");
    if (Trigger != null)
    {
      // The trigger toggles the current value and points to the pane through aria-controls and
      // aria-expanded.
      var trigger = new UI.Button
      {
        Key = "trigger", Class = "aw-button", Ref = _trigger, AriaLabel = TriggerAriaLabel,
        Children = [Present(Trigger)],
      }.Set("part", "trigger")
        .Set("type", "button")
        .Set("aria-expanded", PartProps.Bool(open))
        .Set("aria-controls", _paneId)
        .Set("data-state", state);
      ControlParts.OnActivate(trigger, () => _open.Set(!_open.Value));
      root.Children.Add(trigger);
    }
    root.Children.Add(body);
    return Apply(root, "aw-split-view");
  }

  /// <summary>Closes only after pointer descent proves the click landed outside.</summary>
  private void HandlePointerDownOutside(DismissableLayerEvent<Element> e)
  {
    // Dismissal goes ahead only when light dismiss is on and the press is a left-button pointer
    // event that is not a right click. The press must also land neither on the trigger, which
    // toggles by itself, nor inside the pane or its portaled layers. Every other case calls
    // PreventDefault.
    if (!IsLightDismissEnabled || IsTrigger(e.Target) || IsInPane(e.Target) ||
        e.OriginalEvent is not PointerEvent { Button: Platform.PointerButtons.Left } || PartProps.IsRightClick(e))
      e.PreventDefault();
  }

  /// <summary>Yields keyboard movement to the pane while never stealing mouse focus.</summary>
  private void HandleFocusOutside(DismissableLayerEvent<Element> e)
  {
    // Only a keyboard focus move that leaves the pane or trigger for an element outside both
    // closes the overlay; mouse and programmatic focus changes, and moves that start elsewhere,
    // are vetoed. The last clause reads as (!IsInPane(old) && !IsTrigger(old)) because && binds
    // tighter than ||.
    if (!IsLightDismissEnabled || IsTrigger(e.Target) || IsInPane(e.Target) ||
        e.OriginalEvent is not FocusChangedEventArgs { Origin: FocusOrigin.Keyboard } f ||
        !IsInPane(f.OldFocus) && !IsTrigger(f.OldFocus))
      e.PreventDefault();
  }

  /// <summary>Observes focus before layout and applies one correction after the new pane has resolved.</summary>
  private void SchedulePaneFocus(bool open, bool overlayOpen, bool paneVisible)
  {
    // Read before layout, so during a closing build this is still the pane element that is about
    // to be hidden.
    var before = Root?.FocusManager.FocusedElement;
    var wasInside = IsInPane(before);
    UseEffect(() =>
    {
      // The baseline from the previous run is kept for restoring and then replaced: it records the
      // outside element when an overlay opens and is cleared otherwise.
      var previous = _focusBeforeOverlay;
      _focusBeforeOverlay = overlayOpen && !wasInside ? before : null;
      // There is nothing to correct unless an overlay is open or focus was inside the pane; past
      // this point, a closed overlay implies wasInside.
      if (!overlayOpen && !wasInside || Root is not { } root) return null;
      // The cleanup flips this flag so that a layout callback queued by a superseded run does
      // nothing.
      var current = true;
      root.RequestAfterLayout(() =>
      {
        if (!current) return;
        var focused = root.FocusManager.FocusedElement;
        if (overlayOpen)
        {
          // Focus that someone else moved after the build is respected, and only untouched or lost
          // focus is pulled in. After that, the first tab stop that accepts focus wins, and the
          // pane itself is the fallback.
          if (focused != null && (IsInPane(focused) || !ReferenceEquals(focused, before))) return;
          if (_pane.Current is not { } pane || !pane.IsVisible || root.IsPointerBlocked(pane)) return;
          foreach (var candidate in root.FocusManager.GetTabOrder(pane))
            if (TryFocus(root, candidate)) return;
          TryFocus(root, pane);
          return;
        }
        // This parses as focused == null || (!open && focused == before && wasInside): either
        // focus was lost, or the pane closed while still holding it. For example, if a button
        // outside had focus when the overlay opened, then on close previous is that button and it
        // gets focus back; failing that the trigger, and then the content part.
        if (focused == null || (!open && ReferenceEquals(focused, before)) && wasInside)
          if (!TryFocus(root, previous) && !TryFocus(root, _trigger.Current))
            TryFocus(root, _content.Current);
      });
      return () => current = false;
    }, [open, overlayOpen, paneVisible]);
  }

  /// <summary>Answers identity against the post-build trigger node.</summary>
  private bool IsTrigger(Element? element)
    => element != null && _trigger.Current?.IsInclusiveAncestorOf(element) == true;

  /// <summary>Accepts caller pane descendants and components rendered through portals.</summary>
  private bool IsInPane(Element? element)
  {
    // Returns false until the pane is mounted under a root.
    if (element == null || _pane.Current is not { } pane || pane.Root is not { } root) return false;
    if (pane.IsInclusiveAncestorOf(element)) return true;
    // An element in an overlay layer counts as inside when the pane's owner appears among the
    // layer owner's ancestor components, which covers popups opened from pane content.
    for (var owner = root.Overlay.LayerOf(element)?.Owner; owner != null; owner = owner.ParentComponent)
      if (ReferenceEquals(owner, pane.Owner)) return true;
    return false;
  }

  /// <summary>Applies one live-element focus request.</summary>
  private static bool TryFocus(UIRoot root, Element? element)
    => element != null && element.IsVisible && element.Root == root &&
       !root.IsPointerBlocked(element) && element.Focus(s_focusOptions);

  /// <summary>Formats one invariant length style.</summary>
  private static string Width(double value) => Invariant($"width:{value}px;");

  /// <summary>Clears the split-view-owned focus baseline.</summary>
  protected override void OnUnmount() => _focusBeforeOverlay = null;

  /// <summary>Includes open and placement values in render equality.</summary>
  protected override bool PropsEqual(Component other) => other is SplitView o && base.PropsEqual(other) &&
    EqualityComparer<SplitViewDisplayMode>.Default.Equals(DisplayMode, o.DisplayMode) &&
    EqualityComparer<SplitViewPanePlacement>.Default.Equals(PanePlacement, o.PanePlacement) &&
    EqualityComparer<double>.Default.Equals(OpenPaneLength, o.OpenPaneLength) &&
    EqualityComparer<double>.Default.Equals(CompactPaneLength, o.CompactPaneLength) &&
    EqualityComparer<NodeList?>.Default.Equals(Pane, o.Pane) &&
    EqualityComparer<NodeList?>.Default.Equals(CompactPane, o.CompactPane) &&
    EqualityComparer<string?>.Default.Equals(PaneAriaLabel, o.PaneAriaLabel) &&
    EqualityComparer<object?>.Default.Equals(Trigger, o.Trigger) &&
    EqualityComparer<string?>.Default.Equals(TriggerAriaLabel, o.TriggerAriaLabel) &&
    EqualityComparer<bool?>.Default.Equals(IsPaneOpen, o.IsPaneOpen) &&
    EqualityComparer<bool>.Default.Equals(DefaultIsPaneOpen, o.DefaultIsPaneOpen) &&
    EqualityComparer<Action<bool>?>.Default.Equals(IsPaneOpenChanged, o.IsPaneOpenChanged) &&
    EqualityComparer<bool>.Default.Equals(IsLightDismissEnabled, o.IsLightDismissEnabled);

  /// <summary>Copies refreshed split-view data while preserving hook state.</summary>
  protected override void AdoptProps(Component other)
  {
    // Only public properties are copied, so _open, the refs, _paneId and the focus baseline stay
    // with this instance. Any new property must be added here and compared in PropsEqual.
    base.AdoptProps(other);
    var o = (SplitView)other;
    DisplayMode = o.DisplayMode;
    PanePlacement = o.PanePlacement;
    OpenPaneLength = o.OpenPaneLength;
    CompactPaneLength = o.CompactPaneLength;
    Pane = o.Pane;
    CompactPane = o.CompactPane;
    PaneAriaLabel = o.PaneAriaLabel;
    Trigger = o.Trigger;
    TriggerAriaLabel = o.TriggerAriaLabel;
    IsPaneOpen = o.IsPaneOpen;
    DefaultIsPaneOpen = o.DefaultIsPaneOpen;
    IsPaneOpenChanged = o.IsPaneOpenChanged;
    IsLightDismissEnabled = o.IsLightDismissEnabled;
  }
}
