using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace JalleDor.Tailwind.Runtime;

// Layout of Css: base css, then one `@layer utilities { }` holding the rules
// in compile order, then theme blocks, then global rules.
public sealed class TailwindRuntime
{
    private const string UtilitiesHead = "@layer utilities {\n";
    /// <summary>
    /// Also used to close theme blocks.
    /// </summary>
    private const string UtilitiesTail = "}\n";

    private readonly TailwindCompiler _compiler;
    private readonly string _baseCss;
    private readonly List<TailwindGeneratedRule> _rules = [];
    private readonly List<string> _themeBlocks = [];
    private readonly List<string> _globalBlocks = [];
    private readonly HashSet<string> _invalidSet = new(StringComparer.Ordinal);
    private readonly List<string> _invalid = [];
    // Candidates scanned away, with their generated rules: re-adding the same
    // candidate swaps these back in and skips the recompile.
    private readonly Dictionary<string, List<TailwindGeneratedRule>> _removed = new(StringComparer.Ordinal);
    private readonly object _gate = new();

    // Text recomposition cursors. The buffer always mirrors the "Layout" above
    // in full — Recompose is the from-scratch oracle — but each change splices
    // at these offsets instead of reassembling (and reallocating) it.
    private readonly StringBuilder _text = new();
    private readonly List<int> _ruleOffsets = []; // Css offset of _rules[i]
    private int _utilitiesStart = -1; // inside the @layer utilities block; -1 = no block yet
    private int _utilitiesEnd = -1; // one past the last rule Css
    private int _themeStart;
    private int _globalsStart;
    // Lowest Css offset mutated by the in-flight change (int.MaxValue = none
    // yet); Changed handlers read it through LastChangeOffset.
    private int _dirtyFrom = int.MaxValue;
    private int _lastChangedFrom;

    // Global switch: while false, AddCandidates, TryAddCandidates and
    // RemoveCandidates are no-ops.
    private static volatile bool s_enabled;

    private string _css;

    // baselineCandidates are folded in once, up front, without firing Changed.
    public TailwindRuntime(string entryCss, IEnumerable<string>? baselineCandidates = null, TailwindOptions? options = null)
    {
        if (entryCss == null)
        {
            throw new ArgumentNullException(nameof(entryCss));
        }

        // The base css is the build with no candidates. BuildText must run before Apply, since
        // Apply splices at the offsets BuildText sets.
        _compiler = TailwindCompiler.Create(entryCss, options);
        _baseCss = _compiler.Build([]);
        BuildText();

        if (baselineCandidates != null)
        {
            var initial = new List<string>();

            foreach (string candidate in baselineCandidates)
            {
                if (!string.IsNullOrEmpty(candidate))
                {
                    initial.Add(candidate);
                }
            }

            if (initial.Count > 0)
            {
                // Applied even while Enabled is false, and no event fires: no subscriber exists
                // yet.
                Apply(_compiler.AddCandidates(initial));
            }
        }

        // Published once, after the baseline, so Css never shows a half-applied baseline.
        _css = _text.ToString();
    }

    public static bool Enabled
    {
        get => s_enabled;
        set => s_enabled = value;
    }

    /// <summary>
    /// _css is replaced as a whole string inside the lock, so readers outside it never see a partly
    /// spliced buffer.
    /// </summary>
    public string Css => Volatile.Read(ref _css);

    public IReadOnlyList<string> InvalidCandidates
    {
        get
        {
            lock (_gate)
            {
                // Returns a snapshot copy, so callers can enumerate it while other threads add
                // candidates.
                return _invalid.ToArray();
            }
        }
    }

    public event Action<TailwindRuntime, string>? InvalidCandidate;

    // Fired after the generated css changes.
    public event Action<TailwindRuntime>? Changed;

    // Fired alongside Changed, with the Css offset of the region the change
    // touched (0 when unknown).
    public event Action<TailwindRuntime, int>? ChangedFrom;

    // Css offset of the region the most recent change touched (0 when
    // unknown). Volatile read.
    public int LastChangeOffset => Volatile.Read(ref _lastChangedFrom);

