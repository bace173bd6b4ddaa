/*
 * Compiles a shaping plan from a face's GSUB and GPOS tables. Create queues feature requests on a
 * Builder in the order and stage the script's shaper needs. Compile then picks the language
 * system, merges repeated requests per tag, gives each kept feature a bit range in a 32-bit glyph
 * mask, and resolves the font's lookups into per-stage GSUB groups and one GPOS list.
 * Builder.GsubPause separates the GSUB stages, and a feature's stage is the pause count at the
 * time it was requested. After compiling lookups, Compile derives the kerning choices and the
 * per-feature masks that the Indic-family and Arabic passes read.
 */
using System;
using System.Collections.Generic;
using JalleDor.Text.OpenType;
using JalleDor.Text.OpenType.Layout;
using JalleDor.Unicode;

namespace JalleDor.Text.Shaping
{
    /// <summary>The outcome of feature compilation: lookups per pipeline stage plus buffer masks.</summary>
    internal sealed class ShapePlan
    {
        /// <summary>
        /// Shaper family chosen from the script by KindOf; Compile uses it to decide whether the
        /// Indic or Arabic masks are filled in.
        /// </summary>
        public ScriptShaperKind Kind;
        /// <summary>
        /// Direction passed to Create; it chooses between requesting ltra/ltrm and rtla.
        /// </summary>
        public bool RightToLeft;
        /// <summary>
        /// True only for Arabic script when the font has no GSUB feature for any of isol, fina,
        /// medi and init.
        /// </summary>
        public bool ArabicFallback;
        public bool ApplyGpos;
        /// <summary>
        /// Set by Compile only when GPOS has no 'kern' feature for the chosen script; kerx is
        /// chosen over kern when both tables exist, and both need a nonzero KernMask.
        /// </summary>
        public bool ApplyKernTable;
        public bool ApplyKerxTable;
        /// <summary>
        /// Mask bits of the 'kern' feature; stays 0 if kern did not get a mask.
        /// </summary>
        public uint KernMask;
        /// <summary>
        /// True when GPOS is absent or has no lookups.
        /// </summary>
        public bool AdjustMarkOffsetsWhenZeroing;
        /// <summary>
        /// Each of these five holds the value-1 bit of the feature's range, or 0 if the feature got
        /// no mask; they are filled only for Indic, Khmer, Myanmar and USE plans.
        /// </summary>
        public uint IndicRphfMask;
        public uint IndicHalfMask;
        public uint IndicBlwfMask;
        public uint IndicPstfMask;
        public uint IndicPrefMask;

        /// <summary>
        /// Order matters: Compile refers to entries by position, treats positions 2, 3 and 5 (fin2,
        /// fin3, med2) as Syriac-only, and maps each position to a slot through
        /// ArabicShaping.ActionForFeatureIndex.
        /// </summary>
        private static readonly uint[] s_arabicFeatures = {
            Tag("isol"), Tag("fina"), Tag("fin2"), Tag("fin3"), Tag("medi"), Tag("med2"), Tag("init"),
        };

        /// <summary>
        /// Bit 31 is shared by every global feature whose only value is 1, so a glyph carrying this
        /// bit has all of them on.
        /// </summary>
        public const uint GlobalBit = 0x8000_0000u;
        public const int GlobalBitShift = 31;
        /// <summary>
        /// Cap on the width of one feature's range; with values clamped to 255 a range never needs
        /// more than 8 bits anyway.
        /// </summary>
        private const int MaxBitsPerFeature = 8;
        /// <summary>
        /// Requested values above this are clamped, so any value fits within the 8-bit cap.
        /// </summary>
        private const uint MaxValue = 255u;

        /// <summary>
        /// Global means on by default for the whole buffer; HasFallback keeps the feature in the
        /// plan even when neither table has it; ManualZwj and ManualZwnj clear the autoZwj and
        /// autoZwnj flags passed to its planned lookups.
        /// </summary>
        [Flags]
        private enum FFlags : byte
        {
            None = 0,
            Global = 1,
            HasFallback = 2,
            ManualZwj = 4,
            ManualZwnj = 8,
        }

