using JalleDor.Css.Media;
using JalleDor.Css.Selectors;
using JalleDor.Css.Syntax;
using JalleDor.Css.Values;

namespace JalleDor.Css.Cascade;

/// <summary>
/// An <c>@media</c> condition chained to its enclosing conditions, with its
/// result cached per evaluation generation.
/// </summary>
internal sealed class MediaGate
{
	public bool AffectsLayerOrder;
	private bool _value;
	/// <summary>
	/// -1 forces a computation on the first Evaluate, provided generations never use -1.
	/// </summary>
	private int _generation = -1;

	public MediaGate(MediaQueryList media, MediaGate? parent)
	{
		Media = media;
		Parent = parent;
	}

	public MediaQueryList Media { get; }
	public MediaGate? Parent { get; }
	public bool Value
		=> _value;

	public bool Evaluate(int generation, MediaEnvironment environment)
	{
		if (_generation == generation)
			return _value;

		// The parent is evaluated first with the same generation, which refreshes its cache too. A
		// false parent skips this query.
		_value = (Parent is null || Parent.Evaluate(generation, environment)) && Media.Matches(environment);
		_generation = generation;
		return _value;
	}

	/// <summary>
	/// Recursing before adding yields the outermost condition first.
	/// </summary>
	public void CollectChain(List<MediaQueryList> into)
	{
		Parent?.CollectChain(into);
		into.Add(Media);
	}
}

/// <summary>
/// A rule brought into the cascade: parsed selectors, the declaration
/// block, and the layer / media / container / scoping gates from its
/// ancestor rules.
/// </summary>
internal sealed class CompiledRule
{
	public CompiledRule(
		CssRule source,
		SelectorList selectors,
		PropertyDeclarationBlock block,
		CascadeStyleSheet sheet,
		LayerNode layer,
		MediaGate media)
	{
		Source = source;
		Selectors = selectors;
		Block = block;
		Sheet = sheet;
		Layer = layer;
		Media = media;
	}

	public CssRule Source { get; }
	public SelectorList Selectors { get; }

	/// <summary>
	/// The property-declaration block, built from the rule's declarations.
	/// </summary>
	public PropertyDeclarationBlock Block { get; }
	public CascadeStyleSheet Sheet { get; }
	public LayerNode Layer { get; }
	public MediaGate Media { get; }
	public CascadeOrigin Origin
		=> Sheet.Origin;
	/// <summary>
	/// Null when the rule has no enclosing container or scope condition.
	/// </summary>
	public ContainerGate? Container;
	public ScopeGate? Scope;
	public int Order;
}

internal sealed class ContainerGate
{
	public ContainerGate(CssContainerRule rule, ContainerGate? parent)
	{
		Rule = rule;
		Parent = parent;
		Axes = rule.Condition.RequiredAxes;
	}

	public CssContainerRule Rule { get; }
	public ContainerGate? Parent { get; }
	public ContainerAxes Axes { get; }

	public bool Evaluate(StyleElement? element, bool includeSelf, ComputedStyle parentStyle, CssEnvironment environment, CustomPropertyRegistry registry)
	{
		// Inline maps to width and Block to height; a query needing either is a size query.
		bool needWidth = (Axes & ContainerAxes.Inline) != 0;
		bool needHeight = (Axes & ContainerAxes.Block) != 0;
		bool needSize = needWidth || needHeight;
		if (!TryFindContainer(element, includeSelf, parentStyle, Rule.Name, needWidth, needHeight, needSize, out StyleElement? container, out ComputedStyle? style, out double width, out double height))
			return false;

		CustomPropertyMap? parentCustoms = container?.Parent?.CurrentStyle?.CustomProperties;
		// TryFindContainer always sets style when it returns true, so the null-forgiving operator
		// holds here.
		var input = new ContainerQueryInput(width, height, style!.FontSize, style.RootFontSize,
			environment.Media, style.CustomProperties, parentCustoms, environment, registry);
		// Only a definite True passes; an unknown result, such as one from NaN extents, counts as
		// not matching.
		return Rule.Condition.EvaluateContainer(in input) == MediaTri.True;
	}

	/// <summary>
	/// The container a query attaches to: the nearest ancestor (or, with
	/// <paramref name="includeSelf"/>, the element itself) that qualifies.
	/// A named query also requires the name in the candidate's
	/// <c>container-name</c> list, compared case-sensitively. A size query
	/// skips candidates that are not size containers, and one that needs the
	/// block axis accepts only a <c>size</c> container.
	/// </summary>
	public static bool TryFindContainer(
		StyleElement? element,
		bool includeSelf,
		ComputedStyle parentStyle,
		string? name,
		bool needWidth,
		bool needHeight,
		bool needSize,
		out StyleElement? containerElement,
		out ComputedStyle? style,
		out double width,
		out double height)
	{
		static bool Contains(CssList<string> names, string value)
		{
			for (int i = 0; i < names.Count; i++)
			{
				if (string.Equals(names[i], value, StringComparison.Ordinal))
					return true;
			}

			return false;
		}

		containerElement = null;
		style = null;
		width = height = double.NaN;
		StyleElement? searchStart = includeSelf ? element : element?.Parent;
		int insurance = 0;
		// The 4096-step cap ends the walk on a very deep or cyclic parent chain, and the lookup
		// then fails.
		for (StyleElement? candidate = searchStart; candidate != null && insurance++ < 4096; candidate = candidate.Parent)
		{
			// For the first candidate a supplied parentStyle is used in place of its CurrentStyle.
			ComputedStyle candidateStyle = ReferenceEquals(candidate, searchStart) && parentStyle != null ? parentStyle : candidate.CurrentStyle;
			// Candidates with no style are skipped rather than ending the search.
			if (candidateStyle is null)
				continue;

			if (needSize)
			{
				CssContainerType type = candidateStyle.ContainerType;
				// Normal is not a size container. A block-axis query accepts only Size, while
				// inline-only queries also accept other container types.
				if (type != CssContainerType.Normal
					&& (!needHeight || type == CssContainerType.Size)
					&& (name is null || Contains(candidateStyle.ContainerName, name)))
				{
					containerElement = candidate;
					style = candidateStyle;
					// Without a known container size the extents stay NaN
					// and the query is unknown.
					if (candidate.TryGetContainerSize(out float w, out float h))
					{
						width = w;
						// Height is known only for a Size container; otherwise it stays NaN.
						height = type == CssContainerType.Size ? h : double.NaN;
					}
					return true;
				}

				continue;
			}

			// A query that is not a size query takes the nearest styled candidate if unnamed, or
			// the nearest one listing the name.
			if (name is null || Contains(candidateStyle.ContainerName, name))
			{
				containerElement = candidate;
				style = candidateStyle;
				return true;
			}
		}

		return false;
	}
}
