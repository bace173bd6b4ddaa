/*
 * Applies GSUB substitution and GPOS positioning lookups to one GlyphBuffer, keeping per-run state
 * in the instance: the nesting budget, the current lookup props and mask, the match-position
 * scratch array and the mark-base cache. SetTable must be called before ApplyLookup, because every
 * read of table bytes goes through S, which dereferences _table. ApplyLookup walks the buffer,
 * filters each glyph, and hands it to ApplySubtables, which tries subtables until one applies.
 * Contextual rules match their input, backtrack and lookahead through the skipping iterator
 * (Next/Prev), then ApplyNested runs the nested lookups through Recurse and remaps positions as
 * glyph counts change. GSUB writes through the buffer's output side and Syncs at the end; GPOS
 * edits buffer.Pos in place, and the buffer's MaxOps budget bounds the total work.
 */
using System;
using JalleDor.Text.Shaping;

namespace JalleDor.Text.OpenType.Layout;

/// <summary>GSUB/GPOS 质量引擎的实例态，替代全局静态调度状态。</summary>
internal sealed class OtApplyContext
{
    /// <summary>
    /// Depth budget for Recurse: each nested lookup takes one level and gives it back in a finally
    /// block, so a chain of contextual lookups can go at most this many levels deep.
    /// </summary>
    public const int MaxNesting = 8;                  // HB_MAX_NESTING_LEVEL = 8
    /// <summary>
    /// Caps the input length in MatchInput and ApplyNested, sizes _matchPositions, and bounds how
    /// many links ReverseCursiveMinorOffset will walk.
    /// </summary>
    public const int MaxContextLength = 64;           // HB_MAX_CONTEXT_LENGTH
    private const int MaxBoundarySubtables = 4096;    // 边界配对查询的子表上限

    /// <summary>
    /// Value compared with every Ot.Coverage result below to mean the glyph is not in that coverage
    /// table.
    /// </summary>
    private const int NotCovered = -1;

    // 查找标志（LookupFlag）
    private const uint LookupRightToLeft = 0x0001;
    private const uint LookupIgnoreMarks = 0x0008;
    /// <summary>
    /// Covers the ignore-base, ignore-ligature and ignore-mark bits. The glyph class props below
    /// (0x02, 0x04, 0x08) sit on the same bits, so a single AND in CheckGlyphProperty tests whether
    /// a glyph's class is ignored.
    /// </summary>
    private const uint LookupIgnoreFlags = 0x000E;
    /// <summary>
    /// When set, CheckGlyphProperty takes the mark filtering set index from the upper 16 bits of
    /// the lookup props.
    /// </summary>
    private const uint LookupUseMarkFilteringSet = 0x0010;
    /// <summary>
    /// The mark attachment class lives in this byte of both the lookup props and the glyph props,
    /// so the two values can be compared directly.
    /// </summary>
    private const uint LookupMarkAttachmentType = 0xFF00;

    // 字形属性（glyph props）
    private const ushort PropsBaseGlyph = 0x02;
    private const ushort PropsLigature = 0x04;
    private const ushort PropsMark = 0x08;
    private const ushort PropsSubstituted = 0x10;
    private const ushort PropsLigated = 0x20;
    private const ushort PropsMultiplied = 0x40;
    /// <summary>
    /// The substitution-history bits that SetGlyphClass keeps when it overwrites the class bits
    /// from GDEF or from a guess.
    /// </summary>
    private const ushort PropsPreserve = PropsSubstituted | PropsLigated | PropsMultiplied;

    // 附着类型
    private const int AttachMark = 1;
    private const int AttachCursive = 2;

    // —— 代入字段 ——
    private readonly GlyphBuffer _buffer;
    /// <summary>
    /// May be null. In that case marks under a filtering-set lookup are rejected, and SetGlyphClass
    /// falls back to the caller's class guess.
    /// </summary>
    private readonly GdefTable? _gdef;
    private int _nestingLeft = MaxNesting;
    /// <summary>
    /// Stays unset until SetTable is called; S and Recurse both read it.
    /// </summary>
    private LayoutTable _table = null!;
    private bool _isGpos;

    // —— 当前应用状态 ——
    public uint LookupMask;
    /// <summary>
    /// Replaced for each lookup by ApplyLookup and temporarily by Recurse. It drives
    /// CheckGlyphProperty and every iterator created by Iter.
    /// </summary>
    public uint LookupProps;
    /// <summary>
    /// Read only by Iter, which uses them to decide whether ZWJ or ZWNJ glyphs may be skipped while
    /// matching.
    /// </summary>
    public bool AutoZwj, AutoZwnj;

    /// <summary>
    /// FindBase cache: the last base found, and the buffer index up to which glyphs have already
    /// been scanned. ApplyLookup clears both at the start of each lookup.
    /// </summary>
    private int _lastBase = -1;
    private int _lastBaseUntil;
    /// <summary>
    /// Scratch array shared by MatchInput (writer) and by LigateInput and ApplyNested (readers), so
    /// a match must be consumed before another MatchInput runs.
    /// </summary>
    private readonly int[] _matchPositions = new int[MaxContextLength];

    public OtApplyContext(GlyphBuffer buffer, GdefTable? gdef) { _buffer = buffer; _gdef = gdef; }

    /// <summary>
    /// Restores the full nesting budget and flushes any pending GSUB output, so the context can
    /// still be used after an exception has left a lookup half-applied.
    /// </summary>
    public void RecoverAfterError()
    {
        _nestingLeft = MaxNesting;
        if (_buffer.HaveOutput) _buffer.Sync();
    }

    public void SetTable(LayoutTable table, bool isGpos) { _table = table; _isGpos = isGpos; }

    /// <summary>
    /// Raw bytes of the current GSUB or GPOS table. Every offset below is a byte position in this
    /// span.
    /// </summary>
    private ReadOnlySpan<byte> S => _table.Data.Span;

    // ================================= 查找遍历 =================================

    public bool ApplyLookup(OtLookup lookup)
    {
        // Returns true if any position was changed by a subtable. A subtable that applies moves
        // buffer.Idx itself, so the loop only advances the cursor when nothing applied.
        bool applied = false;
        var buffer = _buffer;
        LookupProps = lookup.Props;
        // The mark-base cache is only valid within a single lookup, because earlier lookups may
        // have changed glyph classes.
        _lastBase = -1; _lastBaseUntil = 0;

        var digest = lookup.Digest;
        // Only the GSUB reverse-chain type walks backwards. It edits glyphs in place rather than
        // through the output side.
        bool reverse = !_isGpos && (lookup.Type == OtLookup.GsubReverseChain);

        if (!reverse)
        {
            // GSUB builds a new glyph run on the output side; the Sync after the loop makes that
            // run the buffer's content.
            if (!_isGpos) buffer.ClearOutput();
            buffer.Idx = 0;
            while (buffer.Idx < buffer.Len)
            {
                ref var info = ref buffer.Info[buffer.Idx];
                bool didApply = false;
                // Four cheap-to-costly gates: a remaining op budget, the lookup's digest
                // prefilter, a shared mask bit, and the ignore/mark-filter rules.
                if (buffer.MaxOps > 0
                    && digest.MayHave(info.Glyph)
                    && (info.Mask & LookupMask) != 0
                    && CheckGlyphProperty(info, LookupProps))
                    didApply = ApplySubtables(lookup);

                applied |= didApply;
                if (!didApply)
                {
                    // GPOS never reorders glyphs, so a plain increment is enough. GSUB must pass
                    // the untouched glyph through NextGlyph to keep the output side complete.
                    if (_isGpos) buffer.Idx++; else buffer.NextGlyph();
                }
            }
            if (!_isGpos) buffer.Sync();
        }
        else
        {
            // 反向上下文替换：从末尾向开头扫描
            buffer.Idx = buffer.Len - 1;
            // The cursor is decremented on every pass because ApplyReverseChain replaces the glyph
            // without moving Idx.
            while (buffer.Idx >= 0)
            {
                ref var info = ref buffer.Info[buffer.Idx];
                if (buffer.MaxOps > 0
                    && digest.MayHave(info.Glyph)
                    && (info.Mask & LookupMask) != 0
                    && CheckGlyphProperty(info, LookupProps))
                    applied |= ApplySubtables(lookup);
                buffer.Idx--;
            }
            // Leaves the cursor at the start, as the forward branch does once it finishes.
            buffer.Idx = 0;
        }
        return applied;
    }

