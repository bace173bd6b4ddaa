/*
 * Holds one compiled stylesheet and the growing list of candidates seen so far, and turns them
 * into CSS either as a whole stylesheet or as increments. Build compiles every accumulated
 * candidate into the stylesheet's utilities node and prints the optimized tree. RecordEmitted then
 * notes which @property rules, keyframes and theme variables that output contained. AddCandidates
 * relies on those records to return only rules, keyframes and theme variables not produced before,
 * so a Build beforehand sets its baseline. Each public method that compiles or validates takes the
 * same lock and trims the design system caches first.
 */
using JalleDor.Tailwind.Ast;
using JalleDor.Tailwind.Candidates;
using JalleDor.Tailwind.Compilation;
using JalleDor.Tailwind.Internal;
using JalleDor.Tailwind.Theming;

namespace JalleDor.Tailwind;

/// <summary>Stateful Tailwind build context.</summary>
public sealed class TailwindCompiler
{
    private readonly CompiledStylesheet _sheet;
    private readonly TailwindOptions _options;
    /// <summary>
    /// Guards the candidate and emitted-state fields and the shared design system; exposed
    /// internally as SyncRoot.
    /// </summary>
    private readonly object _gate = new object();
    /// <summary>
    /// Accumulated candidates in first-seen order, paired with an ordinal set for duplicate checks;
    /// AddCandidate keeps both in step.
    /// </summary>
    private readonly List<string> _candidates = new List<string>();
    private readonly HashSet<string> _candidateSet = new HashSet<string>(StringComparer.Ordinal);
    private readonly HashSet<string> _emittedProperties = new HashSet<string>(StringComparer.Ordinal);
    private readonly HashSet<string> _emittedThemeVariables = new HashSet<string>(StringComparer.Ordinal);
    private readonly HashSet<string> _emittedKeyframes = new HashSet<string>(StringComparer.Ordinal);

    private TailwindCompiler(CompiledStylesheet sheet, TailwindOptions options)
    {
        this._sheet = sheet;
        this._options = options;
        // Candidates found inline in the stylesheet are seeded first, so they lead the candidate
        // order.
        foreach (var candidate in sheet.InlineCandidates)
        {
            this.AddCandidate(candidate);
        }

        this.Introspection = new TailwindIntrospection(this, sheet.DesignSystem);
    }

    /// <summary>Gets design-system introspection accessors.</summary>
    public TailwindIntrospection Introspection { get; }

    internal object SyncRoot => this._gate;

    /// <summary>Creates a compiler build context from CSS source.</summary>
    public static TailwindCompiler Create(string css, TailwindOptions? options = null)
    {
        if (css == null)
        {
            throw new ArgumentNullException(nameof(css));
        }

        if (options == null)
        {
            // The options instance is kept and read again on every print for Minify and
            // ThemeRootSelector, so later changes to it affect subsequent output.
            options = new TailwindOptions();
        }

        return new TailwindCompiler(StylesheetCompiler.Compile(css, options), options);
    }

    /// <summary>Creates a compiler that imports the default tailwindcss stylesheet.</summary>
    public static TailwindCompiler CreateDefault(TailwindOptions? options = null)
    {
        return TailwindCompiler.Create("@import \"tailwindcss\";", options);
    }

    /// <summary>Gets stylesheet @source declarations found in the build context.</summary>
    public IReadOnlyList<TailwindSource> Sources => this._sheet.Sources;

    internal DesignSystem Design => this._sheet.DesignSystem;
    internal string? UtilitiesParams => this._sheet.UtilitiesNode?.Params;

    /// <summary>Gets a snapshot of discovered and recognized candidates.</summary>
    public IReadOnlyList<string> Candidates
    {
        get
        {
            lock (this._gate)
            {
                // Returns a copy taken under the lock, so the caller's list never changes while it
                // is enumerated.
                return this._candidates.ToArray();
            }
        }
    }

