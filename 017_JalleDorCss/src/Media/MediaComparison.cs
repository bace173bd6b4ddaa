using System.Collections.Immutable;
using JalleDor.Css.Values;

namespace JalleDor.Css.Media {
/// <summary>CSS media feature range comparison operator.</summary>
public enum MediaComparison {
    /// <summary>
    /// Equal is 0 and the default. Each direction has a strict and an inclusive member.
    /// </summary>
    Equal,
    Less,
    LessOrEqual,
    Greater,
    GreaterOrEqual,
}

}
