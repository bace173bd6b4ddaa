namespace JalleDor.Tailwind.Candidates;

// Value / Modifier are CandidateValue / CandidateModifier (declared in
// Candidate.cs), shared with utility candidates.

internal sealed class Variant
{
    /// <summary>
    /// Root and Selector default to empty strings; Inner, Value and Modifier may be null.
    /// </summary>
    public VariantKind Kind;
    public bool Relative;
    public CandidateValue? Value;
    public CandidateModifier? Modifier;
    public Variant? Inner;
    public string Root = "";
    public string Selector = "";
}
