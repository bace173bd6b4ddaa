/*
 * Turns raw utility class strings into CSS rule nodes and puts them in output order.
 * CompileCandidates deduplicates the strings, parses each one through the design system and
 * compiles each parsed variation. For each resulting node it records a NodeSorting built from a
 * variant bitmask, the property order and the candidate text, and Compare drives a stable sort
 * over those records. CompileAstNodes builds one rule per utility result, using the escaped class
 * as its selector, marks declarations important when asked, and wraps the rule in each variant
 * through ApplyVariant. ExceedsSelectorBudget is checked after every variant step, so nesting that
 * would make the final selector text too large stops compilation of that candidate.
 */
using JalleDor.Tailwind.Ast;
using JalleDor.Tailwind.Candidates;
using JalleDor.Tailwind.Internal;
using JalleDor.Tailwind.Theming;
using JalleDor.Tailwind.Variants;
using CandidateItem = System.Collections.Generic.KeyValuePair<
    string,
    System.Collections.Generic.List<JalleDor.Tailwind.Candidates.Candidate>
>;

namespace JalleDor.Tailwind.Compilation;

/// <summary>
/// The candidate→CSS compiler.
/// </summary>
internal static class CandidateCompiler
{
    /// <summary>Compiles every candidate into CSS and orders the results for emit.
    /// Unknown candidates are reported through <paramref name="onInvalidCandidate"/>.</summary>
    public static CompileResult CompileCandidates(
        IEnumerable<string> rawCandidates,
        DesignSystem ds,
        Action<string>? onInvalidCandidate = null,
        bool respectImportant = true
    )
    {
        CompileResult result = new();
        List<CandidateItem> parsed = new();
        // The set is ordinal, so "Flex" and "flex" are distinct. A repeated string is compiled
        // once and reported as invalid at most once.
        HashSet<string> seen = new(StringComparer.Ordinal);

        foreach (string candidate in rawCandidates)
        {
            if (!seen.Add(candidate))
                continue;
            // Strings the design system already lists as invalid are reported and skipped without
            // being parsed.
            if (ds.InvalidCandidates.Contains(candidate))
            {
                onInvalidCandidate?.Invoke(candidate);
                continue;
            }
            // One string can parse into several Candidate variations. Every variation that
            // compiles adds nodes under the same raw key.
            List<Candidate> variations = ds.ParseCandidate(candidate);
            if (variations.Count == 0)
            {
                onInvalidCandidate?.Invoke(candidate);
                continue;
            }
            parsed.Add(new CandidateItem(candidate, variations));
        }

        // Bit 1 of the flags carries respectImportant; CompileAstNodes below reads it as (flags &
        // 1).
        int compileFlags = respectImportant ? 1 : 0;
        // The variant order is fetched only when more than one candidate was parsed. With a single
        // parsed candidate, every variant mask stays empty.
        Dictionary<Variant, int>? variantOrder = parsed.Count > 1 ? ds.GetVariantOrder() : null;

        foreach (CandidateItem item in parsed)
        {
            // Tracks whether any variation produced output. If none did, the raw string is
            // reported as invalid once.
            bool hasCandidates = false;
            foreach (Candidate candidate in item.Value)
            {
                List<CompiledNode> compounds = ds.CompileAstNodes(candidate, compileFlags);
                if (compounds.Count == 0)
                    continue;
                hasCandidates = true;

                foreach (CompiledNode compiled in compounds)
                {
                    // Each variant of the candidate sets the bit assigned to it in the variant
                    // order, and variants missing from that order add nothing. Example: variants
                    // at positions 2 and 5 give a mask with bits 2 and 5 set.
                    BitSet variantOrderMask = new();
                    if (variantOrder is not null)
                    {
                        foreach (Variant variant in candidate.Variants)
                        {
                            if (variantOrder.TryGetValue(variant, out int bit))
                                variantOrderMask.Set(bit);
                        }
                    }
                    // Keyed by node reference, so the comparer in the stable sort can look up each
                    // node's data.
                    result.Sorting[compiled.Node] = new NodeSorting
                    {
                        Properties = compiled.Sort,
                        Variants = variantOrderMask,
                        Candidate = item.Key,
                    };
                    result.AstNodes.Add(compiled.Node);
                }
            }
            if (!hasCandidates)
                onInvalidCandidate?.Invoke(item.Key);
        }

        // Sort the nodes (variant order → property order → longest-first → natural candidate order).
        Dictionary<AstNode, NodeSorting> sorting = result.Sorting;
        // The sort is stable, so nodes that Compare reports as equal keep the order in which they
        // were added.
        Sorting.StableSort(
            result.AstNodes,
            (a, z) => Compare(sorting[a], sorting[z])
        );
        return result;
    }

