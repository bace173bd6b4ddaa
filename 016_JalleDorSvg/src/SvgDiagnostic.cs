/*
 * Defines the diagnostic record that parsing reports and the exception it throws when it cannot go
 * on. Both carry one-based line and column values, with 0 standing for an unknown position, and
 * both add a "(line,column)" prefix to their text only when the line is known.
 */
using System.Globalization;

namespace JalleDor.Svg;

/// <summary>Diagnostic emitted while reading SVG data. Line/column are 1-based; 0 when unknown.</summary>
public readonly struct SvgDiagnostic
{
    public SvgDiagnostic(SvgDiagnosticCode code, string message, int line, int column)
    {
        Code = code; Message = message; Line = line; Column = column;
    }

    public SvgDiagnosticCode Code { get; }
    public string Message { get; }
    public int Line { get; }
    public int Column { get; }

    public override string ToString() => Line > 0
        ? string.Format(CultureInfo.InvariantCulture, "({0},{1}) {2}: {3}", Line, Column, Code, Message)
        : string.Format(CultureInfo.InvariantCulture, "{0}: {1}", Code, Message);
}

/// <summary>Parse failure for <see cref="SvgDocument.Parse(string, SvgParseOptions)"/>.</summary>
public sealed class SvgParseException : FormatException
{
    /// <summary>
    /// Parse's length check passes (0,0), so that message carries no position prefix.
    /// </summary>
    public SvgParseException(string message, int line, int column)
        : base(line > 0
            ? string.Format(CultureInfo.InvariantCulture, "({0},{1}): {2}", line, column, message)
            : message)
    {
        Line = line;
        Column = column;
    }

    public int Line { get; }
    public int Column { get; }
}
