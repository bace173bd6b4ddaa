using JalleDor.Css.Selectors;
using JalleDor.Css.Syntax;

namespace JalleDor.Css.Cascade;

/// <summary>
/// The set of attributes, classes, IDs, and state pseudo-classes on which
/// any <c>:has()</c> argument in a document's stylesheets depends.
/// Mutations that change a class, id, attribute, or a state pseudo-class
/// (<see cref="PseudoStates"/>) referenced by a <c>:has()</c> argument
/// schedule a style recompute so the <c>:has()</c>-bearing selectors can
/// re-evaluate. When no selector uses <c>:has()</c>, <see cref="UsesHas"/>
/// is <see langword="false"/> and the prepass is a no-op.
/// </summary>
public sealed class HasInvalidationSet
{
	/// <summary>The sentinel for a stylesheet set with no <c>:has()</c> selectors — see <see cref="UsesHas"/>.</summary>
	public static readonly HasInvalidationSet Empty = new HasInvalidationSet(
		uses: false,
		sibling: false,
		nonSubject: false,
		structural: false,
		classes: new HashSet<string>(),
		ids: new HashSet<string>(),
		attributes: new HashSet<string>(),
		states: PseudoStates.None,
		hookedStates: false);

	/// <summary>
	/// These are the builder's own sets, handed over without copying.
	/// </summary>
	private readonly HashSet<string> _classes;
	private readonly HashSet<string> _ids;
	private readonly HashSet<string> _attributes;

	private HasInvalidationSet(
		bool uses,
		bool sibling,
		bool nonSubject,
		bool structural,
		HashSet<string> classes,
		HashSet<string> ids,
		HashSet<string> attributes,
		PseudoStates states,
		bool hookedStates)
	{
		UsesHas = uses;
		HasSiblingRelative = sibling;
		HasNonSubjectHas = nonSubject;
		UsesStructural = structural;
		_classes = classes;
		_ids = ids;
		_attributes = attributes;
		States = states;
		UsesStatePseudoClasses = hookedStates;
	}

	/// <summary>
	/// Whether any stylesheet contains a <c>:has()</c> selector — the
	/// prepass is a no-op when <see langword="false"/>.
	/// </summary>
	public bool UsesHas { get; }

	/// <summary>
	/// Whether some argument is relative to a later sibling (<c>:has(~ x)</c>,
	/// <c>:has(+ x)</c>) — those rules, and only those, are re-evaluated by a
	/// sibling insert/remove, since the element's own subtree is then
	/// unaffected.
	/// </summary>
	public bool HasSiblingRelative { get; }

	/// <summary>
	/// Whether some <c>:has()</c> sits in a compound other than its
	/// selector's subject (<c>:has(.x) .y</c>), or inside the argument of
	/// another <c>:has()</c> at such a position.
	/// </summary>
	public bool HasNonSubjectHas { get; }

	/// <summary>
	/// Whether some argument depends on tree structure (for example
	/// <c>:has(:first-child)</c>), so inserting or removing elements can
	/// change its value.
	/// </summary>
	public bool UsesStructural { get; }

	/// <summary>The state pseudo-classes (<see cref="PseudoStates"/>) that some <c>:has()</c> depends on; changing one schedules a recompute.</summary>
	public PseudoStates States { get; }

	/// <summary>Whether some <c>:has()</c> depends on a hooked state pseudo-class.</summary>
	public bool UsesStatePseudoClasses { get; }

	/// <summary>
	/// Class names are matched case-sensitively, as recorded.
	/// </summary>
	public bool IsRelevantClass(string name)
		=> _classes.Contains(name);

	/// <summary>
	/// A null id is never relevant.
	/// </summary>
	public bool IsRelevantId(string? id)
		=> id is not null && _ids.Contains(id);

	/// <summary>
	/// Names are lowercased both when recorded and here, so "DATA-X" matches a recorded "data-x".
	/// </summary>
	public bool IsRelevantAttribute(string name)
		=> _attributes.Contains(CssSerializer.ToAsciiLower(name));

	/// <summary>
	/// Accumulates the <c>:has()</c>-dependence of a document's
	/// stylesheets, one selector list at a time.
	/// </summary>
	internal sealed class Builder
	{
		private readonly HashSet<string> _classes = new HashSet<string>(StringComparer.Ordinal);
		private readonly HashSet<string> _ids = new HashSet<string>(StringComparer.Ordinal);
		private readonly HashSet<string> _attributes = new HashSet<string>(StringComparer.Ordinal);
		private bool _uses;
		private bool _sibling;
		private bool _nonSubject;
		private bool _structural;
		private bool _hooked;
		private PseudoStates _states;

		public void Add(SelectorList list)
		{
			foreach (ComplexSelector selector in list.Selectors)
			{
				// Selectors without :has() are skipped whole, so their classes, ids and attributes
				// are never recorded.
				if (selector.ContainsHas)
					Walk(selector, nonSubject: false, inHas: false, depth: 0);
			}
		}

