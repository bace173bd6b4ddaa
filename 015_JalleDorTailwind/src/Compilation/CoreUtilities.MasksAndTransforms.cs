/*
 * Registers the CSS mask and transform utility families on the shared CoreUtilities instance,
 * pairing each utility name with either fixed declarations or a handler that builds declarations
 * from the candidate's value. RegisterMasks covers mask image, composite, mode, size, position,
 * repeat, clip and origin keywords, plus edge masks and linear, radial and conic gradient masks
 * with from/to stops. RegisterTransforms covers translate, scale, rotate, skew, transform, zoom,
 * transform-style, transform-box and backface visibility. Most value handling is delegated to
 * named handlers such as MaskLinear, ScaleFn or Skew, so these methods mostly wire names to
 * options.
 */
using JalleDor.Tailwind.Ast;
using JalleDor.Tailwind.Candidates;
using JalleDor.Tailwind.Internal;
using JalleDor.Tailwind.Variants;

namespace JalleDor.Tailwind.Compilation;

internal sealed partial class CoreUtilities
{
    // ---------------------------------------------------------- masks
    private void RegisterMasks()
    {
        S("mask-none", ("mask-image", "none"));
        Fn("mask", c =>
        {
            // Only arbitrary values without a modifier are accepted, so a bare or themed value, or
            // any value with a modifier, yields null.
            if (c.Value is null || c.Modifier is not null || !c.Value.IsArbitrary) return null;
            string value = c.Value.Value;
            // An explicit data type from the candidate wins; otherwise the value is matched
            // against the listed types, and a null result falls to the default branch.
            string? type = c.Value.DataType ?? DataTypes.Infer(value,
                "image", "percentage", "position", "bg-size", "length", "url");
            switch (type)
            {
                // If "50%" is inferred as a percentage, it becomes mask-position rather than
                // mask-size.
                case "percentage" or "position":
                    return L(D("mask-position", value));
                // "size" is not in the inference list, so this case is reached only through an
                // explicit data type on the candidate.
                case "bg-size" or "length" or "size":
                    return L(D("mask-size", value));
                // Covers image and url results, any other explicit type, and a value no listed
                // type matched.
                default:
                    return L(D("mask-image", value));
            }
        });
        S("mask-add", ("mask-composite", "add"));
        S("mask-subtract", ("mask-composite", "subtract"));
        S("mask-intersect", ("mask-composite", "intersect"));
        S("mask-exclude", ("mask-composite", "exclude"));
        S("mask-alpha", ("mask-mode", "alpha"));
        S("mask-luminance", ("mask-mode", "luminance"));
        S("mask-match", ("mask-mode", "match-source"));
        S("mask-type-alpha", ("mask-type", "alpha"));
        S("mask-type-luminance", ("mask-type", "luminance"));
        S("mask-auto", ("mask-size", "auto"));
        S("mask-cover", ("mask-size", "cover"));
        S("mask-contain", ("mask-size", "contain"));
        // Mask size and position accept values through their Handle, which writes the value
        // straight into one declaration with no type check.
        Functional("mask-size", new FunctionalOptions
        {
            Handle = (v, _) => L(D("mask-size", v)),
        });
        // Corner names are written with the horizontal keyword first, so top-left becomes "left
        // top".
        foreach (var (name, pos) in new[]
        {
            ("top", "top"), ("top-left", "left top"), ("top-right", "right top"),
            ("bottom", "bottom"), ("bottom-left", "left bottom"), ("bottom-right", "right bottom"),
            ("left", "left"), ("right", "right"), ("center", "center"),
        })
            S("mask-" + name, ("mask-position", pos));
        Functional("mask-position", new FunctionalOptions
        {
            Handle = (v, _) => L(D("mask-position", v)),
        });
        // The round and space variants drop the "repeat-" prefix in their CSS value.
        foreach (var (name, v) in new[]
        {
            ("repeat", "repeat"), ("no-repeat", "no-repeat"), ("repeat-x", "repeat-x"),
            ("repeat-y", "repeat-y"), ("repeat-round", "round"), ("repeat-space", "space"),
        })
            S("mask-" + name, ("mask-repeat", v));
        // Clip and origin share the same six box keywords, but only clip also gets mask-no-clip.
        foreach (var (lit, v) in new[]
        {
            ("border", "border-box"), ("padding", "padding-box"), ("content", "content-box"),
            ("fill", "fill-box"), ("stroke", "stroke-box"), ("view", "view-box"),
        })
            S("mask-clip-" + lit, ("mask-clip", v));
        S("mask-no-clip", ("mask-clip", "no-clip"));
        foreach (var (lit, v) in new[]
        {
            ("border", "border-box"), ("padding", "padding-box"), ("content", "content-box"),
            ("fill", "fill-box"), ("stroke", "stroke-box"), ("view", "view-box"),
        })
            S("mask-origin-" + lit, ("mask-origin", v));

        // A gradient with the same white at both ends is a uniform opaque image, so a layer left
        // at this value does not hide anything.
        const string v_ = "linear-gradient(#fff, #fff)";
        var maskProps = Props(
            P("--tw-mask-linear", v_, null),
            P("--tw-mask-radial", v_, null),
            P("--tw-mask-conic", v_, null));

        var edgeProps = Props(
            P("--tw-mask-left", v_, null),
            P("--tw-mask-right", v_, null),
            P("--tw-mask-bottom", v_, null),
            P("--tw-mask-top", v_, null));
        // Across the t, r, b and l calls, the four flags follow top, right, bottom, left order; x
        // sets right and left, y sets top and bottom.
        mask("mask-x-from", "from", false, true, false, true);
        mask("mask-x-to", "to", false, true, false, true);
        mask("mask-y-from", "from", true, false, true, false);
        mask("mask-y-to", "to", true, false, true, false);
        mask("mask-t-from", "from", true, false, false, false);
        mask("mask-t-to", "to", true, false, false, false);
        mask("mask-r-from", "from", false, true, false, false);
        mask("mask-r-to", "to", false, true, false, false);
        mask("mask-b-from", "from", false, false, true, false);
        mask("mask-b-to", "to", false, false, true, false);
        mask("mask-l-from", "from", false, false, false, true);
        mask("mask-l-to", "to", false, false, false, true);

        var linearProps = Props(
            P("--tw-mask-linear-position", "0deg", null),
            P("--tw-mask-linear-from-position", "0%", null),
            P("--tw-mask-linear-to-position", "100%", null),
            P("--tw-mask-linear-from-color", "black", null),
            P("--tw-mask-linear-to-color", "transparent", null));
        // Bare values become degrees through BareDegrees, and its true argument serves negative
        // bare values. HasDefaultValue with a null DefaultValue allows the bare utility name with
        // no value.
        Functional("mask-linear", new FunctionalOptions
        {
            HasDefaultValue = true, DefaultValue = null, SupportsNegative = true,
            HandleBareValue = v => BareDegrees(false)(new CandidateValueBare(v.Value)),
            HandleNegativeBareValue = v => BareDegrees(true)(new CandidateValueBare(v.Value)),
            Handle = MaskLinear,
        });
        // Each foreach iteration gets its own s, so each lambda keeps its own "from" or "to"
        // instead of the last value.
        foreach (var s in new[] { "from", "to" })
            MaskStop("mask-linear-" + s,
                value => LinearStopPosition(s, value),
                value => LinearStopColor(s, value));

        var radialProps = Props(
            P("--tw-mask-radial-from-position", "0%", null),
            P("--tw-mask-radial-to-position", "100%", null),
            P("--tw-mask-radial-from-color", "black", null),
            P("--tw-mask-radial-to-color", "transparent", null),
            P("--tw-mask-radial-shape", "ellipse", null),
            P("--tw-mask-radial-size", "farthest-corner", null),
            P("--tw-mask-radial-position", "center", null));
        // Circle and ellipse set only the shape variable, so they combine with a mask-radial
        // utility instead of replacing it.
        S("mask-circle", ("--tw-mask-radial-shape", "circle"));
        S("mask-ellipse", ("--tw-mask-radial-shape", "ellipse"));
        // Each size keyword becomes both the utility suffix and the value unchanged.
        foreach (var s in new[] { "closest-side", "farthest-side", "closest-corner", "farthest-corner" })
            S("mask-radial-" + s, ("--tw-mask-radial-size", s));
        // Unlike the mask-position table, radial positions keep vertical-first order, so top-left
        // becomes "top left".
        foreach (var (s, pos) in new[]
        {
            ("top", "top"), ("top-left", "top left"), ("top-right", "top right"),
            ("bottom", "bottom"), ("bottom-left", "bottom left"), ("bottom-right", "bottom right"),
            ("left", "left"), ("right", "right"), ("center", "center"),
        })
            S("mask-radial-at-" + s, ("--tw-mask-radial-position", pos));
        // Other values are written straight into the radial position variable.
        Functional("mask-radial-at", new FunctionalOptions
        {
            HasDefaultValue = true, DefaultValue = null,
            Handle = (v, _) => L(D("--tw-mask-radial-position", v)),
        });
        Functional("mask-radial", new FunctionalOptions
        {
            HasDefaultValue = true, DefaultValue = null, Handle = MaskRadial,
        });
        foreach (var s in new[] { "from", "to" })
            MaskStop("mask-radial-" + s,
                value => RadialStopPosition(s, value),
                value => RadialStopColor(s, value));

        var conicProps = Props(
            P("--tw-mask-conic-position", "0deg", null),
            P("--tw-mask-conic-from-position", "0%", null),
            P("--tw-mask-conic-to-position", "100%", null),
            P("--tw-mask-conic-from-color", "black", null),
            P("--tw-mask-conic-to-color", "transparent", null));
        // Conic mirrors the linear setup: bare values become degrees, negatives are allowed and
        // the name works without a value.
        Functional("mask-conic", new FunctionalOptions
        {
            HasDefaultValue = true, DefaultValue = null, SupportsNegative = true,
            HandleBareValue = v => BareDegrees(false)(new CandidateValueBare(v.Value)),
            HandleNegativeBareValue = v => BareDegrees(true)(new CandidateValueBare(v.Value)),
            Handle = MaskConic,
        });
        foreach (var s in new[] { "from", "to" })
            MaskStop("mask-conic-" + s,
                value => ConicStopPosition(s, value),
                value => ConicStopColor(s, value));
    }

