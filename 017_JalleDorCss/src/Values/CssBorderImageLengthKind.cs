/*
 * Tags a border image width as a length, a number, or auto.
 */
using System.Buffers;
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using JalleDor.Css.Syntax;

namespace JalleDor.Css.Values;

public enum CssBorderImageLengthKind : byte { Length, Number, Auto }
