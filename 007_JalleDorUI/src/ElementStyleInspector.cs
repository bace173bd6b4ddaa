/*
 * Exposes the UI render pipeline's style state to an inspection front end and applies its edits.
 * It reports matched rules, computed values, inline styles and sheet text. Sheets get string ids
 * lazily, held in a two-way map. Rules are named by sheet id plus an index into a per-sheet rule
 * table, cached by parsed StyleSheet. Reads run the style engine's Resolve into a fresh
 * StyleMatchRecord to learn which declarations matched and their status. Edits splice text into a
 * sheet, re-parse it and swap it in with ReplaceStyleSheet, saving the first pre-edit sheet per id
 * so ClearOverrides can restore it, along with inline overrides, forced states and the AddRule
 * overlay sheet.
 */
using System.Globalization;
using JalleDor.Css;
using JalleDor.Css.Cascade;
using JalleDor.Css.Media;
using JalleDor.Css.Selectors;
using JalleDor.Css.Syntax;
using JalleDor.Css.Values;
using JalleDor.Diagnostics.Inspection;

namespace JalleDor.UI;

/// <summary>
/// Keeps its id maps in step with the pipeline through the sheet events subscribed in the
/// constructor; Dispose must run to detach them.
/// </summary>
internal sealed class ElementStyleInspector : StyleInspector
{
    /// <summary>
    /// Caps both ancestor walks (matched inherited rules and computed-value origins) at 64 parents,
    /// and is also the lowest threshold at which the override set is pruned.
    /// </summary>
    private const int MaxInheritedAncestors = 64;

    /// <summary>
    /// Each GetMatchedRules call resolves the element once per entry here; the name is what the
    /// front end sees for that pseudo-element.
    /// </summary>
    private static readonly (PseudoElementKind Kind, string Name)[] s_pseudoElements =
    [
        (PseudoElementKind.Before, "before"),
        (PseudoElementKind.After, "after"),
        (PseudoElementKind.FirstLine, "first-line"),
        (PseudoElementKind.FirstLetter, "first-letter"),
    ];

    private readonly UIRoot _root;
    private readonly RenderPipeline _pipeline;
    private readonly ElementInspectableTree _tree;

    /// <summary>
    /// Forward half of the sheet/id map; an entry lives until OnSheetRemoved or OnSheetReplaced
    /// moves or drops it.
    /// </summary>
    private readonly Dictionary<CascadeStyleSheet, string> _sheetIds = new();
    /// <summary>
    /// Reverse half, keyed ordinally; an id may stay here after its sheet stops cascading, which is
    /// why FindSheet also checks the engine's list.
    /// </summary>
    private readonly Dictionary<string, CascadeStyleSheet> _sheets = new(StringComparer.Ordinal);

    // Pre-edit sheets, kept so ClearOverrides can put sheets back exactly.
    private readonly Dictionary<string, StyleSheet> _originals = new(StringComparer.Ordinal);

    /// <summary>
    /// Keyed by the parsed StyleSheet rather than the cascade wrapper, so a table built for a
    /// freshly parsed sheet before it is installed is reused afterwards.
    /// </summary>
    private readonly Dictionary<StyleSheet, RuleTable> _ruleTables = new();
    /// <summary>
    /// Elements given an inline override or forced pseudo-states, so ClearOverrides can undo them.
    /// </summary>
    private readonly HashSet<Element> _overridden = new();
    /// <summary>
    /// Set size at which TrackOverride next prunes elements that left this root.
    /// </summary>
    private int _overridePruneAt = MaxInheritedAncestors;

    /// <summary>
    /// Overlay sheet that holds rules from AddRule; created on first use and removed by
    /// ClearOverrides.
    /// </summary>
    private CascadeStyleSheet? _devToolsSheet;
    /// <summary>
    /// Only grows, so a number handed out is never reused; the first sheet numbered is "s1".
    /// </summary>
    private int _nextSheet;
    private bool _disposed;

    /// <summary>
    /// ComputedStyleChanged is assigned rather than added to, so this replaces whatever single
    /// handler the pipeline held before.
    /// </summary>
    public ElementStyleInspector(UIRoot root, RenderPipeline pipeline, ElementInspectableTree tree)
    {
        _root = root;
        _pipeline = pipeline;
        _tree = tree;

        pipeline.StyleSheetAdded += OnSheetAdded;
        pipeline.StyleSheetRemoved += OnSheetRemoved;
        pipeline.StyleSheetReplaced += OnSheetReplaced;
        pipeline.ComputedStyleChanged = OnComputedStyleChanged;
    }

    /// <summary>
    /// Repeated calls return early after the first.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;

