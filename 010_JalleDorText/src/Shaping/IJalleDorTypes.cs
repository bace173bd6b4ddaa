using JalleDor.Unicode;
using System;

namespace JalleDor.Text.Shaping;

/// <summary>
/// Script-specific shapers.
/// </summary>
internal enum ScriptShaperKind : byte
{
    /// <summary>
    /// Default is the zero value, so it is what an uninitialised field holds.
    /// </summary>
    Default,
    Arabic,
    Hebrew,
    Indic,
    Thai,
    Khmer,
    Myanmar,
    Use,
}

/// <summary>
/// Character properties of a codepoint carried on the shaping buffer.
/// </summary>
[Flags]
internal enum UFlags : byte
{
    /// <summary>
    /// Seven bits are used, leaving only 128 for the byte.
    /// </summary>
    None = 0,
    DefaultIgnorable = 1,
    Zwj = 2,
    Zwnj = 4,
    NonspacingMark = 8,
    Continuation = 16,
    Hidden = 32,
    UnsafeToBreak = 64,
}