    /// <summary>Adds the candidates and builds the full stylesheet.</summary>
    public string Build(IEnumerable<string> candidates)
    {
        if (candidates == null)
        {
            throw new ArgumentNullException(nameof(candidates));
        }

        lock (this._gate)
        {
            this._sheet.DesignSystem.TrimCaches();
            foreach (var candidate in candidates)
            {
                this.AddCandidate(candidate);
            }

            var ds = this._sheet.DesignSystem;
            // All accumulated candidates are recompiled, not only new ones; any candidate reported
            // through the callback goes into InvalidCandidates, which later calls consult to skip
            // it.
            var compiled = CandidateCompiler.CompileCandidates(this._candidates, ds, delegate (string c) { ds.InvalidCandidates.Add(c); }, true);
            if (this._sheet.UtilitiesNode != null)
            {
                // The generated rules replace the utilities node's children, so the stored tree
                // reflects the latest full candidate set.
                this._sheet.UtilitiesNode.Nodes = compiled.AstNodes;
            }

            var optimized = Optimizer.Optimize(this._sheet.Ast, ds, Polyfills.None);
            // Recording what this output contained sets the baseline AddCandidates compares
            // against.
            this.RecordEmitted(optimized);
            return CssPrinter.Print(optimized, this._options.Minify);
        }
    }

    /// <summary>Adds additional candidates and returns only their newly generated CSS.</summary>
    public TailwindDelta AddCandidates(IEnumerable<string> candidates)
    {
        if (candidates == null)
        {
            throw new ArgumentNullException(nameof(candidates));
        }

        lock (this._gate)
        {
            var ds = this._sheet.DesignSystem;
            ds.TrimCaches();
            var added = new List<string>();
            foreach (var candidate in candidates)
            {
                // Known or already rejected candidates are skipped, so passing the same list twice
                // adds nothing.
                if (!this._candidateSet.Contains(candidate) && !ds.InvalidCandidates.Contains(candidate))
                {
                    // Theme variable candidates only mark the variable as used.
                    if (candidate.Length > 1 && candidate[0] == '-' && candidate[1] == '-')
                    {
                        ds.Theme.MarkUsedVariable(candidate);
                        continue;
                    }

                    // A candidate is accepted if any parsed form compiles to at least one node;
                    // otherwise it is remembered as invalid and later calls skip it without
                    // parsing.
                    var parsed = ds.ParseCandidate(candidate);
                    var compilable = false;
                    foreach (var c in parsed)
                    {
                        if (ds.CompileAstNodes(c, 1).Count > 0)
                        {
                            compilable = true;
                            break;
                        }
                    }

                    if (!compilable)
                    {
                        ds.InvalidCandidates.Add(candidate);
                        continue;
                    }

                    this.AddCandidate(candidate);
                    added.Add(candidate);
                }
            }

            if (added.Count == 0)
            {
                // No new utilities; newly used theme variables may still need declarations
                var tv = this.CollectNewThemeVariables(ds);
                return new TailwindDelta(Array.Empty<TailwindGeneratedRule>(), tv, "");
            }

            var addedSet = new HashSet<string>(added, StringComparer.Ordinal);
            // Compiling the full set yields nodes in their overall sort order; Sorting maps each
            // node back to its candidate, and i becomes that rule's position in the sorted output.
            var compiled = CandidateCompiler.CompileCandidates(this._candidates, ds, null, true);
            var rules = new List<TailwindGeneratedRule>();
            var keyframeRules = new List<AstNode>();
            var animationNames = new HashSet<string>(StringComparer.Ordinal);
            for (var i = 0; i < compiled.AstNodes.Count; i++)
            {
                var node = compiled.AstNodes[i];
                var owner = compiled.Sorting[node].Candidate!;
                if (!addedSet.Contains(owner))
                {
                    continue;
                }

                var singleNode = new List<AstNode> { node };
                // Each new node is optimized alone so its CSS can be printed separately for its
                // owning candidate.
                var optimized = Optimizer.Optimize(singleNode, ds, Polyfills.None);
                var ruleNodes = new List<AstNode>();
                AstNode.Walk(optimized, (n, _) =>
                {
                    // Animation usage scan
                    if (n.Kind == AstKind.Declaration && n.Property == "animation" && n.Value != null)
                    {
                        // Every token of an animation value is collected, so keyframes named
                        // there, such as spin in spin 1s linear infinite, can be emitted below.
                        foreach (var item in n.Value.Split(KeyframeSeparators, StringSplitOptions.RemoveEmptyEntries))
                        {
                            animationNames.Add(item);
                        }
                    }

                    return WalkAction<AstNode>.Continue;
                });
                foreach (var piece in optimized)
                {
                    // @property at-rules are moved out of the rule text into the shared extra CSS,
                    // once per name; a name already output is dropped.
                    if (piece.Kind == AstKind.AtRule && piece.Name == "@property")
                    {
                        if (this._emittedProperties.Add(piece.Params!))
                        {
                            keyframeRules.Add(piece);
                        }

                        continue;
                    }

                    ruleNodes.Add(piece);
                }

                rules.Add(new TailwindGeneratedRule(owner, CssPrinter.Print(ruleNodes, this._options.Minify), i));
            }

            var themeCss = this.CollectNewThemeVariables(ds);

            // Each keyframes block is emitted once, when named in a new animation value or in a
            // used --animate- theme variable.
            foreach (var kf in ds.Theme.GetKeyframes())
            {
                if (!this._emittedKeyframes.Contains(kf.Params!))
                {
                    if (animationNames.Contains(kf.Params!) ||
                        this.IsKeyframesUsed(kf.Params!, ds))
                    {
                        this._emittedKeyframes.Add(kf.Params!);
                        keyframeRules.Add(kf);
                    }
                }
            }

            // Property and keyframe at-rules are printed together as the delta's third part, or an
            // empty string when there are none.
            return new TailwindDelta(rules, themeCss, keyframeRules.Count == 0 ? "" : CssPrinter.Print(keyframeRules, this._options.Minify));
        }
    }

