using JalleDor.Css.Media;
using JalleDor.Css.Selectors;

namespace JalleDor.Css.Cascade;

/// <summary>
/// One CSS rule that matched an element, for inspection and diagnostics.
/// </summary>
public sealed class MatchedRule
{
	internal MatchedRule(
		CssRule rule,
		string selectorText,
		ComplexSelector matchedSelector,
		Specificity specificity,
		CascadeOrigin origin,
		bool isInline,
		string? layerName,
		IReadOnlyList<MediaQueryList> media,
		CascadeStyleSheet sheet,
		int order)
	{
		Rule = rule;
		SelectorText = selectorText;
		MatchedSelector = matchedSelector;
		Specificity = specificity;
		Origin = origin;
		IsInline = isInline;
		LayerName = layerName;
		Media = media;
		StyleSheet = sheet;
		SourceOrder = order;
	}

	/// <summary>The matched rule.</summary>
	public CssRule Rule { get; }

	/// <summary>The source text of the matched <b>selector list</b> — the whole list the rule wrote, not only the complex selector that matched (use <see cref="MatchedSelector"/>).</summary>
	public string SelectorText { get; }

	/// <summary>
	/// The complex selector of <see cref="SelectorText"/>'s comma-separated
	/// list that matched.
	/// </summary>
	public ComplexSelector MatchedSelector { get; }

	/// <summary>The specificity the rule matched with.</summary>
	public Specificity Specificity { get; }

	public CascadeOrigin Origin { get; }

	/// <summary>
	/// True for a style attribute, which ToString reports in place of selector text.
	/// </summary>
	public bool IsInline { get; }

	/// <summary>
	/// The dotted cascade-layer name of the rule's layer, or <c>null</c>
	/// when unlayered.
	/// </summary>
	public string? LayerName { get; }

	/// <summary>
	/// The <c>@media</c> conditions enclosing the source rule, outermost
	/// nesting first — empty when unconditional.
	/// </summary>
	public IReadOnlyList<MediaQueryList> Media { get; }

	/// <summary>The sheet containing the rule.</summary>
	public CascadeStyleSheet StyleSheet { get; }

	/// <summary>Order within the stylesheet — the cascade's tiebreaker.</summary>
	public int SourceOrder { get; }

	/// <summary>The source range of <see cref="Rule"/>.</summary>
	public SourceRange SourceRange
		=> Rule?.Range ?? default;

	public override string ToString()
		=> IsInline ? $"style attribute" : SelectorText;
}

/// <summary>
/// One declaration of a <see cref="MatchedRule"/> with its disposition,
/// for inspection and diagnostics.
/// </summary>
public sealed class DeclarationMatch
{
	internal DeclarationMatch(
		MatchedRule rule,
		CssDeclaration declaration,
		string propertyName,
		Values.CssPropertyId? propertyId,
		Values.DeclarationStatus status,
		string reason)
	{
		Rule = rule;
		Declaration = declaration;
		PropertyName = propertyName;
		PropertyId = propertyId;
		Status = status;
		Reason = reason;
	}

	public MatchedRule Rule { get; }
	public CssDeclaration Declaration { get; }
	public string PropertyName { get; }
	public Values.CssPropertyId? PropertyId { get; }
	/// <summary>
	/// Read through from the declaration, so it always matches it.
	/// </summary>
	public bool Important
		=> Declaration.Important;
	/// <summary>
	/// Status and Reason stay settable internally so the disposition can change after construction.
	/// </summary>
	public Values.DeclarationStatus Status { get; internal set; }
	public string Reason { get; internal set; }

	public override string ToString()
		=> $"{PropertyName} [{Status}] from {Rule}";
}
