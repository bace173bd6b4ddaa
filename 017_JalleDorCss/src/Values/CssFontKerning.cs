using JalleDor.Css.Syntax;

namespace JalleDor.Css.Values {
/// <summary>
/// CSS <c>font-kerning</c> computed values.
/// </summary>
public enum CssFontKerning : byte {
    /// <summary>
    /// The renderer decides whether kerning is applied.
    /// </summary>
    Auto,
    /// <summary><c>kern</c> feature.</summary>
    Normal,
    /// <summary><c>kern</c> feature off.</summary>
    None,
}
}
