/*
 * Plain data holders for a parsed candidate, its value and its modifier: all public fields, with
 * strings defaulting to empty and the optional parts typed as nullable.
 */
namespace JalleDor.Tailwind.Candidates;

// Parsed candidate with value, kind, variants, modifier and root.

internal sealed class CandidateValue
{
    public bool IsArbitrary;
    public string Value = "";
    public string? Fraction;
    public string? DataType;
}

internal sealed class CandidateModifier
{
    public bool IsArbitrary;
    public string Value = "";
}

internal sealed class Candidate
{
    public CandidateKind Kind;
    public string Root = "";
    public string Property = "";
    public bool Important;
    public string ArbitraryValue = "";
    public CandidateValue? Value;
    public CandidateModifier? Modifier;
    public List<Variant> Variants = new();
    public string Raw = "";
}