    // Invokes apply with the current generated css, then again after each future change.
    // Dispose the returned value to unbind.
    public IDisposable Bind(Action<string> apply)
    {
        if (apply == null)
        {
            throw new ArgumentNullException(nameof(apply));
        }

        void handler(TailwindRuntime runtime) => apply(runtime.Css);

        // Subscribed before the initial apply, so a change between the two calls is still
        // delivered, possibly as a second call with the same css.
        Changed += handler;
        apply(Css);
        return new Unbind(this, handler);
    }

    // Like Bind, but hands the apply callback the Css offset (utilities region
    // start) perturbed by the change. (css, 0) on invocation with the current css.
    public IDisposable BindIncremental(Action<string, int> apply)
    {
        if (apply == null)
        {
            throw new ArgumentNullException(nameof(apply));
        }

        void handler(TailwindRuntime runtime) => apply(runtime.Css, runtime.LastChangeOffset);

        // Same ordering as Bind. The initial call passes 0, meaning the whole text is new.
        Changed += handler;
        apply(Css, 0);
        return new Unbind(this, handler);
    }

    public bool AddCandidates(IEnumerable<string> candidates) => AddCandidates(candidates, report: true);

    // Like AddCandidates, but a candidate that is not a valid utility is
    // dropped silently: InvalidCandidate does not fire and it is not
    // remembered.
    public bool TryAddCandidates(IEnumerable<string> candidates) => AddCandidates(candidates, report: false);

    // Scans candidates away again: their generated rules stop contributing
    // css, so Css recomposes as if they had never been added. The rules are
    // parked rather than discarded, so re-adding the candidate resolves from
    // the cache with no recompile. Returns whether any css changed; fires
    // Changed like AddCandidates.
    public bool RemoveCandidates(IEnumerable<string> candidates)
    {
        if (candidates == null)
        {
            throw new ArgumentNullException(nameof(candidates));
        }

        if (!s_enabled)
        {
            return false;
        }

        bool changed = false;
        int changedFrom = 0;

        lock (_gate)
        {
            // Each call records only its own lowest splice offset.
            _dirtyFrom = int.MaxValue;
            var unique = new HashSet<string>(StringComparer.Ordinal);

            foreach (string candidate in candidates)
            {
                // A candidate already parked has only stubs left, so removing it again changes
                // nothing.
                if (string.IsNullOrEmpty(candidate) || !unique.Add(candidate) || _removed.ContainsKey(candidate))
                {
                    continue;
                }

                // Matched by exact candidate string, never recompiled. Only
                // live rules: a deactivated rule left by an earlier removal
                // stays put.
                var indices = new List<int>();

                for (int i = 0; i < _rules.Count; i++)
                {
                    if (_rules[i].Css.Length > 0 && string.Equals(_rules[i].Candidate, candidate, StringComparison.Ordinal))
                    {
                        indices.Add(i);
                    }
                }

                if (indices.Count == 0)
                {
                    continue;
                }

                // Copied before deactivation, because DeactivateRuleAt replaces each entry with a
                // stub.
                var rules = new List<TailwindGeneratedRule>(indices.Count);

                foreach (int i in indices)
                {
                    rules.Add(_rules[i]);
                }

                // Descending, so each deactivation hits valid offsets.
                for (int i = indices.Count - 1; i >= 0; i--)
                {
                    DeactivateRuleAt(indices[i]);
                }

                _removed[candidate] = rules;
                changed = true;
            }

            if (changed)
            {
                changedFrom = _dirtyFrom == int.MaxValue ? 0 : _dirtyFrom;
                Volatile.Write(ref _lastChangedFrom, changedFrom);
                Volatile.Write(ref _css, _text.ToString());
            }
        }

        if (changed)
        {
            Changed?.Invoke(this);
            ChangedFrom?.Invoke(this, changedFrom);
        }

        return changed;
    }

