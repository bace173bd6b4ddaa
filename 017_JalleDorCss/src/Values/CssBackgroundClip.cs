/*
 * Three clip boxes plus Text; the first three equal the CssBackgroundOrigin values.
 */
namespace JalleDor.Css.Values;

public enum CssBackgroundClip : byte {
    BorderBox,
    PaddingBox,
    ContentBox,
    Text,
}