        /// <summary>
        /// One queued feature request; after merging in Compile there is one per tag.
        /// </summary>
        private struct FeatureInfo
        {
            public uint Tag;
            /// <summary>
            /// Insertion order, so that requests for one tag stay in the order they were made when
            /// Compile sorts by tag.
            /// </summary>
            public int Seq;
            public uint MaxValue;
            public FFlags Flags;
            public uint DefaultValue;
            /// <summary>
            /// Number of GsubPause calls made before the request, which is the GSUB stage its
            /// lookups go into.
            /// </summary>
            public int Stage0;
        }

        /// <summary>
        /// Collects feature requests in order; Stage0 only grows, so later requests land in the
        /// same stage or a later one.
        /// </summary>
        private sealed class Builder
        {
            public readonly List<FeatureInfo> Infos = new();
            public int Stage0;

            /// <summary>
            /// Records a request without turning it on: DefaultValue stays 0 unless Global is
            /// passed, and the value is clamped to 255 for both MaxValue and DefaultValue.
            /// </summary>
            public void Add(uint tag, FFlags flags, uint value = 1)
            {
                Infos.Add(new FeatureInfo
                {
                    Tag = tag,
                    Seq = Infos.Count,
                    MaxValue = Math.Min(value, MaxValue),
                    Flags = flags,
                    DefaultValue = (flags & FFlags.Global) != 0 ? Math.Min(value, MaxValue) : 0u,
                    Stage0 = Stage0,
                });
            }

            /// <summary>
            /// Requests the feature as on by default: Global is added, so the requested value also
            /// becomes the default.
            /// </summary>
            public void Enable(uint tag, FFlags flags = FFlags.None, uint value = 1)
            {
                Add(tag, flags | FFlags.Global, value);
            }

            /// <summary>
            /// Starts a new GSUB stage, so features added after this are grouped apart from, and
            /// after, those added before.
            /// </summary>
            public void GsubPause()
            {
                Stage0++;
            }
        }

        /// <summary>The compiled feature masks, one per feature that made it into the plan.</summary>
        public FeatureMask[] Features = Array.Empty<FeatureMask>();

        /// <summary>
        /// Linear scan returning the first entry with the tag, or null when the feature was dropped
        /// during compilation.
        /// </summary>
        public FeatureMask? FindFeature(uint tag)
        {
            foreach (FeatureMask f in Features)
            {
                if (f.Tag == tag)
                {
                    return f;
                }
            }

            return null;
        }

        /// <summary>
        /// GSUB lookups grouped by shaping stage, each group sorted by lookup index and merged
        /// with their masks OR-ed.
        /// </summary>
        public PlannedLookup[][] GsubStages = Array.Empty<PlannedLookup[]>();

        /// <summary>All GPOS lookups, in index order with masks merged.</summary>
        public PlannedLookup[] GposLookups = Array.Empty<PlannedLookup>();

        /// <summary>
        /// Starts with the shared global bit set, and gains each ranged feature's default value
        /// shifted into its range.
        /// </summary>
        public uint GlobalMask = GlobalBit;
        /// <summary>The GSUB stage group after which a script applicator may reorder the buffer, or -1.</summary>
        public int FinalReorderAfterStage = -1;

        /// <summary>
        /// Eight slots indexed by ArabicShaping.ActionForFeatureIndex, each holding the value-1 bit
        /// of one form feature, or 0.
        /// </summary>
        public uint[] ArabicMasks = Array.Empty<uint>();

        /// <summary>The GPOS pair-adjustment lookups of the 'kern' feature.</summary>
        public OtLookup[] PairKernLookups = Array.Empty<OtLookup>();

