/*
 * White-space, word-break and scroll-snap keyword enums, each byte-backed with None or Normal as
 * its zero default.
 */
namespace JalleDor.Css.Values
{
    public enum CssWhiteSpace : byte { Normal, Pre, Nowrap, PreWrap, BreakSpaces, PreLine }
    public enum CssWordBreak : byte { Normal, BreakAll, KeepAll, BreakWord }
    public enum CssScrollSnapAlignment : byte { None, Start, End, Center }
    public enum CssScrollSnapAxis : byte { None, X, Y, Block, Inline, Both }
    public enum CssScrollSnapStop : byte { Normal, Always }
}
