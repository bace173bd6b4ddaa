namespace JalleDor.Imaging.WebP;

/// <summary>
/// Offset and bit count of each Huffman table of one group
/// (green, red, blue, alpha, distance).
/// </summary>
internal struct HTreeGroup
{
    /// <summary>
    /// Each pair gives one table's offset and bit count, in group order.
    /// </summary>
    public int GreenOff, GreenBits;
    public int RedOff, RedBits;
    public int BlueOff, BlueBits;
    public int AlphaOff, AlphaBits;
    public int DistOff, DistBits;
}
