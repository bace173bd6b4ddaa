using System;

namespace JalleDor.Css.Values;

/// <summary>
/// Byte flags using bits 0 to 4. Size and InlineSize are independent bits.
/// </summary>
[Flags]
public enum CssContain : byte {
    None = 0,
    Size = 1 << 0,
    InlineSize = 1 << 1,
    Layout = 1 << 2,
    Style = 1 << 3,
    Paint = 1 << 4,
    /// <summary>The <c>strict</c> keyword: size layout style paint.</summary>
    Strict = Size | Layout | Style | Paint,
    /// <summary>The <c>content</c> keyword: layout style paint.</summary>
    Content = Layout | Style | Paint,
}
