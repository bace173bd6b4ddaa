using System.Diagnostics.CodeAnalysis;

namespace JalleDor.Css {
/// <summary>Stable diagnostic codes used in warnings.</summary>
public static class CssDiagnosticCodes {

    /// <summary>Referenced class name is not defined in the stylesheet.</summary>
    public const string UndefinedClass = "AW2001";

    /// <summary>Property is not supported by the current renderer.</summary>
    public const string UnsupportedProperty = "AW2002";

    /// <summary>Declaration value is malformed or invalid.</summary>
    public const string InvalidValue = "AW2003";

    /// <summary>Selector syntax is not supported by the current renderer.</summary>
    public const string UnsupportedSelector = "AW2004";

    /// <summary>At-rule is not supported by the current renderer.</summary>
    public const string UnsupportedAtRule = "AW2005";

    /// <summary>Selector syntax is malformed.</summary>
    public const string InvalidSelector = "AW2006";

    /// <summary>Media query syntax is malformed.</summary>
    public const string InvalidMediaQuery = "AW2007";

    /// <summary>General CSS syntax error.</summary>
    public const string SyntaxError = "AW2008";

    /// <summary>At-rule prelude or block is invalid.</summary>
    public const string InvalidAtRule = "AW2009";

    /// <summary>Declaration appears where only rules are allowed, or vice versa.</summary>
    public const string MisplacedDeclaration = "AW2010";

    /// <summary>Rule appears where only declarations are allowed.</summary>
    public const string MisplacedRule = "AW2011";
}

}