    /// <summary>Generates CSS for a single candidate.</summary>
    public string CandidateToCss(string candidate)
    {
        lock (this._gate)
        {
            this._sheet.DesignSystem.TrimCaches();
            // The result is produced without adding the candidate to the accumulated list, so
            // later builds are unaffected.
            return this._sheet.DesignSystem.CandidatesToCss(new[] { candidate }, this._options.Minify)[0];
        }
    }

    /// <summary>Generates CSS for multiple candidates.</summary>
    public IReadOnlyList<string> CandidatesToCss(IReadOnlyList<string> candidates)
    {
        if (candidates == null)
        {
            throw new ArgumentNullException(nameof(candidates));
        }

        lock (this._gate)
        {
            this._sheet.DesignSystem.TrimCaches();
            return this._sheet.DesignSystem.CandidatesToCss(candidates, this._options.Minify);
        }
    }

    /// <summary>Checks whether a candidate compiles to CSS.</summary>
    public bool IsValidCandidate(string candidate)
    {
        if (candidate == null)
        {
            throw new ArgumentNullException(nameof(candidate));
        }

        lock (this._gate)
        {
            var ds = this._sheet.DesignSystem;
            ds.TrimCaches();
            // Known-invalid candidates fail fast; a new failure here is not recorded in
            // InvalidCandidates, unlike in AddCandidates.
            if (ds.InvalidCandidates.Contains(candidate))
            {
                return false;
            }

            foreach (var parsed in ds.ParseCandidate(candidate))
            {
                if (ds.CompileAstNodes(parsed, 1).Count > 0)
                {
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>
    /// Order matters: rejected candidates are skipped first, then a -- candidate only marks its
    /// theme variable as used and never enters the list, then empty or over-length strings are
    /// dropped before the ordinal set deduplicates.
    /// </summary>
    private void AddCandidate(string candidate)
    {
        var ds = this._sheet.DesignSystem;
        if (ds.InvalidCandidates.Contains(candidate))
        {
            return;
        }

        if (candidate.Length > 1 && candidate[0] == '-' && candidate[1] == '-')
        {
            // Theme variable candidate
            ds.Theme.MarkUsedVariable(candidate);
            return;
        }

        // Empty or overly long candidates are ignored.
        if (candidate.Length == 0 || candidate.Length > CandidateScanner.MaxCandidateLength)
        {
            return;
        }

        if (this._candidateSet.Add(candidate))
        {
            this._candidates.Add(candidate);
        }
    }

    private void RecordEmitted(List<AstNode> optimized)
    {
        AstNode.Walk(optimized, (n, _) =>
        {
            if (n.Kind == AstKind.AtRule && n.Name == "@property")
            {
                this._emittedProperties.Add(n.Params!);
            }

            if (n.Kind == AstKind.AtRule && n.Name == "@keyframes")
            {
                this._emittedKeyframes.Add(n.Params!);
            }

            return WalkAction<AstNode>.Continue;
        });
        // Theme entries marked Static or Used and not Reference count as already output, so
        // CollectNewThemeVariables will not repeat them.
        foreach (var entry in this._sheet.DesignSystem.Theme.Entries())
        {
            if ((entry.Options & (ThemeOptions.Static | ThemeOptions.Used)) != 0
                && (entry.Options & ThemeOptions.Reference) == 0)
            {
                this._emittedThemeVariables.Add(entry.Key);
            }
        }
    }

    /// <summary>
    /// True when any used --animate- theme value, split on spaces and commas, has a token equal to
    /// the name; for example spin 1s linear infinite matches spin.
    /// </summary>
    private bool IsKeyframesUsed(string name, DesignSystem ds)
    {
        foreach (var entry in ds.Theme.Entries())
        {
            if ((entry.Options & ThemeOptions.Used) != 0 && entry.Key.StartsWith("--animate-", StringComparison.Ordinal))
            {
                foreach (var item in entry.Value.Split(' ', ','))
                {
                    if (item == name)
                    {
                        return true;
                    }
                }
            }
        }

        return false;
    }

    // Used theme variables not yet emitted, plus the variables they reference,
    // printed as a single rule under the configured theme root selector
    private string CollectNewThemeVariables(DesignSystem ds)
    {
        var theme = ds.Theme;
        // Breadth-first walk: start from used, non-reference variables not yet emitted, then
        // follow the variable names found in each value.
        var queue = new Queue<ThemeEntry>();
        foreach (var entry in theme.Entries())
        {
            if ((entry.Options & ThemeOptions.Used) != 0
                && (entry.Options & ThemeOptions.Reference) == 0
                && !this._emittedThemeVariables.Contains(entry.Key))
            {
                queue.Enqueue(entry);
            }
        }

        var declarations = new List<AstNode>();
        while (queue.Count > 0)
        {
            var entry = queue.Dequeue();
            // An entry can be queued twice when two values reference it; Add fails for the second
            // copy, which is skipped, and this also stops reference cycles.
            if (!this._emittedThemeVariables.Add(entry.Key))
            {
                continue;
            }

            // Declarations use the prefixed, escaped key, while referenced names are unescaped
            // before lookup so they match theme keys.
            declarations.Add(AstNode.Decl(Js.Escape(theme.PrefixKey(entry.Key)), entry.Value));
            foreach (var name in VariableNames.Extract(entry.Value))
            {
                var referenced = theme.GetEntry(Js.Unescape(name));
                if (referenced != null
                    && (referenced.Options & ThemeOptions.Reference) == 0
                    && !this._emittedThemeVariables.Contains(referenced.Key))
                {
                    queue.Enqueue(referenced);
                }
            }
        }

        if (declarations.Count == 0)
        {
            return "";
        }

        // All new declarations go into one rule under ThemeRootSelector, which defaults to :root,
        // :host.
        var root = new List<AstNode> { AstNode.Rule(this._options.ThemeRootSelector, declarations) };
        return CssPrinter.Print(root, this._options.Minify);
    }

    /// <summary>
    /// Whitespace and comma split an animation value, including comma-separated lists of
    /// animations, into tokens compared against keyframes names.
    /// </summary>
    private static readonly char[] KeyframeSeparators = new[] { ' ', '\t', '\n', '\r', '\f', ',' };
}