        /// <summary>
        /// Requests are queued in shaping order, with pauses between groups; a tag requested more
        /// than once is merged later and keeps its earliest stage. User features are queued last,
        /// so they land in the final stage unless the same tag was already requested earlier.
        /// </summary>
        public static ShapePlan Create(OtFaceData data, Script script, uint langTag, bool rtl,
            ReadOnlySpan<(uint tag, uint value, bool global)> userFeatures)
        {
            ShapePlan plan = new() { RightToLeft = rtl, Kind = KindOf(script) };

            Builder b = new();
            // rvrn sits alone in stage 0, ahead of every other feature.
            b.Enable(Tag("rvrn"));
            b.GsubPause();
            if (!rtl)
            {
                b.Enable(Tag("ltra"));
                b.Enable(Tag("ltrm"));
            }
            else
            {
                b.Enable(Tag("rtla"));
            }

            // Fraction features are requested but not enabled, so they get a bit range only when
            // the font has them, and they are off by default.
            b.Add(Tag("frac"), FFlags.None);
            b.Add(Tag("numr"), FFlags.None);
            b.Add(Tag("dnom"), FFlags.None);

            switch (plan.Kind)
            {
                case ScriptShaperKind.Arabic:
                {
                    b.Enable(Tag("stch"));
                    b.GsubPause();
                    b.Enable(Tag("ccmp"), FFlags.ManualZwj);
                    b.Enable(Tag("locl"), FFlags.ManualZwj);
                    b.GsubPause();
                    // Only Arabic itself gets fallback forms; other scripts using the Arabic
                    // shaper need the font to provide these features.
                    bool hasFallback = script == Script.Arabic;
                    foreach (uint t in s_arabicFeatures)
                    {
                        // fin2/fin3/med2 are Syriac additions: no fallback for anyone else.
                        bool isSyriacOnly = t == Tag("fin2") || t == Tag("fin3") || t == Tag("med2");
                        // Each positional form gets a stage of its own, so one form's lookups
                        // finish before the next form's begin.
                        b.Add(t, hasFallback && !isSyriacOnly ? FFlags.HasFallback : FFlags.None);
                        b.GsubPause();
                    }
                    b.GsubPause();
                    b.Enable(Tag("rlig"), FFlags.HasFallback | FFlags.ManualZwj);
                    // With fallback, rlig is kept in a stage apart from calt.
                    if (hasFallback) { b.GsubPause(); }
                    b.Enable(Tag("calt"), FFlags.ManualZwj);
                    b.GsubPause();
                    b.Enable(Tag("rclt"), FFlags.ManualZwj);
                    b.Enable(Tag("liga"), FFlags.ManualZwj);
                    b.Enable(Tag("clig"), FFlags.ManualZwj);
                    b.Enable(Tag("mset"), FFlags.ManualZwj);
                    break;
                }
                case ScriptShaperKind.Indic:
                case ScriptShaperKind.Khmer:
                case ScriptShaperKind.Myanmar:
                case ScriptShaperKind.Use:
                {
                    // Pre-forms and repositioning apply to all the abugida shaping engines alike.
                    b.Enable(Tag("ccmp"), FFlags.ManualZwj | FFlags.ManualZwnj);
                    b.Enable(Tag("locl"), FFlags.ManualZwj | FFlags.ManualZwnj);
                    b.GsubPause();
                    // rphf, pref, blwf, half and pstf among these are added but not enabled, so
                    // they stay off by default; their masks are published as IndicRphfMask and the
                    // others for the syllable pass to set on chosen glyphs.
                    b.Enable(Tag("nukt"), FFlags.ManualZwj | FFlags.ManualZwnj);
                    b.Enable(Tag("akhn"), FFlags.ManualZwj | FFlags.ManualZwnj);
                    // Post-base and main shaping.
                    b.Add(Tag("rphf"), FFlags.ManualZwj | FFlags.ManualZwnj);
                    b.Enable(Tag("rkrf"), FFlags.ManualZwj | FFlags.ManualZwnj);
                    b.Add(Tag("pref"), FFlags.ManualZwj | FFlags.ManualZwnj);
                    b.Add(Tag("blwf"), FFlags.ManualZwj | FFlags.ManualZwnj);
                    b.Enable(Tag("abvf"), FFlags.ManualZwj | FFlags.ManualZwnj);
                    b.Add(Tag("half"), FFlags.ManualZwj | FFlags.ManualZwnj);
                    b.Add(Tag("pstf"), FFlags.ManualZwj | FFlags.ManualZwnj);
                    b.Enable(Tag("vatu"), FFlags.ManualZwj | FFlags.ManualZwnj);
                    b.Enable(Tag("cjct"), FFlags.ManualZwj | FFlags.ManualZwnj);
                    // Marks the stage holding nukt through cjct as the point after which the
                    // script applicator may reorder; Compile turns this builder stage number into
                    // an index into GsubStages.
                    plan.FinalReorderAfterStage = b.Stage0;
                    b.GsubPause();
                    b.Enable(Tag("pres"), FFlags.ManualZwj | FFlags.ManualZwnj);
                    b.Enable(Tag("abvs"), FFlags.ManualZwj | FFlags.ManualZwnj);
                    b.Enable(Tag("blws"), FFlags.ManualZwj | FFlags.ManualZwnj);
                    b.Enable(Tag("psts"), FFlags.ManualZwj | FFlags.ManualZwnj);
                    b.Enable(Tag("haln"), FFlags.ManualZwj | FFlags.ManualZwnj);
                    break;
                }
            }

            // Common features go into the last stage; ccmp, locl, rlig, calt, clig, liga and rclt
            // repeat earlier requests for some shapers and merge with them, keeping the earlier
            // stage.
            b.Enable(Tag("abvm"));
            b.Enable(Tag("blwm"));
            b.Enable(Tag("ccmp"));
            b.Enable(Tag("locl"));
            b.Enable(Tag("mark"), FFlags.ManualZwj);
            b.Enable(Tag("mkmk"), FFlags.ManualZwj);
            b.Enable(Tag("rlig"));
            b.Enable(Tag("calt"));
            b.Enable(Tag("clig"));
            b.Enable(Tag("curs"));
            b.Enable(Tag("dist"));
            b.Enable(Tag("kern"), FFlags.HasFallback);
            b.Enable(Tag("liga"));
            b.Enable(Tag("rclt"));

            // A user entry with global false clears Global for its tag when merged, which gives
            // the tag a bit range instead of the shared global bit.
            for (int i = 0; i < userFeatures.Length; i++)
            {
                (uint tag, uint value, bool global) = userFeatures[i];
                b.Add(tag, global ? FFlags.Global : FFlags.None, value);
            }

            Compile(plan, data, b, script, langTag);
            return plan;
        }

