/*
 * Edits one color through a saturation/value spectrum, a hue slider, an optional alpha slider, an
 * optional hex text box and a row of swatch buttons. The color value goes through a
 * ControllableState, while the view also keeps its own hue, saturation, value and alpha fields;
 * Build reconciles the two via SyncHsvFromColor before drawing anything. Edits follow one of two
 * paths. Sliders, spectrum pointer input and arrow keys change the HSV fields, then CommitHsv
 * converts them to RGBA and publishes. Hex text and swatch clicks go through SetFromExternalColor,
 * which converts RGBA to HSV. Both paths keep the previous hue when the new color is gray or
 * black.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using JalleDor.Controls.Primitives;
using JalleDor.UI;
using JalleDor.Platform;

namespace JalleDor.Controls;

/// <summary>
/// <para>Anatomy (primitive branch): root <c>.aw-color-view[role=group]</c> →
/// color spectrum (<c>[part=spectrum]</c>, pointer + keyboard surface) +
/// <c>[part=controls]</c> row holding the color preview, a hue slider, and an
/// optional alpha slider + optional hex input (<c>[part=hex-input]</c>) for
/// power users + optional swatch palette row. The color is controllable
/// (<c>Color</c> + <c>ColorChanged</c> + <c>DefaultColor</c>).</para>
/// <para>Internal HSV source-of-truth (H 0..360 exclusive, S/V 0..1, A 0..1) is
/// retained across renders so hue does not snap back to 0 when the value is
/// grayscale — synced from the external color only when the incoming color
/// differs materially from what this instance last produced.</para>
/// </summary>
public sealed class ColorView : Control
{
    /// <summary>
    /// Resolves the controlled or uncontrolled color each Build. Every edit path ends in
    /// _color.Set.
    /// </summary>
    private readonly ControllableState<Color> _color = new();

    public Color? Color { get; set; }
    public Color DefaultColor { get; set; } = JalleDor.Foundation.Color.Black;
    public Action<Color>? ColorChanged { get; set; }

    public bool IsAlphaEnabled { get; set; } = true;
    public bool IsHexInputVisible { get; set; } = true;
    public IReadOnlyList<Color>? PaletteColors { get; set; }
    public bool IsEnabled { get; set; } = true;

    /// <summary>
    /// Twelve colors shown only when PaletteColors is null. An empty supplied list hides the swatch
    /// row entirely.
    /// </summary>
    private static readonly Color[] DefaultPalette =
    [
        JalleDor.Foundation.Color.FromRgb(0x00, 0x00, 0x00),
        JalleDor.Foundation.Color.FromRgb(0xff, 0xff, 0xff),
        JalleDor.Foundation.Color.FromRgb(0xef, 0x44, 0x44),
        JalleDor.Foundation.Color.FromRgb(0xf9, 0x73, 0x16),
        JalleDor.Foundation.Color.FromRgb(0xea, 0xb3, 0x08),
        JalleDor.Foundation.Color.FromRgb(0x22, 0xc5, 0x5e),
        JalleDor.Foundation.Color.FromRgb(0x14, 0xb8, 0xa6),
        JalleDor.Foundation.Color.FromRgb(0x3b, 0x82, 0xf6),
        JalleDor.Foundation.Color.FromRgb(0x63, 0x66, 0xf1),
        JalleDor.Foundation.Color.FromRgb(0xa8, 0x55, 0xf7),
        JalleDor.Foundation.Color.FromRgb(0xec, 0x48, 0x99),
        JalleDor.Foundation.Color.FromRgb(0x64, 0x74, 0x8b),
    ];

    /// <summary>
    /// Fallback element for pointer mapping when an event carries no CurrentTarget.
    /// </summary>
    private readonly Ref<Element> _spectrumRef = new();

    // Retained HSV state (source of truth while the pointer is dragging or
    // while keyboard-adjusting; synced from _color outside that window).
    private double _h;
    private double _s;
    /// <summary>
    /// These starting values are replaced on the first Build, because _hsvInitialized is false
    /// until then.
    /// </summary>
    private double _v = 1;
    private double _a = 1;
    /// <summary>
    /// False until the first sync or edit. While false, SyncHsvFromColor copies the incoming color
    /// without comparing it.
    /// </summary>
    private bool _hsvInitialized;

    private bool _draggingSpectrum;
    /// <summary>
    /// Move, up and cancel events are ignored unless they come from the pointer that started the
    /// drag.
    /// </summary>
    private long _spectrumPointerId;

    // Hex input draft (text the user is currently composing, not yet valid).
    private string? _hexDraft;
    /// <summary>
    /// While the user types, _hexDraft is shown instead of the formatted color, so partial input is
    /// not overwritten on re-render. _hexInvalid marks that the draft did not parse.
    /// </summary>
    private bool _hexInvalid;

    protected override string GlobalStyleSheet => StyleSheetText;

    protected override Node Build()
    {
        // Same Sync contract as the picker. When hosted in ColorPicker, Color is always set, so
        // this view runs controlled.
        var current = _color.Sync(Color is not null, Color.GetValueOrDefault(), DefaultColor, ColorChanged);

        // Must run before any read of _h, _s, _v or _a below, or the spectrum, thumb and sliders
        // would draw from stale values.
        SyncHsvFromColor(current);

        // Spectrum background hue reference (the hue color at pure S=V=1).
        var hueRef = ColorMath.HsvToColor(_h, 1, 1, 1);
        // The base layer of the spectrum is the pure hue at S=V=1. The white overlay fades left to
        // right and the black overlay darkens top to bottom, which together form the
        // saturation/value plane.
        var hueRefHex = ColorMath.FormatHex(hueRef, includeAlpha: false);
        var previewHex = ColorMath.FormatHex(current, IsAlphaEnabled);
        var previewCss = string.Format(
            CultureInfo.InvariantCulture,
            "rgba({0}, {1}, {2}, {3:0.###})",
            (int)Math.Round(current.R * 255), (int)Math.Round(current.G * 255), (int)Math.Round(current.B * 255),
            IsAlphaEnabled ? current.A : 1f);
        // The thumb and the alpha slider's custom property use the opaque form, so they stay
        // visible at low alpha.
        var currentOpaqueHex = ColorMath.FormatHex(current, includeAlpha: false);

        // ---- spectrum ----
        var thumb = new Div
        {
            Style = string.Format(
                CultureInfo.InvariantCulture,
                "left: {0:0.##}%; top: {1:0.##}%; background-color: {2};",
                _s * 100, (1 - _v) * 100, currentOpaqueHex),
        };
        // Left is S as a percentage and top is (1−V) as a percentage. S=0.25, V=0.8 places the
        // thumb at left 25%, top 20%.
        thumb.Attributes["part"] = "spectrum-thumb";

        var whiteOverlay = new Div
        {
            Style = "position: absolute; inset: 0; background: linear-gradient(to right, #ffffff, rgba(255,255,255,0)); pointer-events: none;",
        };
        var blackOverlay = new Div
        {
            Style = "position: absolute; inset: 0; background: linear-gradient(to bottom, rgba(0,0,0,0), #000000); pointer-events: none;",
        };

        // TabIndex -1 takes the spectrum out of keyboard focus order when disabled. The key
        // handler also returns early in that case.
        var spectrum = new Div
        {
            Ref = _spectrumRef,
            Role = Role.Image,
            TabIndex = IsEnabled ? 0 : -1,
            AriaLabel = "Color spectrum",
            Style = $"background-color: {hueRefHex};",
            Children = [whiteOverlay, blackOverlay, thumb],
            OnPointerDown = OnSpectrumPointerDown,
            OnPointerMove = OnSpectrumPointerMove,
            OnPointerUp = OnSpectrumPointerUp,
            OnPointerCancel = OnSpectrumPointerCancel,
            OnKeyDown = OnSpectrumKeyDown,
        };
        spectrum.Attributes["part"] = "spectrum";
        spectrum.Attributes["aria-disabled"] = IsEnabled ? null : "true";

        // ---- preview swatch ----
        var preview = new Div
        {
            Style = $"background-color: {previewCss};",
            AriaLabel = "Selected color " + previewHex,
        };
        preview.Attributes["part"] = "preview";

        // ---- hue slider ----
        var hueSlider = new Slider
        {
            Class = "aw-color-hue-slider",
            AriaLabel = "Hue",
            Minimum = 0,
            Maximum = 360,
            SmallChange = 1,
            Attributes = new AttributeDictionary { ["part"] = "hue-slider" },
            Value = Math.Round(_h),
            IsEnabled = IsEnabled,
            ValueChanged = h =>
            {
                // The slider allows 360, but hue is kept in [0, 360). A value of 360 becomes
                // 359.999, and negative values become 0.
                _h = h >= 360 ? 359.999 : Math.Max(0, h);
                CommitHsv();
            },
        };

        var slidersColumn = new Div { Children = [hueSlider] };
        slidersColumn.Attributes["part"] = "sliders";

        // ---- alpha slider (optional) ----
        if (IsAlphaEnabled)
        {
            // The opaque current color is exposed as --aw-color-opaque so a style can draw the
            // alpha track with it.
            var alphaSlider = new Slider
            {
                Class = "aw-color-alpha-slider",
                AriaLabel = "Alpha",
                Minimum = 0,
                Maximum = 100,
                SmallChange = 1,
                Attributes = new AttributeDictionary { ["part"] = "alpha-slider" },
                Value = Math.Round(_a * 100),
                IsEnabled = IsEnabled,
                Style = $"--aw-color-opaque: {currentOpaqueHex};",
                ValueChanged = pct =>
                {
                    // The percentage is clamped before scaling. 150 gives 1.0, −5 gives 0, and 40
                    // gives 0.4.
                    _a = Math.Max(0, Math.Min(100, pct)) / 100.0;
                    CommitHsv();
                },
            };
            slidersColumn.Children.Add(alphaSlider);
        }

        // ---- controls row: preview + sliders ----
        var controls = new Div { Children = [preview, slidersColumn] };
        controls.Attributes["part"] = "controls";

        // The hex row and swatches are added to this root after it is built, so they appear below
        // the spectrum and controls.
        var root = Apply(new Div { Role = Role.Group, Children = [spectrum, controls] }, "aw-color-view");
        root.AriaLabel = AriaLabel ?? "Color picker";
        root.Attributes["aria-disabled"] = IsEnabled ? null : "true";

        // ---- hex input (optional) ----
        if (IsHexInputVisible)
        {
            // Shows the draft when there is one, otherwise the formatted current color, with alpha
            // when alpha editing is on.
            var hexInput = new TextBox
            {
                Class = "aw-color-hex-input",
                AriaLabel = "Hex color",
                Attributes = new AttributeDictionary { ["part"] = "hex-input" },
                Text = _hexDraft ?? previewHex,
                IsInvalid = _hexInvalid,
                IsEnabled = IsEnabled,
                Watermark = IsAlphaEnabled ? "#AARRGGBB" : "#RRGGBB",
                TextChanged = text =>
                {
                    // The draft is kept even after a valid parse, so the box keeps the user's
                    // exact text. CommitHsv and swatch clicks clear it.
                    _hexDraft = text;
                    if (ColorMath.TryParseHex(text, IsAlphaEnabled, out var parsed))
                    {
                        _hexInvalid = false;
                        SetFromExternalColor(parsed);
                    }
                    else
                    {
                        _hexInvalid = true;
                        // Invalid text changes no color, so Invalidate is called directly to
                        // render the invalid flag.
                        Invalidate();
                    }
                },
            };

            var hexRow = new Div { Children = [hexInput] };
            hexRow.Attributes["part"] = "hex-row";
            root.Children.Add(hexRow);
        }

        // ---- swatch palette (optional) ----
        var palette = PaletteColors ?? DefaultPalette;
        // An empty list skips the row. A null PaletteColors falls back to DefaultPalette.
        if (palette.Count > 0)
        {
            var swatches = new Div();
            swatches.Attributes["part"] = "swatches";
            foreach (var swatch in palette)
            {
                var swatchHexFull = ColorMath.FormatHex(swatch, includeAlpha: false);
                // Compares RGB only, so a swatch stays marked as selected whatever the current
                // alpha is.
                var isSelected = ColorsClose(swatch, current, checkAlpha: false);

                var swatchButton = new UI.Button
                {
                    Class = "aw-color-swatch",
                    Attributes =
                    {
                        ["type"] = "button",
                        ["part"] = "swatch",
                        ["data-color"] = swatchHexFull,
                        ["data-selected"] = isSelected ? "true" : null,
                    },
                    Disabled = !IsEnabled,
                    AriaLabel = swatchHexFull,
                    Style = $"background-color: {swatchHexFull};",
                    OnClick = _ =>
                    {
                        // Checked again here in addition to Disabled, so a click that still
                        // arrives while disabled does nothing.
                        if (!IsEnabled) return;
                        _hexDraft = null;
                        _hexInvalid = false;
                        // The swatch takes the current alpha when alpha is enabled. With _a=0.4, a
                        // swatch click gives the swatch's RGB at A=0.4.
                        var selected = IsAlphaEnabled ? swatch.WithAlpha((float)_a) : swatch.WithAlpha(1f);
                        SetFromExternalColor(selected);
                    },
                };
                swatches.Children.Add(swatchButton);
            }
            root.Children.Add(swatches);
        }

        return root;
    }

    /// <summary>Re-derives H/S/V/A from <paramref name="current"/> when it
    /// differs materially from what this instance last committed. This both
    /// covers first render (sync to the seed color) and any external color
    /// change from a sibling instance during dual-control rendering.
    /// Hue is preserved at its last value while saturation is 0 (grayscale).</summary>
    private void SyncHsvFromColor(Color current)
    {
        // First render: take the resolved color as is. No previous hue exists to preserve.
        if (!_hsvInitialized)
        {
            var init = ColorMath.ColorToHsv(current);
            _h = init.H; _s = init.S; _v = init.V; _a = init.A;
            _hsvInitialized = true;
            return;
        }

        // Did an external source change the color away from our retained HSV?
        var matchesHsv = ColorsClose(
            ColorMath.HsvToColor(_h, _s, _v, IsAlphaEnabled ? _a : 1),
            current, checkAlpha: IsAlphaEnabled);
        // The retained HSV is turned back into RGBA and compared within 0.005 per channel. When it
        // matches, the fields are kept as they are, so slider precision and the hue of grays
        // survive a round trip through RGBA.
        if (matchesHsv)
        {
            return;
        }

        // This point is reached only when the color was changed elsewhere, for example by the
        // parent or by a hex or swatch edit.
        var incoming = ColorMath.ColorToHsv(current);
        var hue = incoming.H;
        // Preserve hue during grayscale/black input.
        if (incoming.S <= 0.0001 || incoming.V <= 0.0001)
        {
            // At S≈0 or V≈0 the computed hue carries no information. Keeping _h stops the hue
            // slider and spectrum background jumping to 0.
            hue = _h;
        }
        _h = hue; _s = incoming.S; _v = incoming.V; _a = IsAlphaEnabled ? incoming.A : 1;
    }

    /// <summary>External/hex/swatch path — sets the RGBA directly and re-derives HSV (preserving hue at grayscale).</summary>
    private void SetFromExternalColor(Color next)
    {
        var hsv = ColorMath.ColorToHsv(next);
        var hue = hsv.H;
        if (hsv.S <= 0.0001 || hsv.V <= 0.0001)
        {
            hue = _h;
        }
        // Alpha is pinned to 1 when alpha editing is off, matching what is published below.
        _h = hue; _s = hsv.S; _v = hsv.V; _a = IsAlphaEnabled ? hsv.A : 1;
        _hsvInitialized = true;
        // Publishes the given RGBA itself rather than a value rebuilt from HSV. On the next Build,
        // SyncHsvFromColor then finds a match and leaves the fields alone.
        _color.Set(IsAlphaEnabled ? next : next.WithAlpha(1));
    }

    /// <summary>Slider/spectrum path — commits the retained HSV (full resolution) and publishes RGBA.</summary>
    private void CommitHsv()
    {
        // Clearing the draft makes the hex box show the newly formatted color instead of stale
        // typed text.
        _hexDraft = null;
        _hexInvalid = false;
        _hsvInitialized = true;
        var rgba = ColorMath.HsvToColor(_h, _s, _v, IsAlphaEnabled ? _a : 1);
        _color.Set(rgba);
    }

    // ---- spectrum pointer handling ----------------------------------------

    private void OnSpectrumPointerDown(PointerEvent e)
    {
        if (!IsEnabled) return;
        // Accepts the left mouse button, or a non-mouse pointer that reports no button.
        if (!(e.Button == Platform.PointerButtons.Left ||
              (e.PointerType != Platform.PointerType.Mouse && e.Button == Platform.PointerButtons.None)))
        {
            return;
        }

        var target = e.CurrentTarget;
        if (target is null) return;

        _draggingSpectrum = true;
        _spectrumPointerId = e.PointerId;
        // Capture keeps move and up events arriving while the pointer is outside the spectrum.
        // Clamping in UpdateSpectrumFromPointer keeps those positions in range.
        target.SetPointerCapture(e.PointerId);
        UpdateSpectrumFromPointer(e);
    }

    private void OnSpectrumPointerMove(PointerEvent e)
    {
        if (!IsEnabled || !_draggingSpectrum || e.PointerId != _spectrumPointerId)
        {
            return;
        }
        UpdateSpectrumFromPointer(e);
    }

    private void OnSpectrumPointerUp(PointerEvent e)
    {
        // The final position is applied only while enabled, but the drag always ends so capture is
        // released.
        if (!_draggingSpectrum || e.PointerId != _spectrumPointerId)
        {
            return;
        }
        if (IsEnabled)
        {
            UpdateSpectrumFromPointer(e);
        }
        EndSpectrumDrag(e.CurrentTarget);
    }

    private void OnSpectrumPointerCancel(PointerEvent e)
    {
        if (!_draggingSpectrum || e.PointerId != _spectrumPointerId)
        {
            return;
        }
        EndSpectrumDrag(e.CurrentTarget);
    }

    private void EndSpectrumDrag(Element? host)
    {
        // Guards against a second release after cancel or up has already ended the drag.
        if (!_draggingSpectrum) return;
        host?.ReleasePointerCapture(_spectrumPointerId);
        _draggingSpectrum = false;
    }

    private void UpdateSpectrumFromPointer(PointerEvent e)
    {
        // Use CurrentTarget (not the stable _spectrumRef) so a captured,
        // transformed descendant is still mapped through its own inverse
        // transform before deriving normalized S/V. A plain top-level fixed
        // spectrum has an identity map and resolves from BoundingRect below.
        var spectrum = e.CurrentTarget ?? _spectrumRef.Current;
        if (spectrum is null) return;

        var rect = spectrum.BoundingRect;
        // A zero or non-finite rect would divide by zero or give NaN for S and V, so the event is
        // dropped.
        if (!rect.IsFinite || rect.Width <= 0 || rect.Height <= 0) return;

        var position = e.Position;
        // When a render pipeline exists and cannot map the point into the element, the event is
        // ignored. Without a pipeline, the raw position is used.
        if (spectrum.Root?.Pipeline is RenderPipeline pipeline &&
            !pipeline.TryMapToElement(spectrum, position, out position))
        {
            return;
        }

        // With Left=10, Width=200 and X=60, s is 0.25. With Top=20, Height=150 and Y=50, v is 1 −
        // 30/150 = 0.8. The top edge is full value.
        var s = (position.X - rect.Left) / rect.Width;
        var v = 1 - (position.Y - rect.Top) / rect.Height;
        // Clamping matters while captured: a pointer dragged past the edges pins S or V at 0 or 1.
        _s = Math.Max(0, Math.Min(1, s));
        _v = Math.Max(0, Math.Min(1, v));
        CommitHsv();
    }

    private void OnSpectrumKeyDown(KeyEvent e)
    {
        if (!IsEnabled)
        {
            return;
        }
        // Shift gives a coarse step of 0.1, otherwise 0.02. S=0.99 plus 0.02 clamps to 1. Only S
        // and V change here; hue is left alone.
        var step = (e.Modifiers & KeyModifiers.Shift) != 0 ? 0.1 : 0.02;
        var handled = true;

        switch (e.Key)
        {
            case "ArrowLeft":
                _s = Math.Max(0, _s - step);
                break;
            case "ArrowRight":
                _s = Math.Min(1, _s + step);
                break;
            case "ArrowDown":
                _v = Math.Max(0, _v - step);
                break;
            case "ArrowUp":
                _v = Math.Min(1, _v + step);
                break;
            default:
                handled = false;
                break;
        }

        if (!handled)
        {
            return;
        }
        // Only handled arrow keys cancel their default action. Other keys pass through untouched.
        e.PreventDefault();
        CommitHsv();
    }

    /// <summary>
    /// The 0.005 tolerance is about 1.3 on the 0..255 scale, so values that differ by rounding
    /// count as equal. Alpha is compared only when asked.
    /// </summary>
    private static bool ColorsClose(Color a, Color b, bool checkAlpha)
        => Math.Abs(a.R - b.R) < 0.005f
        && Math.Abs(a.G - b.G) < 0.005f
        && Math.Abs(a.B - b.B) < 0.005f
        && (!checkAlpha || Math.Abs(a.A - b.A) < 0.005f);

    /// <summary>
    /// Unlike ColorPicker, this view has no open-state or placement props, so equality covers the
    /// color and editing options only.
    /// </summary>
    protected override bool PropsEqual(Component other)
        => other is ColorView o
        && base.PropsEqual(other)
        && Color == o.Color
        && DefaultColor == o.DefaultColor
        && Equals(ColorChanged, o.ColorChanged)
        && IsAlphaEnabled == o.IsAlphaEnabled
        && IsHexInputVisible == o.IsHexInputVisible
        && Equals(PaletteColors, o.PaletteColors)
        && IsEnabled == o.IsEnabled;

    protected override void AdoptProps(Component other)
    {
        base.AdoptProps(other);
        // The cast throws if other is not a ColorView.
        var o = (ColorView)other;
        Color = o.Color;
        DefaultColor = o.DefaultColor;
        ColorChanged = o.ColorChanged;
        IsAlphaEnabled = o.IsAlphaEnabled;
        IsHexInputVisible = o.IsHexInputVisible;
        PaletteColors = o.PaletteColors;
        IsEnabled = o.IsEnabled;
    }

    /// <summary>
    /// Rules sit in a layer inside :where for zero specificity. The thumb is centered on its S/V
    /// point by the −50% translate, and pointer-events: none keeps it from intercepting spectrum
    /// pointer events.
    /// </summary>
    private const string StyleSheetText =
        """
        @layer aw-controls-defaults {
          :where(.aw-color-view) {
            display: flex;
            flex-direction: column;
            gap: 8px;
            width: 240px;
          }

          :where(.aw-color-view [part="spectrum"]) {
            position: relative;
            width: 100%;
            height: 150px;
            border-radius: var(--aw-radius, 4px);
            overflow: hidden;
            cursor: crosshair;
          }

          :where(.aw-color-view [part="spectrum-thumb"]) {
            position: absolute;
            width: 12px;
            height: 12px;
            border: 2px solid #ffffff;
            border-radius: 999px;
            transform: translate(-50%, -50%);
            pointer-events: none;
          }

          :where(.aw-color-view [part="controls"]) {
            display: flex;
            align-items: center;
            gap: 8px;
          }

          :where(.aw-color-view [part="preview"]) {
            width: 32px;
            height: 32px;
            flex-shrink: 0;
            border-radius: var(--aw-radius, 4px);
            border: 1px solid var(--aw-border, #c8ced6);
          }

          :where(.aw-color-view [part="sliders"]) {
            display: flex;
            flex-direction: column;
            gap: 6px;
            flex: 1;
            min-width: 0;
          }

          :where(.aw-color-hue-slider),
          :where(.aw-color-alpha-slider) {
            display: flex;
            align-items: center;
            width: 100%;
            height: 20px;
          }
          :where(.aw-color-hue-slider [part="track"]),
          :where(.aw-color-alpha-slider [part="track"]) {
            width: 100%;
            height: 8px;
            border-radius: 999px;
          }

          :where(.aw-color-view [part="swatches"]) {
            display: flex;
            flex-wrap: wrap;
            gap: 4px;
          }

          :where(.aw-color-view [part="swatch"]) {
            width: 20px;
            height: 20px;
            padding: 0;
            border-radius: var(--aw-radius, 4px);
            border: 1px solid var(--aw-border, #c8ced6);
            cursor: pointer;
          }
        }
        """;
}