    /// <summary>
    /// Tries the subtables in order and stops at the first one that applies. Each attempt that
    /// passes its digest costs one op; when the budget goes negative, the glyph is reported as not
    /// applied.
    /// </summary>
    private bool ApplySubtables(OtLookup lookup)
    {
        int[] subtables = lookup.Subtables;
        GlyphDigest[] digests = lookup.SubtableDigests;
        int glyph = _buffer.Cur.Glyph;
        for (int i = 0; i < subtables.Length; i++)
        {
            // The per-subtable digest is a fast prefilter; a hit only means the subtable may cover
            // the glyph.
            if (!digests[i].MayHave(glyph)) continue;
            if (--_buffer.MaxOps < 0) return false;          // 整个应用步骤超限
            int st = subtables[i];
            if ((_isGpos ? ApplyGpos(lookup.Type, st) : ApplyGsub(lookup.Type, st)))
                return true;
        }
        return false;
    }

    // ----------- 递归入栈（apply_recurse_func）-----------
    private bool Recurse(int lookupIndex)
    {
        // Refuses when the depth budget or op budget is spent, or when the index does not resolve
        // to a usable lookup. It then returns false, like any non-matching rule.
        if (_nestingLeft <= 0 || _buffer.MaxOps <= 0) return false;
        var lk = _table.GetLookup(lookupIndex);
        if (lk == null || lk.Broken) return false;

        // The nested lookup brings its own ignore and filter flags. The caller's flags are
        // restored in finally, even if a subtable throws. LookupMask is not changed.
        uint saved = LookupProps;
        LookupProps = lk.Props;
        _nestingLeft--;
        try { return ApplySubtables(lk); }
        finally { _nestingLeft++; LookupProps = saved; }
    }

    // ----------- check_glyph_property -----------
    /// <summary>对应 check_glyph_property：字形类别落在查找的忽略标志内即拒绝；
    /// 标记再按标记过滤集（需 GDEF）或标记附着类型过滤。</summary>
    public bool CheckGlyphProperty(in GlyphInfo info, uint matchProps)
    {
        // Example: a lookup with props 0x0008 (ignore marks) on a glyph whose props contain
        // PropsMark 0x08 gives a nonzero AND, so the glyph is rejected.
        uint info_props = info.Props;

        // 基字/连字/标记被查找忽略时拒绝
        if ((info_props & matchProps & LookupIgnoreFlags) != 0)
            return false;

        if ((info_props & PropsMark) != 0)
        {
            if ((matchProps & LookupUseMarkFilteringSet) != 0)
                return _gdef != null && _gdef.MarkSetCovers((int)matchProps >>> 16, info.Glyph);
            if ((matchProps & LookupMarkAttachmentType) != 0)
                return (matchProps & LookupMarkAttachmentType) == (info_props & LookupMarkAttachmentType);
            return true;
        }
        return true;
    }

    /// <summary>
    /// Three-valued result: Maybe marks a glyph that may be passed over if it does not match, but
    /// is taken if it does.
    /// </summary>
    private enum Skip : byte { No = 0, Yes = 1, Maybe = 2 }

    // skipping_iterator_t.match 返回 MATCH_MAYBE(=2) 作枚举中间值，勿改成 bool
    private struct SkippyIter
    {
        /// <summary>
        /// Idx is the last visited position. NumItems is how many items are still to be matched.
        /// MatchIndex selects which value of the matcher array the next glyph is compared with.
        /// </summary>
        public int Idx;
        public int NumItems;
        public uint Mask;
        public uint Props;
        public bool IgnoreZwnj, IgnoreZwj;
        public Matcher Matcher;
        public int MatchIndex;
    }

    /// <summary>may_skip：属性不符时跳过；非 hidden 的 default-ignorable 字形
    /// （ZWNJ/ZWJ 视开关而定）为可跳过。</summary>
    private Skip MaySkip(in GlyphInfo info, uint props, bool ignoreZwnj, bool ignoreZwj)
    {
        // A glyph this lookup ignores is skipped outright. Otherwise the checks below decide
        // between Maybe and No.
        if (!CheckGlyphProperty(info, props))
            return Skip.Yes;

        const UFlags mask = UFlags.DefaultIgnorable | UFlags.Hidden;
        // Only default-ignorable glyphs that are not also Hidden qualify. ZWNJ and ZWJ qualify
        // only when the matching Ignore flag is set.
        if ((info.Flags & mask) == UFlags.DefaultIgnorable
            && (ignoreZwnj || !info.IsZwnj)
            && (ignoreZwj || !info.IsZwj))
            return Skip.Maybe;
        return Skip.No;
    }

    // ================================= 匹配器 =================================

    private enum MatchKind : byte { None, Glyph, Class, Coverage }

    private readonly struct Matcher
    {
        /// <summary>
        /// Array points at a run of 16-bit values: glyph ids, class values, or coverage offsets
        /// relative to Base, depending on Kind.
        /// </summary>
        public readonly MatchKind Kind;
        public readonly int Array;
        public readonly int ClassDef;
        public readonly int Base;

        public Matcher(MatchKind kind, int array, int classDef, int baseOffset)
        {
            Kind = kind;
            Array = array;
            ClassDef = classDef;
            Base = baseOffset;
        }
    }

    /// <summary>
    /// Compares the glyph with the i-th 16-bit value at m.Array. For Coverage, that value is an
    /// offset added to m.Base before the coverage lookup.
    /// </summary>
    private bool Matches(in Matcher m, int glyph, int i)
    {
        var s = S;
        int v = Be.U16(s, m.Array + i * 2);
        return m.Kind switch
        {
            MatchKind.Glyph => glyph == v,
            MatchKind.Class => Ot.ClassOf(s, m.ClassDef, glyph) == v,
            MatchKind.Coverage => Ot.Coverage(s, m.Base + v, glyph) != NotCovered,
            _ => true,
        };
    }

    /// <summary>
    /// Context iterators (backtrack and lookahead) accept any mask, since only input glyphs must
    /// carry the feature. GPOS always ignores ZWJ and ZWNJ. GSUB input ignores ZWNJ only in context
    /// with AutoZwnj, and ignores ZWJ in context or with AutoZwj.
    /// </summary>
    private SkippyIter Iter(bool context, int start, int numItems, in Matcher m)
        => new SkippyIter
        {
            Idx = start,
            NumItems = numItems,
            Mask = context ? uint.MaxValue : LookupMask,
            Props = LookupProps,
            IgnoreZwnj = _isGpos || (context && AutoZwnj),
            IgnoreZwj = _isGpos || context || AutoZwj,
            Matcher = m,
        };

    /// <summary>
    /// Steps forward to the next acceptable glyph and counts it as matched. Skippable glyphs are
    /// passed over, and the first non-skippable glyph that fails to match ends the search with
    /// false.
    /// </summary>
    private bool Next(ref SkippyIter it)
    {
        var buffer = _buffer;
        // The bound keeps room for the items still wanted. Example: with Len 10, Idx 5 and
        // NumItems 3, the loop runs while Idx is below 7.
        while (it.Idx + it.NumItems < buffer.Len)
        {
            // Each visited glyph costs one op from the buffer-wide budget, so long runs of
            // skippable glyphs cannot loop without limit.
            if (buffer.MaxOps-- <= 0) return false;
            it.Idx++;
            ref var info = ref buffer.Info[it.Idx];
            var skip = MaySkip(info, it.Props, it.IgnoreZwnj, it.IgnoreZwj);
            if (skip == Skip.Yes) continue;
            int r = MayMatch(info, ref it);
            // A real match (1) is always accepted. An unconditional match (2, no matcher) is
            // accepted only on a non-skippable glyph, so an iterator with no matcher steps over
            // default-ignorables.
            if (r == 1 || (r == 2 && skip == Skip.No))
            {
                it.NumItems--;
                it.MatchIndex++;
                return true;
            }
            if (skip == Skip.No) return false;
        }
        return false;
    }

    /// <summary>
    /// Mirror of Next over buffer.OutInfo, used for backtrack and for finding earlier glyphs. Idx
    /// is decremented before each read.
    /// </summary>
    private bool Prev(ref SkippyIter it)
    {
        var buffer = _buffer;
        var outInfo = buffer.OutInfo;
        // Leaves at least NumItems - 1 positions below Idx, so enough glyphs remain for the items
        // still wanted.
        while (it.Idx > it.NumItems - 1)
        {
            if (buffer.MaxOps-- <= 0) return false;
            it.Idx--;
            ref var info = ref outInfo[it.Idx];
            var skip = MaySkip(info, it.Props, it.IgnoreZwnj, it.IgnoreZwj);
            if (skip == Skip.Yes) continue;
            int r = MayMatch(info, ref it);
            if (r == 1 || (r == 2 && skip == Skip.No))
            {
                it.NumItems--;
                it.MatchIndex++;
                return true;
            }
            if (skip == Skip.No) return false;
        }
        return false;
    }