    public static int Compare(NodeSorting a, NodeSorting z)
    {
        // Masks compare by their highest differing bit. A node using a later-ordered variant sorts
        // after one that uses only earlier variants, and a node with an empty mask comes before
        // any node with a bit set.
        int c = a.Variants.CompareTo(z.Variants);
        if (c != 0)
            return c;

        int[] aOrder = a.Properties.Order;
        int[] zOrder = z.Properties.Order;
        int aIndex = 0,
            zIndex = 0;
        // Skips the shared prefix of the two ascending property index lists.
        while (aIndex < aOrder.Length && zIndex < zOrder.Length && aOrder[aIndex] == zOrder[zIndex])
        {
            aIndex++;
            zIndex++;
        }
        bool moreLeftOnLeft = aIndex < aOrder.Length;
        bool moreLeftOnRight = zIndex < zOrder.Length;
        // When both lists still have entries, the first differing index decides and the lower
        // property index comes first. Example: [2,7] vs [2,9] returns 7 - 9 = -2.
        if (moreLeftOnLeft && moreLeftOnRight)
        {
            int diff = aOrder[aIndex] - zOrder[zIndex];
            if (diff != 0)
                return diff;
        }
        else if (moreLeftOnLeft)
        {
            // When one list is a prefix of the other, the node with more distinct properties comes
            // first, so [2,7] sorts before [2].
            return -1;
        }
        else if (moreLeftOnRight)
        {
            return 1;
        }

        // With identical property indexes, the node with more declarations comes first. Natural
        // comparison of the candidate strings then settles any remaining tie.
        int countDiff = z.Properties.Count - a.Properties.Count;
        if (countDiff != 0)
            return countDiff;
        return Tailwind.Internal.Js.NaturalCompare(a.Candidate, z.Candidate);
    }

    /// <summary>Compiles a single candidate into its AST nodes.</summary>
    public static List<CompiledNode> CompileAstNodes(
        Candidate candidate,
        DesignSystem ds,
        int flags
    )
    {
        List<CompiledNode> nodes = new();
        // Each list in compileResult is the declaration body from one matching utility, and each
        // becomes its own rule.
        List<List<AstNode>> compileResult = CompileBaseCandidate(candidate, ds);
        if (compileResult.Count == 0)
            return nodes;

        // The design system's global important setting applies only when flag bit 1 is set. A
        // candidate's own important marker applies regardless of the flags.
        bool important = ds.Important && (flags & 1) != 0;

        // The selector is a class selector built from the escaped raw string.
        string escapedCandidate = "." + Tailwind.Internal.Js.Escape(candidate.Raw);

        foreach (List<AstNode> baseNode in compileResult)
        {
            // Sort data is taken from the bare utility body, before any variant wraps it.
            PropertySort propertySort = GetPropertySort(baseNode);
            if (candidate.Important || important)
                ApplyImportant(baseNode);

            AstNode node = AstNode.Rule(escapedCandidate, baseNode);

            // Variants are applied in the order listed on the candidate, each one wrapping the
            // rule's current body.
            foreach (Variant variant in candidate.Variants)
            {
                // If any variant fails, or pushes the estimated selector size past the budget, the
                // whole candidate is discarded. This includes rules already built for earlier
                // utility results.
                if (!ApplyVariant(node, variant, ds.Variants, 0))
                    return new List<CompiledNode>();
                if (ExceedsSelectorBudget(node))
                    return new List<CompiledNode>();
            }

            nodes.Add(new CompiledNode { Node = node, Sort = propertySort });
        }

        return nodes;
    }

