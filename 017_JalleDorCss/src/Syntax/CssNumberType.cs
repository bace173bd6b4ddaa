/*
 * Distinguishes integer from non-integer numeric tokens; Integer is zero, the default.
 */
using System.Buffers;
using System.Buffers.Text;
using System.Runtime.CompilerServices;

namespace JalleDor.Css.Syntax;

public enum CssNumberType : byte {
    Integer,
    Number,
}
