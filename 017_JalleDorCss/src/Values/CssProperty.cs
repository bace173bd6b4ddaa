using System.Collections.Generic;

namespace JalleDor.Css.Values;

/// <summary>Metadata of one CSS property: name, inheritance, animation type, affected
/// style aspects, group, phase, initial value text and longhands.</summary>
public sealed class CssProperty
{
    /// <summary>Property ids from this value on are shorthands.</summary>
    private const ushort FirstShorthandId = 237;

    internal CssProperty(CssPropertyId id, string name, bool inherited, CssAnimatable animatable, StyleDifference affects, CssPropertyGroup? group, int phase, string initial, CssPropertyId[]? longhands = null)
    {
        Id = id;
        Name = name;
        Inherited = inherited;
        Animatable = animatable;
        Affects = affects;
        Group = group;
        Phase = phase;
        InitialText = initial;
        // The array is held as given (longhands pass none: an empty list). Longhands exposes it
        // read-only, but internal code shares the same instance.
        LonghandIds = longhands ?? System.Array.Empty<CssPropertyId>();
    }

    public CssPropertyId Id { get; }

    public string Name { get; }

    /// <summary>
    /// This assumes ids are numbered so that every longhand is below 237 and every shorthand is at
    /// or above it.
    /// </summary>
    public bool IsShorthand => (ushort)Id >= FirstShorthandId;

    public bool Inherited { get; }

    public CssAnimatable Animatable { get; }

    public StyleDifference Affects { get; }

    public CssPropertyGroup? Group { get; }

    public int Phase { get; }

    public string InitialText { get; }

    public IReadOnlyList<CssPropertyId> Longhands => LonghandIds;

    internal CssPropertyId[] LonghandIds { get; }

    public override string ToString() => Name;
}
