namespace JalleDor.Css.Selectors;

/// <summary>
/// Up to four precomputed 32-bit Bloom anchor hashes extracted from the ancestor side of a single complex-selector
/// chain. <see cref="Extract"/> walks the descendant and child combinator chain and orders the anchors id first,
/// then class, then tag; within each kind the earliest eligible anchor encountered while walking right-to-left comes
/// first. An empty value (<see cref="IsEmpty"/>) indicates that no ancestor digest data exists for this subject.
/// The struct is ephemeral, intended to live on the caller’s stack for the duration of one match attempt.
/// </summary>
internal readonly struct AncestorFilterHashes
{
    /// <summary>
    /// First precomputed Bloom anchor hash; zero when <see cref="IsEmpty"/> is true.
    /// </summary>
    public readonly uint H0;

    /// <summary>
    /// Second precomputed Bloom anchor hash; zero when fewer than two anchors were eligible.
    /// </summary>
    public readonly uint H1;

    /// <summary>
    /// Third precomputed Bloom anchor hash; zero when fewer than three anchors were eligible.
    /// </summary>
    public readonly uint H2;

    /// <summary>
    /// Fourth precomputed Bloom anchor hash; zero when fewer than four anchors were eligible.
    /// </summary>
    public readonly uint H3;

    /// <summary>
    /// Constructs a digest with the supplied anchor hashes. Pass zeros for slots that have no eligible anchor;
    /// the struct is treated as empty when H0 is zero.
    /// </summary>
    public AncestorFilterHashes(uint h0, uint h1, uint h2, uint h3)
    {
        // Build fills the slots left to right, so a zero slot is followed only by zero slots.
        // Count and MayContainAll both stop at the first zero. Zero is never a real hash because
        // Finalize maps it to one.
        H0 = h0;
        H1 = h1;
        H2 = h2;
        H3 = h3;
    }

    /// <summary>
    /// True when no ancestor-side anchor hash was extracted (H0 = 0).
    /// </summary>
    public bool IsEmpty
    {
        get { return H0 == 0; }
    }

    /// <summary>
    /// Number of populated slots (0 through 4). Useful for tests and telemetry diagnostics.
    /// </summary>
    public int Count
    {
        get
        {
            if (H0 == 0)
            {
                return 0;
            }

            if (H1 == 0)
            {
                return 1;
            }

            if (H2 == 0)
            {
                return 2;
            }

            if (H3 == 0)
            {
                return 3;
            }

            return 4;
        }
    }

    /// <summary>
    /// Walks the combinator chain of the supplied selector (right-to-left compounds) to collect up to four
    /// ancestor-side anchors. Only compounds reached through a descendant or child combinator contribute; ids come
    /// before classes and classes before tags. Single-selector <c>matches</c>/<c>where</c> arguments and single-selector
    /// nesting parents are expanded recursively within a bounded depth and expansion budget. Selectors carrying a
    /// <c>::part</c> pseudo-element yield an empty digest.
    /// </summary>
    public static AncestorFilterHashes Extract(ComplexSelector selector)
    {
        // A ::part subject yields the default value, whose zero H0 makes MayContainAll admit the
        // entry without probing.
        if (selector.PseudoElement != null && selector.PseudoElement.PseudoElement == PseudoElementKind.Part)
        {
            return default;
        }

        // The budget is shared across the whole recursion: at most 32 argument or parent
        // expansions per selector, each no deeper than 8 levels.
        HashCollector collector = default;
        int logicalBudget = 32;
        CollectFromComplex(selector, alreadyOnAncestor: false, depth: 0, ref logicalBudget, ref collector);
        return collector.Build();
    }

    private static void CollectFromComplex(
        ComplexSelector selector,
        bool alreadyOnAncestor,
        int depth,
        ref int budget,
        ref HashCollector collector)
    {
        // With four ids held, Build would emit only ids, so nothing gathered later could change
        // the result.
        if (collector.IsFull)
        {
            return;
        }

        IReadOnlyList<CompoundSelector> compounds = selector.Compounds;
        IReadOnlyList<Combinator> combinators = selector.Combinators;
        // An empty compound list gives lastIndex -1 and the loop does not run.
        int lastIndex = compounds.Count - 1;

        for (int i = lastIndex; i >= 0; i--)
        {
            CompoundSelector compound = compounds[i];

            // A ::part compound ends the walk, and anchors already gathered from compounds to its
            // right are kept.
            if (compound.PseudoElement != null && compound.PseudoElement.PseudoElement == PseudoElementKind.Part)
            {
                return;
            }

            // A compound on the left of a descendant or child combinator lies on the ancestor side, so its simple
            // selectors are eligible for the Bloom anchor digest. The subject compound (i == lastIndex) inherits
            // alreadyOnAncestor, which is set when expanding an argument of an ancestor-side compound.
            bool deep;
            if (i != lastIndex)
            {
                // combinators[i] is read as the combinator to the right of compound i. Any other
                // combinator leaves this compound off the ancestor side, but compounds further
                // left are judged by their own combinator.
                Combinator comb = combinators[i];
                deep = (comb == Combinator.Descendant || comb == Combinator.Child);
            }
            else
            {
                deep = alreadyOnAncestor;
            }

            IReadOnlyList<SimpleSelector> simples = compound.Selectors;
            for (int j = 0; j < simples.Count; j++)
            {
                SimpleSelector simple = simples[j];
                // Compounds off the ancestor side contribute no id, class or tag, because those
                // describe the element being matched or a sibling rather than an ancestor.
                IdSelector? idSel = simple as IdSelector;
                if (idSel != null)
                {
                    if (!deep)
                    {
                        continue;
                    }

                    string? id = idSel.Id;
                    if (id != null && id.Length > 0)
                    {
                        collector.AddId(AncestorBloomFilter.HashId(idSel.Id));
                    }

                    continue;
                }

                ClassSelector? classSel = simple as ClassSelector;
                if (classSel != null)
                {
                    if (!deep)
                    {
                        continue;
                    }

                    string? name = classSel.Name;
                    if (name != null && name.Length > 0)
                    {
                        collector.AddClass(AncestorBloomFilter.HashClass(classSel.Name));
                    }

                    continue;
                }

                TypeSelector? typeSel = simple as TypeSelector;
                if (typeSel != null)
                {
                    if (!deep)
                    {
                        continue;
                    }

                    string? name = typeSel.Name;
                    if (name != null && name.Length > 0)
                    {
                        collector.AddTag(AncestorBloomFilter.HashTag(typeSel.Name));
                    }

                    continue;
                }

                LogicalSelector? logical = simple as LogicalSelector;
                if (logical != null)
                {
                    LogicalKind logicalKind = logical.LogicalKind;
                    if (logicalKind == LogicalKind.Is ||
                        logicalKind == LogicalKind.Where)
                    {
                        SelectorList? arguments = logical.Arguments;
                        if (arguments != null)
                        {
                            IReadOnlyList<ComplexSelector>? innerSelectors = arguments.Selectors;
                            // Only single-argument lists are expanded, because with several
                            // alternatives no single anchor is required by every match.
                            if (innerSelectors != null && innerSelectors.Count == 1)
                            {
                                if (depth < 8 && budget > 0)
                                {
                                    ComplexSelector inner = arguments.Selectors[0];
                                    // Arguments carrying a pseudo-element are not expanded.
                                    if (inner.PseudoElement == null)
                                    {
                                        budget--;
                                        // Passing deep lets the inner subject inherit this
                                        // compound's side, since an argument describes the same
                                        // element as the compound holding it.
                                        CollectFromComplex(inner, deep, depth + 1, ref budget, ref collector);
                                    }
                                }
                            }
                        }
                    }

                    continue;
                }

                NestingSelector? nesting = simple as NestingSelector;
                if (nesting != null)
                {
                    SelectorList? parent = nesting.Parent;
                    // The same single-entry rule applies to nesting parents; a list of several
                    // parents offers no anchor common to all.
                    if (parent != null && parent.Count == 1)
                    {
                        if (depth < 8 && budget > 0)
                        {
                            ComplexSelector inner = parent[0];
                            if (inner.PseudoElement == null)
                            {
                                budget--;
                                CollectFromComplex(inner, deep, depth + 1, ref budget, ref collector);
                            }
                        }
                    }

                    continue;
                }

                // Wildcard, attribute, pseudo-class, structural, and unrecognised types contribute no digest entries.
            }

            if (collector.IsFull)
            {
                return;
            }
        }
    }

    /// <summary>
    /// Collects up to four distinct hashes per anchor kind and merges them in id, class, tag order into the digest.
    /// </summary>
    private ref struct HashCollector
    {
        private uint _id0;
        private uint _id1;
        private uint _id2;
        private uint _id3;
        private int _idCount;

        private uint _cls0;
        private uint _cls1;
        private uint _cls2;
        private uint _cls3;
        private int _clsCount;

        private uint _tag0;
        private uint _tag1;
        private uint _tag2;
        private uint _tag3;
        private int _tagCount;

        public bool IsFull
        {
            get { return _idCount >= 4; }
        }

        public void AddId(uint h)
        {
            Add(ref _id0, ref _id1, ref _id2, ref _id3, ref _idCount, h);
        }

        public void AddClass(uint h)
        {
            Add(ref _cls0, ref _cls1, ref _cls2, ref _cls3, ref _clsCount, h);
        }

        public void AddTag(uint h)
        {
            Add(ref _tag0, ref _tag1, ref _tag2, ref _tag3, ref _tagCount, h);
        }

        private static void Add(
            ref uint s0,
            ref uint s1,
            ref uint s2,
            ref uint s3,
            ref int count,
            uint h)
        {
            // Beyond four distinct hashes of one kind, later ones, which lie further left in the
            // selector, are dropped.
            if (count >= 4)
            {
                return;
            }

            // Dedup on insert: keep the earliest occurrence so right-to-left order stays deterministic across ties.
            if (count > 0 && s0 == h)
            {
                return;
            }
            if (count > 1 && s1 == h)
            {
                return;
            }
            if (count > 2 && s2 == h)
            {
                return;
            }

            // count is at most 3 here, so only s0..s2 could hold values and the three checks above
            // covered every stored hash.
            int n = count;
            ++count;
            switch (n)
            {
                case 0:
                    s0 = h;
                    break;
                case 1:
                    s1 = h;
                    break;
                case 2:
                    s2 = h;
                    break;
                default:
                    s3 = h;
                    break;
            }
        }

        public AncestorFilterHashes Build()
        {
            // Stable merge in priority order id, class, tag. Within each tier the insertion order (already right-to-left)
            // is preserved.
            uint r0 = 0;
            uint r1 = 0;
            uint r2 = 0;
            uint r3 = 0;
            int n = 0;

            // Example: 1 id, 2 classes and 3 tags give id, class, class, tag. The other two tags
            // are dropped.
            Append(ref r0, ref r1, ref r2, ref r3, ref n, _id0, _id1, _id2, _id3, _idCount);
            Append(ref r0, ref r1, ref r2, ref r3, ref n, _cls0, _cls1, _cls2, _cls3, _clsCount);
            Append(ref r0, ref r1, ref r2, ref r3, ref n, _tag0, _tag1, _tag2, _tag3, _tagCount);

            return new AncestorFilterHashes(r0, r1, r2, r3);
        }

        private static void Append(
            ref uint r0,
            ref uint r1,
            ref uint r2,
            ref uint r3,
            ref int n,
            uint s0,
            uint s1,
            uint s2,
            uint s3,
            int count)
        {
            // Stops once all four output slots are taken, so later tiers then add nothing.
            for (int i = 0; i < count && n < 4; ++i)
            {
                uint h;
                switch (i)
                {
                    case 0:
                        h = s0;
                        break;
                    case 1:
                        h = s1;
                        break;
                    case 2:
                        h = s2;
                        break;
                    default:
                        h = s3;
                        break;
                }

                // A hash already placed by an earlier tier is not repeated, so anchors of
                // different kinds that hash alike take one slot.
                if (n > 0 && r0 == h)
                {
                    continue;
                }
                if (n > 1 && r1 == h)
                {
                    continue;
                }
                if (n > 2 && r2 == h)
                {
                    continue;
                }

                int slot = n;
                ++n;
                switch (slot)
                {
                    case 0:
                        r0 = h;
                        break;
                    case 1:
                        r1 = h;
                        break;
                    case 2:
                        r2 = h;
                        break;
                    default:
                        r3 = h;
                        break;
                }
            }
        }
    }
}
