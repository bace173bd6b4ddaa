/*
 * A content value is normal, none, or a list of items.
 */
namespace JalleDor.Css.Values;

public enum CssContentKind : byte {
    Normal,
    None,
    List,
}
