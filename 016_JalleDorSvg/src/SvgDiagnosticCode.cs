namespace JalleDor.Svg;

/// <summary>Codes for diagnostics produced while parsing, recovering, or bounding SVG input.</summary>
public enum SvgDiagnosticCode
{
    /// <summary>A DOCTYPE declaration with entity definitions was found and ignored.</summary>
    DoctypeIgnored,
    /// <summary>A general entity reference could not be resolved and was replaced with nothing.</summary>
    UndefinedEntity,
    /// <summary>An element is unknown to this implementation and was skipped with its subtree.</summary>
    UnsupportedElement,
    /// <summary>A recognized but unimplemented feature was used and degraded gracefully.</summary>
    UnsupportedFeature,
    /// <summary>An attribute or property value was invalid and the default or inherited value applied.</summary>
    InvalidValue,
    /// <summary>Path data was malformed; commands up to the error were kept.</summary>
    PathDataError,
    /// <summary>An element reference could not be resolved.</summary>
    MissingReference,
    /// <summary>Element references form a cycle and at least one was ignored.</summary>
    CircularReference,
    /// <summary>A document depth, total node, or entity expansion limit was exceeded.</summary>
    LimitExceeded,
    /// <summary>A stylesheet feature beyond the supported subset was encountered.</summary>
    UnsupportedCss,
    /// <summary>The diagnostic cap was reached; further diagnostics were dropped.</summary>
    DiagnosticsTruncated,
}
