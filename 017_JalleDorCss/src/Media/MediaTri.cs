/*
 * Three-valued result with False, True and Unknown; False is zero, the default.
 */
using JalleDor.Css.Values;
using JalleDor.Css.Syntax;

namespace JalleDor.Css.Media {
internal enum MediaTri : byte { False, True, Unknown }

}
