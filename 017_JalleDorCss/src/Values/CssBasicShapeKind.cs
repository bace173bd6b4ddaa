/*
 * Five basic shape kinds: inset, circle, ellipse, polygon and path.
 */
using System.Collections.Immutable;

namespace JalleDor.Css.Values;

public enum CssBasicShapeKind : byte {
    Inset,
    Circle,
    Ellipse,
    Polygon,
    Path,
}