        private static uint Tag(string s)
        {
            return OpenTypeTag.Make(s);
        }

        /// <summary>
        /// Scripts not listed, including Common and Inherited, use the default shaper.
        /// </summary>
        internal static ScriptShaperKind KindOf(Script script)
        {
            return script switch
            {
                Script.Adlam or Script.Arabic or Script.Chorasmian or Script.Mandaic or Script.Manichaean or Script.Mongolian or Script.Nko or Script.Old_Uyghur or Script.Phags_Pa or Script.Psalter_Pahlavi or Script.Hanifi_Rohingya or Script.Sogdian or Script.Syriac => ScriptShaperKind.Arabic,
                Script.Hebrew => ScriptShaperKind.Hebrew,
                Script.Bengali or Script.Devanagari or Script.Gujarati or Script.Gurmukhi or Script.Kannada or Script.Malayalam or Script.Oriya or Script.Tamil or Script.Telugu => ScriptShaperKind.Indic,
                Script.Lao or Script.Thai => ScriptShaperKind.Thai,
                Script.Khmer => ScriptShaperKind.Khmer,
                Script.Myanmar => ScriptShaperKind.Myanmar,
                Script.Ahom or Script.Balinese or Script.Batak or Script.Bhaiksuki or Script.Brahmi or Script.Buginese or Script.Buhid or Script.Chakma or Script.Cham or Script.Dogra or Script.Gunjala_Gondi or Script.Masaram_Gondi or Script.Grantha or Script.Hanunoo or Script.Javanese or Script.Kayah_Li or Script.Kawi or Script.Kharoshthi or Script.Khojki or Script.Kaithi or Script.Tai_Tham or Script.Lepcha or Script.Limbu or Script.Mahajani or Script.Marchen or Script.Modi or Script.Meetei_Mayek or Script.Multani or Script.Nandinagari or Script.Saurashtra or Script.Siddham or Script.Khudawadi or Script.Sinhala or Script.Soyombo or Script.Sundanese or Script.Tagbanwa or Script.Takri or Script.New_Tai_Lue or Script.Tagalog or Script.Thaana or Script.Tibetan or Script.Tirhuta or Script.Zanabazar_Square => ScriptShaperKind.Use,
                _ => ScriptShaperKind.Default,
            };
        }

