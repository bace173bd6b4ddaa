namespace JalleDor.Css {

/// <summary>Severity for a non-fatal CSS diagnostic.</summary>
public enum CssDiagnosticSeverity {
    /// <summary>Informational note.</summary>
    Info,
    /// <summary>Warning worth surfacing to the host.</summary>
    Warning,
    /// <summary>Error that may cause part of the stylesheet to be ignored.</summary>
    Error,
}

}