        _pipeline.StyleSheetAdded -= OnSheetAdded;
        _pipeline.StyleSheetRemoved -= OnSheetRemoved;
        _pipeline.StyleSheetReplaced -= OnSheetReplaced;
        // Delegate equality compares target and method, so a handler another object installed
        // after this one is left alone.
        if (_pipeline.ComputedStyleChanged == OnComputedStyleChanged)
        {
            _pipeline.ComputedStyleChanged = null;
        }
    }

    /// <summary>
    /// Ids are assigned on first sight and then stable for the sheet object. Example: the first
    /// UserAgent sheet seen becomes "devtools", later sheets become "s1", "s2" and so on. Once
    /// "devtools" leaves _sheets, the next new UserAgent sheet can take that name again.
    /// </summary>
    private string SheetId(CascadeStyleSheet cs)
    {
        if (_sheetIds.TryGetValue(cs, out string? id))
        {
            return id;
        }

        // The first sheet of the overlay origin is "devtools"; every other
        // sheet gets a running number.
        id = cs.Origin == CascadeOrigin.UserAgent && !_sheets.ContainsKey("devtools")
            ? "devtools"
            : "s" + (++_nextSheet).ToString(CultureInfo.InvariantCulture);

        _sheetIds[cs] = id;
        _sheets[id] = cs;
        return id;
    }

    /// <summary>
    /// Resolves an id only if its sheet is still in the engine's list, compared by reference, so
    /// ids of sheets removed or replaced out yield null.
    /// </summary>
    private CascadeStyleSheet? FindSheet(string id)
    {
        if (!_sheets.TryGetValue(id, out CascadeStyleSheet? cs))
        {
            return null;
        }

        // A known id only counts while its sheet still cascades.
        foreach (CascadeStyleSheet known in _pipeline.StyleEngine.StyleSheets)
        {
            if (ReferenceEquals(known, cs))
            {
                return cs;
            }
        }

        return null;
    }

    private void OnSheetAdded(CascadeStyleSheet cs)
    {
        NotifyStyleSheetAdded(SheetInfo(cs));
    }

    /// <summary>
    /// Sheets never given an id are ignored. For the rest every cached piece goes, including the
    /// saved original, so ClearOverrides will not try to restore it.
    /// </summary>
    private void OnSheetRemoved(CascadeStyleSheet cs)
    {
        if (!_sheetIds.TryGetValue(cs, out string? id))
        {
            return;
        }

        _sheetIds.Remove(cs);
        _sheets.Remove(id);
        _originals.Remove(id);
        _ruleTables.Remove(cs.Sheet);
        NotifyStyleSheetRemoved(id);
    }

    /// <summary>
    /// Moves the old sheet's id onto the new one, so rule ids keep their sheet part across edits.
    /// SheetId assigns an id first if the old sheet never had one. The saved original in _originals
    /// is left in place for ClearOverrides.
    /// </summary>
    private void OnSheetReplaced(CascadeStyleSheet old, CascadeStyleSheet now)
    {
        string id = SheetId(old);
        _sheetIds.Remove(old);
        _sheetIds[now] = id;
        _sheets[id] = now;
        _ruleTables.Remove(old.Sheet);

        // Keeps the overlay reference on the live sheet, so AddRule appends to it and
        // ClearOverrides removes the right one.
        if (ReferenceEquals(old, _devToolsSheet))
        {
            _devToolsSheet = now;
        }

        NotifyStyleSheetChanged(id);
    }

    private void OnComputedStyleChanged(Element e)
    {
        NotifyComputedStyleInvalidated(e.UniqueId);
    }

    /// <summary>
    /// Calls SheetId, so describing a sheet is enough to give it an id. Every UserAgent sheet is
    /// titled "DevTools".
    /// </summary>
    private StyleSheetInfo SheetInfo(CascadeStyleSheet cs)
    {
        return new StyleSheetInfo(SheetId(cs), OriginOf(cs.Origin))
        {
            SourceUrl = cs.Sheet.SourceName,
            Title = cs.Origin == CascadeOrigin.UserAgent ? "DevTools" : cs.Sheet.SourceName,
            Editable = true,
        };
    }

    /// <summary>
    /// Any origin other than Author or UserAgent is reported as DevTools.
    /// </summary>
    private static StyleOrigin OriginOf(CascadeOrigin o)
    {
        return o switch
        {
            CascadeOrigin.Author => StyleOrigin.Author,
            CascadeOrigin.UserAgent => StyleOrigin.Default,
            _ => StyleOrigin.DevTools,
        };
    }

    // Rule identity: the sheet id plus the rule's index among the sheet's
    // style rules.
    private RuleTable Rules(StyleSheet sheet)
    {
        if (_ruleTables.TryGetValue(sheet, out RuleTable? t))
        {
            return t;
        }

        t = new RuleTable();
        // Only style rules and nested-declaration rules are numbered, in enumeration order; other
        // rule kinds take no index. Example: rules a{}, @font-face, b{} give a index 0 and b index
        // 1.
        foreach (CssRule rule in sheet.EnumerateRules())
        {
            if (rule is CssStyleRule or CssNestedDeclarationsRule)
            {
                t.Index[rule] = t.Rules.Count;
                t.Rules.Add(rule);
            }
        }

        _ruleTables[sheet] = t;
        return t;
    }

    private string RuleId(CascadeStyleSheet cs, CssRule rule)
    {
        RuleTable t = Rules(cs.Sheet);
        // A rule absent from the table yields an id like "s2/-1", which TryFindRule rejects
        // because NumberStyles.None allows no sign.
        int i = t.Index.TryGetValue(rule, out int idx) ? idx : -1;
        return SheetId(cs) + "/" + i.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Splits at the last slash. Example: "s3/12" gives sheet "s3" and index 12. A slash at
    /// position 0 or none at all fails. NumberStyles.None rejects signs and spaces, so a parsed
    /// index is never negative. The upper bound is checked against the sheet's current rule table.
    /// </summary>
    private bool TryFindRule(string ruleId, out CascadeStyleSheet? sheet, out int index)
    {
        sheet = null;
        index = -1;
        int slash = ruleId.LastIndexOf('/');
        if (slash <= 0 || !int.TryParse(ruleId.AsSpan(slash + 1), NumberStyles.None, CultureInfo.InvariantCulture, out index))
        {
            return false;
        }

        CascadeStyleSheet? cs = FindSheet(ruleId.Substring(0, slash));
        if (cs == null || index >= Rules(cs.Sheet).Rules.Count)
        {
            return false;
        }

        sheet = cs;
        return true;
    }

    // The character range of a rule's declaration block, braces excluded.
    private static (int Start, int End) BlockRange(string text, CssRule rule)
    {
        // A nested-declarations rule has no braces of its own, so its full range is the block.
        if (rule is CssNestedDeclarationsRule nd)
        {
            return (Clamp(nd.Range.Start.Offset, text), Clamp(nd.Range.End.Offset, text));
        }

        CssStyleRule sr = (CssStyleRule)rule;
        // Searches for the brace after the prelude. When none exists, start is the text length,
        // giving an empty block at the end.
        int open = text.IndexOf('{', Clamp(sr.PreludeRange.End.Offset, text));
        int start = open < 0 ? text.Length : open + 1;
        int end = Clamp(sr.Range.End.Offset, text);
        // Example: text "a { color: red }" with prelude ending at 2 gives open 2 and start 3;
        // range end 16 holds '}' at 15, so end becomes 15 and the block is " color: red ".
        if (end > start && text[end - 1] == '}')
        {
            end--;
        }

        // Nested rules follow the declarations. Cut the block there, so an edit
        // never swallows a nested rule.
        if (sr.ChildRules.Count > 0)
        {
            // Math.Max keeps the cut from moving before start when the first child rule's offset
            // is earlier than expected.
            end = Math.Min(end, Math.Max(start, sr.ChildRules[0].Range.Start.Offset));
        }

        // End is never below start, so callers can take Substring(start, end - start) safely.
        return (start, Math.Max(start, end));
    }

    /// <summary>
    /// Pulls an offset into the range 0 to text.Length.
    /// </summary>
    private static int Clamp(int offset, string text)
    {
        return offset < 0 ? 0 : Math.Min(offset, text.Length);
    }

    /// <summary>
    /// Rule kinds other than the two numbered ones have no declarations here.
    /// </summary>
    private static IReadOnlyList<CssDeclaration> DeclarationsOf(CssRule rule)
    {
        return rule is CssStyleRule sr ? sr.Declarations
            : rule is CssNestedDeclarationsRule nd ? nd.Declarations
            : Array.Empty<CssDeclaration>();
    }

    /// <summary>
    /// A nested-declarations rule is shown under its parent style rule's selector.
    /// </summary>
    private static string SelectorTextOf(CssRule rule)
    {
        return rule is CssStyleRule sr ? sr.SelectorText
            : rule is CssNestedDeclarationsRule nd ? nd.ParentStyleRule.SelectorText
            : "";
    }

    /// <summary>
    /// A null record yields an empty map, so every declaration then gets its status from
    /// ParseStatus.
    /// </summary>
    private static Dictionary<CssDeclaration, Status> StatusMap(StyleMatchRecord? record)
    {
        Dictionary<CssDeclaration, Status> map = new();
        if (record == null)
        {
            return map;
        }

        foreach (DeclarationMatch m in record.Declarations)
        {
            // Cascade statuses outside the three known ones are reported as Unsupported.
            StyleDeclarationStatus s = m.Status switch
            {
                DeclarationStatus.Active => StyleDeclarationStatus.Active,
                DeclarationStatus.Overridden => StyleDeclarationStatus.Overridden,
                DeclarationStatus.Invalid => StyleDeclarationStatus.Invalid,
                _ => StyleDeclarationStatus.Unsupported,
            };

            // A declaration the cascade lists more than once keeps a used entry;
            // a later overridden entry never replaces an earlier one.
            if (!map.TryGetValue(m.Declaration, out Status existing)
                || (existing.Value != StyleDeclarationStatus.Active && s != StyleDeclarationStatus.Overridden))
            {
                // Example: Overridden then Active for the same declaration ends Active; Active
                // then anything stays Active; Invalid then Overridden stays Invalid.
                map[m.Declaration] = new Status(s, m.Reason);
            }
        }

        return map;
    }

    /// <summary>
    /// Validates one declaration in isolation for declarations the cascade did not report. Only the
    /// first rejection counts, and no rejection means Active.
    /// </summary>
    private static Status ParseStatus(CssDeclaration d)
    {
        IReadOnlyList<CssDeclaration> one = new[] { d };
        foreach (RejectedDeclaration rej in PropertyDeclarationBlock.Parse(one).RejectedDeclarations)
        {
            return rej.Status == DeclarationStatus.Invalid
                ? new Status(StyleDeclarationStatus.Invalid, rej.Reason)
                : new Status(StyleDeclarationStatus.Unsupported, rej.Reason);
        }

        return new Status(StyleDeclarationStatus.Active, null);
    }

    /// <summary>
    /// Declarations keep their parse order. Each status comes from the cascade map when present,
    /// otherwise from parsing the declaration alone. Disabled comment declarations are then merged
    /// in by position.
    /// </summary>
    private static List<StyleDeclarationInfo> BuildDeclarations(
        IReadOnlyList<CssDeclaration> decls,
        string blockText,
        int blockStart,
        Dictionary<CssDeclaration, Status> statuses)
    {
        var list = new List<StyleDeclarationInfo>(decls.Count);

        foreach (CssDeclaration d in decls)
        {
            Status status = statuses.TryGetValue(d, out Status matched) ? matched : ParseStatus(d);
            var info = new StyleDeclarationInfo(d.Name, d.ValueText)
            {
                Important = d.Important,
                Status = status.Value,
                Reason = status.Reason,
            };

            // Declaration offsets are in the sheet's text, so subtracting the block start makes
            // them block-relative. Example: block at 10 and declaration at 11..22 give (1, 12).
            // Inline blocks pass 0. A range outside the block gets no Range.
            int rs = d.Range.Start.Offset - blockStart;
            int re = d.Range.End.Offset - blockStart;
            if (rs >= 0 && re >= rs && re <= blockText.Length)
            {
                info.Range = (rs, re);
            }

            list.Add(info);
        }

        AddDisabled(blockText, list);
        return list;
    }

    // Comments that look like declarations, kept visible beside the live ones
    // so a disabled property is found by the same panel that found the others.
    // Comment text is opaque to the parser, just like any other string.
    private static void AddDisabled(string text, List<StyleDeclarationInfo> list)
    {
        // Scans the raw block text, since comments are not parsed as declarations; the ranges it
        // records are block-relative like the live ones.
        int i = 0;
        List<StyleDeclarationInfo>? found = null;

        while (i < text.Length)
        {
            char c = text[i];
            if (c == '"' || c == '\'')
            {
                int e = text.IndexOf(c, i + 1);
                // An unterminated string runs to the end of the block.
                i = e < 0 ? text.Length : e + 1;
                continue;
            }

            if (c == '/' && i + 1 < text.Length && text[i + 1] == '*')
            {
                int close = text.IndexOf("*/", i + 2, StringComparison.Ordinal);
                int end = close < 0 ? text.Length : close + 2;

                string body = text.Substring(i + 2, (close < 0 ? text.Length : close) - i - 2).Trim();

                // A comment is only shown if it parses as exactly one
                // declaration; long comments are skipped.
                if (body.Length > 0 && body.Length < 4096 && body.IndexOf(':') > 0)
                {
                    IReadOnlyList<CssDeclaration> parsed = CssInlineStyle.ParseDeclarations(body.TrimEnd(';'));
                    if (parsed.Count == 1)
                    {
                        CssDeclaration d = parsed[0];
                        (found ??= new List<StyleDeclarationInfo>()).Add(new StyleDeclarationInfo(d.Name, d.ValueText)
                        {
                            Important = d.Important,
                            Disabled = true,
                            Status = StyleDeclarationStatus.Active,
                            Range = (i, end),
                        });
                    }
                }

                i = end;
                continue;
            }

            i++;
        }

        if (found == null)
        {
            return;
        }

        list.AddRange(found);
        // Merges by start offset; entries without a Range sort last through int.MaxValue.
        list.Sort(static (x, y) => (x.Range?.Start ?? int.MaxValue).CompareTo(y.Range?.Start ?? int.MaxValue));
    }

    /// <summary>
    /// Layer and media come from the match. SetStyleText and AddRule pass null for both, so their
    /// results carry neither.
    /// </summary>
    private StyleRuleInfo RuleInfo(
        CascadeStyleSheet cs,
        CssRule rule,
        string? layer,
        IReadOnlyList<MediaQueryList>? media,
        Dictionary<CssDeclaration, Status> statuses)
    {
        string text = cs.Sheet.Text;
        // Source falls back to the sheet id when the sheet has no source name.
        var info = new StyleRuleInfo(RuleId(cs, rule), SelectorTextOf(rule), OriginOf(cs.Origin), SheetId(cs))
        {
            Layer = string.IsNullOrEmpty(layer) ? null : layer,
            Source = new SourceLocation(cs.Sheet.SourceName ?? SheetId(cs), rule.Range.Start.Line, rule.Range.Start.Column),
        };

        // Several media query lists are joined with " and ", for example "(min-width: 10px) and
        // print".
        if (media is { Count: > 0 })
        {
            string[] parts = new string[media.Count];
            for (int i = 0; i < media.Count; i++)
            {
                parts[i] = media[i].ToString();
            }

            info.Media = string.Join(" and ", parts);
        }

        // Declarations are built from the block text alone, so their ranges are relative to its
        // start.
        var (start, end) = BlockRange(text, rule);
        info.Declarations.AddRange(BuildDeclarations(DeclarationsOf(rule),
            text.Substring(start, end - start), start, statuses));

        return info;
    }

    /// <summary>
    /// Callers check Rule and StyleSheet for null before calling, which the null-forgiving
    /// operators rely on.
    /// </summary>
    private StyleRuleMatch Match(MatchedRule mr, Dictionary<CssDeclaration, Status> statuses)
    {
        CascadeStyleSheet cs = mr.StyleSheet!;
        CssRule rule = mr.Rule!;

        // MatchedSelector is the complex selector that actually matched;
        // SelectorText is the whole list. Show the one that won.
        string selector = mr.SelectorText;
        ComplexSelector? cx = mr.MatchedSelector;
        if (cx != null)
        {
            string text = cs.Sheet.Text;
            int cs0 = cx.Range.Start.Offset;
            int ce = cx.Range.End.Offset;
            // Falls back to the whole selector list when the matched selector's range is missing
            // or out of bounds. Example: list "a, .b" matched by ".b" shows ".b".
            if (cs0 >= 0 && ce > cs0 && ce <= text.Length)
            {
                selector = text.Substring(cs0, ce - cs0).Trim();
            }
        }

        Specificity sp = mr.Specificity;
        return new StyleRuleMatch(
            RuleInfo(cs, rule, mr.LayerName, mr.Media, statuses),
            selector,
            new StyleSpecificity(sp.Ids, sp.Classes, sp.Types));
    }

    /// <summary>
    /// Every call runs a full resolve into a fresh record, so callers cache records where they need
    /// one per ancestor.
    /// </summary>
    private StyleMatchRecord Record(Element e, PseudoElementKind pseudo = PseudoElementKind.None)
    {
        var record = new StyleMatchRecord();
        RenderBox box = RenderBox.Get(e).GetView(_pipeline);

        // A pseudo-element inherits from its own element, falling back to the initial style; an
        // element inherits from its parent's rendered style, null for the root or an unrendered
        // parent.
        ComputedStyle? parent = pseudo != PseudoElementKind.None
            ? e.Render?.Style ?? ComputedStyle.Initial
            : e.Parent?.Render?.Style;

        try
        {
            if (pseudo == PseudoElementKind.None)
            {
                _pipeline.StyleEngine.Resolve(box, parent, record);
            }
            else
            {
                _pipeline.StyleEngine.Resolve(box, parent, pseudo, record);
            }
        }
        catch (InsufficientExecutionStackException)
        {
            // Ill-nested input can recurse past the stack; keep what matched.
        }

        return record;
    }

    /// <summary>
    /// An id unknown to the tree gives null. An id the tree contains that does not map to an
    /// element gives an empty result, as do text nodes.
    /// </summary>
    public override MatchedStylesInfo? GetMatchedRules(long nodeId)
    {
        Element? e = _tree.Find(nodeId);
        if (e == null)
        {
            return _tree.ContainsNode(nodeId) ? new MatchedStylesInfo() : null;
        }

        var info = new MatchedStylesInfo();
        if (e.IsTextNode)
        {
            return info;
        }

        StyleMatchRecord self = Record(e);
        Dictionary<CssDeclaration, Status> selfStatus = StatusMap(self);

        // The inline entry takes its declarations from the element's effective
        // inline style; every other entry is a rule from a sheet.
        foreach (MatchedRule mr in self.MatchedRules)
        {
            // The record reports inline style only as an entry; its declarations are re-parsed
            // from the effective inline style with block offset 0.
            if (mr.IsInline)
            {
                string block = ElementInspectableTree.EffectiveInlineStyle(e) ?? "";
                info.Inline.AddRange(BuildDeclarations(
                    CssInlineStyle.ParseDeclarations(block), block, 0, selfStatus));
            }
            else if (mr.Rule != null && mr.StyleSheet != null)
            {
                info.Matched.Add(Match(mr, selfStatus));
            }
        }

        if (info.Inline.Count == 0)
        {
            // No inline entry in the record; fall back to the element's own
            // inline style.
            string? style = ElementInspectableTree.EffectiveInlineStyle(e);
            if (style is { Length: > 0 })
            {
                info.Inline.AddRange(BuildDeclarations(CssInlineStyle.ParseDeclarations(style), style, 0, selfStatus));
            }
        }

        // Each ancestor, up to the limit, with its rules that declare an
        // inherited property.
        int hops = 0;
        // The parent is step 0, so at most 64 ancestors are resolved. An ancestor yields a group
        // only when one of its sheet rules declares an inherited property.
        for (Element? p = e.Parent; p != null && hops < MaxInheritedAncestors; p = p.Parent, hops++)
        {
            StyleMatchRecord pr = Record(p);
            Dictionary<CssDeclaration, Status> ps = StatusMap(pr);
            InheritedStyleInfo? group = null;

            foreach (MatchedRule mr in pr.MatchedRules)
            {
                if (mr.IsInline || mr.Rule == null || mr.StyleSheet == null || !HasInheritedDeclaration(mr.Rule))
                {
                    continue;
                }

                (group ??= new InheritedStyleInfo(p.UniqueId)).Matched.Add(Match(mr, ps));
            }

            if (group != null)
            {
                info.Inherited.Add(group);
            }
        }

        // Pseudo-elements that match no rule are left out.
        foreach ((PseudoElementKind kind, string name) in s_pseudoElements)
        {
            // Costs one resolve per pseudo-element kind, four per call.
            StyleMatchRecord pr = Record(e, kind);
            if (pr.MatchedRules.Count == 0)
            {
                continue;
            }

            Dictionary<CssDeclaration, Status> ps = StatusMap(pr);
            var part = new PseudoElementStyleInfo(name);
            foreach (MatchedRule mr in pr.MatchedRules)
            {
                if (!mr.IsInline && mr.Rule != null && mr.StyleSheet != null)
                {
                    part.Matched.Add(Match(mr, ps));
                }
            }

            // A pseudo-element whose only matches are inline adds no entry.
            if (part.Matched.Count > 0)
            {
                info.PseudoElements.Add(part);
            }
        }

        return info;
    }

    // Only rules that declare at least one inherited property belong in
    // "Inherited from" groups. A custom property inherits; a shorthand counts if
    // any of its longhands does.
    private static bool HasInheritedDeclaration(CssRule rule)
    {
        // Property names unknown to CssProperties are skipped rather than counted.
        foreach (CssDeclaration d in DeclarationsOf(rule))
        {
            if (d.IsCustomProperty)
            {
                return true;
            }

            if (!CssProperties.TryGet(d.Name, out CssProperty p))
            {
                continue;
            }

            if (!p.IsShorthand)
            {
                if (p.Inherited)
                {
                    return true;
                }
            }
            else
            {
                foreach (CssPropertyId id in p.Longhands)
                {
                    if (CssProperties.Get(id).Inherited)
                    {
                        return true;
                    }
                }
            }
        }

        return false;
    }

    private static string[]? s_sortedNames;
    private static CssPropertyId[]? s_sortedIds;

    /// <summary>
    /// Builds, once per process, the ordinally sorted list of longhand properties that
    /// GetComputedStyle reports; shorthands are left out. Names are stored before ids, and only ids
    /// are checked.
    /// </summary>
    private static void EnsureSorted()
    {
        if (s_sortedIds != null)
        {
            return;
        }

        List<CssProperty> props = new();
        foreach (CssProperty p in CssProperties.All)
        {
            if (!p.IsShorthand)
            {
                props.Add(p);
            }
        }

        props.Sort(static (a, b) => string.CompareOrdinal(a.Name, b.Name));

        string[] names = new string[props.Count];
        CssPropertyId[] ids = new CssPropertyId[props.Count];
        for (int i = 0; i < props.Count; i++)
        {
            names[i] = props[i].Name;
            ids[i] = props[i].Id;
        }

        s_sortedNames = names;
        s_sortedIds = ids;
    }

    /// <summary>
    /// Returns every longhand in name order, then custom properties in the style's enumeration
    /// order. Each entry names the rule and node that supplied its value.
    /// </summary>
    public override IReadOnlyList<ComputedStyleProperty>? GetComputedStyle(long nodeId)
    {
        Element? e = _tree.Find(nodeId);
        if (e == null)
        {
            return _tree.ContainsNode(nodeId) ? Array.Empty<ComputedStyleProperty>() : null;
        }

        if (e.IsTextNode)
        {
            return Array.Empty<ComputedStyleProperty>();
        }

        EnsureSorted();

        // The style the renderer holds, or a freshly resolved one when it has
        // none.
        StyleMatchRecord match = Record(e);
        // The cast assumes the render box view is a StyleElement when no rendered style exists
        // yet.
        ComputedStyle style = e.Render?.Style
            ?? _pipeline.StyleEngine.Resolve((StyleElement)RenderBox.Get(e).GetView(_pipeline),
                e.Parent?.Render?.Style);

        // One record per ancestor, fetched at most once for all properties.
        List<StyleMatchRecord?> upCache = new();
        // Shared by every property in this call, so each ancestor is resolved at most once per
        // request.
        List<ComputedStyleProperty> list = new(s_sortedIds!.Length + style.CustomProperties.Count);

        for (int i = 0; i < s_sortedIds.Length; i++)
        {
            CssPropertyId id = s_sortedIds[i];
            var p = new ComputedStyleProperty(s_sortedNames![i], style.GetPropertyValueText(id));
            DeclarationMatch? winner = match.GetWinner(id);

            // Non-inherited properties without a winner get no origin. For inherited ones the
            // nearest ancestor whose record has a winner supplies it.
            if (winner == null && CssProperties.Get(id).Inherited)
            {
                (winner, p.FromNodeId) = InheritedWinner(e, upCache, r => r.GetWinner(id));
            }

            Describe(p, winner);
            list.Add(p);
        }

        foreach (KeyValuePair<string, CustomPropertyValue> kv in style.CustomProperties.Enumerate())
        {
            var p = new ComputedStyleProperty(kv.Key, kv.Value.ToString());
            DeclarationMatch? winner = match.GetWinner(kv.Key);

            // Custom properties inherit, so the ancestor lookup runs for every one without its own
            // winner.
            if (winner == null)
            {
                (winner, p.FromNodeId) = InheritedWinner(e, upCache, r => r.GetWinner(kv.Key));
            }

            Describe(p, winner);
            list.Add(p);
        }

        return list;
    }

    // The nearest ancestor declaring the property, with the ancestor's id.
    private (DeclarationMatch? Winner, long FromNodeId) InheritedWinner(
        Element e, List<StyleMatchRecord?> cache, Func<StyleMatchRecord, DeclarationMatch?> pick)
    {
        // Cache slot n holds the record of the ancestor n+1 steps up, padded with nulls and filled
        // on demand. Example: a winner at the grandparent fills slots 0 and 1, which later
        // properties reuse. Without a winner, FromNodeId is 0.
        int level = 0;
        Element? p = e.Parent;
        while (p != null && level < MaxInheritedAncestors)
        {
            while (cache.Count <= level)
            {
                cache.Add(null);
            }

            StyleMatchRecord r = cache[level] ??= Record(p);
            DeclarationMatch? w = pick(r);
            if (w != null)
            {
                return (w, p.UniqueId);
            }

            p = p.Parent;
            level++;
        }

        return (null, 0);
    }

    /// <summary>
    /// A null winner leaves the property with no origin. Inline winners are Author origin with no
    /// rule id.
    /// </summary>
    private void Describe(ComputedStyleProperty p, DeclarationMatch? winner)
    {
        if (winner == null)
        {
            return;
        }

        MatchedRule mr = winner.Rule;
        p.FromOrigin = mr.IsInline ? StyleOrigin.Author : OriginOf(mr.Origin);
        if (!mr.IsInline && mr.Rule != null && mr.StyleSheet != null)
        {
            p.FromRuleId = RuleId(mr.StyleSheet, mr.Rule);
        }
    }

    /// <summary>
    /// Follows the same null-versus-empty convention as GetMatchedRules.
    /// </summary>
    public override IReadOnlyList<StyleDeclarationInfo>? GetInlineStyle(long nodeId)
    {
        Element? e = _tree.Find(nodeId);
        if (e == null)
        {
            return _tree.ContainsNode(nodeId) ? Array.Empty<StyleDeclarationInfo>() : null;
        }

        if (e.IsTextNode)
        {
            return Array.Empty<StyleDeclarationInfo>();
        }

        return InlineDeclarations(e);
    }

    /// <summary>
    /// Statuses come from a full resolve, so a declaration the cascade overrode is reported as
    /// Overridden.
    /// </summary>
    private List<StyleDeclarationInfo> InlineDeclarations(Element e)
    {
        string block = ElementInspectableTree.EffectiveInlineStyle(e) ?? "";
        StyleMatchRecord r = Record(e);
        return BuildDeclarations(CssInlineStyle.ParseDeclarations(block), block, 0, StatusMap(r));
    }

    /// <summary>
    /// Lists sheets in the engine's order and gives an id to any sheet not seen before.
    /// </summary>
    public override IReadOnlyList<StyleSheetInfo> GetStyleSheets()
    {
        var list = new List<StyleSheetInfo>();
        foreach (CascadeStyleSheet cs in _pipeline.StyleEngine.StyleSheets)
        {
            list.Add(SheetInfo(cs));
        }

        return list;
    }

    /// <summary>
    /// Null for an id whose sheet no longer cascades.
    /// </summary>
    public override string? GetStyleSheetText(string sheetId)
    {
        return FindSheet(sheetId)?.Sheet.Text;
    }

    public override IReadOnlyList<StyleDeclarationInfo>? SetStyleText(StyleTextTarget target, string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        if (target.IsInline)
        {
            Element? e = _tree.Find(target.NodeId);
            if (e == null)
            {
                // A node the tree contains that is not an element throws like a text node; an
                // unknown id returns null.
                return _tree.ContainsNode(target.NodeId) ? throw new NotSupportedException("Text nodes have no inline style.") : null;
            }

            if (e.IsTextNode)
            {
                throw new NotSupportedException("Text nodes have no inline style.");
            }

            ValidateDeclarationText(text, "An inline style");
            _tree.SetInlineOverride(e, text);
            // Registered so that ClearOverrides, with or without a node id, removes the override
            // again.
            TrackOverride(e);
            return InlineDeclarations(e);
        }

        // An unknown or malformed rule id returns null instead of throwing.
        if (!TryFindRule(target.RuleId!, out CascadeStyleSheet? cs, out int index) || cs == null)
        {
            return null;
        }

        string oldText = cs.Sheet.Text;
        RuleTable table = Rules(cs.Sheet);
        CssRule rule = table.Rules[index];
        var (start, end) = BlockRange(oldText, rule);

        // Only the declaration block changes; the sheet is re-parsed from the
        // start of the outermost rule that encloses it.
        ValidateDeclarationText(text, "A declaration block");
        // Example: text "a { color: red }" with block 3..15 and new text " color: blue " gives "a
        // { color: blue }". Only the block's characters change.
        string newText = oldText.Substring(0, start) + text + oldText.Substring(end);
        // Climbs to the outermost rule so the incremental parse restarts at its start offset.
        CssRule top = rule;
        while (top.Parent != null)
        {
            top = top.Parent;
        }

        StyleSheet updated = StyleSheet.ParseIncremental(newText, cs.Sheet.SourceName, cs.Sheet, top.Range.Start.Offset);
        RuleTable updatedTable = Rules(updated);

        // The numbered rule count and the kind at the index must both survive, or rule ids would
        // point at other rules. The table cached for the rejected parse is dropped before
        // throwing.
        if (updatedTable.Rules.Count != table.Rules.Count || updatedTable.Rules[index].GetType() != rule.GetType())
        {
            _ruleTables.Remove(updated);
            throw new FormatException("The declaration text changes the structure of the style sheet.");
        }

        string id = SheetId(cs);
        // Only the first edit saves the original, so ClearOverrides returns to the pre-edit sheet
        // even after several edits.
        if (!_originals.ContainsKey(id))
        {
            _originals[id] = cs.Sheet;
        }

        CascadeStyleSheet replaced = _pipeline.ReplaceStyleSheet(cs, updated);
        CssRule newRule = updatedTable.Rules[index];
        // The empty map makes every declaration's status come from parsing it alone.
        return RuleInfo(replaced, newRule, null, null, new Dictionary<CssDeclaration, Status>()).Declarations;
    }

    /// <summary>
    /// Used for declaration blocks and selectors alike; the first problem found throws a
    /// FormatException with a message prefixed by what.
    /// </summary>
    internal static void ValidateDeclarationText(string text, string what)
    {
        // The text is spliced into a sheet, so a brace would change the rules
        // around it.
        if (text.IndexOf('{') >= 0 || text.IndexOf('}') >= 0)
        {
            throw new FormatException(what + " cannot contain '{' or '}'.");
        }

        // Finds the last non-whitespace character; last is -1 for empty or blank text, which
        // passes these end checks.
        int last = text.Length - 1;
        while (last >= 0 && char.IsWhiteSpace(text[last]))
        {
            last--;
        }

        // A trailing backslash escapes whatever token comes next, so the spliced
        // block would consume the block's closing brace.
        if (last >= 0 && text[last] == '\\')
        {
            throw new FormatException(what + " cannot end with '" + text[last] + "'.");
        }

        // Likewise a trailing '/', which could start a comment with the text
        // that follows the splice.
        var diags = new List<CssDiagnostic>();
        // The tokenizer appends its own diagnostics here; they are checked only at end of input.
        var tok = new CssTokenizer(text, diags);
        var unclosed = new Stack<char>();

        for (;;)
        {
            CssToken t = tok.Next();

            // Catches a '/' delimiter that is the last non-whitespace character.
            if (t.Type == CssTokenType.Delim && t.Delim == '/' && t.Range.Start.Offset == last)
            {
                throw new FormatException(what + " cannot end with '/'.");
            }

            switch (t.Type)
            {
                // A function token includes its opening parenthesis, so it is pushed like a bare
                // "(".
                case CssTokenType.Function:
                case CssTokenType.LeftParen:
                    unclosed.Push('(');
                    break;

                case CssTokenType.LeftBracket:
                    unclosed.Push('[');
                    break;

                case CssTokenType.RightParen:
                case CssTokenType.RightBracket:
                    char want = t.Type == CssTokenType.RightParen ? '(' : '[';
                    // Example: "rgb(1,2,3]" pushes '(' for the function, then ']' pops it where
                    // '[' was wanted, so it throws.
                    if (unclosed.Count == 0 || unclosed.Pop() != want)
                    {
                        throw new FormatException(what + " has unbalanced brackets.");
                    }

                    break;

                case CssTokenType.BadString:
                case CssTokenType.BadUrl:
                    throw new FormatException(what + " contains an unterminated string or url().");

                // The first tokenizer diagnostic wins over an unclosed bracket.
                case CssTokenType.EndOfFile:
                    if (diags.Count > 0)
                    {
                        throw new FormatException(what + " is not well-formed: " + diags[0].Message);
                    }

                    if (unclosed.Count > 0)
                    {
                        throw new FormatException(what + " has an unclosed '" + unclosed.Peek() + "'.");
                    }

                    return;
            }
        }
    }

    /// <summary>
    /// Replaces the whole sheet with a full parse, with no structure check, and installs it even
    /// when diagnostics are found; null means the id has no live sheet.
    /// </summary>
    public override IReadOnlyList<StyleDiagnostic>? SetStyleSheetText(string sheetId, string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        CascadeStyleSheet? cs = FindSheet(sheetId);
        if (cs == null)
        {
            return null;
        }

        StyleSheet updated = StyleSheet.Parse(text, cs.Sheet.SourceName);

        if (!_originals.ContainsKey(sheetId))
        {
            // First edit only, shared with SetStyleText, so ClearOverrides always goes back to the
            // sheet before any edit.
            _originals[sheetId] = cs.Sheet;
        }

        CascadeStyleSheet replaced = _pipeline.ReplaceStyleSheet(cs, updated);

        // Report every parse diagnostic, recovered-from problems included, and
        // let the caller decide.
        var diagnostics = new List<StyleDiagnostic>();

        // Parser diagnostics come first, then declaration diagnostics in rule order.
        foreach (CssDiagnostic d in updated.Diagnostics)
        {
            diagnostics.Add(ToDiagnostic(d));
        }

        // Declaration values are otherwise only checked at cascade time; check
        // them here so the caller sees those problems at once.
        var declDiagnostics = new List<CssDiagnostic>();
        foreach (CssRule rule in Rules(updated).Rules)
        {
            PropertyDeclarationBlock.Parse(DeclarationsOf(rule), declDiagnostics);
        }

        foreach (CssDiagnostic d in declDiagnostics)
        {
            diagnostics.Add(ToDiagnostic(d));
        }

        GC.KeepAlive(replaced);
        return diagnostics;
    }

    /// <summary>
    /// Severities other than Warning and Error become Info; position comes from the range start.
    /// </summary>
    private static StyleDiagnostic ToDiagnostic(CssDiagnostic d)
    {
        StyleDiagnosticSeverity severity = d.Severity switch
        {
            CssDiagnosticSeverity.Warning => StyleDiagnosticSeverity.Warning,
            CssDiagnosticSeverity.Error => StyleDiagnosticSeverity.Error,
            _ => StyleDiagnosticSeverity.Info,
        };

        return new StyleDiagnostic(severity, d.Message)
        {
            Code = d.Code,
            Line = d.Range.Start.Line,
            Column = d.Range.Start.Column,
        };
    }

    public override StyleRuleInfo? AddRule(string selector, string text)
    {
        ArgumentNullException.ThrowIfNull(selector);
        // The selector is parsed before any text checks run.
        ElementInspectableTree.ParseSelector(selector);

        // The rule is built by splicing text, so neither the selector nor the
        // declaration block may contain a brace or leave a string, url() or
        // bracket open.
        if (selector.IndexOf('{') >= 0 || selector.IndexOf('}') >= 0)
        {
            throw new FormatException("Invalid selector: " + selector);
        }

        // A null declaration block becomes an empty rule.
        text ??= "";
        ValidateDeclarationText(selector, "A selector");
        ValidateDeclarationText(text, "A declaration block");

        // Created with UserAgent origin, so SheetId may name it "devtools". The same overlay
        // collects every added rule until ClearOverrides.
        _devToolsSheet ??= _pipeline.AddStyleSheet(StyleSheet.Parse("", "devtools"), CascadeOrigin.UserAgent);

        CascadeStyleSheet? overlay = _devToolsSheet;
        string oldText = overlay.Sheet.Text;
        // Example: an empty overlay plus ".x" and "color: red" gives ".x { color: red }"; a second
        // rule ".y" is appended on a new line.
        string newText = oldText + (oldText.Length > 0 ? "\n" : "") + selector.Trim() + " { " + text + " }";

        // Re-parses only from the end of the old text, where the new rule starts.
        StyleSheet updated = StyleSheet.ParseIncremental(newText, "devtools", overlay.Sheet, oldText.Length);
        RuleTable table = Rules(updated);

        // Exactly one numbered rule must appear, so a selector that produces nothing or several
        // rules is refused and its cached table dropped.
        if (table.Rules.Count != Rules(overlay.Sheet).Rules.Count + 1)
        {
            _ruleTables.Remove(updated);
            throw new FormatException("Invalid rule: " + selector);
        }

        CascadeStyleSheet replaced = _pipeline.ReplaceStyleSheet(overlay, updated);
        // The new rule is last in the table, so its id is the overlay id plus the previous rule
        // count.
        return RuleInfo(replaced, table.Rules[^1], null, null, new Dictionary<CssDeclaration, Status>());
    }

    public override bool ForcePseudoState(long nodeId, IReadOnlyList<string> states)
    {
        Element? e = _tree.Find(nodeId);
        if (e == null || e.IsTextNode)
        {
            return false;
        }

        // An empty state list sets None and is not tracked; an element already tracked stays in
        // the set.
        e.ForcedStates = ElementInspectableTree.ParseStates(states);
        if (e.ForcedStates != PseudoStates.None)
        {
            TrackOverride(e);
        }

        return true;
    }

    public override bool ClearOverrides(long? nodeId)
    {
        // Clearing one node undoes only its inline override and forced states; sheet edits and the
        // overlay stay.
        if (nodeId.HasValue)
        {
            Element? e = _tree.Find(nodeId.Value);
            if (e == null)
            {
                return false;
            }

            ClearElement(e);
            _overridden.Remove(e);
            return true;
        }

        foreach (Element e in _overridden)
        {
            ClearElement(e);
        }

        _overridden.Clear();

        // Iterates over a copy so the dictionary can change during the replace calls without
        // breaking the loop; sheets that no longer cascade are skipped.
        foreach (KeyValuePair<string, StyleSheet> kv in new List<KeyValuePair<string, StyleSheet>>(_originals))
        {
            CascadeStyleSheet? cs = FindSheet(kv.Key);
            if (cs != null)
            {
                _pipeline.ReplaceStyleSheet(cs, kv.Value);
            }
        }

        _originals.Clear();

        CascadeStyleSheet? overlay = _devToolsSheet;
        if (overlay != null)
        {
            // Cleared so the next AddRule creates a fresh overlay.
            _devToolsSheet = null;
            _pipeline.RemoveStyleSheet(overlay);
        }

        return true;
    }

    private void TrackOverride(Element e)
    {
        _overridden.Add(e);

        // Elements leave the tree without notice, so drop those no longer under
        // this root only when the set has doubled since the last prune.
        if (_overridden.Count >= _overridePruneAt)
        {
            // Example: at threshold 64, a prune leaving 40 elements sets the next threshold to
            // max(64, 80) = 80.
            _overridden.RemoveWhere(x => !ReferenceEquals(x.Root, _root));
            _overridePruneAt = Math.Max(MaxInheritedAncestors, _overridden.Count * 2);
        }
    }

    private void ClearElement(Element e)
    {
        // The override is reset only when one is present; forced states are always reset.
        if (e.Render?.InlineOverride != null)
        {
            _tree.SetInlineOverride(e, null);
        }

        e.ForcedStates = PseudoStates.None;
    }

    /// <summary>
    /// Rules and Index are filled together, so Index maps each rule back to its position in Rules.
    /// </summary>
    private sealed class RuleTable
    {
        public readonly List<CssRule> Rules = new();
        public readonly Dictionary<CssRule, int> Index = new();
    }

    /// <summary>
    /// Pairs a declaration status with the reason the cascade or parser gave, if any.
    /// </summary>
    private readonly struct Status
    {
        public readonly StyleDeclarationStatus Value;
        public readonly string? Reason;

        public Status(StyleDeclarationStatus value, string? reason)
        {
            Value = value;
            Reason = reason;
        }
    }
}
