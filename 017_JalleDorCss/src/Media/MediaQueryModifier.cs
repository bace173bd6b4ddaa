using System.Collections.Immutable;
using JalleDor.Css.Values;

namespace JalleDor.Css.Media {
/// <summary>CSS media query type modifier.</summary>
public enum MediaQueryModifier {
    /// <summary>
    /// None (0) means the query has neither a not nor an only prefix.
    /// </summary>
    None,
    Not,
    Only
}

}
