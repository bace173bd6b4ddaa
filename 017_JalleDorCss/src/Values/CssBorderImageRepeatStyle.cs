using System.Buffers;
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using JalleDor.Css.Syntax;

namespace JalleDor.Css.Values;

/// <summary>
/// A single per-axis keyword of a <c>border-image-repeat</c> declaration.
/// </summary>
public enum CssBorderImageRepeatStyle : byte { Stretch, Repeat, Round, Space }
