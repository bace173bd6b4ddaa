/*
 * Visible or hidden back face; Visible is the zero default.
 */
namespace JalleDor.Css.Values;

public enum CssBackfaceVisibility : byte { Visible, Hidden }
