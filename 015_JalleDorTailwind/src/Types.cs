namespace JalleDor.Tailwind;

/// <summary>
/// Origin of a candidate returned by <see cref="JalleDor.Tailwind.NativeFunctions.GetCompletions"/>.
/// Used to render IDE hover/IntelliSense metadata.
/// </summary>
public enum TailwindCompletionKind : byte
{
    /// <summary>Concrete utility, e.g. <c>flex</c>, <c>bg-red-500</c>, <c>rounded-(--card-radius)</c>.</summary>
    Utility = 0,

    /// <summary>Variant, e.g. <c>hover</c>, <c>max-md</c>, <c>group</c>, <c>@minxs</c>.</summary>
    Variant = 1,

    /// <summary>Suffix modifier, e.g. <c>50%</c> in <c>bg-red-500/50%</c>, <c>/3.5</c> in <c>container/3.5</c>.</summary>
    Modifier = 2,

    /// <summary><c>[…]</c> bracket arbitrary value, e.g. <c>[color:red]</c>, <c>[&amp;_.foo]:flex</c>.</summary>
    Arbitrary = 3,
}

/// <summary>
/// Chooses which base stylesheet is used. JalleDor is the zero value and therefore the default.
/// </summary>
public enum PreflightKind
{
    JalleDor,
    Tailwind
};
