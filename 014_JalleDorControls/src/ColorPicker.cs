/*
 * Renders a button that previews the current color as a swatch and hex text, and opens a popover
 * holding a ColorView that edits the same color. Each Build resolves the color through a
 * ControllableState, formats it for the trigger, and passes it down as the ColorView's Color; the
 * ColorView's changes come back through _color.Set. Open state is not tracked here: IsOpen,
 * DefaultIsOpen and IsOpenChanged go straight to Popover.Root. PropsEqual and AdoptProps compare
 * and copy the same set of public properties.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using JalleDor.Controls.Primitives;
using JalleDor.UI;

namespace JalleDor.Controls;

/// <summary>
/// <para>Anatomy (primitive branch): root <c>.aw-color-picker</c> →
/// Popover.Root (owns disclosure state) → Popover.Trigger
/// <c>.aw-button.aw-color-picker-trigger</c> (a button trigger showing a
/// `[part=swatch]` preview of the current color + `[part=label]` hex text +
/// `[part=indicator]` chevron) → Popover.Portal → Popover.Content
/// <c>.aw-color-picker-content[part=content]</c> (contains a `ColorView`
/// pre-configured to this instance's Color/IsAlphaEnabled/
/// IsHexInputVisible/PaletteColors, forwarding its dual-control changes into
/// this picker's own Color state).</para>
/// <para>State: <c>Color</c> (controllable) and <c>IsOpen</c> (controllable)
/// — both sides are real. DisclosureParts.TriggerAttributes provides the
/// trigger's aria-haspopup/expanded/controls wiring; Popover's own Content
/// Presence machinery handles the open/close animation lifecycle.</para>
/// </summary>
public sealed class ColorPicker : Control
{
    /// <summary>
    /// Holds the resolved color across renders. Sync is given whether Color is set, the controlled
    /// value, the seed for the uncontrolled case and the change callback.
    /// </summary>
    private readonly ControllableState<Color> _color = new();

    /// <summary>
    /// Null leaves the color uncontrolled, so DefaultColor seeds the internal state instead.
    /// </summary>
    public Color? Color { get; set; }
    public Color DefaultColor { get; set; } = JalleDor.Foundation.Color.Black;
    public Action<Color>? ColorChanged { get; set; }

    public bool IsAlphaEnabled { get; set; } = true;
    public bool IsHexInputVisible { get; set; } = true;
    public IReadOnlyList<Color>? PaletteColors { get; set; }
    public bool IsEnabled { get; set; } = true;

    /// <summary>Controllable popover-open state. <c>null</c> means uncontrolled.</summary>
    public bool? IsOpen { get; set; }
    public bool DefaultIsOpen { get; set; }
    public Action<bool>? IsOpenChanged { get; set; }

    /// <summary>Forwarded to the inner popover Content. Defaults match Popover.</summary>
    public Placement Placement { get; set; } = Placement.BottomStart;
    public float SideOffset { get; set; } = 4;

    protected override string GlobalStyleSheet => StyleSheetText;

    protected override Node Build()
    {
        // GetValueOrDefault supplies a placeholder when Color is null; the first argument then
        // tells Sync not to treat it as the controlled value.
        var current = _color.Sync(Color is not null, Color.GetValueOrDefault(), DefaultColor, ColorChanged);

        // Alpha appears in the label only when alpha editing is on and the color is not fully
        // opaque. A=0.5 includes it; A=1 gives the plain RGB form.
        var label = ColorMath.FormatHex(current, IsAlphaEnabled && current.A < 1);

        // Channels are stored as 0..1 floats and scaled to 0..255, then rounded. R=0.5 gives
        // 127.5, which Math.Round takes to the even 128. Invariant culture keeps '.' as the
        // decimal separator that CSS requires. With alpha disabled the swatch is drawn opaque even
        // if the color carries alpha.
        var swatchHex = string.Format(
            CultureInfo.InvariantCulture,
            "rgba({0}, {1}, {2}, {3:0.###})",
            (int)Math.Round(current.R * 255), (int)Math.Round(current.G * 255), (int)Math.Round(current.B * 255),
            IsAlphaEnabled ? current.A : 1f);

        var swatch = new Div { Style = $"background-color: {swatchHex};" };
        swatch.Attributes["part"] = "swatch";
        swatch.Attributes["aria-hidden"] = "true";

        var labelNode = new UI.Text(label);
        labelNode.Attributes["part"] = "label";

        var indicator = new Div();
        indicator.Attributes["part"] = "indicator";
        indicator.Attributes["aria-hidden"] = "true";

        // Without an explicit AriaLabel, the accessible name is "Color " followed by the hex
        // label, so it tracks the current value.
        var triggerAttributes = DisclosureParts.TriggerAttributes(AriaLabel is null ? "Color " + label : AriaLabel, IsEnabled);
        // Set after TriggerAttributes returns, so the part name is added to the disclosure's aria
        // wiring rather than replaced by it.
        triggerAttributes["part"] = "trigger";

        var trigger = new Popover.Trigger
        {
            Class = "aw-button aw-color-picker-trigger",
            Attributes = triggerAttributes,
            Children = [swatch, labelNode, indicator],
        };

        // The ColorView always gets Color set, so its own state runs controlled by this picker.
        // Its ColorChanged writes into _color, and the next Build feeds the new value back down.
        var content = new ColorView
        {
            Color = current,
            IsAlphaEnabled = IsAlphaEnabled,
            IsHexInputVisible = IsHexInputVisible,
            PaletteColors = PaletteColors,
            IsEnabled = IsEnabled,
            ColorChanged = next => _color.Set(next),
        };

        // The single Placement property is split into the Side and Align that Popover.Content
        // takes. Collision padding is fixed at 8.
        var contentNode = new Popover.Content
        {
            Class = "aw-color-picker-content",
            Attributes = new AttributeDictionary { ["part"] = "content", ["aria-label"] = "Color picker" },
            Side = Placement.Side,
            Align = Placement.Align,
            SideOffset = SideOffset,
            CollisionPadding = 8,
            Children = [content],
        };

        // Disclosure state is fully delegated. This control only forwards the three open-state
        // props and keeps no copy.
        var popover = new Popover.Root
        {
            Open = IsOpen,
            DefaultOpen = DefaultIsOpen,
            OnOpenChange = IsOpenChanged,
            Children =
            [
                trigger,
                new Popover.Portal { Children = [contentNode] },
            ],
        };

        var root = new Div { Children = [popover] };
        // Apply puts the aw-color-picker class on the wrapper, which is the class the stylesheet's
        // inline-block rule targets.
        return Apply(root, "aw-color-picker");
    }

    /// <summary>
    /// Delegates and PaletteColors are compared with Equals, which is reference identity for
    /// lambdas and ordinary lists. A parent that builds a new lambda or list on each render
    /// therefore always yields unequal props.
    /// </summary>
    protected override bool PropsEqual(Component other)
        => other is ColorPicker o
        && base.PropsEqual(other)
        && Color == o.Color
        && DefaultColor == o.DefaultColor
        && Equals(ColorChanged, o.ColorChanged)
        && IsAlphaEnabled == o.IsAlphaEnabled
        && IsHexInputVisible == o.IsHexInputVisible
        && Equals(PaletteColors, o.PaletteColors)
        && IsEnabled == o.IsEnabled
        && IsOpen == o.IsOpen
        && DefaultIsOpen == o.DefaultIsOpen
        && Equals(IsOpenChanged, o.IsOpenChanged)
        && Placement == o.Placement
        && SideOffset == o.SideOffset;

    protected override void AdoptProps(Component other)
    {
        base.AdoptProps(other);
        // The cast throws if other is not a ColorPicker.
        var o = (ColorPicker)other;
        Color = o.Color;
        DefaultColor = o.DefaultColor;
        ColorChanged = o.ColorChanged;
        IsAlphaEnabled = o.IsAlphaEnabled;
        IsHexInputVisible = o.IsHexInputVisible;
        PaletteColors = o.PaletteColors;
        IsEnabled = o.IsEnabled;
        IsOpen = o.IsOpen;
        DefaultIsOpen = o.DefaultIsOpen;
        IsOpenChanged = o.IsOpenChanged;
        Placement = o.Placement;
        SideOffset = o.SideOffset;
    }

    private const string StyleSheetText =
        """
        @layer aw-controls-defaults {
          :where(.aw-color-picker) { display: inline-block; }

          :where(.aw-color-picker-trigger) {
            display: inline-flex;
            align-items: center;
            gap: 8px;
          }

          :where(.aw-color-picker-trigger [part="swatch"]) {
            width: 16px;
            height: 16px;
            border-radius: 3px;
            border: 1px solid var(--aw-border, #c8ced6);
            flex-shrink: 0;
          }

          :where(.aw-color-picker-trigger [part="indicator"]) {
            width: 8px;
            height: 5px;
            background-color: currentColor;
            clip-path: polygon(0 0, 50% 70%, 100% 0, 100% 30%, 50% 100%, 0 30%);
          }

          :where(.aw-color-picker-content) {
            padding: var(--aw-content-padding, 12px);
            border: 1px solid var(--aw-border, #c8ced6);
            border-radius: var(--aw-radius, 6px);
            background-color: var(--aw-surface, #ffffff);
            color: var(--aw-text, #1f2328);
          }
        }
        """;
}