    /// <summary>
    /// Returns 0 for no match, 1 for a match against the matcher array, and 2 when there is no
    /// matcher to check.
    /// </summary>
    private int MayMatch(in GlyphInfo info, ref SkippyIter it)
    {
        if ((info.Mask & it.Mask) == 0) return 0;
        if (it.Matcher.Kind == MatchKind.None) return 2;
        return Matches(it.Matcher, info.Glyph, it.MatchIndex) ? 1 : 0;
    }

    /// <summary>
    /// Matches the count input glyphs starting at the cursor and records their positions in
    /// _matchPositions. Also returns the position just past the last match and the sum of the
    /// matched glyphs' ligature component counts.
    /// </summary>
    private bool MatchInput(int count, in Matcher m, out int endPosition, out int totalComponents)
    {
        var buffer = _buffer;
        endPosition = buffer.Idx + 1;
        totalComponents = 0;
        if (count > MaxContextLength) return false;    // input_count 绝对上限，防御式拒绝
        // The current glyph is the first input item, so the iterator only has to find count - 1
        // more.
        var it = Iter(false, buffer.Idx, count - 1, m);
        ref var cur = ref buffer.Info[buffer.Idx];
        totalComponents = cur.LigNumComps;
        int first_lig_id = cur.LigId;
        int first_lig_comp = cur.LigComp;
        // The ligature checks below start from the first glyph's ligature id and component, and
        // this tri-state is computed at most once per call.
        int first_ok = 0;   // 0 未检查，1 连字基不可跳过，2 连字基可跳过
        _matchPositions[0] = buffer.Idx;
        for (int i = 1; i < count; i++)
        {
            if (!Next(ref it)) return false;
            _matchPositions[i] = it.Idx;
            ref var info = ref buffer.Info[it.Idx];
            int this_lig_id = info.LigId;
            int this_lig_comp = info.LigComp;
            // If the first glyph is a mark on a component of a ligature, every later input glyph
            // must sit on the same component. The one exception is when the ligature glyph itself
            // is skipped by this lookup.
            if (first_lig_id != 0 && first_lig_comp != 0)
            {
                if (first_lig_id != this_lig_id || first_lig_comp != this_lig_comp)
                {
                    if (first_ok == 0)
                    {
                        bool inMark = false;
                        var outInfo = buffer.OutInfo;
                        // Searches the output side backwards through glyphs of the same ligature
                        // id for the one with component 0, which is the ligature glyph itself.
                        int k = buffer.BacktrackLen;
                        for (; k > 0 && outInfo[k - 1].LigId == first_lig_id; k--)
                            if (outInfo[k - 1].LigComp == 0)
                            {
                                k--;
                                inMark = true;
                                break;
                            }

                        // The mismatch is tolerated only when that ligature glyph was found and
                        // this lookup's props make MaySkip return Yes for it.
                        first_ok = inMark && MaySkip(outInfo[k], it.Props, it.IgnoreZwnj, it.IgnoreZwj) == Skip.Yes
                            ? 2  // 可跳过
                            : 1; // 不可跳过
                    }
                    if (first_ok == 1) return false;
                }
            }
            else if (this_lig_id != 0 && this_lig_comp != 0 && this_lig_id != first_lig_id)
                return false;

            // Feeds LigateInput, which stores this total as the new ligature's component count.
            totalComponents += info.LigNumComps;
        }
        // Points just past the last matched input glyph. MatchLookahead starts from here.
        endPosition = it.Idx + 1;
        return true;
    }

    /// <summary>
    /// Starts at BacktrackLen, the output-side length; Prev decrements before reading, so the first
    /// glyph checked is the one just before the input.
    /// </summary>
    private bool MatchBacktrack(int count, in Matcher m)
    {
        var it = Iter(true, _buffer.BacktrackLen, count, m);
        for (int i = 0; i < count; i++)
            if (!Prev(ref it)) return false;
        return true;
    }

    /// <summary>
    /// startIndex is one past the last input glyph. Subtracting one lets Next's pre-increment land
    /// on it first.
    /// </summary>
    private bool MatchLookahead(int count, in Matcher m, int startIndex)
    {
        var it = Iter(true, startIndex - 1, count, m);
        for (var i = 0; i < count; i++)
            if (!Next(ref it)) return false;
        return true;
    }

    /// <summary>
    /// Runs the rule's nested lookup records against the matched glyphs. After each one that
    /// changes the glyph count, the stored positions are shifted so that later records still hit
    /// the intended glyphs.
    /// </summary>
    private void ApplyNested(int count, int lookupCount, int records, int matchEnd)
    {
        var buffer = _buffer;
        int[] match_positions = _matchPositions;

        // Converts positions from input indices to output indices, where the cursor's glyph is at
        // BacktrackLen. Example: Idx 5 with BacktrackLen 3 maps position 7 to 5.
        int end = buffer.BacktrackLen + matchEnd - buffer.Idx;
        int delta = buffer.BacktrackLen - buffer.Idx;
        for (int i = 0; i < count; i++)
            match_positions[i] += delta;

        var s = S;
        for (int i = 0; i < lookupCount; i++)
        {
            // Each record is 4 bytes: the sequence index into the matched glyphs, then the lookup
            // list index.
            int seqIndex = Be.U16(s, records + i * 4);
            int lookupListIndex = Be.U16(s, records + i * 4 + 2);
            // Records pointing outside the matched sequence are ignored.
            if (seqIndex >= count) continue;

            // BacktrackLen plus LookaheadLen is taken as the total length, so its change after
            // Recurse is the net number of glyphs added or removed.
            int orig_len = buffer.BacktrackLen + buffer.LookaheadLen;
            if (match_positions[seqIndex] >= orig_len) continue;
            // Stops all remaining records when the cursor cannot be placed or the op budget is
            // gone; the final MoveTo(end) still runs.
            if (!buffer.MoveTo(match_positions[seqIndex]) || buffer.MaxOps <= 0)
                break;

            if (!Recurse(lookupListIndex)) continue;

            int new_len = buffer.BacktrackLen + buffer.LookaheadLen;
            int loop = new_len - orig_len;
            if (loop == 0) continue;

            end += loop;
            // When glyphs were removed past the end, end is clamped to the record's position, and
            // the excess loss is added back into loop.
            if (end < match_positions[seqIndex])
            {
                loop += match_positions[seqIndex] - end;
                end = match_positions[seqIndex];
            }

            int j = seqIndex + 1;
            if (loop > 0)
            {
                // Growth that would push the tracked match length past MaxContextLength stops
                // processing of later records.
                if (loop + count > MaxContextLength) break; // input_count 防御式上限
            }
            else
            {
                // Shrinking cannot drop more entries than exist after seqIndex. j moves right so
                // the copy below overwrites the removed entries.
                loop = Math.Max(loop, j - count);
                j -= loop;
            }

            // Example: positions [0,2,3], record 0 expands into three glyphs, so loop is 2.
            // Entries 1 and 2 move to 3 and 4, the gap is filled with 1 and 2, and the moved
            // entries become 4 and 5.
            Array.Copy(match_positions, j, match_positions, j + loop, count - j);
            j += loop;
            count += loop;

            for (int k = seqIndex + 1; k < j; k++)
                match_positions[k] = match_positions[k - 1] + 1;
            for (; j < count; j++)
                match_positions[j] += loop;
        }

        // Leaves the cursor just past the whole matched range, counted in output positions.
        buffer.MoveTo(end);
    }

    // ================================= GSUB 子表 =================================

    /// <summary>对应 set_glyph_class：记下替换/连字/分解标志，并按 GDEF 或推测类别写入字形类别。</summary>
    private void SetGlyphClass(ref GlyphInfo info, ushort glyph,
                               ushort classGuess = 0, bool ligature = false, bool component = false)
    {
        // The substituted bit is always added. A ligature clears the multiplied bit, and a
        // component gains it. GDEF classes, when present, win over the caller's guess.
        var props = info.Props;
        props |= PropsSubstituted;
        if (ligature)
        {
            props |= PropsLigated;
            props &= unchecked((ushort)~PropsMultiplied);
        }
        if (component) props |= PropsMultiplied;

        var gdef = _gdef;
        if (gdef != null && gdef.HasGlyphClasses)
            props = (ushort)((props & PropsPreserve) | _gdef!.GetGlyphProps(glyph));
        else if (classGuess != 0)
            props = (ushort)((props & PropsPreserve) | classGuess);

        info.Props = props;
    }

    /// <summary>
    /// The class bits are updated on the input glyph first; the buffer's ReplaceGlyph then emits
    /// the new glyph id.
    /// </summary>
    private void ReplaceGlyph(ushort glyph)
    {
        SetGlyphClass(ref _buffer.Cur, glyph);
        _buffer.ReplaceGlyph(glyph);
    }

