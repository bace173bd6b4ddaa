/*
 * Byte-backed tags for candidate kinds and variant kinds.
 */
namespace JalleDor.Tailwind.Candidates;

internal enum CandidateKind : byte
{
    Static,
    Functional,
    Arbitrary,
}

internal enum VariantKind : byte
{
    Arbitrary,
    Static,
    Functional,
    Compound,
}
