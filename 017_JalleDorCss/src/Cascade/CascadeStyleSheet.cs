using JalleDor.Css.Media;
using JalleDor.Css.Selectors;
using JalleDor.Css.Syntax;
using JalleDor.Css.Values;

namespace JalleDor.Css.Cascade;

/// <summary>
/// A parsed stylesheet — or, for <see cref="CascadeOrigin.Inline"/>, a
/// <c>style=""</c> attribute's declaration list — with its cascade origin.
/// </summary>
public sealed class CascadeStyleSheet
{
	internal bool Parsed;
	internal readonly List<CssDiagnostic> _diagnostics = new List<CssDiagnostic>();

	internal CascadeStyleSheet(StyleSheet sheet, CascadeOrigin origin)
	{
		Sheet = sheet;
		Origin = origin;
	}

	/// <summary>The parsed stylesheet.</summary>
	public StyleSheet Sheet { get; }
	public CascadeOrigin Origin { get; }

	/// <summary>
	/// Exposes the internal list itself, so entries added later show through.
	/// </summary>
	public IReadOnlyList<CssDiagnostic> Diagnostics => _diagnostics;

	/// <summary>
	/// Precomputed declaration blocks for this sheet, keyed by rule
	/// (<see cref="CssRule"/>), so rule matching avoids re-walking each
	/// rule's declarations.
	/// </summary>
	internal readonly Dictionary<CssRule, PropertyDeclarationBlock> Blocks = new Dictionary<CssRule, PropertyDeclarationBlock>();

	/// <summary>
	/// A null SourceName prints as "(inline)".
	/// </summary>
	public override string ToString()
		=> $"{Origin}: {Sheet.SourceName ?? "(inline)"}";
}
