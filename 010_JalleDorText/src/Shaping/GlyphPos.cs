using System.Runtime.CompilerServices;
using JalleDor.Graphics;
using JalleDor.Graphics.Text;
using JalleDor.Text.OpenType.Layout;
using JalleDor.Text.OpenType.Model;

namespace JalleDor.Text.Shaping;

/// <summary>
/// Positioning record for one glyph.
/// </summary>
/// <remarks>
/// An attached glyph records a link to the glyph it attaches to and the kind of attachment.
/// </remarks>
internal struct GlyphPos
{
    public int XAdvance, YAdvance, XOffset, YOffset;
    public int AttachChain;
    /// <summary>
    /// Zero, the default, matches neither attachment kind.
    /// </summary>
    public byte AttachType;

    public const byte AttachMark = 1, AttachCursive = 2;
}
