/*
 * Carries one parser message (code, severity, text and source range) and lets parsing code append
 * such messages to an optional list, so callers that pass no list collect nothing.
 */
namespace JalleDor.Css;

public sealed class CssDiagnostic
{
    public CssDiagnostic(string code, CssDiagnosticSeverity severity, string message, SourceRange range)
    {
        Code = code ?? throw new System.ArgumentNullException(nameof(code));
        Severity = severity;
        Message = message ?? throw new System.ArgumentNullException(nameof(message));
        Range = range;
    }

    public string Code { get; }

    public CssDiagnosticSeverity Severity { get; }

    public string Message { get; }

    public SourceRange Range { get; }

    /// <summary>
    /// Prints "line:column: Severity Code: Message" from the range start, formatted with the
    /// invariant culture so numbers never take locale-specific forms.
    /// </summary>
    public override string ToString() =>
        System.FormattableString.Invariant($"{Range.Start.Line}:{Range.Start.Column}: {Severity} {Code}: {Message}");
}

internal static class CssDiagnosticListExtensions
{
    /// <summary>
    /// A null list drops the report without building a diagnostic.
    /// </summary>
    public static void Report(this System.Collections.Generic.List<CssDiagnostic>? list, string code, CssDiagnosticSeverity severity, string message, SourceRange range)
    {
        list?.Add(new CssDiagnostic(code, severity, message, range));
    }
}