        /// <summary>
        /// Steps run in a fixed order because bit allocation feeds the stage lists, and both feed
        /// the kern, Indic and Arabic mask derivation.
        /// </summary>
        private static void Compile(ShapePlan plan, OtFaceData data, Builder b, Script script, uint langTag)
        {
            LayoutTable gsub = data.Gsub;
            LayoutTable gpos = data.Gpos;
            uint scriptTag = ScriptTags.ToOpenType(script);
            uint fallbackScriptTag = ScriptTags.Fallback(script);
            // Both tables resolve the language system from the same script tag, the version-2
            // fallback tag for the listed Indic scripts, and langTag.
            int gsubScript = data.SelectLangSys(gsub, scriptTag, fallbackScriptTag, langTag);
            int gposScript = data.SelectLangSys(gpos, scriptTag, fallbackScriptTag, langTag);

            // Sort by (tag, input order) and merge the requests for each tag.
            List<FeatureInfo> infos = b.Infos;
            // Sorting by tag and then Seq puts repeated requests for a tag next to each other in
            // request order, which the merge below relies on.
            infos.Sort((x, y) => x.Tag != y.Tag ? x.Tag.CompareTo(y.Tag) : x.Seq.CompareTo(y.Seq));
            List<FeatureInfo> merged = new(infos.Count);
            foreach (FeatureInfo info in infos)
            {
                if (merged.Count == 0 || merged[^1].Tag != info.Tag)
                {
                    merged.Add(info);
                    continue;
                }

                FeatureInfo prev = merged[^1];
                // A later global request makes the tag global and takes its max and default; a
                // later non-global request clears Global and keeps the larger max. For example,
                // enabled 'liga' (max 1) followed by a non-global user 'liga' with value 3 gives a
                // non-global feature with max 3.
                if ((info.Flags & FFlags.Global) != 0)
                {
                    prev.Flags |= FFlags.Global;
                    prev.MaxValue = info.MaxValue;
                    prev.DefaultValue = info.DefaultValue;
                }
                else
                {
                    prev.Flags &= ~FFlags.Global;
                    prev.MaxValue = Math.Max(prev.MaxValue, info.MaxValue);
                }

                // Fallback sticks once any request asks for it; the joiner flags come from the
                // first request only.
                prev.Flags |= info.Flags & FFlags.HasFallback;
                // The earliest stage wins, so a tag requested in several stages is applied once,
                // in the first of them.
                prev.Stage0 = Math.Min(prev.Stage0, info.Stage0);
                merged[^1] = prev;
            }

            (int requiredFeatureIndex, uint requiredFeatureTag) = data.RequiredFeature(gsub, gsubScript);
            (int gposRequiredIndex, _) = data.RequiredFeature(gpos, gposScript);

            // Assign bit ranges; the global bit is shared among the single-bit global requests.
            int requiredStage = 0;
            int globalUsed = 0;
            List<(FeatureInfo info, FeatureMask map, int gsubFeature, int gposFeature)> masked = new();
            foreach (FeatureInfo fi in merged)
            {
                // Single-valued global features use no range bits; others need enough bits for
                // MaxValue, e.g. max 3 needs 2 bits and max 255 needs 8.
                int bits = (fi.Flags & FFlags.Global) != 0 && fi.MaxValue == 1
                    ? 0
                    : Math.Min(MaxBitsPerFeature, BitStorage(fi.MaxValue));
                // Features with max 0 are dropped, as are any whose range would reach bit 31; this
                // check runs before the font lookup, and the bits are only taken further down.
                if (fi.MaxValue == 0 || globalUsed + bits >= ShapePlan.GlobalBitShift)
                {
                    continue;
                }

                // The required feature's stage comes from a request with the same tag, taken
                // before checking the font; with no such request it stays at stage 0.
                if (requiredFeatureTag == fi.Tag)
                {
                    requiredStage = fi.Stage0;
                }

                int gsubFeature = data.FindFeature(gsub, gsubScript, fi.Tag);
                int gposFeature = data.FindFeature(gpos, gposScript, fi.Tag);
                // A feature absent from both tables and without fallback gets no mask and no
                // lookups.
                if (gsubFeature < 0 && gposFeature < 0 && (fi.Flags & FFlags.HasFallback) == 0)
                {
                    continue;
                }

                uint mapMask;
                int shift;
                if ((fi.Flags & FFlags.Global) != 0 && fi.MaxValue == 1)
                {
                    shift = ShapePlan.GlobalBitShift;
                    mapMask = ShapePlan.GlobalBit;
                }
                else
                {
                    shift = globalUsed;
                    // Worked example: with 1 bit already used and bits = 2, the mask is
                    // (1<<3)-(1<<1) = 0b110 and the shift is 1; computing in long keeps a shift up
                    // to 31 in range.
                    mapMask = (uint)((1L << (globalUsed + bits)) - (1L << globalUsed));
                    globalUsed += bits;
                    // The default value is placed into the range so glyphs start with it; a
                    // request added without Global contributes default 0 here.
                    plan.GlobalMask |= (fi.DefaultValue << shift) & mapMask;
                }

                // The GSUB and GPOS feature indices are kept alongside the mask, with -1 meaning
                // the feature is absent from that table.
                masked.Add((fi, new FeatureMask(fi.Tag, shift, mapMask), gsubFeature, gposFeature));
            }

            plan.Features = new FeatureMask[masked.Count];
            for (int i = 0; i < plan.Features.Length; i++)
            {
                plan.Features[i] = masked[i].map;
            }

            // Resolve the planned lookups per GSUB stage, merging masks and sorting by index.
            List<PlannedLookup> working = new();
            List<int> tmp = new();
            List<PlannedLookup[]> stages = new();
            int finalGsub = -1;
            if (gsub != null)
            {
                // Stages run from 0 to the last pause count inclusive; a stage that resolves to no
                // lookups adds no group, so GsubStages can be shorter than the number of builder
                // stages.
                for (int stage = 0; stage <= b.Stage0; stage++)
                {
                    working.Clear();
                    // The script's required GSUB feature is applied under the global bit, with
                    // both automatic joiner flags on, in the stage found for its tag, or stage 0.
                    if (requiredFeatureIndex >= 0 && requiredStage == stage)
                    {
                        AddLookups(gsub, requiredFeatureIndex, ShapePlan.GlobalBit, autoZwj: true, autoZwnj: true, working, tmp);
                    }

                    foreach ((FeatureInfo fi, FeatureMask map, int gsubFeature, int _) in masked)
                    {
                        if (fi.Stage0 != stage || gsubFeature < 0)
                        {
                            continue;
                        }

                        AddLookups(gsub, gsubFeature, map.Mask,
                            autoZwj: (fi.Flags & FFlags.ManualZwj) == 0,
                            autoZwnj: (fi.Flags & FFlags.ManualZwnj) == 0,
                            working, tmp);
                    }

                    if (working.Count > 0)
                    {
                        stages.Add(SortMerge(working));
                    }

                    // Records the index of the last group added at or before the reorder stage, or
                    // -1 if no group has been added yet.
                    if (stage == plan.FinalReorderAfterStage)
                    {
                        finalGsub = stages.Count - 1;
                    }
                }
            }

            // Replaces the builder stage number with an index into GsubStages, or -1 when no
            // reorder stage was set or no group precedes it.
            plan.FinalReorderAfterStage = finalGsub;
            plan.GsubStages = stages.ToArray();

            working.Clear();
            // GPOS ignores stages: all of its planned lookups go into one list ordered by lookup
            // index.
            if (gpos != null)
            {
                if (gposRequiredIndex >= 0)
                {
                    AddLookups(gpos, gposRequiredIndex, ShapePlan.GlobalBit, autoZwj: true, autoZwnj: true, working, tmp);
                }

                foreach ((FeatureInfo fi, FeatureMask map, _, int gposFeature) in masked)
                {
                    if (gposFeature < 0)
                    {
                        continue;
                    }

                    AddLookups(gpos, gposFeature, map.Mask,
                        autoZwj: (fi.Flags & FFlags.ManualZwj) == 0,
                        autoZwnj: (fi.Flags & FFlags.ManualZwnj) == 0,
                        working, tmp);
                }

                plan.GposLookups = SortMerge(working);
            }

            uint kern = Tag("kern");
            bool gposHasKern = false;
            // Merging leaves at most one 'kern' entry; its mask is recorded even when GPOS lacks
            // the feature, so the kern and kerx tables can still use it.
            foreach ((FeatureInfo fi, FeatureMask map, _, int gposFeature) in masked)
            {
                if (fi.Tag != kern)
                {
                    continue;
                }

                plan.KernMask = map.Mask;
                if (gposFeature < 0 || gpos == null)
                {
                    continue;
                }

                gposHasKern = true;
                tmp.Clear();
                // A feature whose lookup list cannot be read yields no pair lookups instead of
                // failing the plan.
                try
                {
                    gpos.GetFeatureLookups(gposFeature, tmp);
                }
                catch (InvalidFontException)
                {
                    tmp.Clear();
                }
                List<OtLookup> pairLookups = new();
                foreach (int li in tmp)
                {
                    OtLookup lookup = gpos.GetLookup(li);
                    // Only non-broken lookups of type 2 (pair adjustment) are kept for pair
                    // kerning.
                    if (lookup is { Type: 2, Broken: false })
                    {
                        pairLookups.Add(lookup);
                    }
                }

                plan.PairKernLookups = pairLookups.ToArray();
            }

            plan.ApplyGpos = gpos != null && gpos.LookupCount > 0;
            // kerx is chosen over kern; both are skipped when GPOS has kerning or when kern got no
            // mask.
            plan.ApplyKerxTable = !gposHasKern && data.Kerx != null && plan.KernMask != 0u;
            plan.ApplyKernTable = !gposHasKern && !plan.ApplyKerxTable && data.Kern != null && plan.KernMask != 0;

            plan.AdjustMarkOffsetsWhenZeroing = !plan.ApplyGpos;

            // Indic masks used by the syllable tagging pass.
            if (plan.Kind is ScriptShaperKind.Indic or ScriptShaperKind.Khmer or ScriptShaperKind.Myanmar or ScriptShaperKind.Use)
            {
                if (plan.FindFeature(Tag("rphf")) is { } rphf)
                {
                    // Shift binds tighter than &, so this is the value-1 bit of the feature's
                    // range; e.g. shift 4 with mask 0x30 gives 0x10, and a feature on the global
                    // bit gives GlobalBit.
                    plan.IndicRphfMask = 1u << rphf.Shift & rphf.Mask;
                }

                if (plan.FindFeature(Tag("half")) is { } half)
                {
                    plan.IndicHalfMask = 1u << half.Shift & half.Mask;
                }

                if (plan.FindFeature(Tag("blwf")) is { } blwf)
                {
                    plan.IndicBlwfMask = 1u << blwf.Shift & blwf.Mask;
                }

                if (plan.FindFeature(Tag("pstf")) is { } pstf)
                {
                    plan.IndicPstfMask = 1u << pstf.Shift & pstf.Mask;
                }

                if (plan.FindFeature(Tag("pref")) is { } pref)
                {
                    plan.IndicPrefMask = 1u << pref.Shift & pref.Mask;
                }
            }

            if (plan.Kind == ScriptShaperKind.Arabic)
            {
                // Slots with no mapped feature stay 0; each found feature's value-1 bit is stored
                // in the slot its position maps to.
                uint[] masks = new uint[8];
                bool fallback = script == Script.Arabic;
                for (int i = 0; i < s_arabicFeatures.Length; i++)
                {
                    uint tag = s_arabicFeatures[i];
                    (FeatureInfo info, FeatureMask map, int gsubFeature, int gposFeature)? found = null;
                    foreach ((FeatureInfo info, FeatureMask map, int gsubFeature, int gposFeature) entry in masked)
                    {
                        if (entry.info.Tag == tag)
                        {
                            found = entry;
                        }
                    }

                    if (found is (_, FeatureMask map, _, _))
                    {
                        masks[ArabicShaping.ActionForFeatureIndex(i)] = 1u << map.Shift & map.Mask;
                    }

                    // Positions 2, 3 and 5 are fin2, fin3 and med2 and never block fallback; each
                    // of the others keeps fallback only when it has no GSUB feature, whether it
                    // was dropped or is simply absent from GSUB.
                    bool isSyriacOnly = i is 2 or 3 or 5;
                    fallback = fallback && (isSyriacOnly || found is not (_, _, >= 0, _));
                }

                plan.ArabicMasks = masks;
                plan.ArabicFallback = fallback;
            }
        }

