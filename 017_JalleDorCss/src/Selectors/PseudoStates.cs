using System;
using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using JalleDor.Css.Introspection;
using JalleDor.Css.Media;
using JalleDor.Css.Pipeline;
using JalleDor.Css.Syntax;
using JalleDor.Css.Values;

namespace JalleDor.Css.Selectors;

/// <summary>
/// Flag set of the dynamic user-action pseudo-classes. A compound selector may
/// include any number of these (`:hover:focus`), so they are modelled as a
/// bit-set rather than as members of the singular <see cref="PseudoClass"/> enum.
/// </summary>
[Flags]
public enum PseudoStates {
    /// <summary>
    /// Each member is one bit, so Hover|Focus (1|4 = 5) holds :hover:focus. With no underlying type
    /// given the enum is int, unlike the byte PseudoClass.
    /// </summary>
    None = 0,
    Hover = 1 << 0,
    Active = 1 << 1,
    Focus = 1 << 2,
    FocusVisible = 1 << 3,
    FocusWithin = 1 << 4,
    Disabled = 1 << 5,
    Checked = 1 << 6,
    PlaceholderShown = 1 << 7,
}
