/*
 * Classifies a property's value kind, from keyword or length up to shorthand; Unknown is zero, the
 * default.
 */
namespace JalleDor.Css.Introspection;

public enum CssValueKind : byte {
    Unknown,
    Keyword,
    Length,
    Number,
    Integer,
    Color,
    Image,
    Shadow,
    FontFamily,
    Transform,
    Filter,
    ClipPath,
    Grid,
    Position,
    Ratio,
    Time,
    Easing,
    Content,
    CustomIdent,
    Raw,
    Shorthand,
}