    /// <summary>
    /// Every GSUB subtable starts with a 16-bit format, and most keep their coverage offset at st +
    /// 2.
    /// </summary>
    private bool ApplyGsub(int type, int st)
    {
        var s = S;
        var buffer = _buffer;
        int glyph = buffer.Cur.Glyph;
        int format = Be.U16(s, st);

        switch (type)
        {
            case OtLookup.GsubSingle:
            {
                int cov = Ot.Coverage(s, st + Be.U16(s, st + 2), glyph);
                if (cov == NotCovered) return false;
                ushort sub;
                // Format 1 adds a signed delta and truncates to 16 bits. Example: glyph 100 with
                // delta -3 becomes glyph 97.
                if (format == 1)
                    sub = (ushort)(glyph + Be.I16(s, st + 4));
                else if (format == 2 && cov < Be.U16(s, st + 4))
                    sub = Be.U16(s, st + 6 + cov * 2);
                else return false;
                if (format == 2 && sub == 0xFFFF) return false;
                ReplaceGlyph(sub);
                return true;
            }

            case OtLookup.GsubMultiple:
            {
                // The coverage index must also fall inside the sequence offset array. Sequences of
                // 0 and 1 glyphs take the delete and replace shortcuts below.
                if (format != 1) return false;
                int cov = Ot.Coverage(s, st + Be.U16(s, st + 2), glyph);
                if (cov == NotCovered || cov >= Be.U16(s, st + 4)) return false;
                int seq = st + Be.U16(s, st + 6 + cov * 2);
                int n = Be.U16(s, seq);
                if (n == 1) { ReplaceGlyph(Be.U16(s, seq + 2)); return true; }
                if (n == 0) { buffer.DeleteGlyph(); return true; }
                // Emitting n glyphs in place of one needs n - 1 free slots on the output side.
                if (buffer.Room < n - 1) return false;
                // A decomposed ligature's pieces are guessed to be base glyphs. Without a GDEF
                // table, other pieces keep their class bits.
                ushort classGuess = buffer.Cur.IsLigature ? PropsBaseGlyph : (ushort)0;
                int lig_id = buffer.Cur.LigId;
                for (int i = 0; i < n; i++)
                {
                    ushort g = Be.U16(s, seq + 2 + i * 2);
                    // 分解产生的成分：未属连字时按序号标记成分
                    if (lig_id == 0) buffer.Cur.SetLigPropsForComponent(i);
                    // component: true marks each piece as multiplied, which FindBase's Accept
                    // check uses later.
                    SetGlyphClass(ref buffer.Cur, g, classGuess, false, true);
                    buffer.OutputGlyph(g);
                }
                // Consumes the original glyph after its replacements have been emitted.
                buffer.SkipGlyph();
                return true;
            }

            case OtLookup.GsubAlternate:
            {
                // The alternate index is encoded in the glyph's mask bits under LookupMask. A
                // value of 0 (feature off) or one past the alternate count does not apply.
                if (format != 1) return false;
                int cov = Ot.Coverage(s, st + Be.U16(s, st + 2), glyph);
                if (cov == NotCovered || cov >= Be.U16(s, st + 4)) return false;
                int alt = st + Be.U16(s, st + 6 + cov * 2);
                int n = Be.U16(s, alt);
                if (n == 0) return false;
                uint mask = LookupMask;
                // Example: LookupMask 0x0F00 gives a shift of 8. If the glyph mask holds 0x0300 in
                // those bits, shift is 3, so the third alternate is used.
                int count = TrailingZeros(mask);
                uint shift = ((uint)mask & buffer.Cur.Mask) >> count;
                if (shift == 0 || shift > (uint)n) return false;
                ReplaceGlyph(Be.U16(s, alt + 2 + ((int)shift - 1) * 2));
                return true;
            }

            case OtLookup.GsubLigature:
            {
                if (format != 1) return false;
                // The coverage index selects a ligature set, and the ligatures in it are tried in
                // table order.
                int setIndex = Ot.Coverage(s, st + Be.U16(s, st + 2), glyph);
                if (setIndex == NotCovered || setIndex >= Be.U16(s, st + 4)) return false;
                int set = st + Be.U16(s, st + 6 + setIndex * 2);
                int ligatureCount = Be.U16(s, set);
                for (int i = 0; i < ligatureCount; i++)
                    if (ApplyLigature(s, set + Be.U16(s, set + 2 + i * 2), glyph)) return true;
                return false;
            }

            case OtLookup.GsubContext:
            case OtLookup.GsubChainContext:
                return ApplyContext(s, st, format, glyph, chain: type == OtLookup.GsubChainContext);

            case OtLookup.GsubReverseChain:
                return ApplyReverseChain(s, st, format, glyph);

            default:
                return false;
        }
    }

    /// <summary>System.Numerics.BitOperations.TrailingZeroCount 面向 32 位整数时的等价行为。</summary>
    private static int TrailingZeros(uint v)
    {
        // Returns 32 for zero. For ApplyGsub's alternate case, the shifted value is then 0, which
        // is rejected.
        int r = 0;
        while ((v & 1) == 0 && r < 32) { v >>= 1; r++; }
        return r;
    }

    private bool ApplyLigature(ReadOnlySpan<byte> s, int lig, int glyph)
    {
        // Layout: ligature glyph, component count, then count - 1 glyph ids for the components
        // after the first.
        ushort target = Be.U16(s, lig);
        int components = Be.U16(s, lig + 2); // 总数，含第一个（已在输入序列中）
        if (components == 0) return false;
        // A one-component ligature just replaces the glyph, marked as a ligature, with no further
        // matching.
        if (components == 1)
        {
            SetGlyphClass(ref _buffer.Cur, target, PropsLigature, true, false);
            _buffer.ReplaceGlyph(target);
            return true;
        }
        // The component ids start at lig + 4. MatchInput compares the second input glyph with the
        // first of them.
        var m = new Matcher(MatchKind.Glyph, lig + 4, 0, 0);
        if (MatchInput(components, m, out int end, out int total))
        {
            LigateInput(components, end, target, total);
            return true;
        }
        return false;
    }

    /// <summary>对应 ligate_input：合并簇、写入连字字形，并为夹在其间及其后的标记重设所属成分。</summary>
    private void LigateInput(int count, int matchEnd, ushort ligGlyph, int totalComponents)
    {
        // Merges the matched range into one cluster, decides the new glyph's class, emits it in
        // place of the first component, and consumes the others. Marks found between or after the
        // components are re-pointed to the components of the new ligature.
        var buffer = _buffer;
        int[] positions = _matchPositions;

        buffer.MergeClusters(buffer.Idx, matchEnd);
        bool isBase = buffer.Info[positions[0]].IsBaseGlyph;
        bool isMark = buffer.Info[positions[0]].IsMark;

        // The result counts as a base only when the first glyph is a base and all the rest are
        // marks, and as a mark only when all of them are marks; anything else is a real ligature.
        for (int i = 1; i < count; i++)
        {
            if (!buffer.Info[positions[i]].IsMark)
            {
                isBase = false;
                isMark = false;
                break;
            }
        }

        bool isLigature = !isBase && !isMark;
        ushort classGuess = isLigature ? PropsLigature : (ushort)0;

        // Only real ligatures get an id, so marks later attached to them can record which
        // component they sit on.
        int lig_id = isLigature ? AllocateLigId() : 0;
        int last_lig_id = buffer.Cur.LigId;
        int last_num_components = buffer.Cur.LigNumComps;
        int components = last_num_components; // components_so_far

        if (isLigature)
        {
            buffer.Cur.SetLigPropsForLigature(lig_id, totalComponents);
            // Clearing default-ignorable keeps MaySkip from treating the new ligature as
            // skippable.
            buffer.Cur.Flags &= ~UFlags.DefaultIgnorable;
        }
        SetGlyphClass(ref buffer.Cur, ligGlyph, classGuess, true, false);
        buffer.ReplaceGlyph(ligGlyph);

        // Glyphs skipped during matching (mostly marks) lie between the component positions. Each
        // is passed through and, for a real ligature, renumbered onto the new ligature.
        for (int i = 1; i < count; i++)
        {
            while (buffer.Idx < positions[i])
            {
                if (isLigature)
                {
                    int this_comp = buffer.Cur.LigComp;
                    if (this_comp == 0) this_comp = last_num_components;
                    // Example: the first component is itself a 2-part ligature. A mark on its part
                    // 1 gets component 1. After a one-part second component, components is 3, so a
                    // mark on it with component 1 gets 3 - 1 + 1 = 3.
                    int new_lig_comp = components - last_num_components + Math.Min(this_comp, last_num_components);
                    buffer.Cur.SetLigPropsForMark(lig_id, new_lig_comp);
                }
                buffer.NextGlyph();
            }
            last_lig_id = buffer.Cur.LigId;
            last_num_components = buffer.Cur.LigNumComps;
            components += last_num_components;
            // The component itself is consumed; only the ligature glyph emitted above stays.
            buffer.SkipGlyph();
        }

        // 紧随其后、仍挂在最后一个成分连字上的标记，也改挂到新连字
        if (!isMark && last_lig_id != 0)
        {
            // The scan stops at the first glyph that is not on the last component's ligature or
            // that is a ligature itself (component 0).
            for (int i = buffer.Idx; i < buffer.Len; i++)
            {
                if (last_lig_id != buffer.Info[i].LigId)
                    break;
                int this_comp = buffer.Info[i].LigComp;
                if (this_comp == 0)
                    break;
                int new_lig_comp = components - last_num_components + Math.Min(this_comp, last_num_components);
                buffer.Info[i].SetLigPropsForMark(lig_id, new_lig_comp);
            }
        }
    }

