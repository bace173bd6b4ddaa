namespace JalleDor.Tailwind.Internal;

// Tailwind's default limits would be too excessive, we're gonna have some saner defaults.
internal static class Limits
{
    /// <summary>
    /// These caps bound input size and work, so oversized input stops early instead of exhausting
    /// memory or stack.
    /// </summary>
    public const int MaxCandidateLength = 1024;
    public const int MaxVariants = 32;

    /// <summary>
    /// Maximum parenthesization/function nesting depth allowed while parsing
    /// candidate values (e.g. <c>w-((((…10,000 deep…))))</c>). Keeps the
    /// recursive candidate value parser well within the .NET stack on any
    /// thread.
    /// </summary>
    public const int MaxValueNesting = 128;

    /// <summary>
    /// Maximum AST block nesting depth during structural parsing. Inputs
    /// deeper than this are truncated.
    /// </summary>
    public const int MaxBlockNesting = 128;

    /// <summary>
    /// This caps how deeply imports can nest. MaxImports caps their total count.
    /// </summary>
    public const int MaxImportDepth = 100;
    public const int MaxCompoundDepth = 16;
    /// <summary>
    /// 256 * 1024 = 262,144 characters.
    /// </summary>
    public const int MaxCandidateSelectorLength = 256 * 1024;
    public const int MaxApplyExpansionNodes = 250_000;
    public const int MaxFunctionSubstitutions = 1_000;
    public const int MaxImports = 10_000;
}
