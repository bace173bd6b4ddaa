/*
 * Keyword enums for many CSS properties, all byte-backed except CssTouchAction, and each
 * defaulting to its zero member. Three of them are flag sets whose members combine by bitwise OR.
 * The three justify enums keep their two top bits for the Safe and Unsafe overflow modifiers.
 */
using System;

namespace JalleDor.Css.Values
{
    /// <summary>
    /// Each numeric feature owns one bit and Normal is the empty set. For example, OldstyleNums |
    /// TabularNums | SlashedZero = 2 + 8 + 128 = 138, which still fits the byte.
    /// </summary>
    [Flags]
    public enum CssFontVariantNumeric : byte
    {
        Normal = 0,
        LiningNums = 1,
        OldstyleNums = 2,
        ProportionalNums = 4,
        TabularNums = 8,
        DiagonalFractions = 16,
        StackedFractions = 32,
        Ordinal = 64,
        SlashedZero = 128,
    }

    public enum CssHyphens : byte { Manual, None, Auto }
    public enum CssListStylePosition : byte { Outside, Inside }
    public enum CssOsxFontSmoothing : byte { Auto, Grayscale }

    public enum CssImageRendering : byte { Auto, Smooth, HighQuality, Pixelated, CrispEdges }
    public enum CssIsolation : byte { Auto, Isolate }

    /// <summary>
    /// Alignments use 0 to 13, while Safe (64) and Unsafe (128) sit in the bits above them. So
    /// Center | Safe is 69, and masking 69 with 63 gives back Center.
    /// </summary>
    public enum CssJustifyContent : byte
    {
        Normal = 0,
        FlexStart = 1,
        FlexEnd = 2,
        Start = 3,
        End = 4,
        Center = 5,
        Left = 6,
        Right = 7,
        SpaceBetween = 8,
        SpaceAround = 9,
        SpaceEvenly = 10,
        Stretch = 11,
        Baseline = 12,
        LastBaseline = 13,
        Safe = 64,
        Unsafe = 128,
    }

    /// <summary>
    /// Same layout as CssJustifyContent, with Legacy as the zero default and Safe and Unsafe in the
    /// two high bits.
    /// </summary>
    public enum CssJustifyItems : byte
    {
        Legacy = 0,
        Normal = 1,
        Stretch = 2,
        Start = 3,
        End = 4,
        Center = 5,
        Left = 6,
        Right = 7,
        FlexStart = 8,
        FlexEnd = 9,
        SelfStart = 10,
        SelfEnd = 11,
        Baseline = 12,
        LastBaseline = 13,
        Safe = 64,
        Unsafe = 128,
    }

    /// <summary>
    /// Auto is the zero default here, and the 64 and 128 bits again carry the overflow modifier,
    /// e.g. End | Unsafe = 4 + 128 = 132.
    /// </summary>
    public enum CssJustifySelf : byte
    {
        Auto = 0,
        Normal = 1,
        Stretch = 2,
        Start = 3,
        End = 4,
        Center = 5,
        Left = 6,
        Right = 7,
        FlexStart = 8,
        FlexEnd = 9,
        SelfStart = 10,
        SelfEnd = 11,
        Baseline = 12,
        LastBaseline = 13,
        Safe = 64,
        Unsafe = 128,
    }

    public enum CssLineStyle : byte { None, Hidden, Dotted, Dashed, Solid, Double, Groove, Ridge, Inset, Outset }
    public enum CssObjectFit : byte { Fill, Contain, Cover, None, ScaleDown }
    public enum CssOverflow : byte { Visible, Hidden, Clip, Scroll, Auto }
    public enum CssOverflowWrap : byte { Normal, BreakWord, Anywhere }
    public enum CssOverscrollBehavior : byte { Auto, Contain, None }
    public enum CssPointerEvents : byte { Auto, None }
    public enum CssPosition : byte { Static, Relative, Absolute, Fixed, Sticky }
    public enum CssStepPosition : byte { JumpEnd, JumpStart, JumpNone, JumpBoth }
    public enum CssTableLayout : byte { Auto, Fixed }
    public enum CssTextAlign : byte { Start, End, Left, Right, Center, Justify, MatchParent }

    /// <summary>
    /// Six independent line bits, so Underline | LineThrough = 5, and None means no decoration.
    /// </summary>
    [Flags]
    public enum CssTextDecorationLine : byte
    {
        None = 0,
        Underline = 1 << 0,
        Overline = 1 << 1,
        LineThrough = 1 << 2,
        Blink = 1 << 3,
        SpellingError = 1 << 4,
        GrammarError = 1 << 5,
    }

    public enum CssTextDecorationStyle : byte { Solid, Double, Dotted, Dashed, Wavy }

    /// <summary>
    /// Backed by ushort because Manipulation is 1 &lt;&lt; 8 = 256, one past the byte range; Auto
    /// is the empty set at zero.
    /// </summary>
    [Flags]
    public enum CssTouchAction : ushort
    {
        Auto = 0,
        None = 1 << 0,
        PanX = 1 << 1,
        PanLeft = 1 << 2,
        PanRight = 1 << 3,
        PanY = 1 << 4,
        PanUp = 1 << 5,
        PanDown = 1 << 6,
        PinchZoom = 1 << 7,
        Manipulation = 1 << 8,
    }

    public enum CssVisibility : byte { Visible, Hidden, Collapse }

    /// <summary>
    /// None is zero, so a default value names no generic family.
    /// </summary>
    public enum GenericFontFamily : byte
    {
        None,
        Serif,
        SansSerif,
        Monospace,
        Cursive,
        Fantasy,
        SystemUI,
        UISerif,
        UISansSerif,
        UIMonospace,
        UIRounded,
        Emoji,
        Math,
    }

    public enum LineHeightKind : byte { Normal, Number, Length }
}
