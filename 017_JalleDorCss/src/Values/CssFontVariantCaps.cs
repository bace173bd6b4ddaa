/*
 * Capital-letter variants: small, all-small, petite, all-petite, unicase and titling, besides
 * normal.
 */
using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using JalleDor.Css.Syntax;

namespace JalleDor.Css.Values;

public enum CssFontVariantCaps : byte {
    Normal,
    SmallCaps,
    AllSmallCaps,
    PetiteCaps,
    AllPetiteCaps,
    Unicase,
    TitlingCaps,
}