    /// <summary>
    /// Applies variant to a node. Arbitrary variants wrap the node directly, compound variants apply
    /// their inner variant first, and every other variant uses its registered apply function.
    /// Returns false if the variant cannot apply.
    /// </summary>
    public static bool ApplyVariant(AstNode node, Variant variant, VariantRegistry variants, int depth)
    {
        if (depth > 16)
            return false; // guard against deep / malicious variant nesting

        if (variant.Kind == VariantKind.Arbitrary)
        {
            // A relative arbitrary variant is refused when applied directly to the rule. It is
            // accepted only when reached through a compound variant, where depth is at least 1.
            if (variant.Relative && depth == 0)
                return false;

            // The rule keeps its own selector, and its body moves inside a new node built from the
            // variant selector. Example: a rule .x with declarations becomes .x containing that
            // new node, which holds the declarations.
            AstNode copy = AstNode.RuleOrAtRule(variant.Selector, node.Nodes);
            node.Nodes = new List<AstNode> { copy };
            return true;
        }

        // Compound and named variants both need a registry entry for their root. A missing entry
        // means the variant cannot apply.
        VariantEntry? entry = variants.Get(variant.Root);
        if (entry is null)
            return false;

        if (variant.Kind == VariantKind.Compound)
        {
            // The inner variant is first applied to an empty placeholder at-rule. Its output can
            // then be checked and transformed before the real body is attached.
            AstNode tempWrapper = AstNode.AtRule("@slot", "");
            if (!ApplyVariant(tempWrapper, variant.Inner!, variants, depth + 1))
                return false;
            if (ExceedsSelectorBudget(tempWrapper))
                return false;
            // A "not" compound accepts only an inner variant that yields a single node.
            if (variant.Root == "not" && tempWrapper.Nodes.Count > 1)
                return false;

            // Each node the inner variant produced must be a rule or an at-rule, and each is
            // passed to the compound's apply function.
            foreach (AstNode inner in tempWrapper.Nodes)
            {
                if (inner.Kind != AstKind.Rule && inner.Kind != AstKind.AtRule)
                    return false;
                if (!entry.ApplyFn(inner, variant))
                    return false;
            }

            List<AstNode> bodyNodes = node.Nodes;
            // Every rule or at-rule left with an empty body receives the original body nodes, all
            // sharing the same list instance. Skip stops the walk from descending into the body it
            // just attached.
            AstNode.Walk(
                tempWrapper.Nodes,
                (n, _) =>
                {
                    if (
                        (n.Kind == AstKind.Rule || n.Kind == AstKind.AtRule)
                        && n.Nodes.Count <= 0
                    )
                    {
                        n.Nodes = bodyNodes;
                        return WalkAction<AstNode>.Skip;
                    }
                    return WalkAction<AstNode>.Continue;
                }
            );
            // The node keeps its own selector; only its children are replaced by the transformed
            // wrapper contents.
            node.Nodes = tempWrapper.Nodes;
            return true;
        }

        return entry.ApplyFn(node, variant);
    }