    /// <summary>
    /// Events fire after the lock is released, so handlers may call back into the runtime.
    /// InvalidCandidate fires before Changed, and a call that only reports invalid candidates
    /// returns false.
    /// </summary>
    private bool AddCandidates(IEnumerable<string> candidates, bool report)
    {
        if (candidates == null)
        {
            throw new ArgumentNullException(nameof(candidates));
        }

        if (!s_enabled)
        {
            return false;
        }

        bool changed = false;
        int changedFrom = 0;
        List<string>? reported = null;

        lock (_gate)
        {
            // Reset for each call, so LastChangeOffset reflects only this call's splices.
            _dirtyFrom = int.MaxValue;
            // Candidates parked in _removed need no compile; the rest go to
            // the compiler.
            var newCandidates = new List<string>();
            var unique = new HashSet<string>(StringComparer.Ordinal);

            foreach (string candidate in candidates)
            {
                if (string.IsNullOrEmpty(candidate) || !unique.Add(candidate))
                {
                    continue;
                }

                // Arbitrary css declarations (`--foo:bar`) are not utilities:
                // no validity check, no memo, and never reported invalid.
                if (candidate.Length > 1 && candidate[0] == '-' && candidate[1] == '-')
                {
                    newCandidates.Add(candidate);
                    continue;
                }

                if (_invalidSet.Contains(candidate))
                {
                    continue;
                }

                // Invalid candidates are remembered and reported once, when
                // reporting is on.
                if (!_compiler.IsValidCandidate(candidate))
                {
                    // With report false, nothing is memoized, so the same invalid candidate is
                    // validated again on every later call.
                    if (report)
                    {
                        _invalidSet.Add(candidate);
                        _invalid.Add(candidate);
                        (reported ?? (reported = [])).Add(candidate);
                    }

                    continue;
                }

                newCandidates.Add(candidate);
            }

            if (newCandidates.Count > 0)
            {
                bool resurrected = false;
                var unsplit = new List<string>(newCandidates.Count);

                foreach (string candidate in newCandidates)
                {
                    // A parked candidate is restored from its stubs and never sent to the
                    // compiler.
                    if (!_removed.TryGetValue(candidate, out List<TailwindGeneratedRule>? cached))
                    {
                        unsplit.Add(candidate);
                        continue;
                    }

                    _removed.Remove(candidate);
                    RestoreCandidate(candidate, cached);
                    resurrected = true;
                }

                if (unsplit.Count > 0)
                {
                    TailwindDelta delta = _compiler.AddCandidates(unsplit);

                    // An empty delta leaves Css unchanged.
                    if (!delta.IsEmpty)
                    {
                        Apply(delta);
                        resurrected = true;
                    }
                }

                if (resurrected)
                {
                    // Offset 0 stands for "no splice recorded", matching the documented "0 when
                    // unknown".
                    changedFrom = _dirtyFrom == int.MaxValue ? 0 : _dirtyFrom;
                    Volatile.Write(ref _lastChangedFrom, changedFrom);
                    Volatile.Write(ref _css, _text.ToString());
                    changed = true;
                }
            }
        }

        if (reported != null)
        {
            foreach (string candidate in reported)
            {
                InvalidCandidate?.Invoke(this, candidate);
            }
        }

        if (changed)
        {
            Changed?.Invoke(this);
            ChangedFrom?.Invoke(this, changedFrom);
        }

        return changed;
    }

    private void Apply(TailwindDelta delta)
    {
        // Clamped to [0, _rules.Count]: with 5 rules, an Index of 7 appends at 5 and -2 inserts at
        // 0.
        foreach (TailwindGeneratedRule rule in delta.Rules)
        {
            int index = rule.Index;

            if (index < 0)
            {
                index = 0;
            }
            else if (index > _rules.Count)
            {
                index = _rules.Count;
            }

            InsertRule(index, rule);
        }

        // Theme chunks go before the globals, global chunks at the end; both
        // are kept for Recompose.
        if (delta.ThemeCss.Length > 0)
        {
            string block = ThemeBlock(delta.ThemeCss);

            // Theme chunks are inserted at _globalsStart and that cursor advances past them.
            // Globals are appended at the end, so no cursor moves for them.
            MarkDirty(_globalsStart);
            _text.Insert(_globalsStart, block);
            _globalsStart += block.Length;
            _themeBlocks.Add(delta.ThemeCss);
        }

        if (delta.GlobalCss.Length > 0)
        {
            string block = GlobalBlock(delta.GlobalCss);

            MarkDirty(_text.Length);
            _text.Append(block);
            _globalBlocks.Add(delta.GlobalCss);
        }
    }