    /// <summary>取下一个非零的 3 位连字 id（1..7）。</summary>
    private int AllocateLigId()
    {
        // Uses only 3 bits of the buffer serial. 0 is skipped because ligature id 0 means 'not in
        // a ligature' throughout this code.
        int id;
        do id = _buffer.NextSerial() & 7; while (id == 0);
        return id;
    }

    private bool ApplyContext(ReadOnlySpan<byte> s, int st, int format, int glyph, bool chain)
    {
        // Formats 1, 2 and 3 select rules by glyph, by class and by coverage. The chain flag picks
        // the backtrack/input/lookahead layout.
        switch (format)
        {
            case 1:
                return ContextFormat1(s, st, glyph, chain);
            case 2:
                return ContextFormat2(s, st, glyph, chain);
            case 3:
                return ContextFormat3(s, st, glyph, chain);
            default:
                return false;
        }
    }

    private bool ContextFormat1(ReadOnlySpan<byte> s, int st, int glyph, bool chain)
    {
        // The coverage index of the current glyph selects the rule set, and rules compare glyph
        // ids directly.
        int cov = Ot.Coverage(s, st + Be.U16(s, st + 2), glyph);
        if (cov == NotCovered) return false;

        // 格式 1：按 coverage 索引选规则集，逐个比对字形
        return ApplyRuleSet(s, st, st + 4, cov, MatchKind.Glyph, 0, 0, 0, chain);
    }

    private bool ContextFormat2(ReadOnlySpan<byte> s, int st, int glyph, bool chain)
    {
        if (Ot.Coverage(s, st + Be.U16(s, st + 2), glyph) == NotCovered)
            return false;

        // A chain subtable stores three class-definition offsets. A zero offset is passed on as 0
        // instead of being added to st.
        int backtrackClassDef = 0;
        int inputClassDef;
        int lookaheadClassDef = 0;
        int ruleSetOffset;
        if (!chain)
        {
            inputClassDef = st + Be.U16(s, st + 4);
            ruleSetOffset = st + 6;
        }
        else
        {
            var backtrack = Be.U16(s, st + 4);
            var input = Be.U16(s, st + 6);
            var lookahead = Be.U16(s, st + 8);
            backtrackClassDef = backtrack == 0 ? 0 : st + backtrack;
            inputClassDef = input == 0 ? 0 : st + input;
            lookaheadClassDef = lookahead == 0 ? 0 : st + lookahead;
            ruleSetOffset = st + 10;
        }

        // 格式 2：按输入类别选规则集，逐个比对类别
        int inputSet = Ot.ClassOf(s, inputClassDef, glyph);
        // The current glyph's input class selects the rule set, and the later input glyphs are
        // compared by class.
        return ApplyRuleSet(s, st, ruleSetOffset, inputSet, MatchKind.Class,
                            backtrackClassDef, inputClassDef, lookaheadClassDef, chain);
    }

    private bool ApplyRuleSet(ReadOnlySpan<byte> s, int st, int ruleSetOffset, int ruleSet, MatchKind kind,
                              int backtrackClassDef, int inputClassDef, int lookaheadClassDef, bool chain)
    {
        // Returns false when the index is past the rule set count or the set's offset is null, so
        // an uncovered class applies nothing.
        if (ruleSet >= Be.U16(s, ruleSetOffset)) return false;
        int rsOffset = Be.U16(s, ruleSetOffset + 2 + ruleSet * 2);
        if (rsOffset == 0) return false;
        int rs = st + rsOffset;

        int ruleCount = Be.U16(s, rs);
        for (int cnt = 0; cnt < ruleCount; cnt++)
        {
            int r = rs + Be.U16(s, rs + 2 + cnt * 2);
            // Plain rule: input count, lookup count, count - 1 input values, then the 4-byte
            // lookup records.
            if (!chain)
            {
                int count = Be.U16(s, r);
                int lookupCount = Be.U16(s, r + 2);
                // A rule with no input cannot match, because the current glyph is always the first
                // input.
                if (count == 0) continue;

                var m = new Matcher(kind, r + 4, inputClassDef, 0);
                if (MatchInput(count, m, out int end, out _))
                {
                    ApplyNested(count, lookupCount, r + 4 + ((count - 1) * 2), end);
                    return true;
                }
            }
            else
            {
                // Chain rule: backtrack count and values, input count with count - 1 values,
                // lookahead count and values, then the lookup count with its records at p + 2.
                int p = r;

                int backtrackCount = Be.U16(s, p); p += 2;
                int backtrackOffset = p; p += backtrackCount * 2;

                int inputCount = Be.U16(s, p); p += 2;
                int inputOffset = p;
                if (inputCount == 0) continue;
                p += (inputCount - 1) * 2;

                int lookaheadCount = Be.U16(s, p); p += 2;
                int lookaheadOffset = p; p += lookaheadCount * 2;

                int lookupCount = Be.U16(s, p);

                var mI = new Matcher(kind, inputOffset, inputClassDef, 0);
                // Input is matched first because lookahead starts where input ended. Backtrack
                // then reads the output side, and the first rule to pass all three checks wins.
                if (MatchInput(inputCount, mI, out int end, out _))
                {
                    var mB = new Matcher(kind, backtrackOffset, backtrackClassDef, 0);
                    if (MatchBacktrack(backtrackCount, mB))
                    {
                        var mL = new Matcher(kind, lookaheadOffset, lookaheadClassDef, 0);
                        if (MatchLookahead(lookaheadCount, mL, end))
                        {
                            ApplyNested(inputCount, lookupCount, p + 2, end);
                            return true;
                        }
                    }
                }
            }
        }
        return false;
    }

    private bool ContextFormat3(ReadOnlySpan<byte> s, int st, int glyph, bool chain)
    {
        // Layout: glyph count, lookup count, one coverage offset per input glyph from st + 6, then
        // the lookup records.
        if (!chain)
        {
            int inputCount = Be.U16(s, st + 2);
            int lookupCount = Be.U16(s, st + 4);
            const int innerBase = 6;

            if (inputCount == 0) return false;
            // The array starts at the second coverage offset, because the first is checked
            // directly against the current glyph just below.
            Matcher m = new(MatchKind.Coverage, st + 8, 0, st);
            if (Ot.Coverage(s, st + Be.U16(s, st + 6), glyph) == NotCovered)
                return false;
            if (!MatchInput(inputCount, m, out int end, out _)) return false;
            ApplyNested(inputCount, lookupCount, st + innerBase + inputCount * 2, end);
            return true;
        }
        else
        {
            // Chain layout: backtrack coverages, input coverages, lookahead coverages, lookup
            // count and records, each list preceded by its count.
            int p = st + 2;

            int backtrackCount = Be.U16(s, p); p += 2;
            int backtrackOffset = p; p += backtrackCount * 2;

            int inputCount = Be.U16(s, p); p += 2;
            // inputOffset skips the first input coverage, which is checked separately against the
            // current glyph through inputOffset - 2.
            int inputOffset = p + 2; p += inputCount * 2;

            int lookaheadCount = Be.U16(s, p); p += 2;
            int lookaheadOffset = p; p += lookaheadCount * 2;

            int lookupCount = Be.U16(s, p);
            if (inputCount == 0) return false;
            if (Ot.Coverage(s, st + Be.U16(s, inputOffset - 2), glyph) == NotCovered)
                return false;
            var mI = new Matcher(MatchKind.Coverage, inputOffset, 0, st);
            if (!MatchInput(inputCount, mI, out int end, out _)) return false;
            var mB = new Matcher(MatchKind.Coverage, backtrackOffset, 0, st);
            if (!MatchBacktrack(backtrackCount, mB)) return false;
            var mL = new Matcher(MatchKind.Coverage, lookaheadOffset, 0, st);
            if (!MatchLookahead(lookaheadCount, mL, end)) return false;
            ApplyNested(inputCount, lookupCount, p + 2, end);
            return true;
        }
    }

