using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using JalleDor.Css.Introspection;
using JalleDor.Css.Media;
using JalleDor.Css.Pipeline;
using JalleDor.Css.Syntax;
using JalleDor.Css.Values;

namespace JalleDor.Css.Selectors {
/// <summary>
/// Enumeration of supported pseudo-element kinds.
/// </summary>
public enum PseudoElementKind : byte {
    /// <summary>
    /// None is 0, so a default PseudoElementKind means no pseudo-element. New kinds go at the end
    /// so stored byte values keep their meaning.
    /// </summary>
    None,
    Before,
    After,
    Placeholder,
    Selection,
    Part,
    // Minor UI Components
    Marker,
    Backdrop,
    FileSelectorButton,
    // Text content pseudo-elements
    FirstLetter,
    FirstLine,
    DetailsContent,
    Vendor,
}
}
