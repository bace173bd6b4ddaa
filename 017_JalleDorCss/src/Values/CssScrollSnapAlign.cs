/*
 * Holds a parsed scroll-snap-align as an immutable pair of block and inline alignments with value
 * equality. ToString collapses matching axes to one keyword: (Center, Center) prints "center" and
 * (Start, End) prints "start end".
 */
namespace JalleDor.Css.Values;

/// <summary>A specified <c>scroll-snap-align</c>: the block and inline
/// alignments; one keyword when both agree.</summary>
public readonly struct CssScrollSnapAlign : IEquatable<CssScrollSnapAlign>
{
    public CssScrollSnapAlign(CssScrollSnapAlignment block, CssScrollSnapAlignment inline)
    {
        Block = block;
        Inline = inline;
    }

    public CssScrollSnapAlignment Block { get; }

    public CssScrollSnapAlignment Inline { get; }

    public bool Equals(CssScrollSnapAlign o) => Block == o.Block && Inline == o.Inline;

    public override bool Equals(object? obj) => obj is CssScrollSnapAlign other && Equals(other);

    /// <summary>
    /// Packs block times four plus inline; underlying values 1 and 2 would hash to 6.
    /// </summary>
    public override int GetHashCode() => (byte)Block * 4 + (byte)Inline;

    public static bool operator ==(CssScrollSnapAlign a, CssScrollSnapAlign b) => a.Equals(b);

    public static bool operator !=(CssScrollSnapAlign a, CssScrollSnapAlign b) => !a.Equals(b);

    public override string ToString() => Block != Inline ? Name(Block) + " " + Name(Inline) : Name(Block);

    /// <summary>
    /// Any unlisted alignment, including None, prints "none".
    /// </summary>
    private static string Name(CssScrollSnapAlignment alignment) => alignment switch
    {
        CssScrollSnapAlignment.Start => "start",
        CssScrollSnapAlignment.End => "end",
        CssScrollSnapAlignment.Center => "center",
        _ => "none",
    };
}