    private bool ApplyReverseChain(ReadOnlySpan<byte> s, int st, int format, int glyph)
    {
        if (format != 1) return false;
        // Reverse chaining only runs as a top-level lookup with no GSUB output pending, since it
        // writes the glyph directly in the input array.
        if (_nestingLeft != MaxNesting || _buffer.HaveOutput) return false;

        int cov = Ot.Coverage(s, st + Be.U16(s, st + 2), glyph);
        if (cov == NotCovered) return false;

        int p = st + 4;
        int backtrackCount = Be.U16(s, p); p += 2;
        int backtrackOffset = p; p += backtrackCount * 2;
        int lookaheadCount = Be.U16(s, p); p += 2;
        int lookaheadOffset = p; p += lookaheadCount * 2;
        int glyphCount = Be.U16(s, p);
        // The substitute array holds glyphCount entries indexed by coverage, so a larger index has
        // no substitute.
        if (cov >= glyphCount) return false;
        if (!MatchBacktrack(backtrackCount, new Matcher(MatchKind.Coverage, backtrackOffset, 0, st))) return false;
        if (!MatchLookahead(lookaheadCount, new Matcher(MatchKind.Coverage, lookaheadOffset, 0, st), _buffer.Idx + 1)) return false;

        ushort replacement = Be.U16(s, p + 2 + cov * 2);
        SetGlyphClass(ref _buffer.Cur, replacement, classGuess: 0);
        // The glyph is written in place with no output step, matching the backwards in-place walk
        // in ApplyLookup.
        _buffer.Cur.Glyph = replacement;
        return true;
    }

    /// <summary>
    /// Mirrors ApplyGsub. Positioning subtables that apply move buffer.Idx forward themselves.
    /// </summary>
    private bool ApplyGpos(int type, int st)
    {
        var s = S;
        var buffer = _buffer;
        int glyph = buffer.Cur.Glyph;
        int format = Be.U16(s, st);

        switch (type)
        {
            case OtLookup.GposSingle:
            {
                int cov = Ot.Coverage(s, st + Be.U16(s, st + 2), glyph);
                if (cov == NotCovered) return false;
                int valueFormat = Be.U16(s, st + 4);
                int p;
                if (format == 1)
                    p = st + 6;
                else if (format == 2)
                {
                    if (cov >= Be.U16(s, st + 6)) return false;
                    // Format 2 stores one value record per covered glyph. Example: valueFormat
                    // 0x0005 gives 4-byte records, so coverage index 3 reads at st + 8 + 12.
                    p = st + 8 + cov * ValueSize(valueFormat);
                }
                else return false;
                ApplyValue(s, valueFormat, p, ref buffer.Pos[buffer.Idx]);
                buffer.Idx++;
                return true;
            }

            case OtLookup.GposPair:
                return ApplyPair(s, st, format, glyph);

            case OtLookup.GposCursive:
                return format == 1 && ApplyCursive(s, st, glyph);

            case OtLookup.GposMarkBase:
                return format == 1 && ApplyMarkBase(s, st, glyph);

            case OtLookup.GposMarkLig:
                return format == 1 && ApplyMarkLig(s, st, glyph);

            case OtLookup.GposMarkMark:
                return format == 1 && ApplyMarkMark(s, st, glyph);

            case OtLookup.GposContext:
            case OtLookup.GposChainContext:
                return ApplyContext(s, st, format, glyph, chain: type == OtLookup.GposChainContext);

            default:
                return false;
        }
    }

    /// <summary>
    /// Byte size of a ValueRecord: 2 bytes for each set bit in the low 8 format bits. This is used
    /// as the stride even though ApplyValue reads only the first three fields.
    /// </summary>
    private static int ValueSize(int format)
        => PopCount(format & 0xFF) * 2;

    /// <summary>
    /// Clears the lowest set bit on each pass, so the loop runs once per set bit.
    /// </summary>
    private static int PopCount(int v)
    {
        int c = 0;
        while (v != 0) { v &= v - 1; c++; }
        return c;
    }

    /// <summary>读 GPOS ValueRecord（X/Y 放置与 X 前进）并累加到位置；返回是否有非零值。</summary>
    private static bool ApplyValue(ReadOnlySpan<byte> s, int format, int p, ref GlyphPos pos)
    {
        // Fields are read in format-bit order, and each present field moves p forward by 2. Bits
        // above 0x4 are not read here.
        bool ok = false;
        if ((format & 0x1) != 0) { int v = Be.I16(s, p); pos.XOffset += v; ok |= v != 0; p += 2; } // XPlacement
        if ((format & 0x2) != 0) { int v = Be.I16(s, p); pos.YOffset += v; ok |= v != 0; p += 2; } // YPlacement
        if ((format & 0x4) != 0) { int v = Be.I16(s, p); pos.XAdvance += v; ok |= v != 0; }         // XAdvance
        return ok;
    }

    /// <summary>
    /// Finds the next glyph this lookup does not skip, looks up the pair value by glyph (format 1)
    /// or by class pair (format 2), and adds the first and second values to the two glyphs'
    /// positions.
    /// </summary>
    private bool ApplyPair(ReadOnlySpan<byte> s, int st, int format, int glyph)
    {
        var buffer = _buffer;
        int cov = Ot.Coverage(s, st + Be.U16(s, st + 2), glyph);
        if (cov == NotCovered) return false;

        bool appliedKern = false;
        bool skippyUnsafe = false;
        // Without a matcher, the iterator takes the next non-skippable glyph and steps over
        // default-ignorables.
        var j_it = Iter(context: skippyUnsafe, start: buffer.Idx, numItems: 1, m: default);
        if (!Next(ref j_it)) return false;
        int j = j_it.Idx;
        int secondGlyph = buffer.Info[j].Glyph;
        int f1 = Be.U16(s, st + 4);
        int f2 = Be.U16(s, st + 6);
        int sz1 = ValueSize(f1);
        int sz2 = ValueSize(f2);

        int vp1;
        if (format == 1)
        {
            if (cov >= Be.U16(s, st + 8)) return false;
            int ps = st + Be.U16(s, st + 10 + cov * 2);
            ushort nPairs = Be.U16(s, ps);
            int bytesPer = 2 + sz1 + sz2;
            // Pair records are searched by second glyph id with a binary search, each record being
            // 2 bytes of glyph id plus both value records.
            int lo = 0, hi = nPairs - 1;
            vp1 = -1;
            while (lo <= hi)
            {
                int mid = (lo + hi) / 2;
                int q = ps + 2 + mid * bytesPer;
                int g = Be.U16(s, q);
                if (g < secondGlyph) lo = mid + 1;
                else if (g > secondGlyph) hi = mid - 1;
                else { vp1 = q + 2; break; }
            }
            if (vp1 < 0) return false;
        }
        else if (format == 2)
        {
            int c1 = Ot.ClassOf(s, st + Be.U16(s, st + 8), glyph);
            int c2 = Ot.ClassOf(s, st + Be.U16(s, st + 10), secondGlyph);
            int class1Count = Be.U16(s, st + 12);
            int class2Count = Be.U16(s, st + 14);
            if (c1 >= class1Count || c2 >= class2Count) return false;
            // Row-major class matrix. Example: c1 2, c2 1, class2Count 3 and 4 bytes per record
            // read at st + 16 + 7 × 4 = st + 44.
            int rec = st + 16 + (c1 * class2Count + c2) * (sz1 + sz2);
            vp1 = rec;
        }
        else return false;
        bool ok1 = ApplyValue(s, f1, vp1, ref buffer.Pos[buffer.Idx]);
        bool ok2 = ApplyValue(s, f2, vp1 + sz1, ref buffer.Pos[j]);
        if (ok1 | ok2) appliedKern = true;
        // A nonzero kern ties the two glyphs, so the second is flagged unsafe to break.
        if (appliedKern) buffer.Info[j].Flags |= UFlags.UnsafeToBreak;
        if (sz2 != 0) j++;
        // With no second value, the cursor stops on the second glyph so it can begin the next
        // pair; otherwise the cursor moves past it.
        buffer.Idx = j;   // 第二子格消耗（仅 f2!=0）
        return true;
    }

    // ----------- GSUB/GPOS Marks -----------

    private void ReadAnchor(ReadOnlySpan<byte> s, int anchor, out int x, out int y)
    {
        int format = Be.U16(s, anchor);
        if (format < 1 || format > 3)
            throw new InvalidFontException("Invalid anchor format.");
        x = Be.I16(s, anchor + 2);
        y = Be.I16(s, anchor + 4);
        // 格式 2/3 的附加数据不读取，只取坐标。
    }

