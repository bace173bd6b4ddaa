/*
 * Marks a hash token as Unrestricted or Id; Unrestricted is the zero default.
 */
namespace JalleDor.Css.Syntax;

public enum CssHashType : byte {
    Unrestricted,
    Id,
}