    private void MarkDirty(int offset)
    {
        // Negative offsets are ignored. Only the lowest offset within one change is kept.
        if (offset >= 0 && offset < _dirtyFrom)
        {
            _dirtyFrom = offset;
        }
    }

    /// <summary>
    /// Before the block exists, _themeStart is where InsertRule will open it.
    /// </summary>
    private int UtilitiesBlockStart => _utilitiesStart >= 0 ? _utilitiesStart - UtilitiesHead.Length : _themeStart;

    private void InsertRule(int index, TailwindGeneratedRule rule)
    {
        string block = rule.Css;

        if (_utilitiesStart < 0)
        {
            // First rule ever: open the utilities block before the theme
            // chunks, per the layout above.
            int at = _themeStart;

            MarkDirty(at);
            // The block is opened even when the first rule's css is empty, and it stays in place
            // after every rule is deactivated. Recompose likewise emits it whenever _rules is
            // non-empty.
            _text.Insert(at, UtilitiesHead + block + UtilitiesTail);
            _utilitiesStart = at + UtilitiesHead.Length;
            _utilitiesEnd = _utilitiesStart + block.Length;

            int shift = UtilitiesHead.Length + block.Length + UtilitiesTail.Length;

            _themeStart += shift;
            _globalsStart += shift;
            _ruleOffsets.Add(_utilitiesStart);
            _rules.Insert(index, rule);
            return;
        }

        // The change is reported from the utilities block start.
        MarkDirty(UtilitiesBlockStart);

        // index == count appends at _utilitiesEnd. Otherwise the rule goes at the current offset
        // of the rule it displaces, which the loop below then shifts forward.
        int at2 = index >= _ruleOffsets.Count ? _utilitiesEnd : _ruleOffsets[index];

        _text.Insert(at2, block);
        _utilitiesEnd += block.Length;
        _themeStart += block.Length;
        _globalsStart += block.Length;

        // Empty stubs share offsets with their neighbours, so every entry from index on is
        // shifted, not just the first one past at2.
        for (int i = index; i < _ruleOffsets.Count; i++)
        {
            _ruleOffsets[i] += block.Length;
        }

        _ruleOffsets.Insert(index, at2);
        _rules.Insert(index, rule);
    }

    // Swaps the parked rules of `candidate` back onto its empty stubs,
    // positionally: the i-th stub gets the i-th parked rule.
    private void RestoreCandidate(string candidate, List<TailwindGeneratedRule> cached)
    {
        // Stubs are matched in list order, the same order RemoveCandidates parked the rules in.
        for (int r = 0, c = 0; c < _rules.Count && r < cached.Count; c++)
        {
            if (_rules[c].Css.Length == 0 && string.Equals(_rules[c].Candidate, candidate, StringComparison.Ordinal))
            {
                RestoreRuleAt(c, cached[r++]);
            }
        }
    }

    // Removes `_rules[index]`'s css from the buffer and leaves an empty stub
    // in its place, keeping its position and offset.
    private void DeactivateRuleAt(int index)
    {
        MarkDirty(UtilitiesBlockStart);

        // The stub keeps Candidate and Index, so RestoreCandidate can find it and the rules after
        // it keep their positions.
        TailwindGeneratedRule rule = _rules[index];
        int at = _ruleOffsets[index];
        int length = rule.Css.Length;

        _text.Remove(at, length);
        _utilitiesEnd -= length;
        _themeStart -= length;
        _globalsStart -= length;

        for (int i = index + 1; i < _ruleOffsets.Count; i++)
        {
            _ruleOffsets[i] -= length;
        }

        _ruleOffsets[index] = at;
        _rules[index] = new TailwindGeneratedRule(rule.Candidate, "", rule.Index);
    }