    /// <summary>CursivePos：前一字形的出口锚点接当前字形的入口锚点，按文本方向调整前进宽度；
    /// 子方挂到父方（未设 RightToLeft 查找标志时父子对调），锚点竖直差写入子方 YOffset。</summary>
    private bool ApplyCursive(ReadOnlySpan<byte> s, int st, int glyph)
    {
        var buffer = _buffer;
        int cov = Ot.Coverage(s, st + Be.U16(s, st + 2), glyph);
        if (cov == NotCovered || cov >= Be.U16(s, st + 4)) return false;
        // Each entry-exit record is 4 bytes: entry anchor offset, then exit anchor offset. A zero
        // offset means the anchor is absent.
        int entry = Be.U16(s, st + 6 + cov * 4);
        if (entry == 0) return false;

        var it = Iter(context: false, start: buffer.Idx, numItems: 1, m: default);
        // The exit anchor comes from the previous glyph this lookup does not skip.
        if (!Prev(ref it)) return false;
        int i = it.Idx, j = buffer.Idx;

        int c2 = Ot.Coverage(s, st + Be.U16(s, st + 2), buffer.Info[i].Glyph);
        if (c2 == NotCovered || c2 >= Be.U16(s, st + 4)) return false;
        int exit = Be.U16(s, st + 6 + c2 * 4 + 2);
        if (exit == 0) return false;

        ReadAnchor(s, st + exit, out int ex, out int ey);
        ReadAnchor(s, st + entry, out int ax, out int ay);

        var pos = buffer.Pos;
        // Example, left to right: exit x 500 with XOffset 0 sets the previous advance to 500. An
        // entry x of 20 then reduces both the current advance and the current XOffset by 20.
        if (!buffer.RightToLeft)
        {
            // 从左到右：出口锚点决定前一字形的前进宽度
            pos[i].XAdvance = ex + pos[i].XOffset;
            int d = ax + pos[j].XOffset;
            pos[j].XAdvance -= d;
            pos[j].XOffset -= d;
        }
        else
        {
            // 从右到左：入口锚点决定当前字形的前进宽度
            int d = ex + pos[i].XOffset;
            pos[i].XAdvance -= d;
            pos[i].XOffset -= d;
            pos[j].XAdvance = ax + pos[j].XOffset;
        }

        // By default the previous glyph hangs from the current one. Without the right-to-left
        // lookup flag, the roles swap and the vertical difference changes sign.
        int child = i, newParent = j;
        int oy = ay - ey;

        // 未设 RightToLeft 查找标志时父子对调
        if ((LookupProps & LookupRightToLeft) == 0)
        {
            (newParent, child) = (child, newParent);
            oy = -oy;
        }

        // Must run before the new link is written, so that the child's old chain is turned around
        // rather than cut off.
        ReverseCursiveMinorOffset(pos, child, newParent, buffer.Len);   // 先反转子方原有的连接链

        pos[child].AttachType = AttachCursive;
        // A relative distance, so the link stays valid when positions are read by index later.
        pos[child].AttachChain = newParent - child; // 指向父字形的相对距离
        pos[child].YOffset = oy;

        // 父方反指子方时撤销父方的连接，避免成环
        if (pos[newParent].AttachChain == -pos[child].AttachChain)
        {
            // A parent pointing back at its child would form a two-glyph loop, so the parent's
            // link and vertical offset are dropped.
            pos[newParent].AttachChain = 0;
            pos[newParent].YOffset = 0;
        }

        buffer.Info[j].Flags |= UFlags.UnsafeToBreak;
        buffer.Idx++;
        return true;
    }

    /// <summary>反转 i 原有的 cursive 连接链，使其改挂 newParent 时不破坏既有链；
    /// 沿途的相对偏移与竖直偏移一并取反，链长以 MaxContextLength 为上限。</summary>
    private static void ReverseCursiveMinorOffset(GlyphPos[] pos, int i, int newParent, int len)
    {
        // Walks the old chain from i, unlinking each step, and stops at newParent, at a
        // non-cursive or empty link, at an index out of range, or after MaxContextLength steps.
        Span<int> chain = stackalloc int[MaxContextLength];
        Span<int> offsets = stackalloc int[MaxContextLength];
        int n = 0;
        int cur = i;
        while (n < chain.Length)
        {
            int off = pos[cur].AttachChain;
            if (off == 0) break;
            if ((pos[cur].AttachType & AttachCursive) == 0) break;
            pos[cur].AttachChain = 0; // 断开当前连接
            int next = cur + off;
            if (next == newParent || (uint)next >= (uint)len) break; // 防护：异常连接直接停止
            chain[n] = cur;
            offsets[n] = off;
            n++;
            cur = next;
        }
        // Runs from the far end so each glyph's YOffset is read before it is overwritten. Example:
        // links 3→4→5 are rebuilt as 5→4→3.
        for (int k = n - 1; k >= 0; k--) // 反向重建链
        {
            int parent = chain[k];
            int child = parent + offsets[k];
            pos[child].YOffset = -pos[parent].YOffset;
            pos[child].AttachChain = -offsets[k];
            pos[child].AttachType = AttachCursive;
        }
    }

    /// <summary>
    /// Attaches the current mark to the glyph at glyphPos, using the mark's class to pick the
    /// anchor row at glyphIndex. It then sets the offset and the attachment link and advances the
    /// cursor.
    /// </summary>
    private bool MarkArrayApply(ReadOnlySpan<byte> s, int markArray, int markIndex,
                                int glyphIndex, int anchorArray, int classCount, int glyphPos)
    {
        var buffer = _buffer;
        if (markIndex >= Be.U16(s, markArray))
            return false;

        // Mark records are 4 bytes: class, then an anchor offset relative to the mark array.
        int otherOff = markArray + 2 + markIndex * 4;
        int markClass = Be.U16(s, otherOff);
        int markAnchor = markArray + Be.U16(s, otherOff + 2);
        if (markClass >= classCount)
            return false;

        // The anchor matrix is indexed by glyphIndex × classCount + markClass. A zero offset means
        // there is no anchor, so nothing is applied.
        int entryAnchor = Be.U16(s, anchorArray + 2 + (glyphIndex * classCount + markClass) * 2);
        if (entryAnchor == 0)
            return false;

        ReadAnchor(s, markAnchor, out int mx, out int my);
        ReadAnchor(s, anchorArray + entryAnchor, out int bx, out int by);

        ref var pos = ref buffer.Pos[buffer.Idx];
        // Example: a base anchor at (300, 600) and a mark anchor at (50, 0) give XOffset 250 and
        // YOffset 600 before the cross-stream term is added.
        pos.XOffset = bx - mx;
        pos.YOffset = (by - my) + ResolveCrossOffset(buffer.Pos, buffer.Len, glyphPos);
        pos.AttachType = AttachMark;
        pos.AttachChain = glyphPos - buffer.Idx;

        buffer.Idx++;
        return true;
    }

    /// <summary>沿基座的 cursive 连接链累加各父方的 YOffset，使标记随基座的竖直偏移移动。</summary>
    private static int ResolveCrossOffset(GlyphPos[] pos, int len, int glyphPos)
    {
        // Starts from the base's own YOffset and adds each cursive parent's YOffset. The walk
        // takes fewer than len steps and stops at a missing or out-of-range link.
        int y = pos[glyphPos].YOffset;
        for (int guard = 1; guard < len && (pos[glyphPos].AttachType & AttachCursive) != 0; guard++)
        {
            int rel = pos[glyphPos].AttachChain;
            if (rel == 0) break;
            int parent = glyphPos + rel;
            if ((uint)parent >= (uint)len) break;
            glyphPos = parent;
            y += pos[glyphPos].YOffset;
        }
        return y;
    }

