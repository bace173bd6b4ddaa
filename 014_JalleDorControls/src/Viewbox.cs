using JalleDor.UI;

namespace JalleDor.Controls;

public enum ViewboxStretch
{
    Uniform,
    None,
}

/// <summary>
/// Scales a single child to fit the available box while preserving its aspect ratio.
/// The fit is applied through a `transform: translate(x, y) scale(s)` override on the *content* element
/// inside a clipping viewport. `Uniform` keeps the whole child inside the box; `None` shows it at natural size.
///
/// After each layout pass the content element's rendered bounds and the viewport's rect give a fresh fit
/// `(x, y, s)` (Uniform: `s = min(vw/cw, vh/ch)`, `x/y` center), which is applied only when it differs from the
/// last applied one. For `Uniform` the box's own `aspect-ratio` follows the content's measured ratio; for `None`
/// the ratio and the transform are cleared.
/// </summary>
public sealed class Viewbox : Decorator
{
    private readonly Ref<Element> _box = new Ref<Element>();
    private readonly Ref<Element> _viewport = new Ref<Element>();
    private readonly Ref<Element> _content = new Ref<Element>();
    /// <summary>
    /// The fit last written to the content's transform override. `default` means no override is
    /// set, so an unchanged fit skips the style write.
    /// </summary>
    private (float X, float Y, float S) _appliedFit;
    private string? _appliedRatio;

    public ViewboxStretch Stretch { get; set; } = ViewboxStretch.Uniform;

    protected override Node Build()
    {
        bool uniform = Stretch == ViewboxStretch.Uniform;
        // The content starts with an inline `scale(1)` in Uniform and `none` otherwise;
        // `FitContent` layers the measured fit on top as an override.
        var content = new UI.Div
        {
            Ref = _content,
            Style = "display:block;position:relative;width:max-content;height:auto;transform-origin:0px 0px;" +
                    "transition-property:none;animation-name:none;" + (uniform ? "transform:scale(1);" : "transform:none;"),
            Children = BuildChildren(),
        };
        content.Attributes["part"] = "content";
        var viewport = new UI.Div
        {
            Ref = _viewport,
            Style = "display:block;position:relative;flex:1 1 auto;min-width:0;min-height:0;overflow:clip;",
            Children = new NodeList { content },
        };
        viewport.Attributes["part"] = "viewport";
        var box = new UI.Div
        {
            Ref = _box,
            Style = "display:flex;flex-direction:column;align-items:stretch;box-sizing:border-box;min-width:0;min-height:0;",
            Children = new NodeList { viewport },
        };
        box.Attributes["data-stretch"] = uniform ? "uniform" : "none";
        Apply(box, "aw-viewbox");
        // A caller-supplied `Ref` receives the box element instead of `_box`, which is why
        // `BoxElement` falls back to `Ref.Current`.
        box.Ref = Ref ?? _box;
        return box;
    }

    private Element? BoxElement => _box.Current ?? Ref?.Current;

    protected override void OnMount()
    {
        var root = Root;
        if (root is not null) { root.LayoutCompleted += FitContent; }
    }

    protected override void OnUnmount()
    {
        var root = Root;
        if (root is not null) { root.LayoutCompleted -= FitContent; }
        // Forget what was applied so the first layout after a remount writes the ratio and
        // transform again.
        _appliedFit = default;
        _appliedRatio = null;
    }

    private void FitContent(UIRoot root)
    {
        bool uniform = Stretch == ViewboxStretch.Uniform;
        var content = _content.Current;
        var viewport = _viewport.Current;
        // Before the content is rendered there is nothing to measure; the next layout pass
        // retries.
        if (content is null || viewport is null || !content.IsRendered) { return; }
        if (!uniform)
        {
            BoxElement?.SetStyleOverride("aspect-ratio", null);
            // Clear the transform only if one was written, so a `None` box never touches the
            // override.
            if (_appliedFit != default) { content.SetStyleOverride("transform", null); }
            _appliedFit = default;
            _appliedRatio = null;
            return;
        }
        Rect natural = content.BoundingRect;
        // Round-trip invariant formatting keeps the string exact for the comparison below. A zero,
        // negative or non-finite size yields null, which clears `aspect-ratio`.
        string? ratio = natural.IsFinite && natural.Width > 0f && natural.Height > 0f
            ? (natural.Width / natural.Height).ToString("R", System.Globalization.CultureInfo.InvariantCulture)
            : null;
        if (ratio != _appliedRatio)
        {
            BoxElement?.SetStyleOverride("aspect-ratio", ratio);
            _appliedRatio = ratio;
        }
        var fit = Fit(viewport.BoundingRect, natural);
        // An unchanged fit is not rewritten on every layout pass.
        if (fit == _appliedFit) { return; }
        // `S == 0` only happens for the default (identity or unusable) fit, which maps to no
        // transform.
        content.SetStyleOverride("transform", fit.S == 0f
            ? null
            : FormattableString.Invariant($"translate({fit.X:R}px,{fit.Y:R}px) scale({fit.S:R})"));
        _appliedFit = fit;
    }

    /// <summary>Fit of `natural` content into `viewport`: the smaller of the two axis scales, with a translate that
    /// centers the scaled content in the viewport. Empty or non-finite geometry, a scale or translate outside the
    /// finite `float` range, and the identity fit all yield the default (no transform).</summary>
    private static (float X, float Y, float S) Fit(Rect viewport, Rect natural)
    {
        if (viewport.IsEmpty || natural.IsEmpty || !viewport.IsFinite || !natural.IsFinite) { return default; }
        float s = Math.Min(viewport.Width / natural.Width, viewport.Height / natural.Height);
        // The negated test also rejects NaN, since every comparison with NaN is false.
        if (!(s > 0f && s <= float.MaxValue)) { return default; }
        // Example: viewport (0,0,200×100), content (0,0,50×50) gives s = min(4, 2) = 2, x = (200 −
        // 100) / 2 = 50, y = 0.
        float x = viewport.X - natural.X + (viewport.Width - natural.Width * s) / 2f;
        float y = viewport.Y - natural.Y + (viewport.Height - natural.Height * s) / 2f;
        if (!(x >= float.MinValue && x <= float.MaxValue && y >= float.MinValue && y <= float.MaxValue)) { return default; }
        return s == 1f && x == 0f && y == 0f ? default : (x, y, s);
    }

    protected override bool PropsEqual(Component other) =>
        other is Viewbox o && base.PropsEqual(other) && Stretch == o.Stretch;

    protected override void AdoptProps(Component other)
    {
        base.AdoptProps(other);
        var o = (Viewbox)other;
        Stretch = o.Stretch;
    }
}