    // Restores a deactivated rule's css at its artifact position.
    private void RestoreRuleAt(int index, TailwindGeneratedRule rule)
    {
        MarkDirty(UtilitiesBlockStart);

        // Precondition: _rules[index] is an empty stub. Otherwise its old css would stay in the
        // buffer next to the inserted text.
        int at = _ruleOffsets[index];
        int length = rule.Css.Length;

        _text.Insert(at, rule.Css);
        _utilitiesEnd += length;
        _themeStart += length;
        _globalsStart += length;

        for (int i = index + 1; i < _ruleOffsets.Count; i++)
        {
            _ruleOffsets[i] += length;
        }

        _rules[index] = rule;
    }

    // Rebuilds Css from scratch, with the same layout as the incremental buffer.
    internal string Recompose()
    {
        lock (_gate)
        {
            // The capacity is only an estimate and has no effect on the output.
            var css = new StringBuilder(_baseCss.Length + (_rules.Count * 96) + 256);

            css.Append(_baseCss);

            // Keeps the utilities head on its own line. BuildText applies the same rule so both
            // texts match.
            if (css.Length > 0 && css[^1] != '\n')
            {
                css.Append('\n');
            }

            if (_rules.Count > 0)
            {
                css.Append(UtilitiesHead);

                foreach (TailwindGeneratedRule generated in _rules)
                {
                    css.Append(generated.Css);
                }

                css.Append(UtilitiesTail);
            }

            foreach (string chunk in _themeBlocks)
            {
                css.Append(ThemeBlock(chunk));
            }

            foreach (string chunk in _globalBlocks)
            {
                css.Append(GlobalBlock(chunk));
            }

            return css.ToString();
        }
    }

    // The initial Css, laid out like Recompose, plus the section offsets and
    // the per-rule offsets the incremental path searches and splices from.
    private void BuildText()
    {
        _text.Clear();
        _text.Append(_baseCss);

        if (_text.Length > 0 && _text[^1] != '\n')
        {
            _text.Append('\n');
        }

        // Cursors use -1 until a rule exists. InsertRule opens the block lazily when that happens.
        _utilitiesStart = _utilitiesEnd = -1;
        _ruleOffsets.Clear();

        if (_rules.Count > 0)
        {
            _text.Append(UtilitiesHead);
            _utilitiesStart = _text.Length;

            foreach (TailwindGeneratedRule rule in _rules)
            {
                _ruleOffsets.Add(_text.Length);
                _text.Append(rule.Css);
            }

            _utilitiesEnd = _text.Length;
            _text.Append(UtilitiesTail);
        }

        _themeStart = _text.Length;

        foreach (string chunk in _themeBlocks)
        {
            _text.Append(ThemeBlock(chunk));
        }

        _globalsStart = _text.Length;

        foreach (string chunk in _globalBlocks)
        {
            _text.Append(GlobalBlock(chunk));
        }
    }

    // Theme chunks are wrapped in an @layer theme block.
    private static string ThemeBlock(string theme)
    {
        var block = new StringBuilder(theme.Length + 32);

        block.Append("@layer theme {\n").Append(theme);

        if (theme.Length > 0 && theme[^1] != '\n')
        {
            block.Append('\n');
        }

        block.Append(UtilitiesTail);
        return block.ToString();
    }

    // Globals stay unlayered, after the utilities layer.
    private static string GlobalBlock(string global)
    {
        var block = new StringBuilder(global.Length + 2).Append(global);

        if (global.Length > 0 && global[^1] != '\n')
        {
            block.Append('\n');
        }

        return block.ToString();
    }

    private sealed class Unbind : IDisposable
    {
        private TailwindRuntime? _runtime;
        private readonly Action<TailwindRuntime> _handler;

        public Unbind(TailwindRuntime runtime, Action<TailwindRuntime> handler)
        {
            _runtime = runtime;
            _handler = handler;
        }

        public void Dispose()
        {
            // Exchange makes repeated or concurrent Dispose calls unsubscribe only once.
            TailwindRuntime? runtime = Interlocked.Exchange(ref _runtime, null);

            if (runtime != null)
            {
                runtime.Changed -= _handler;
            }
        }
    }
}