    // --------------------------------------------------- transforms
    private void RegisterTransforms()
    {
        var translateProps = Props(
            P("--tw-translate-x", "0", null),
            P("--tw-translate-y", "0", null),
            P("--tw-translate-z", "0", null));
        S("translate-none", ("translate", "none"));
        // Full-size translates take no value, so each one is a fixed entry with a named handler
        // instead of a spacing lookup.
        S("-translate-full", NegativeTranslateFull);
        S("translate-full", TranslateFull);
        // Values are looked up under --translate first, then --spacing, and the same keys are used
        // for each axis.
        Spacing("translate", K(new[] { "--translate", "--spacing" }), Translate, true, true, null);
        foreach (var a in new[] { "x", "y" })
        {
            // These lambdas capture the per-iteration axis a, so x and y each keep their own axis.
            S("-translate-" + a + "-full", () => NegativeTranslateAxisFull(a));
            S("translate-" + a + "-full", () => TranslateAxisFull(a));
            Spacing("translate-" + a, K(new[] { "--translate", "--spacing" }),
                value => TranslateAxis(a, value), true, true, null);
        }
        // Translate-z passes false where x, y and the two-axis form pass true for the second flag.
        Spacing("translate-z", K(new[] { "--translate", "--spacing" }), TranslateZ, true, false, null);
        S("translate-3d", Translate3d);

        var scaleProps = Props(
            P("--tw-scale-x", "1", null),
            P("--tw-scale-y", "1", null),
            P("--tw-scale-z", "1", null));
        S("scale-none", ("scale", "none"));
        // Negative and positive scale share ScaleFn and differ only by its negative flag.
        Fn("-scale", ScaleFn(negative: true));
        Fn("scale", ScaleFn(negative: false));
        // Each axis registers its own utility with negatives allowed, --scale theme lookup and
        // bare numbers passed through BareSuffix with "%".
        foreach (var a in new[] { "x", "y", "z" })
            Functional("scale-" + a, new FunctionalOptions
            {
                SupportsNegative = true, ThemeKeys = K(new[] { "--scale" }), HandleBareValue = BareSuffix("%"),
                Handle = (v, modifier) => ScaleAxis(a, v, modifier),
            });
        S("scale-3d", Scale3d);

        S("rotate-none", ("rotate", "none"));
        // Rotate mirrors scale, using one factory called with each sign.
        Fn("-rotate", RotateFn(negative: true));
        Fn("rotate", RotateFn(negative: false));

        var transformProps = Props(
            P("--tw-rotate-x", null, null),
            P("--tw-rotate-y", null, null),
            P("--tw-rotate-z", null, null),
            P("--tw-skew-x", null, null),
            P("--tw-skew-y", null, null));
        // Per-axis rotation uses the --rotate theme and a "deg" bare suffix, and each lambda
        // captures its own axis.
        foreach (var a in new[] { "x", "y", "z" })
            Functional("rotate-" + a, new FunctionalOptions
            {
                SupportsNegative = true, ThemeKeys = K(new[] { "--rotate" }), HandleBareValue = BareSuffix("deg"),
                Handle = (v, modifier) => RotateAxis(a, v, modifier),
            });
        // Skew, skew-x and skew-y share identical options apart from their Handle.
        Functional("skew", new FunctionalOptions
        {
            SupportsNegative = true, ThemeKeys = K(new[] { "--skew" }), HandleBareValue = BareSuffix("deg"),
            Handle = Skew,
        });
        Functional("skew-x", new FunctionalOptions
        {
            SupportsNegative = true, ThemeKeys = K(new[] { "--skew" }), HandleBareValue = BareSuffix("deg"),
            Handle = SkewX,
        });
        Functional("skew-y", new FunctionalOptions
        {
            SupportsNegative = true, ThemeKeys = K(new[] { "--skew" }), HandleBareValue = BareSuffix("deg"),
            Handle = SkewY,
        });
        Fn("transform", Transform);
        // The GPU variant is the CPU value with translateZ(0) in front, so any change to
        // TransformValue affects both.
        S("transform-cpu", ("transform", TransformValue));
        S("transform-gpu", ("transform", "translateZ(0) " + TransformValue));
        S("transform-none", ("transform", "none"));
        // Zoom has no theme keys, so it takes bare numbers through BareSuffix with "%" or values
        // passed straight to its Handle.
        Functional("zoom", new FunctionalOptions
        {
            HandleBareValue = BareSuffix("%"),
            Handle = (v, _) => L(D("zoom", v)),
        });
        S("transform-flat", ("transform-style", "flat"));
        // Transform-3d sets only transform-style to preserve-3d, unlike translate-3d and scale-3d,
        // which use their own handlers.
        S("transform-3d", ("transform-style", "preserve-3d"));
        S("transform-content", ("transform-box", "content-box"));
        S("transform-border", ("transform-box", "border-box"));
        S("transform-fill", ("transform-box", "fill-box"));
        S("transform-stroke", ("transform-box", "stroke-box"));
        S("transform-view", ("transform-box", "view-box"));
        S("backface-visible", ("backface-visibility", "visible"));
        S("backface-hidden", ("backface-visibility", "hidden"));
    }
}