    /// <summary>向前查找标记可附着的基座字形（跳过标记），结果在同一查找内缓存；
    /// checkAccept 时，多重替换拆出的后续成分只有在基座覆盖表内才可作基座。</summary>
    private int FindBase(bool checkAccept, ReadOnlySpan<byte> s, int baseCoverage)
    {
        // Searches backwards for the nearest glyph that is not a mark and not default-ignorable.
        // Only the stretch scanned since the last call is searched, so a run of marks after one
        // base costs a single scan.
        var buffer = _buffer;
        // If the cursor has moved before the cached range, the cache no longer describes the
        // glyphs behind it and is discarded.
        if (_lastBaseUntil > buffer.Idx)
        {
            _lastBaseUntil = 0;
            _lastBase = -1;
        }

        var markIter = Iter(false, 0, 0, default);
        // Fixed ignore-marks props replace the lookup's own flags, so marks are skipped whatever
        // the lookup says.
        markIter.Props = LookupIgnoreMarks;

        for (int i = buffer.Idx; i > _lastBaseUntil; i--)
        {
            ref var info = ref buffer.Info[i - 1];

            var skip = MaySkip(info, markIter.Props, markIter.IgnoreZwnj, markIter.IgnoreZwj);
            if (skip == Skip.Yes)
                continue;

            bool isBase = (info.Mask & markIter.Mask) != 0 && skip == Skip.No;
            // A rejected multiplied component can still be the base when it appears in the base
            // coverage table.
            if (isBase && checkAccept && !Accept(i - 1) && Ot.Coverage(s, baseCoverage, info.Glyph) == NotCovered)
                isBase = false;
            if (isBase)
            {
                _lastBase = i - 1;
                break;
            }
        }

        // If nothing new was found, _lastBase keeps the base from the earlier scan. Example: a
        // base at 0 with marks at 1 and 2 returns 0 on both calls.
        _lastBaseUntil = buffer.Idx;
        return _lastBase;
    }

    // 多重替换拆出的成分，若紧接同一序列的前一成分，则不视为可接受的基座。
    private bool Accept(int idx)
    {
        // Rejects only a non-first multiplied component whose previous glyph is the preceding
        // component of the same sequence (same ligature id, component number one higher) and not a
        // mark.
        var info = _buffer.Info;
        return !info[idx].IsMultiplied
            || info[idx].LigComp == 0
            || idx == 0
            || info[idx - 1].IsMark
            || !info[idx - 1].IsMultiplied
            || info[idx].LigId != info[idx - 1].LigId
            || info[idx].LigComp != info[idx - 1].LigComp + 1;
    }

    private bool ApplyMarkBase(ReadOnlySpan<byte> s, int st, int glyph)
    {
        int mcov = Ot.Coverage(s, st + Be.U16(s, st + 2), glyph);
        if (mcov == NotCovered) return false;

        int bcoverage = st + Be.U16(s, st + 4);
        int cs = Be.U16(s, st + 6);
        int marks = st + Be.U16(s, st + 8);
        int anchors = st + Be.U16(s, st + 10);

        // Base coverage is passed in so that FindBase can still accept a decomposed component this
        // subtable explicitly covers.
        int bcs = FindBase(checkAccept: true, s, bcoverage);
        if (bcs < 0) return false;
        int bi = Ot.Coverage(s, bcoverage, _buffer.Info[bcs].Glyph);
        if (bi == NotCovered) return false;
        if (bi >= Be.U16(s, anchors)) return false;
        return MarkArrayApply(s, marks, mcov, bi, anchors, cs, bcs);
    }

    private bool ApplyMarkLig(ReadOnlySpan<byte> s, int st, int glyph)
    {
        var buffer = _buffer;
        int mcov = Ot.Coverage(s, st + Be.U16(s, st + 2), glyph);
        if (mcov == NotCovered) return false;

        int bcs = FindBase(checkAccept: false, s, 0);
        if (bcs < 0) return false;
        // The ligature is found without the multiplied-component check and must be in the
        // subtable's ligature coverage.
        int li = Ot.Coverage(s, st + Be.U16(s, st + 4), buffer.Info[bcs].Glyph);
        if (li == NotCovered) return false;

        int cs = Be.U16(s, st + 6);
        int marks = st + Be.U16(s, st + 8);
        int lis = st + Be.U16(s, st + 10);
        if (li >= Be.U16(s, lis)) return false;

        int la = lis + Be.U16(s, lis + 2 + li * 2);
        int nAnchors = Be.U16(s, la);
        if (nAnchors == 0) return false;

        int thisLig = buffer.Info[bcs].LigId;
        int thisComp = buffer.Cur.LigId;
        int thisCompNum = buffer.Cur.LigComp;
        // Example: for a 3-anchor ligature, a mark on component 2 of the same ligature uses anchor
        // row 1. A mark not tied to it uses the last row, 2.
        int comp = (thisLig != 0 && thisLig == thisComp && thisCompNum > 0)
            ? Math.Min(nAnchors, thisCompNum) - 1
            : nAnchors - 1;

        return MarkArrayApply(s, marks, mcov, comp, la, cs, bcs);
    }

    private bool ApplyMarkMark(ReadOnlySpan<byte> s, int st, int glyph)
    {
        var buffer = _buffer;
        int mcov = Ot.Coverage(s, st + Be.U16(s, st + 2), glyph);
        if (mcov == NotCovered) return false;

        var it = Iter(context: false, start: buffer.Idx, numItems: 1,
                      m: default);
        // Clearing the ignore flags keeps marks visible, so the previous glyph found is whatever
        // glyph precedes, which must then be a mark.
        it.Props = LookupProps & ~LookupIgnoreFlags;
        if (!Prev(ref it)) return false;
        int j = it.Idx;
        ref var prev = ref buffer.Info[j];
        if (!prev.IsMark) return false;

        int thisLig = buffer.Cur.LigId;
        int prevLig = prev.LigId;
        int thisComp = buffer.Cur.LigComp;
        int prevComp = prev.LigComp;
        // With the same ligature id, the marks must share a component, unless neither is in a
        // ligature. With different ids, one of them must sit on a ligature glyph itself (component
        // 0).
        bool componentMatched = thisLig == prevLig
            ? thisLig == 0 || thisComp == prevComp
            : (thisLig > 0 && thisComp == 0) || (prevLig > 0 && prevComp == 0);
        if (!componentMatched) return false;

        int oc = Ot.Coverage(s, st + Be.U16(s, st + 4), prev.Glyph);
        if (oc == NotCovered) return false;

        int cs = Be.U16(s, st + 6);
        int p1m = st + Be.U16(s, st + 8);
        int p2a = st + Be.U16(s, st + 10);
        if (oc >= Be.U16(s, p2a)) return false;

        return MarkArrayApply(s, p1m, mcov, oc, p2a, cs, j);
    }

    public static bool TryGetPairAdjustment(LayoutTable gpos, OtLookup lookup, int first, int second,
                                            out int firstAdvance)
    {
        // Read-only query that leaves the buffer untouched. It returns the first glyph's X advance
        // from the first digest-eligible subtable holding a value for the pair, using no skipping
        // and no position state.
        firstAdvance = 0;
        if (lookup.Type != OtLookup.GposPair || !lookup.Digest.MayHave(first)) return false;

        var s = gpos.Data.Span;
        int[] subtables = lookup.Subtables;
        var digests = lookup.SubtableDigests;
        int eligible = 0;
        for (int i = 0; i < subtables.Length; i++)
        {
            if (!digests[i].MayHave(first)) continue;
            // 边界查询只读、无副作用；候选子表超出上限时放弃，不给出片面的调整。
            if (++eligible > MaxBoundarySubtables) return false;
            int st = subtables[i];
            int format = Be.U16(s, st);
            int cov = Ot.Coverage(s, st + Be.U16(s, st + 2), first);
            if (cov == NotCovered) continue;

            int f1 = Be.U16(s, st + 4);
            int f2 = Be.U16(s, st + 6);
            int sz1 = ValueSize(f1);
            int sz2 = ValueSize(f2);

            int vp1;
            if (format == 1)
            {
                if (cov >= Be.U16(s, st + 8)) continue;
                int ps = st + Be.U16(s, st + 10 + cov * 2);
                ushort nPairs = Be.U16(s, ps);
                int bytesPer = 2 + sz1 + sz2;
                int lo = 0, hi = nPairs - 1;
                vp1 = -1;
                while (lo <= hi)
                {
                    int mid = (lo + hi) / 2;
                    int q = ps + 2 + mid * bytesPer;
                    int g = Be.U16(s, q);
                    if (g < second) lo = mid + 1;
                    else if (g > second) hi = mid - 1;
                    else { vp1 = q + 2; break; }
                }
                if (vp1 < 0) continue;
            }
            else if (format == 2)
            {
                int c1 = Ot.ClassOf(s, st + Be.U16(s, st + 8), first);
                int c2 = Ot.ClassOf(s, st + Be.U16(s, st + 10), second);
                int class1Count = Be.U16(s, st + 12);
                int class2Count = Be.U16(s, st + 14);
                if (c1 >= class1Count || c2 >= class2Count) continue;
                int rec = st + 16 + (c1 * class2Count + c2) * (sz1 + sz2);
                vp1 = rec;
            }
            else continue;

            // A scratch position collects the value, so only XAdvance from the first record is
            // reported. The second glyph's value is not read.
            GlyphPos pos = default;
            ApplyValue(s, f1, vp1, ref pos);
            firstAdvance = pos.XAdvance;
            return true;
        }

        return false;
    }
}
