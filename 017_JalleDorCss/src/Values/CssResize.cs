/*
 * Byte-backed keywords for resize, scroll behavior, scrollbar width and scrollbar gutter, each
 * defaulting to its first member.
 */
namespace JalleDor.Css.Values
{
    public enum CssResize : byte { None, Both, Horizontal, Vertical, Block, Inline }

    /// <summary>CSS scroll-behavior: <c>auto</c> or <c>smooth</c>.</summary>
    public enum CssScrollBehavior : byte { Auto, Smooth }

    public enum CssScrollbarWidth : byte { Auto, Thin, None }
    public enum CssScrollbarGutter : byte { Auto, Stable, StableBothEdges }
}
