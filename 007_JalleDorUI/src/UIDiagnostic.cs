namespace JalleDor.UI;

/// <summary>
/// One reported runtime condition.
/// </summary>
public sealed class UIDiagnostic
{
    /// <summary>
    /// No argument is checked, so any of them may be null.
    /// </summary>
    public UIDiagnostic(
        string code,
        DiagnosticSeverity severity,
        string message,
        Component component = null)
    {
        Code = code;
        Severity = severity;
        Message = message;
        Component = component;
    }

    /// <summary>Grouping key of the finding.</summary>
    public string Code { get; }

    /// <summary>Severity under which the finding is filed.</summary>
    public DiagnosticSeverity Severity { get; }

    /// <summary>Human-readable summary.</summary>
    public string Message { get; }

    /// <summary>The responsible component; <c>null</c> when no single component is responsible.</summary>
    public Component Component { get; }

    /// <summary>
    /// Severity and Component are left out. A null code or message prints as empty text.
    /// </summary>
    public override string ToString() => Code + ": " + Message;
}
