/*
 * Border, padding or content box; same values as the matching CssBackgroundClip members.
 */
namespace JalleDor.Css.Values;

public enum CssBackgroundOrigin : byte {
    BorderBox,
    PaddingBox,
    ContentBox,
}
