/*
 * Separate or collapsed table borders; Separate is the zero default.
 */
namespace JalleDor.Css.Values;

public enum CssBorderCollapse : byte {
    Separate,
    Collapse
}
