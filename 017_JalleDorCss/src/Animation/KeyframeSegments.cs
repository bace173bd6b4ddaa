using System.Runtime.InteropServices;
using JalleDor.Css.Values;

namespace JalleDor.Css.Animation;

/// <summary>
/// CSS Animations: one entry in a property's pre-flattened interval list.
/// </summary>
/// <remarks>
/// <see cref="Group"/> indexes <see cref="CssKeyframes.Groups"/>; -1 marks a phantom interval
/// (the property is not declared at a boundary) whose value is the element's current value
/// when the bake runs.
/// </remarks>
internal readonly struct KeyframeIntervalEntry(
    double offset, int group, CssEasingFunction? easing, CssCompositeOperation? composite)
{
    /// <summary>
    /// Phantom entries always sit at exactly 0 or 1.
    /// </summary>
    public readonly double Offset = offset;
    public readonly int Group = group;
    /// <summary>
    /// Phantom entries carry no easing and no composite.
    /// </summary>
    public readonly CssEasingFunction? Easing = easing;
    public readonly CssCompositeOperation? Composite = composite;
}

/// <summary>The interval list for one animated property, in offset order.</summary>
internal readonly struct KeyframePropertyTrack(CssPropertyId id, KeyframeIntervalEntry[] frames)
{
    public readonly CssPropertyId Id = id;
    public readonly KeyframeIntervalEntry[] Frames = frames;
}

/// <summary>
/// CSS Animations: the declarations of one keyframe offset that share an easing and a
/// composite operation, any mix of longhands and custom properties. <see cref="CssKeyframes"/>
/// builds its offset-sorted <see cref="CssKeyframes.Groups"/> in this shape; the per-property
/// walk uses <see cref="CssKeyframes.Tracks"/>.
/// </summary>
internal sealed class KeyframeGroup
{
    public KeyframeGroup(double offset, CssEasingFunction? easing, CssCompositeOperation? composite)
    {
        Offset = offset;
        Easing = easing;
        Composite = composite;
    }

    /// <summary>
    /// Longhands (and custom properties) declared by this group, in declaration order.
    /// The last writer wins: <see cref="Seal"/> keeps one declaration per property, at its
    /// LAST position, in <see cref="Frozen"/>.
    /// <c>animation-timing-function</c> / <c>animation-composition</c> are extracted into
    /// <see cref="Easing"/> / <see cref="Composite"/> and never fold as longhands.
    /// </summary>
    public readonly List<ParsedDeclaration> Declarations = [];

    /// <summary>
    /// Stays empty until Seal runs.
    /// </summary>
    public ParsedDeclaration[] Frozen { get; private set; } = [];

    /// <summary>
    /// The declared longhands as six 64-bit mask words over property ordinals (see
    /// <see cref="CssProperties"/>), tested in constant time. Custom properties stay per-entry.
    /// </summary>
    private ulong _m0, _m1, _m2;
    /// <summary>
    /// These words cover ordinals 0 to 383. Any higher ordinal falls into _m5 and shares a bit with
    /// a lower one.
    /// </summary>
    private ulong _m3, _m4, _m5;

    /// <summary>
    /// Compacts <see cref="Declarations"/> to one declaration per property (the last writer
    /// wins, at its last position) and freezes the result. Called once at construction, in
    /// keyframe offset order.
    /// </summary>
    public void Seal()
    {
        // One key set holds both kinds of name, and comparison is ordinal, so custom names stay
        // case-sensitive.
        var seen = new HashSet<string>(Declarations.Count, StringComparer.Ordinal);
        var buffer = new List<ParsedDeclaration>(Declarations.Count);
        // Walking backwards means the first hit is the last writer. [color red, opacity 0, color
        // blue] keeps [opacity 0, color blue].
        for (var i = Declarations.Count - 1; i >= 0; i--)
        {
            var d = Declarations[i];
            if (seen.Add(d.IsCustom ? d.CustomName! : CssProperties.Get(d.Id).Name))
            {
                buffer.Add(d);
                // Only surviving standard longhands set a mask bit.
                if (!d.IsCustom) SetDeclaredBit((ushort)d.Id);
            }
        }
        buffer.Reverse(); // restore source order
        Frozen = [.. buffer];
    }

    private void SetDeclaredBit(int id)
    {
        var bit = 1UL << (id & 63);
        // The high bits pick the word and the low six bits pick the bit. Ordinal 70 sets bit 6 of
        // _m1.
        switch (id >> 6)
        {
            case 0: _m0 |= bit; break;
            case 1: _m1 |= bit; break;
            case 2: _m2 |= bit; break;
            case 3: _m3 |= bit; break;
            case 4: _m4 |= bit; break;
            default: _m5 |= bit; break;
        }
    }

    /// <summary>True when this group declares a standard longhand.</summary>
    public bool Declares(CssPropertyId id)
    {
        // This must match the ushort conversion used in SetDeclaredBit, or lookups miss.
        var v = (int)(ushort)id;
        var word = (v >> 6) switch
        {
            0 => _m0,
            1 => _m1,
            2 => _m2,
            3 => _m3,
            4 => _m4,
            _ => _m5
        };
        return (word & (1UL << (v & 63))) != 0;
    }

    /// <summary>True when this group declares a custom property by name.</summary>
    public bool Declares(string custom)
    {
        // This is a linear scan of Frozen, so it is always false before Seal.
        foreach (var d in Frozen)
            if (d.IsCustom && d.CustomName == custom) return true;
        return false;
    }

    /// <summary><c>animation-composition</c> the author wrote for this group, when any.</summary>
    public CssCompositeOperation? Composite { get; }

    /// <summary>Easing function the author wrote for this group, when any.</summary>
    public CssEasingFunction? Easing { get; }

    /// <summary>The keyframe offset of this group.</summary>
    public double Offset { get; }
}

/// <summary>
/// CSS Animations: the properties a cascade sink records as ranking above the animation and
/// above the transition level.
/// </summary>
internal sealed class CascadeLevelSink
{
    /// <summary>
    /// Clears both lists so one sink can be reused.
    /// </summary>
    public void Clear()
    {
        AboveAnimation.Clear();
        AboveTransition.Clear();
    }

    public readonly List<CssPropertyId> AboveAnimation = [];
    public readonly List<CssPropertyId> AboveTransition = [];
}