        /// <summary>
        /// Counts the bits needed to hold v: 0 gives 0, 1 gives 1, 3 gives 2, 255 gives 8.
        /// </summary>
        private static int BitStorage(uint v)
        {
            int count = 0;
            for (; v != 0; v >>= 1)
            {
                count++;
            }

            return count;
        }

        /// <summary>
        /// Appends one PlannedLookup per usable lookup of the feature; a feature whose lookup list
        /// throws InvalidFontException adds nothing. tmp is scratch space shared with the caller
        /// and is cleared first.
        /// </summary>
        private static void AddLookups(LayoutTable table, int featureIndex, uint mask, bool autoZwj, bool autoZwnj,
            List<PlannedLookup> into, List<int> tmp)
        {
            tmp.Clear();
            try
            {
                table.GetFeatureLookups(featureIndex, tmp);
            }
            catch (InvalidFontException)
            {
                return;
            }

            foreach (int index in tmp)
            {
                OtLookup lookup = table.GetLookup(index);
                // Null, broken and type-0 lookups are skipped.
                if (lookup == null || lookup.Broken || lookup.Type == 0)
                {
                    continue;
                }

                into.Add(new PlannedLookup(index, mask, autoZwj, autoZwnj, lookup));
            }
        }

        /// <summary>
        /// Orders lookups by index and folds duplicates coming from different features into one
        /// entry. Masks are OR-ed, so any of those features enables the lookup, and joiner handling
        /// stays automatic only if it was automatic for each merged entry. For example, lookup 5
        /// under masks 0x1 and GlobalBit becomes one entry with mask 0x80000001.
        /// </summary>
        private static PlannedLookup[] SortMerge(List<PlannedLookup> list)
        {
            list.Sort(static (a, b) => a.Index.CompareTo(b.Index));
            List<PlannedLookup> merged = new(list.Count);
            foreach (PlannedLookup pl in list)
            {
                if (merged.Count > 0 && merged[^1].Index == pl.Index)
                {
                    PlannedLookup prev = merged[^1];
                    merged[^1] = new PlannedLookup(prev.Index, prev.Mask | pl.Mask, prev.AutoZwj && pl.AutoZwj, prev.AutoZwnj && pl.AutoZwnj, prev.Lookup);
                    continue;
                }

                merged.Add(pl);
            }

            return merged.ToArray();
        }
    }
}
