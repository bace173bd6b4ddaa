using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using JalleDor.Css.Introspection;
using JalleDor.Css.Media;
using JalleDor.Css.Pipeline;
using JalleDor.Css.Syntax;
using JalleDor.Css.Values;

namespace JalleDor.Css.Selectors;

/// <summary>
/// CSS undirected state pseudo-class.
/// </summary>
public enum PseudoClass : byte {
    // Dynamic user-action and focus states.
    Hover,
    /// <summary>
    /// Hover above is 0 and Active 1 here, but in PseudoStates they are 1 and 2. Map between the
    /// two enums by name, not by numeric cast.
    /// </summary>
    Active,
    Focus,
    FocusVisible,
    FocusWithin,
    // Form and input states.
    Disabled, Enabled,
    Checked,
    PlaceholderShown,
    // Structural selectors
    FirstChild, LastChild, OnlyChild,
    FirstOfType, LastOfType, OnlyOfType,
    /// <summary>
    /// Values are positional, so inserting a member renumbers every later one, including any byte
    /// already stored.
    /// </summary>
    Empty, Root, Scope, Host,
    // Web form validation.
    Required, Optional,
    Valid, Invalid,
    UserValid, UserInvalid,
    ReadOnly, ReadWrite,
    Indeterminate, Default, InRange, OutOfRange,
    Autofill,
    // Other element states.
    Open, Closed,
    PopoverOpen, Modal,
    Fullscreen,
    Target, TargetWithin,
    Visited, Link, AnyLink, LocalLink,
    Defined,
    // Audio/Video playback states.
    Playing, Paused,
}
