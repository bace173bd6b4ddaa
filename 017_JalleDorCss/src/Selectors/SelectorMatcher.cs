/*
 * Decides whether an element matches a CSS complex selector by walking its compounds right to
 * left, stepping to parents or previous siblings as each combinator requires and backtracking
 * through the recursive MatchFrom. The Matches overloads first require the selector's
 * pseudo-element to equal the requested one, then build a MatchContext that is passed by ref
 * through every recursive step, so its memo entries, :has() anchor state and budget flag are
 * shared across the whole walk. MatchContext memoizes selector-list results per element, while
 * HasMatchCache stores :has() results and counts visits against a per-resolution and a per-batch
 * budget. Once a visit is refused, matching fails globally and stops walking.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace JalleDor.Css.Selectors;

public static class SelectorMatcher
{
    /// <summary>
    /// The context starts without a cache; VisitHasStep creates one with the default budgets the
    /// first time a budgeted step is charged.
    /// </summary>
    public static bool Matches(ComplexSelector selector, StyleElement element, PseudoElementKind pseudoElement = PseudoElementKind.None)
        => Matches(selector, element, pseudoElement, hasCache: null);

    public static bool Matches(
        ComplexSelector selector,
        StyleElement element,
        PseudoElementKind pseudoElement,
        HasMatchCache? hasCache)
        => Matches(selector, element, pseudoElement, hasCache, out _);

    /// <summary>
    /// Rejects before any walking when the selector's pseudo-element differs from the requested
    /// one; ::part() counts as none here because MatchFrom matches it on the element and moves the
    /// rest of the compound to the part host. evaluatedHas is copied from the context, and is false
    /// on the early rejection.
    /// </summary>
    internal static bool Matches(
        ComplexSelector selector,
        StyleElement element,
        PseudoElementKind pseudoElement,
        HasMatchCache? hasCache,
        out bool evaluatedHas)
    {
        ArgumentNullException.ThrowIfNull(selector);
        ArgumentNullException.ThrowIfNull(element);
        PseudoElementKind selectorPseudo = selector.PseudoElement?.PseudoElement ?? PseudoElementKind.None;
        if (selectorPseudo == PseudoElementKind.Part)
            selectorPseudo = PseudoElementKind.None;
        if (selectorPseudo != pseudoElement)
        {
            evaluatedHas = false;
            return false;
        }

        var context = new MatchContext { HasCache = hasCache };
        // Matching starts at the rightmost compound (index Count - 1), which must match the
        // element itself; the walk then moves leftwards.
        bool matched = MatchFrom(selector, selector.Compounds.Count - 1, element, ref context) == Result.Matched;
        evaluatedHas = context.EvaluatedHas;
        return matched;
    }

    // Match a complex selector with a scope root recorded in the match context.
    internal static bool Matches(ComplexSelector selector, StyleElement element, PseudoElementKind pseudoElement, HasMatchCache? hasCache, StyleElement scopeRoot)
        => Matches(selector, element, pseudoElement, hasCache, scopeRoot, out _);

    /// <summary>
    /// Same pseudo-element gate as above, with scopeRoot stored in the context so selectors
    /// evaluated during the walk can read it.
    /// </summary>
    internal static bool Matches(ComplexSelector selector, StyleElement element, PseudoElementKind pseudoElement, HasMatchCache? hasCache, StyleElement scopeRoot, out bool evaluatedHas)
    {
        PseudoElementKind selectorPseudo = selector.PseudoElement?.PseudoElement ?? PseudoElementKind.None;
        if (selectorPseudo == PseudoElementKind.Part)
            selectorPseudo = PseudoElementKind.None;
        if (selectorPseudo != pseudoElement) { evaluatedHas = false; return false; }
        var ctx = new MatchContext { HasCache = hasCache, ScopeRoot = scopeRoot };
        bool matched = MatchFrom(selector, selector.Compounds.Count - 1, element, ref ctx) == Result.Matched;
        evaluatedHas = ctx.EvaluatedHas;
        return matched;
    }

    // Matches any selector of the list without a pseudo-element, with the given scope root.
    internal static bool MatchesInScope(SelectorList list, StyleElement element, StyleElement scopeRoot, HasMatchCache? hasCache)
    {
        // One context serves every selector in the list, so memo entries and budget state carry
        // over from one candidate to the next; selectors carrying a pseudo-element never match
        // here.
        var context = new MatchContext { HasCache = hasCache, ScopeRoot = scopeRoot };
        IReadOnlyList<ComplexSelector> selectors = list.Selectors;
        for (int s = 0; s < selectors.Count; s++)
        {
            ComplexSelector candidate = selectors[s];
            if (candidate.PseudoElement is not null)
                continue;

            if (MatchFrom(candidate, candidate.Compounds.Count - 1, element, ref context) == Result.Matched)
                return true;
            // After the budget is exhausted the loop reports no match instead of trying the
            // remaining candidates.
            if (context.HasBudgetExceeded)
                return false;
        }

        return false;
    }

    // Matches a relative selector starting at compound index `last` on the candidate.
    internal static bool MatchRelativeCandidate(ComplexSelector relative, int last, StyleElement candidate, ref MatchContext context)
        => MatchFrom(relative, last, candidate, ref context) == Result.Matched;

    /// <summary>
    /// Each candidate goes through the public overload with its own fresh context, so nothing is
    /// memoized or budgeted across candidates; the first match wins.
    /// </summary>
    public static bool Matches(SelectorList list, StyleElement element, PseudoElementKind pseudoElement = PseudoElementKind.None)
    {
        ArgumentNullException.ThrowIfNull(list);
        foreach (ComplexSelector candidate in list.Selectors)
        {
            if (Matches(candidate, element, pseudoElement))
                return true;
        }

        return false;
    }

    /// <summary>
    /// When the budget is exceeded this returns false without storing a memo entry, so a result cut
    /// short by the budget is never reused for the same list and element.
    /// </summary>
    internal static bool MatchesAny(SelectorList list, StyleElement element, ref MatchContext context)
    {
        // Only lists flagged as needing memoization are looked up and stored.
        if (list.NeedsMemo && context.TryGet(list, element, out bool memoized))
            return memoized;

        bool matched = false;
        IReadOnlyList<ComplexSelector> candidates = list.Selectors;
        for (int c = 0; c < candidates.Count; c++)
        {
            ComplexSelector candidate = candidates[c];
            if (candidate.PseudoElement is not null)
                continue;

            if (MatchFrom(candidate, candidate.Compounds.Count - 1, element, ref context) == Result.Matched)
            {
                matched = true;
                break;
            }

            if (context.HasBudgetExceeded)
                return false;
        }

        if (list.NeedsMemo)
            context.Set(list, element, matched);
        return matched;
    }

    // :has() selectors are evaluated after all other simple selectors of the compound.
    private static bool MatchSimple(IReadOnlyList<SimpleSelector> list, StyleElement e, ref MatchContext context)
    {
        // The first pass checks every non-:has() selector and remembers where the first :has()
        // sits, so relational checks run only after all others pass; the second pass resumes
        // there. Example: for [.a, :has(b), .c], .a and .c are checked first, then :has(b).
        int hasStart = -1;
        for (int i = 0; i < list.Count; i++)
        {
            SimpleSelector simple = list[i];
            if (simple is HasSelector)
            {
                if (hasStart < 0)
                    hasStart = i;
                continue;
            }

            if (!simple.Matches(e, ref context) || context.HasBudgetExceeded)
                return false;
        }

        if (hasStart >= 0)
        {
            for (int i = hasStart; i < list.Count; i++)
            {
                if (list[i] is not HasSelector has)
                    continue;

                if (!has.Matches(e, ref context) || context.HasBudgetExceeded)
                    return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Ends or prunes backtracking: Matched ends the walk; RestartFromClosestLaterSibling lets the
    /// caller try another sibling or ancestor; RestartFromClosestDescendant makes sibling loops
    /// give up so the nearest descendant loop retries higher up; NotMatchedGlobally makes every
    /// level give up.
    /// </summary>
    private enum Result : byte
    {
        Matched,
        RestartFromClosestLaterSibling,
        RestartFromClosestDescendant,
        NotMatchedGlobally
    }

    /// <summary>
    /// Example: for "a &gt; b c" (compounds a, b, c; combinators Child, Descendant) on a c element,
    /// each ancestor is tried as b; b's Child step checks only its parent, and a miss there returns
    /// RestartFromClosestDescendant so the descendant loop moves to the next ancestor, until the
    /// root yields NotMatchedGlobally.
    /// </summary>
    private static Result MatchFrom(ComplexSelector s, int index, StyleElement element, ref MatchContext context)
    {
        CompoundSelector compound = s.Compounds[index];
        StyleElement candidate = element;

        // ::part(): the pseudo-element and its states match the element itself,
        // the rest of the compound matches the element's part host.
        if (compound.PseudoElement is { PseudoElement: PseudoElementKind.Part } part)
        {
            // The ::part() pseudo-element and its state selectors are checked on the element
            // itself; failing is a local miss unless the budget ran out.
            if (!part.Matches(element, ref context) || !MatchSimple(compound.PseudoElementStates, element, ref context))                return context.HasBudgetExceeded ? Result.NotMatchedGlobally : Result.RestartFromClosestLaterSibling;

            // An element without a part host cannot match ::part(), so this compound fails
            // locally.
            if (element.PartHost is not StyleElement host)               return Result.RestartFromClosestLaterSibling;
            candidate = host;
        }
        else if (compound.PseudoElement is not null && compound.PseudoElementStates.Count > 0 &&
            !MatchSimple(compound.PseudoElementStates, element, ref context))
        {
            return context.HasBudgetExceeded ? Result.NotMatchedGlobally : Result.RestartFromClosestLaterSibling;
        }

        if (!MatchSimple(compound.Selectors, candidate, ref context))
            return context.HasBudgetExceeded ? Result.NotMatchedGlobally : Result.RestartFromClosestLaterSibling;

        // The leftmost compound has no combinator before it, so its match completes the whole
        // selector.
        if (index == 0)
            return Result.Matched;

        // Combinators[i] joins compound i and i + 1, so the combinator left of compound index is
        // at index - 1.
        Combinator combinator = s.Combinators[index - 1];
        bool isSibling = combinator is Combinator.NextSibling or Combinator.SubsequentSibling;
        // Running out of siblings means only a different ancestor could help, so the enclosing
        // descendant loop is told to restart; running out of ancestors means no placement can
        // match.
        Result no = isSibling ? Result.RestartFromClosestDescendant : Result.NotMatchedGlobally;
        StyleElement previous = candidate;

        // While matching the current :has() relative selector, the walk is bounded by its anchor.
        bool scopedHasOnly = !ReferenceEquals(context.HasRelative, null) && ReferenceEquals(context.HasRelative, s);
        // The anchor bound applies only when s is the relative selector currently being evaluated;
        // selectors nested inside it are not bounded by the anchor but still charge the budget
        // through hasDepthLimited.
        bool hasDepthLimited = context.InsideHas;
        while (true)
        {
            previous = isSibling ? previous.PreviousSibling : previous.Parent;
            if (previous is null)
                return no;
            // Only compound 0 may land on the anchor itself; any other compound landing there, or
            // any step reaching the anchor's parent, ends the search globally.
            if (scopedHasOnly)
            {
                // Rightmost-anchored: a subselector crossing the anchor sees the world
                // above it; the final combinator reaches the scope but never past it.
                if (ReferenceEquals(previous, context.HasAnchor) ? index - 1 > 0 : previous == context.HasAnchorParent)
                    return Result.NotMatchedGlobally;
            }
            // Each backtracking step up a :has() chain costs one matcher visit;
            // unbounded, it explodes exponentially over generated DOM.
            if (hasDepthLimited && !context.VisitHasStep())
                return Result.NotMatchedGlobally;
            // Tries the next compound to the left on this ancestor or sibling; its Result decides
            // whether the loop keeps walking.
            Result result = MatchFrom(s, index - 1, previous, ref context);
            // NextSibling has exactly one candidate, so its result is passed up whatever it is.
            if (result is Result.Matched or Result.NotMatchedGlobally ||
                combinator == Combinator.NextSibling)
                return result;

            // A child combinator also has one candidate; any miss becomes a descendant restart so
            // an enclosing descendant loop can try a higher ancestor.
            if (combinator == Combinator.Child)
                return Result.RestartFromClosestDescendant;

            // A subsequent-sibling loop keeps trying earlier siblings on a local miss, but a
            // descendant restart must reach the enclosing descendant loop; a descendant loop keeps
            // walking on either restart.
            if (result == Result.RestartFromClosestDescendant &&
                combinator == Combinator.SubsequentSibling)
            {
                return result;
            }
        }
    }
}

// Per-top-level-match state, passed by ref down the recursive MatchFrom chain.
// The first four memo entries are kept in fields; further ones go to a dictionary.
internal struct MatchContext
{
    /// <summary>
    /// HasRelative being non-null is what makes InsideHas true and turns on budget charging in
    /// MatchFrom; HasAnchor and HasAnchorParent bound that walk.
    /// </summary>
    public StyleElement? ScopeRoot;
    public StyleElement? HasAnchor;
    public ComplexSelector? HasRelative;
    public StyleElement? HasAnchorParent;
    public HasMatchCache? HasCache;
    public bool EvaluatedHas;

    /// <summary>
    /// The four inline slots hold list, element and result at matching positions; _inline counts
    /// used slots, which fill in order 0 to 3 and are never freed.
    /// </summary>
    private SelectorList? _l0, _l1, _l2, _l3;
    private StyleElement? _e0, _e1, _e2, _e3;
    private bool _v0, _v1, _v2, _v3;
    private int _inline;
    // Lazily allocated once the four inline slots are taken.
    private Dictionary<Key, bool>? _memo;

    public bool InsideHas => HasRelative is not null;
    public bool HasBudgetExceeded { get; private set; }

    /// <summary>
    /// On refusal HasBudgetExceeded is set; it is never cleared for the rest of this context, and
    /// MatchSimple and MatchFrom then report NotMatchedGlobally.
    /// </summary>
    public bool VisitHasStep()
    {
        if ((HasCache ??= new HasMatchCache()).Visit())
            return true;

        HasBudgetExceeded = true;
        return false;
    }

    // Outside :has() the walk is free; inside it each step charges the budget.
    public bool VisitSelectorWalkStep()
        => !InsideHas || VisitHasStep();

    /// <summary>
    /// Searches only the used inline slots by reference identity, then the dictionary if one
    /// exists; an unknown pair returns false with result false.
    /// </summary>
    public bool TryGet(SelectorList list, StyleElement element, out bool result)
    {
        switch (InlineIndex(list, element))
        {
            case 0: result = _v0; return true;
            case 1: result = _v1; return true;
            case 2: result = _v2; return true;
            case 3: result = _v3; return true;
            default:
                result = false;
                return _memo is not null && _memo.TryGetValue(new Key(list, element), out result);
        }
    }

    /// <summary>
    /// An existing pair is overwritten in place; a new pair takes the next free inline slot, so the
    /// fifth distinct pair is the first to allocate _memo.
    /// </summary>
    public void Set(SelectorList list, StyleElement element, bool result)
    {
        int i = InlineIndex(list, element);
        if (i < 0 && _inline < 4)
            i = _inline++;
        switch (i)
        {
            case 0: _l0 = list; _e0 = element; _v0 = result; break;
            case 1: _l1 = list; _e1 = element; _v1 = result; break;
            case 2: _l2 = list; _e2 = element; _v2 = result; break;
            case 3: _l3 = list; _e3 = element; _v3 = result; break;
            default:
                (_memo ??= new Dictionary<Key, bool>())[new Key(list, element)] = result;
                break;
        }
    }

    private readonly int InlineIndex(SelectorList list, StyleElement element)
    {
        int count = _inline;
        if (count > 0 && ReferenceEquals(_l0, list) && ReferenceEquals(_e0, element)) return 0;
        if (count > 1 && ReferenceEquals(_l1, list) && ReferenceEquals(_e1, element)) return 1;
        if (count > 2 && ReferenceEquals(_l2, list) && ReferenceEquals(_e2, element)) return 2;
        if (count > 3 && ReferenceEquals(_l3, list) && ReferenceEquals(_e3, element)) return 3;
        return -1;
    }

    private readonly struct Key : IEquatable<Key>
    {
        private readonly SelectorList _list;
        private readonly StyleElement _element;

        public Key(SelectorList list, StyleElement element)
        {
            _list = list;
            _element = element;
        }

        // Reference identity only.
        public bool Equals(Key other) => ReferenceEquals(_list, other._list) && ReferenceEquals(_element, other._element);
        public override bool Equals(object? obj) => obj is Key other && Equals(other);
        /// <summary>
        /// RuntimeHelpers.GetHashCode gives the identity hash even when GetHashCode is overridden,
        /// matching the reference-only Equals; unchecked lets the multiply wrap.
        /// </summary>
        public override int GetHashCode() => unchecked(RuntimeHelpers.GetHashCode(_list) * -1521134295 + RuntimeHelpers.GetHashCode(_element));
    }
}

/// <summary>
/// Stores :has() results keyed by selector and element identity and meters matcher visits: the
/// per-resolve budget limits one resolution and ResetBudget refills it, while the batch budget
/// spans resolutions until Clear.
/// </summary>
public sealed class HasMatchCache
{
    public const int MaxVisitsPerResolve = 1_000_000;
    public const int MaxVisitsPerBatch = 32_000_000;

    private readonly Dictionary<Key, bool> _results = new();
    private readonly int _maxVisitsPerResolve;
    private readonly int _maxVisitsPerBatch;
    private int _budget;
    private int _batchBudget;

    public HasMatchCache()
        : this(MaxVisitsPerResolve, MaxVisitsPerBatch)
    {
    }

    /// <summary>
    /// Zero is accepted, in which case the first Visit already fails.
    /// </summary>
    internal HasMatchCache(int maxVisitsPerResolve, int maxVisitsPerBatch)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(maxVisitsPerResolve);
        ArgumentOutOfRangeException.ThrowIfNegative(maxVisitsPerBatch);
        _maxVisitsPerResolve = maxVisitsPerResolve;
        _maxVisitsPerBatch = maxVisitsPerBatch;
        _budget = maxVisitsPerResolve;
        _batchBudget = maxVisitsPerBatch;
    }

    public int Count => _results.Count;
    public int BudgetExceededCount { get; private set; }

    /// <summary>
    /// Stored results are returned regardless of the current budget state.
    /// </summary>
    internal bool TryGet(HasSelector selector, StyleElement element, out bool result)
        => _results.TryGetValue(new Key(selector, element), out result);

    internal void Set(HasSelector selector, StyleElement element, bool result)
    {
        // `:has()` results computed after budget exhaustion cannot be trusted,
        // so they are not stored.
        if (_budget >= 0)
            _results[new Key(selector, element)] = result;
    }

    /// <summary>
    /// Spends one unit from both budgets when both are positive. Example: with a per-resolve budget
    /// of 2, visits one and two succeed (2 to 1 to 0), the third sets it to -1 and counts one
    /// exceedance, and later calls fail without counting. If the batch budget hits zero first, each
    /// ResetBudget allows only one more failing call that counts again.
    /// </summary>
    internal bool Visit()
    {
        // A negative budget marks exhaustion and stays until the budget is reset.
        if (_budget < 0)
            return false;

        if (_batchBudget > 0 && _budget > 0)
        {
            _batchBudget--;
            _budget--;
            return true;
        }

        _budget = -1;
        BudgetExceededCount++;
        return false;
    }

    // Restores the per-resolution budget; the batch budget is only restored by Clear().
    public void ResetBudget()
        => _budget = _maxVisitsPerResolve;

    /// <summary>
    /// Drops all stored results and refills both budgets; BudgetExceededCount keeps its value.
    /// </summary>
    public void Clear()
    {
        _results.Clear();
        _budget = _maxVisitsPerResolve;
        _batchBudget = _maxVisitsPerBatch;
    }

    private readonly struct Key : IEquatable<Key>
    {
        private readonly HasSelector _selector;
        private readonly StyleElement _element;

        public Key(HasSelector selector, StyleElement element)
        {
            _selector = selector;
            _element = element;
        }

        public bool Equals(Key other)
            => ReferenceEquals(_selector, other._selector) && ReferenceEquals(_element, other._element);

        public override bool Equals(object? obj)
            => obj is Key other && Equals(other);

        public override int GetHashCode()
            => unchecked(RuntimeHelpers.GetHashCode(_selector) * -1521134295 + RuntimeHelpers.GetHashCode(_element));
    }
}