    /// <summary>Checks the AST against the total-selector-length budget.</summary>
    internal static bool ExceedsSelectorBudget(AstNode root)
    {
        double total = 0.0;
        // A depth-first work stack. Each entry pairs a node with the resolved selector length of
        // its nearest enclosing rule.
        Stack<KeyValuePair<AstNode, double>> work = new();
        work.Push(new KeyValuePair<AstNode, double>(root, 0.0));
        const double limit = 262144.0;

        while (work.Count > 0)
        {
            KeyValuePair<AstNode, double> entry = work.Pop();
            AstNode node = entry.Key;
            double parentResolvedLength = entry.Value;

            double resolvedLength = parentResolvedLength;
            if (node.Kind == AstKind.Rule)
            {
                // A rule's length is estimated relative to its parent's and added to the running
                // total. At-rules add the length of their name and params and pass the parent
                // length through unchanged.
                resolvedLength = ResolvedSelectorLength(node.Selector!, parentResolvedLength);
                total += resolvedLength;
            }
            else if (node.Kind == AstKind.AtRule)
            {
                total += node.Name!.Length + node.Params!.Length;
            }

            // Fails as soon as either the running total or a single rule's estimate passes the
            // limit.
            if (total > limit || resolvedLength > limit)
                return true;

            if (node.HasChildren)
            {
                foreach (AstNode child in node.Nodes)
                {
                    // Only children that have children of their own are pushed, so declarations
                    // and empty nodes add nothing.
                    if (child.HasChildren)
                        work.Push(new KeyValuePair<AstNode, double>(child, resolvedLength));
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Estimates a selector's final resolved length: each `&` expands into the parent's resolved length
    /// with a little padding; a selector part without `&` adds the parent's length once.
    /// </summary>
    private static double ResolvedSelectorLength(string selector, double parentLength)
    {
        // Cost of one comma-separated part: each & costs the parent length plus 5, and a part with
        // no & costs the parent length plus 6.
        double Expansion(int ampersands, double parent) =>
            ampersands > 0 ? ampersands * (parent + 5.0) : parent + 6.0;

        // A top-level rule has no parent, so its length is just its text length.
        if (parentLength == 0.0)
            return selector.Length;

        double total = selector.Length;
        int pending = 0;
        int nestingDepth = 0;
        char quote = '\0';
        for (int i = 0; i < selector.Length; i++)
        {
            char ch = selector[i];
            // An escaped character is skipped along with its backslash, so an escaped & or comma
            // is not counted.
            if (ch == '\\')
            {
                i++;
                continue;
            }
            // Characters inside quotes are ignored until the matching quote closes.
            if (quote != '\0')
            {
                if (ch == quote)
                    quote = '\0';
                continue;
            }
            if (ch == '"' || ch == '\'')
            {
                quote = ch;
                continue;
            }
            if (ch == '(' || ch == '[')
            {
                nestingDepth++;
                continue;
            }
            // An unmatched closing bracket is not treated as nesting. It falls through to the
            // checks below, which ignore it.
            if (ch == ')' || ch == ']')
            {
                if (nestingDepth > 0)
                {
                    nestingDepth--;
                    continue;
                }
            }
            if (ch == '&')
            {
                pending++;
            }
            else if (ch == ',' && nestingDepth == 0)
            {
                // A comma outside brackets closes one part: its expansion plus 2 is added and the
                // & count restarts. Examples with parent length 10: "&:hover" gives 7 + (10 + 5) =
                // 22, and ".a, .b" gives 6 + (10 + 6 + 2) + (10 + 6) = 40.
                total += Expansion(pending, parentLength) + 2.0;
                pending = 0;
            }
        }
        return total + Expansion(pending, parentLength);
    }

    private static List<List<AstNode>> CompileBaseCandidate(Candidate candidate, DesignSystem ds)
    {
        List<List<AstNode>> rules = new();

        // An arbitrary candidate becomes a single declaration of its property and value. A
        // modifier routes the value through Colors.AsColor, and a null value produces no rules.
        if (candidate.Kind == CandidateKind.Arbitrary)
        {
            string? value = candidate.ArbitraryValue;
            if (candidate.Modifier is not null)
                value = Colors.AsColor(value, candidate.Modifier, ds.Theme);

            if (value is null)
                return rules;

            rules.Add(new List<AstNode> { AstNode.Decl(candidate.Property!, value) });
            return rules;
        }

        // Only utilities registered under the root whose kind matches the candidate (static or
        // functional) are tried. Each one that returns a body adds a separate entry.
        List<UtilityEntry> utilities = ds.Utilities.Get(candidate.Root!);
        UtilityKind expectedKind =
            candidate.Kind == CandidateKind.Static ? UtilityKind.Static : UtilityKind.Functional;

        foreach (UtilityEntry utility in utilities)
        {
            if (utility.Kind != expectedKind)
                continue;
            List<AstNode>? compiled = utility.CompileFn(candidate);
            if (compiled is not null)
                rules.Add(compiled);
        }
        return rules;
    }

    private static void ApplyImportant(List<AstNode> ast)
    {
        void Visit(List<AstNode> nodes)
        {
            foreach (AstNode node in nodes)
            {
                // At-root subtrees are left unchanged. Declarations nested in rules and at-rules
                // at any depth are marked important.
                if (node.Kind == AstKind.AtRoot)
                    continue;
                if (node.Kind == AstKind.Declaration)
                    node.Important = true;
                else if (node.Kind == AstKind.Rule || node.Kind == AstKind.AtRule)
                    Visit(node.Nodes);
            }
        }
        Visit(ast);
    }

    private static PropertySort GetPropertySort(List<AstNode> nodes)
    {
        // A sorted set keeps the indexes unique and ascending, which the prefix comparison in
        // Compare relies on.
        SortedSet<int> setOfPropertyIndexes = new();
        int count = 0;

        // Walks the body breadth-first, descending into rules and at-rules.
        Queue<AstNode> queue = new(nodes);
        bool hasSortProperty = false;

        while (queue.Count > 0)
        {
            AstNode node = queue.Dequeue();
            if (node.Kind == AstKind.Declaration)
            {
                if (node.Value is not null)
                {
                    // Every declaration with a value counts toward Count, even after a --tw-sort
                    // declaration has frozen the index set.
                    count++;
                    if (!hasSortProperty)
                    {
                        // A --tw-sort declaration whose value is a known property name adds that
                        // property's index instead of its own. It also stops any further indexes
                        // from being collected, while declarations dequeued earlier keep theirs.
                        if (node.Property == "--tw-sort")
                        {
                            int sortProperty = PropertyOrder.IndexOf(node.Value ?? "");
                            if (sortProperty != -1)
                            {
                                setOfPropertyIndexes.Add(sortProperty);
                                hasSortProperty = true;
                                continue;
                            }
                        }

                        int index = PropertyOrder.IndexOf(node.Property);
                        if (index != -1)
                            setOfPropertyIndexes.Add(index);
                    }
                }
            }
            else if (node.Kind == AstKind.Rule || node.Kind == AstKind.AtRule)
            {
                foreach (AstNode child in node.Nodes)
                    queue.Enqueue(child);
            }
        }

        // Example: declarations whose properties are at indexes 12 and 3 give Order [3, 12] and
        // Count 2.
        int[] order = new int[setOfPropertyIndexes.Count];
        setOfPropertyIndexes.CopyTo(order);
        return new PropertySort(order, count);
    }
}

/// <summary>Growable bit set used to compare variant ordering masks.</summary>
internal struct BitSet
{
    /// <summary>
    /// Word i holds bits 64*i through 64*i+63; a null array means no bits are set.
    /// </summary>
    private ulong[]? _words;

    public void Set(int index)
    {
        // Example: index 70 lands in word 1, bit 6.
        int wordIndex = index >> 6;
        if (_words is null)
        {
            _words = new ulong[wordIndex + 1];
        }
        else if (_words.Length <= wordIndex)
        {
            Array.Resize(ref _words, wordIndex + 1);
        }
        _words[wordIndex] |= 1UL << (index & 63);
    }

    public int CompareTo(BitSet other)
    {
        ulong[] a = _words ?? Array.Empty<ulong>();
        ulong[] b = other._words ?? Array.Empty<ulong>();
        // Words are compared as unsigned values, from the highest index down, so the highest bit
        // set in one mask but not the other decides; missing words count as zero. Example: masks
        // {1} and {0, 3} are the words 2 and 9, so the first mask is smaller.
        int common = Math.Max(a.Length, b.Length);
        for (int i = common - 1; i >= 0; i--)
        {
            ulong left = i < a.Length ? a[i] : 0UL;
            ulong right = i < b.Length ? b[i] : 0UL;
            if (left != right)
                return left < right ? -1 : 1;
        }
        return 0;
    }
}