		/// <summary>
		/// <paramref name="nonSubject"/>: the compound is not the subject of
		/// its selector; <paramref name="inHas"/>: this compound lies inside a
		/// (possibly nested) <c>:has()</c> argument, so its classes, ids,
		/// attributes and states are recorded.
		/// </summary>
		private void Walk(ComplexSelector s, bool nonSubject, bool inHas, int depth)
		{
			// Past 64 levels, nonSubject and structural are both set, so later checks treat the
			// set as broadly dependent.
			if (depth > 64)
			{
				// Too deeply nested to track: assume the widest dependence.
				_nonSubject = _structural = true;
				return;
			}

			IReadOnlyList<CompoundSelector> compounds = s.Compounds;
			for (int i = 0; i < compounds.Count; i++)
			{
				// Every compound but the last is not the selector's subject.
				bool compoundNonSubject = nonSubject || i < compounds.Count - 1;
				foreach (SimpleSelector x in compounds[i].Selectors)
					Simple(x, compoundNonSubject, inHas, depth);
				foreach (SimpleSelector x in compounds[i].PseudoElementStates)
					Simple(x, compoundNonSubject, inHas, depth);
			}
		}

		private void Simple(SimpleSelector x, bool nonSubject, bool inHas, int depth)
		{
			switch (x)
			{
				case HasSelector has:
					_uses = true;
					if (nonSubject)
						_nonSubject = true;
					foreach (ComplexSelector arg in has.Arguments.Selectors)
					{
						// Only the argument's leading combinator is checked: :has(+ x) counts,
						// :has(> a + b) does not.
						if (arg.Combinators.Count > 0
							&& (arg.Combinators[0] is Combinator.NextSibling or Combinator.SubsequentSibling))
						{
							_sibling = true;
						}

						// The argument keeps the outer position flag, and its own non-last
						// compounds become non-subject inside Walk.
						Walk(arg, nonSubject, inHas: true, depth + 1);
					}
					break;

				case LogicalSelector logical:
					foreach (ComplexSelector arg in logical.Arguments.Selectors)
						Walk(arg, nonSubject, inHas, depth + 1);
					break;

				case NthSelector nth:
					// An nth selector inside :has() depends on sibling position, so inserts and
					// removals matter.
					if (inHas)
						_structural = true;
					if (nth.Of is { } of)
					{
						foreach (ComplexSelector arg in of.Selectors)
							Walk(arg, nonSubject, inHas, depth + 1);
					}
					break;

				case NestingSelector nesting:
					if (nesting.Parent is { } explicitParent)
					{
						foreach (ComplexSelector arg in explicitParent.Selectors)
							Walk(arg, nonSubject: true, inHas, depth + 1);
					}
					break;

				// Outside a :has() argument these selectors match no case and are ignored.
				case ClassSelector classSelector
					when inHas:
					_classes.Add(classSelector.Name);
					break;

				case IdSelector idSelector
					when inHas:
					_ids.Add(idSelector.Id);
					break;

				case AttributeSelector attributeSelector
					when inHas:
					_attributes.Add(CssSerializer.ToAsciiLower(attributeSelector.Name));
					break;

				case PseudoClassSelector pseudoClass
					when inHas:
					// :root, :scope and :host do not depend on element state.
					switch (pseudoClass.PseudoClass)
					{
						case PseudoClass.Root:
						case PseudoClass.Scope:
						case PseudoClass.Host:
							break;

						case PseudoClass.Hover:
							_states |= PseudoStates.Hover;
							break;

						case PseudoClass.Active:
							_states |= PseudoStates.Active;
							break;

						case PseudoClass.Focus:
							_states |= PseudoStates.Focus;
							break;

						case PseudoClass.FocusVisible:
							_states |= PseudoStates.FocusVisible;
							break;

						case PseudoClass.FocusWithin:
							_states |= PseudoStates.FocusWithin;
							break;

						// Disabled and Enabled share one flag, since a change to one changes the
						// other.
						case PseudoClass.Disabled:
						case PseudoClass.Enabled:
							_states |= PseudoStates.Disabled;
							break;

						case PseudoClass.Checked:
							_states |= PseudoStates.Checked;
							break;

						case PseudoClass.PlaceholderShown:
							_states |= PseudoStates.PlaceholderShown;
							break;

						// A hooked state sets only the hooked flag; any other unlisted
						// pseudo-class marks the set structural.
						default:
							if (pseudoClass.IsHookedState)
							{
								// Hooked states have their own invalidation
								// hooks; any other pseudo-class is treated as
								// structural.
								_hooked = true;
							}
							else
							{
								_structural = true;
							}
							break;
					}
					break;
			}
		}

		/// <summary>
		/// With no :has() seen, the shared Empty is returned and the collected sets are dropped.
		/// </summary>
		public HasInvalidationSet Build()
			=> _uses
				? new HasInvalidationSet(
					true,
					_sibling,
					_nonSubject,
					_structural,
					_classes,
					_ids,
					_attributes,
					_states,
					_hooked)
				: Empty;
	}
}
