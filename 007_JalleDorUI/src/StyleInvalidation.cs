using System;
using System.Collections.Generic;
using JalleDor.Css;
using JalleDor.Css.Cascade;
using JalleDor.Css.Selectors;
using JalleDor.Css.Syntax;

namespace JalleDor.UI;

/// <summary>
/// Compiles the engine's style sheets into invalidation sets.
///
/// IDs, classes, and attribute names that appear outside a selector's subject compound are collected
/// into deep sets. `::before`/`::after` rules that declare content record the keys of their hosts.
/// Dynamic state pseudo-classes are recorded per self/deep/sibling relation under the compound's
/// selective keys.
///
/// :has() rules use the engine's compiled anchor sets, walked bottom-up from a change.
///
/// Structural pseudo-classes and sibling combinators are recorded as parent/child compound filters,
/// so a child-list change restyles only the children a written rule could match.
/// </summary>
internal sealed class StyleInvalidation
{
    private readonly HashSet<string> _deepClasses = new(StringComparer.Ordinal);
    private readonly HashSet<string> _deepIds = new(StringComparer.Ordinal);
    private readonly HashSet<string> _deepAttributes = new(StringComparer.Ordinal);
    private readonly HashSet<string> _attrFunctionNames = new(StringComparer.Ordinal);
    private bool _generatedUniversal;
    private readonly HashSet<string> _generatedClasses = new(StringComparer.Ordinal);
    private readonly HashSet<string> _generatedIds = new(StringComparer.Ordinal);
    private readonly HashSet<string> _generatedTags = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _generatedAttributes = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Must cover every bit MapState can return; the key arrays and the per-bit loops stop at this
    /// count. MapState yields eight distinct states.
    /// </summary>
    private const int StateBitCount = 8;
    private readonly StateKeyTable _selfStates = new();
    private readonly StateKeyTable _deepStates = new();
    private readonly StateKeyTable _siblingStates = new();
    /// <summary>
    /// Reused for every compound to avoid allocating a key list per rule.
    /// </summary>
    private readonly List<(byte Kind, string Name)> _keyScratch = new();

    // Structural rules are stored exactly because merging parent filters across rules would also
    // dirty non-matching children.
    private readonly List<StructureRule> _structureRules = new();
    /// <summary>
    /// The set gives constant-time deduplication; the list keeps indexed iteration for
    /// InvalidateStructure.
    /// </summary>
    private readonly HashSet<StructureRule> _structureRuleSet = new();
    private bool _unconstrainedStructureShallow, _unconstrainedStructureDeep;

    /// <summary>
    /// States that appear outside a subject compound, whose change can affect other elements.
    /// </summary>
    public PseudoStates DeepStates { get; private set; }

    /// <summary>
    /// True if any selector of this engine uses the `+` or `~` combinators, which is when a child-list
    /// change may restyle otherwise-unchanged siblings.
    /// </summary>
    public bool HasSiblingCombinator { get; private set; }

    /// <summary>
    /// True if any selector of this engine uses a tree-structural pseudo-class, which is when an
    /// index/count may implicate unchanged siblings.
    /// </summary>
    public bool HasStructuralPseudo { get; private set; }

    /// <summary>
    /// True if any structural pseudo-class appears outside the subject compound.
    /// Those rules must keep scanning below their subject; rules confined to the subject stay
    /// local to that one parent's child list.
    /// </summary>
    public bool HasDeepStructuralPseudo { get; private set; }

    /// <summary>
    /// True if any rule uses `:empty`, whose truth depends on the subject's own element and text children.
    /// </summary>
    public bool UsesEmpty { get; private set; }

    /// <summary>
    /// Set only for hooked states that MapState does not map.
    /// </summary>
    public bool UsesStatePseudoClasses { get; private set; }

    /// <summary>
    /// True when a hooked state selector appears outside the subject and therefore depends on another element's state.
    /// </summary>
    public bool HasDeepStatePseudoClasses { get; private set; }

    /// <summary>
    /// True when any rule selects on element direction or language.
    /// </summary>
    public bool UsesDirOrLang { get; private set; }

    /// <summary>True when any `::before` or `::after` rule declares content.</summary>
    public bool UsesGeneratedContent { get; private set; }

    /// <summary>True when any `::marker` rule declares content.</summary>
    public bool UsesMarkerContent { get; private set; }

    /// <summary>True when any rule selects `::placeholder`.</summary>
    public bool UsesPlaceholder { get; private set; }

    /// <summary>True when any rule selects `::selection`.</summary>
    public bool UsesSelection { get; private set; }

    /// <summary>True when any rule selects `::first-line`.</summary>
    public bool UsesFirstLine { get; private set; }

    /// <summary>True when any rule selects `::first-letter`.</summary>
    public bool UsesFirstLetter { get; private set; }

    // The engine's compiled `:has()` invalidation set, taken on Rebuild.
    public HasInvalidationSet Has { get; private set; } = HasInvalidationSet.Empty;

    public bool IsDeepClass(string name) => _deepClasses.Contains(name);

    /// <summary>
    /// An element without an id is never deep.
    /// </summary>
    public bool IsDeepId(string id) => id is not null && _deepIds.Contains(id);

    /// <summary>
    /// Deep attribute names are stored lowercased, so the lookup lowercases too.
    /// </summary>
    public bool IsDeepAttribute(string name) => _deepAttributes.Contains(name.ToLowerInvariant());

    /// <summary>True for an attribute name read with `attr(name)` in any declaration.</summary>
    public bool IsAttrFunctionName(string name) =>
        _attrFunctionNames.Count > 0 && _attrFunctionNames.Contains(name.ToLowerInvariant());

    private void CollectAttrNames(IReadOnlyList<CssDeclaration> declarations)
    {
        foreach (var d in declarations)
        {
            // Declarations without the text `attr(` skip the structural walk.
            if (d.ValueText.IndexOf("attr(", StringComparison.OrdinalIgnoreCase) >= 0)
                CollectAttrNames(d.Value, 0);
        }
    }

    /// <summary>
    /// Walks the component values structurally through functions and simple blocks, recording the
    /// first identifier argument of each `attr()`.
    /// </summary>
    private void CollectAttrNames(IReadOnlyList<CssComponentValue> values, int depth)
    {
        // Deeply nested values stop being scanned past 64 levels.
        if (depth > 64) return;
        foreach (var value in values)
        {
            switch (value)
            {
                case CssFunction f:
                    if (f.Name.Equals("attr", StringComparison.OrdinalIgnoreCase))
                    {
                        foreach (var argument in f.Arguments)
                        {
                            if (argument is CssToken { Type: CssTokenType.Ident } ident)
                            {
                                _attrFunctionNames.Add(ident.Value.ToLowerInvariant());
                                // Only the first identifier after optional whitespace is taken;
                                // any other token ends the search for this call.
                                break;
                            }
                            if (argument is not CssToken { Type: CssTokenType.Whitespace }) break;
                        }
                    }
                    // The attr() arguments are walked too, so an attr() nested in another one's
                    // fallback is found.
                    CollectAttrNames(f.Arguments, depth + 1);
                    break;
                case CssSimpleBlock b:
                    CollectAttrNames(b.Values, depth + 1);
                    break;
            }
        }
    }

    public void Rebuild(StyleEngine engine)
    {
        _deepClasses.Clear();
        _deepIds.Clear();
        _deepAttributes.Clear();
        _attrFunctionNames.Clear();
        _generatedClasses.Clear();
        _generatedIds.Clear();
        _generatedTags.Clear();
        _generatedAttributes.Clear();
        _generatedUniversal = false;
        DeepStates = PseudoStates.None;
        // Every derived set and flag is reset before rescanning, so nothing from a previous set of
        // sheets remains.
        HasSiblingCombinator = HasStructuralPseudo = HasDeepStructuralPseudo = UsesEmpty = false;
        UsesStatePseudoClasses = HasDeepStatePseudoClasses = UsesDirOrLang = UsesGeneratedContent = UsesMarkerContent =
            UsesPlaceholder = UsesSelection = UsesFirstLine = UsesFirstLetter = false;
        _structureRules.Clear();
        _structureRuleSet.Clear();
        _unconstrainedStructureShallow = _unconstrainedStructureDeep = false;
        // Taken from the engine as compiled; this class only reads it.
        Has = engine.HasInvalidation;
        ClearStateKeys();

        foreach (var sheet in engine.StyleSheets)
            foreach (var rule in sheet.Sheet.EnumerateRules())
            {
                if (rule is CssStyleRule style && style.Selectors is { } list)
                {
                    CollectList(list, forceDeep: false, depth: 0);
                    CollectStructureRules(list, forceDeep: false, depth: 0);
                    CollectPseudoElements(list, DeclaresContent(style));
                    CollectStateKeys(list, forceDeep: false, forceSibling: false, depth: 0);
                    CollectAttrNames(style.Declarations);
                }
                else if (rule is CssNestedDeclarationsRule nested)
                {
                    CollectAttrNames(nested.Declarations);
                }
                else if (rule is CssScopeRule scope)
                {
                    if (scope.Start is { } scopeStart)
                    {
                        // Scope start and end selectors match the ancestors that bound the scope,
                        // so a change there can reach descendants; they are forced deep.
                        CollectList(scopeStart, forceDeep: true, depth: 0);
                        CollectStructureRules(scopeStart, forceDeep: true, depth: 0);
                        CollectStateKeys(scopeStart, forceDeep: true, forceSibling: false, depth: 0);
                    }
                    if (scope.End is { } scopeEnd)
                    {
                        CollectList(scopeEnd, forceDeep: true, depth: 0);
                        CollectStructureRules(scopeEnd, forceDeep: true, depth: 0);
                        CollectStateKeys(scopeEnd, forceDeep: true, forceSibling: false, depth: 0);
                    }
                }
            }
    }

    private void ClearStateKeys()
    {
        _selfStates.Clear();
        _deepStates.Clear();
        _siblingStates.Clear();
    }

    /// <summary>
    /// Whether a change of the given states on an element can affect the element itself, its
    /// descendants, or its later siblings.
    /// </summary>
    public bool StateChangeAffectsSelf(Element element, PseudoStates changed) => _selfStates.Matches(element, changed);
    public bool StateChangeAffectsDeep(Element element, PseudoStates changed) => _deepStates.Matches(element, changed);
    public bool StateChangeAffectsSibling(Element element, PseudoStates changed) => _siblingStates.Matches(element, changed);

    private void CollectStateKeys(SelectorList list, bool forceDeep, bool forceSibling, int depth)
    {
        // Past the depth limit nothing can be keyed, so every state bit becomes universal in all
        // three relations.
        if (depth > 64)
        {
            _selfStates.MarkAllUniversal();
            _deepStates.MarkAllUniversal();
            _siblingStates.MarkAllUniversal();
            return;
        }
        var complexes = list.Selectors;
        for (var index = 0; index < complexes.Count; ++index)
        {
            var complex = complexes[index];
            var compounds = complex.Compounds;
            var combinators = complex.Combinators;
            for (var rightIndex = 0; rightIndex < compounds.Count; ++rightIndex)
            {
                var compound = compounds[rightIndex];
                var ownComplex = rightIndex == compounds.Count - 1;
                // Relation for this compound, e.g. in `.a:hover .b` the `.a` compound is deep, in
                // `.a:hover + .b` it is sibling, and in `.b:hover` it is neither. A forced
                // relation from an enclosing argument applies only to the argument's own rightmost
                // compound.
                var ownPseudo = false; // ::slotted() is not parsed, so no compound carries it
                var sibling = ownComplex && forceSibling ||
                              !ownComplex && (combinators[rightIndex] == Combinator.NextSibling ||
                                              combinators[rightIndex] == Combinator.SubsequentSibling);
                // A ::slotted() compound is styled through its owner, so its states count as deep.
                var deep = forceDeep || !ownComplex && !sibling || ownPseudo;
                var subjectStates = PseudoStates.None;
                foreach (var simple in compound.Selectors)
                {
                    switch (simple)
                    {
                        case PseudoClassSelector pseudo:
                            subjectStates |= StyleInvalidation.MapState(pseudo.PseudoClass);
                            break;
                        case LogicalSelector logical:
                            CollectStateKeys(logical.Arguments, deep, sibling, depth + 1);
                            break;
                        case NthSelector { Of: { } selectorList }:
                            CollectStateKeys(selectorList, deep, sibling, depth + 1);
                            break;
                        case HasSelector has:
                            // Arguments of :has() are recorded with no forced relation; changes
                            // that reach a :has() anchor go through InvalidateHas instead.
                            CollectStateKeys(has.Arguments, forceDeep: false, forceSibling: false, depth + 1);
                            break;
                        case HostFunctionSelector host:
                            CollectStateKeys(host.Argument, deep, sibling, depth + 1);
                            break;
                        case NestingSelector { Parent: { } parentList }:
                            // The parent selector of `&` matters here only outside the subject position.
                            if (deep || sibling)
                                CollectStateKeys(parentList, deep, sibling, depth + 1);
                            break;
                    }
                }
                // States attached to the pseudo-element have no selective key of their own.
                foreach (var simple in compound.PseudoElementStates)
                {
                    if (simple is PseudoClassSelector pseudo)
                    {
                        var mapped = StyleInvalidation.MapState(pseudo.PseudoClass);
                        if (mapped != PseudoStates.None)
                        {
                            // Self is recorded for every compound, not only the subject; deep and
                            // sibling are added on top of it.
                            _selfStates.MarkUniversal(mapped);
                            if (deep)
                                _deepStates.MarkUniversal(mapped);
                            if (sibling)
                                _siblingStates.MarkUniversal(mapped);
                        }
                    }
                }
                if (subjectStates != PseudoStates.None)
                {
                    // The scratch list is cleared only after the nested calls above have returned,
                    // and AddKeys consumes it at once, so recursion can share one list.
                    _keyScratch.Clear();
                    if (!TryCollectCompoundKeys(compound, _keyScratch, depth))
                    {
                        // No selective key: every element whose state changes in these bits may match.
                        _selfStates.MarkUniversal(subjectStates);
                        if (deep)
                            _deepStates.MarkUniversal(subjectStates);
                        if (sibling)
                            _siblingStates.MarkUniversal(subjectStates);
                    }
                    else
                    {
                        _selfStates.AddKeys(subjectStates, _keyScratch);
                        if (deep)
                            _deepStates.AddKeys(subjectStates, _keyScratch);
                        if (sibling)
                            _siblingStates.AddKeys(subjectStates, _keyScratch);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Adds one selective key for a compound: its id, class, or type; otherwise the subject keys of
    /// an :is()/:where() argument, its attribute name, or the subject keys of the nesting parent.
    /// Returns false when no key can be derived.
    /// </summary>
    private static bool TryCollectCompoundKeys(CompoundSelector compound, List<(byte Kind, string Name)> keys, int depth)
    {
        string? id = null;
        string? cls = null;
        string? tag = null;
        string? attr = null;
        NestingSelector? nesting = null;
        LogicalSelector? unreadableSubjectLogical = null;
        foreach (var simple in compound.Selectors)
        {
            switch (simple)
            {
                case IdSelector i:
                    id ??= i.Id;
                    break;
                case ClassSelector c:
                    cls ??= c.Name;
                    break;
                case TypeSelector t:
                    tag ??= t.Name;
                    break;
                case AttributeSelector a:
                    attr ??= a.Name;
                    break;
                case NestingSelector n:
                    nesting ??= n;
                    break;
                case LogicalSelector { LogicalKind: LogicalKind.Is or LogicalKind.Where } logical:
                    // The arguments of :is()/:where() are ordinary selectors, so their subject keys
                    // can stand in for this compound.
                    unreadableSubjectLogical ??= logical;
                    break;
            }
        }
        // One key is enough because an element matching the compound must satisfy every simple
        // selector in it, including the chosen one. Priority is id, class, type, :is()/:where(),
        // attribute, then the nesting parent.
        if (id is not null)
        {
            // Key kinds are 0 id, 1 class, 2 type, 3 attribute; the switch in
            // StateKeyTable.AddKeys reads the same numbers. CompoundFilter uses a different
            // numbering.
            keys.Add((0, id));
            return true;
        }
        if (cls is not null)
        {
            keys.Add((1, cls));
            return true;
        }
        if (tag is not null)
        {
            keys.Add((2, tag));
            return true;
        }
        if (unreadableSubjectLogical is not null && depth <= 32)
        {
            var mark = keys.Count;
            if (TryCollectSelectorListSubjectKeys(unreadableSubjectLogical.Arguments, keys, depth + 1))
                return true;
            // Drop keys a failed argument added before falling back.
            keys.RemoveRange(mark, keys.Count - mark);
        }
        if (attr is not null)
        {
            keys.Add((3, attr));
            return true;
        }
        var parentList = nesting?.Parent;
        if (parentList is null || depth > 32)
            return false;
        return TryCollectSelectorListSubjectKeys(parentList, keys, depth + 1);
    }

    private static bool TryCollectSelectorListSubjectKeys(SelectorList list, List<(byte Kind, string Name)> keys, int depth)
    {
        // An empty list gives nothing to key on, so the caller falls back to universal.
        if (list.Selectors.Count == 0)
            return false;
        foreach (var complex in list.Selectors)
        {
            var compounds = complex.Compounds;
            // Every argument must yield a key, since any one argument alone could match. `:is(.a,
            // :hover)` fails as a whole because `:hover` gives no key.
            if (compounds.Count == 0 || !TryCollectCompoundKeys(compounds[^1], keys, depth))
                return false;
        }
        return keys.Count > 0;
    }

    /// <summary>
    /// True when the rule declares `content` or `all`, or one of its nested declaration blocks
    /// declares `content`.
    /// </summary>
    private static bool DeclaresContent(CssStyleRule rule)
    {
        foreach (var declaration in rule.Declarations)
            if (string.Equals(declaration.Name, "content", StringComparison.Ordinal) ||
                string.Equals(declaration.Name, "all", StringComparison.Ordinal))
                return true;
        foreach (var child in rule.ChildRules)
            if (child is CssNestedDeclarationsRule nested)
                foreach (var declaration in nested.Declarations)
                    if (string.Equals(declaration.Name, "content", StringComparison.Ordinal))
                        return true;
        return false;
    }

    private void CollectPseudoElements(SelectorList list, bool declaresContent)
    {
        foreach (var complex in list.Selectors)
        {
            var compounds = complex.Compounds;
            if (compounds.Count is 0)
                continue;
            var subject = compounds[^1];
            var pseudo = subject.PseudoElement?.PseudoElement ?? PseudoElementKind.None;
            if (pseudo is PseudoElementKind.Placeholder)
                UsesPlaceholder = true;
            else if (pseudo is PseudoElementKind.Selection)
                UsesSelection = true;
            else if (pseudo is PseudoElementKind.Marker && declaresContent)
                UsesMarkerContent = true;
            else if (pseudo is PseudoElementKind.FirstLine)
                UsesFirstLine = true;
            else if (pseudo is PseudoElementKind.FirstLetter)
                UsesFirstLetter = true;
            if (!declaresContent)
                continue;
            if (pseudo is not (PseudoElementKind.Before or PseudoElementKind.After))
                continue;
            UsesGeneratedContent = true;
            string? id = null;
            string? className = null;
            string? attribute = null;
            string? tag = null;
            foreach (var simple in subject.Selectors)
            {
                switch (simple)
                {
                    case IdSelector i:
                        id ??= i.Id;
                        break;
                    case ClassSelector c:
                        className ??= c.Name;
                        break;
                    case AttributeSelector a:
                        attribute ??= a.Name;
                        break;
                    case TypeSelector t:
                        tag ??= t.Name;
                        break;
                }
            }
            // Only the most selective key is recorded, id first, then class, attribute, type; an
            // element matching the compound must carry that key.
            if (id is not null)
                _generatedIds.Add(id);
            else if (className is not null)
                _generatedClasses.Add(className);
            else if (attribute is not null)
                _generatedAttributes.Add(attribute);
            else if (tag is not null)
                _generatedTags.Add(tag);
            else
                _generatedUniversal = true;
        }
    }

    /// <summary>True if the element may host `::before`/`::after` content from a rule that
    /// declares content.</summary>
    public bool MayGenerateContent(Element e)
    {
        // Text nodes never host pseudo-elements.
        if (!UsesGeneratedContent || e.IsTextNode)
            return false;
        if (_generatedUniversal)
            return true;
        var id = e.Id;
        if (id is not null && _generatedIds.Contains(id))
            return true;
        if (_generatedClasses.Count > 0)
        {
            var list = e.Classes;
            for (var i = 0; i < list.Count; i++)
                if (_generatedClasses.Contains(list[i]))
                    return true;
        }
        if (_generatedTags.Count > 0 && _generatedTags.Contains(e.Tag))
            return true;
        if (_generatedAttributes.Count > 0)
            foreach (var name in _generatedAttributes)
                if (e.GetAttribute(name) is not null)
                    return true;
        return false;
    }

    /// <summary>True for the attributes that feed state pseudo-classes.</summary>
    public static bool IsStateAttribute(string name) => name.ToLowerInvariant() switch
    {
        "required" or "readonly" or "disabled" or "selected" or "open" or "href" or "checked" or
            "indeterminate" or "aria-checked" or "contenteditable" or "value" => true,
        _ => false,
    };

    /// <summary>
    /// Marks the `:has()` anchors a change at <paramref name="changed"/> can affect: its ancestors, and
    /// the element itself when <paramref name="inclusive"/>. With sibling-relative `:has()` the earlier
    /// siblings along that path are marked too, and, when inclusive, the element's children.
    /// </summary>
    public void InvalidateHas(Element changed, bool inclusive)
    {
        var has = Has;
        if (!has.UsesHas)
            return;
        var relativeSibling = has.HasSiblingRelative;
        // Children are marked only for an inclusive change with sibling-relative :has().
        if (inclusive && relativeSibling)
            foreach (var child in changed.Children)
                MarkHasAnchor(child, has);
        // Walk from the change up to the root. Changing C under P under R marks P and R (and C
        // when inclusive); with sibling-relative :has() it also marks the earlier siblings of C
        // and of P.
        var previousAnchor = inclusive ? null : changed;
        for (var anchor = inclusive ? changed : changed.Parent; anchor is not null;
             anchor = anchor.Parent)
        {
            MarkHasAnchor(anchor, has);
            if (relativeSibling && previousAnchor is not null)
                for (var sibling = previousAnchor.PreviousElementSibling; sibling is not null;
                     sibling = sibling.PreviousElementSibling)
                    MarkHasAnchor(sibling, has);
            previousAnchor = anchor;
        }
    }

    /// <summary>
    /// Marks an element whose computed style matched a `:has()` rule as style-dirty; when a `:has()`
    /// sits outside a subject, its whole subtree restyles as well.
    /// </summary>
    private static void MarkHasAnchor(Element e, HasInvalidationSet set)
    {
        // Only elements whose last computed style matched a :has() rule are anchors; unstyled
        // elements and text nodes are skipped.
        var style = e.IsTextNode ? null : e.Render?.Style;
        if (style is null || (style.Flags & ComputedStyleFlags.DependsOnHas) == 0)
            return;
        e.MarkDirty(ElementDirtyFlags.Style);
        if (set.HasNonSubjectHas)
            RenderBox.Get(e).RestyleSubtree = true;
    }

    /// <summary>A class assignment changes `:has(.X)` candidacy only when an old or new class is one of the
    /// compiled argument classes.</summary>
    public bool HasRelevantClassChange(IReadOnlyList<string>? old, IReadOnlyList<string> now)
    {
        if (!Has.UsesHas)
            return false;
        // A null old list means no previous classes; both lists are scanned because adding or
        // removing an argument class can flip a match.
        if (old is not null)
            for (var i = 0; i < old.Count; i++)
                if (Has.IsRelevantClass(old[i])) return true;
        for (var i = 0; i < now.Count; i++)
            if (Has.IsRelevantClass(now[i])) return true;
        return false;
    }

    private void CollectList(SelectorList list, bool forceDeep, int depth)
    {
        // Past the depth limit the arguments are simply not recorded.
        if (depth > 64)
            return;
        foreach (var selector in list.Selectors)
            Collect(selector, forceDeep, depth);
    }

    private void Collect(ComplexSelector complex, bool forceDeep, int depth)
    {
        foreach (var combinator in complex.Combinators)
            if (combinator is Combinator.NextSibling or Combinator.SubsequentSibling)
                HasSiblingCombinator = true;
        var compounds = complex.Compounds;
        for (var i = 0; i < compounds.Count; ++i)
        {
            var compound = compounds[i];
            // Deep when forced, when the compound is not the rightmost, or when it is
            // `::slotted()`.
            var subject = forceDeep || i < compounds.Count - 1;
            foreach (var simple in compound.Selectors)
                Add(simple, subject, depth);
            // States attached to the pseudo-element count like the compound's own.
            foreach (var simple in compound.PseudoElementStates)
                Add(simple, subject, depth);
        }
    }

    private void Add(SimpleSelector simple, bool deep, int depth)
    {
        switch (simple)
        {
            // Keys in the subject only restyle the element itself, so only non-subject occurrences
            // enter the deep sets.
            case ClassSelector c when deep: _deepClasses.Add(c.Name); break;
            case IdSelector id when deep: _deepIds.Add(id.Id); break;
            case AttributeSelector a when deep: _deepAttributes.Add(a.Name.ToLowerInvariant()); break;
            case PseudoClassSelector pseudo:
            {
                var mapped = MapState(pseudo.PseudoClass);
                // Mapped states are checked first, so a pseudo-class both mapped and hooked only
                // contributes to DeepStates.
                if (mapped != PseudoStates.None)
                {
                    if (deep) DeepStates |= mapped;
                    break;
                }
                if (pseudo.IsHookedState)
                {
                    UsesStatePseudoClasses = true;
                    if (deep) HasDeepStatePseudoClasses = true;
                    break;
                }
                // Anything not mapped, hooked, or :root is counted as structural, so a new
                // pseudo-class kind is treated as structural unless listed here (:dir() and
                // :lang() are selectors of their own). SimpleHasSiblingStructuralPseudo keeps the
                // same list.
                if (pseudo.PseudoClass is PseudoClass.Root)
                    break;
                HasStructuralPseudo = true;
                if (deep) HasDeepStructuralPseudo = true;
                if (pseudo.PseudoClass is PseudoClass.Empty)
                    UsesEmpty = true;
                break;
            }
            // :nth-child() and :nth-last-child() are structural; an `of` list is collected like any argument.
            case NthSelector nth:
                HasStructuralPseudo = true;
                if (deep) HasDeepStructuralPseudo = true;
                if (nth.Of is { } listOf)
                    CollectList(listOf, deep, depth + 1);
                break;
            case LogicalSelector logical:
                CollectList(logical.Arguments, deep, depth + 1);
                break;
            case DirSelector or LangSelector:
                UsesDirOrLang = true;
                break;
            case NestingSelector { Parent: { } parent }:
                // The parent list is recorded as deep regardless of where `&` sits.
                CollectList(parent, forceDeep: true, depth + 1);
                break;
        }
    }

    // A structural rule with neither a parent nor a child filter only sets the unconstrained flag;
    // other rules are stored once.
    private void AddStructureRule(CompoundFilter parent, CompoundFilter child, bool deep)
    {
        if (parent.Kind == CompoundFilter.KindAny && child.Kind == CompoundFilter.KindAny)
        {
            if (deep)
                _unconstrainedStructureDeep = true;
            else
                _unconstrainedStructureShallow = true;
            return;
        }
        var rule = new StructureRule(parent, child, deep);
        if (_structureRuleSet.Add(rule))
            _structureRules.Add(rule);
    }

    private void CollectStructureRules(SelectorList list, bool forceDeep, int depth)
    {
        if (depth > 64)
            return;
        foreach (var complex in list.Selectors)
            CollectStructureComplex(complex, forceDeep, depth);
    }

    private void CollectStructureComplex(ComplexSelector complex, bool forceDeep, int depth)
    {
        var compounds = complex.Compounds;
        var combinators = complex.Combinators;
        for (var ci = 0; ci < compounds.Count; ++ci)
        {
            var rightCombinator = ci > 0 ? combinators[ci - 1] : Combinator.Descendant;
            // True when compound ci follows a sibling combinator, i.e. its element is a later
            // sibling of the compound before it.
            var sibling = ci > 0 && rightCombinator is Combinator.NextSibling or Combinator.SubsequentSibling;
            var pseudoSelfSibling = CompoundHasSiblingStructuralPseudo(compounds[ci], depth);
            var sliced = forceDeep;
            if (!sliced)
            {
                // A child or descendant combinator to the right means the subject lies below this
                // compound's element, so the rule reaches below the child; `li + li span` is deep,
                // `li + li` is not.
                for (var k = ci; k < combinators.Count; ++k)
                {
                    var c = combinators[k];
                    if (c is Combinator.Descendant or Combinator.Child) { sliced = true; break; }
                }
            }
            if (sibling || pseudoSelfSibling)
            {
                // Inside an argument the surrounding compounds are not tracked, so no parent or
                // child filter can be derived.
                if (depth > 0)
                    // Inside an argument the parent/child pair is not known, so the rule is unconstrained.
                    AddStructureRule(default, default, deep: sliced);
                else
                {
                    var child = ExtractCompoundFilter(compounds[ci]);
                    var parent = default(CompoundFilter);
                    // Skip back over sibling combinators; a child combinator before them names the parent.
                    var sibAnchor = ci - 1;
                    // For `ul > li + li` at the last compound this skips the `+` and finds `>`,
                    // giving parent filter `ul` and child filter `li`.
                    while (sibAnchor >= 0 && (combinators[sibAnchor] is Combinator.NextSibling or Combinator.SubsequentSibling))
                        --sibAnchor;
                    // With no child combinator before the siblings the parent stays unconstrained
                    // (default is KindAny).
                    if (sibAnchor >= 0 && combinators[sibAnchor] == Combinator.Child)
                        parent = ExtractCompoundFilter(compounds[sibAnchor]);
                    AddStructureRule(parent, child, deep: sliced);
                }
            }
            foreach (var simple in compounds[ci].Selectors)
                if (simple is NestingSelector { Parent: { } nestedParent })
                    CollectStructureRules(nestedParent, forceDeep: true, depth + 1);
                else if (simple is LogicalSelector { Arguments: var logicalArguments } &&
                         SelectorListHasSiblingCombinator(logicalArguments, depth + 1))
                    CollectStructureRules(logicalArguments, sliced, depth + 1);
        }
    }

    private static bool SelectorListHasSiblingCombinator(SelectorList list, int depth)
    {
        // Past the depth limit this answers true, so the arguments are still collected.
        if (depth > 64)
            return true;
        foreach (var complex in list.Selectors)
            foreach (var combinator in complex.Combinators)
                if (combinator is Combinator.NextSibling or Combinator.SubsequentSibling)
                    return true;
        return false;
    }

    private static bool CompoundHasSiblingStructuralPseudo(CompoundSelector compound, int depth)
    {
        if (depth > 64)
            return false;
        foreach (var simple in compound.Selectors)
            if (SimpleHasSiblingStructuralPseudo(simple, depth))
                return true;
        return false;
    }

    private static bool SimpleHasSiblingStructuralPseudo(SimpleSelector simple, int depth)
    {
        if (depth > 64)
            return false;
        switch (simple)
        {
            case PseudoClassSelector pseudo:
                // Same classification as Add, except that :empty reads only the element's own
                // children and so does not implicate siblings.
                return MapState(pseudo.PseudoClass) == PseudoStates.None &&
                       !pseudo.IsHookedState &&
                       pseudo.PseudoClass is not (PseudoClass.Empty or PseudoClass.Root);
            case NthSelector:
                return true;
            // Arguments of a logical pseudo-class make it positional when any of their compounds is.
            case LogicalSelector { Arguments: var arguments }:
                foreach (var complex in arguments.Selectors)
                    foreach (var compound in complex.Compounds)
                        if (CompoundHasSiblingStructuralPseudo(compound, depth + 1))
                            return true;
                return false;
            default:
                return false;
        }
    }

    private static CompoundFilter ExtractCompoundFilter(CompoundSelector compound)
    {
        string? id = null;
        string? cls = null;
        string? tag = null;
        string? attr = null;
        string? attrEqValue = null;
        var attrEqSeen = false;
        foreach (var simple in compound.Selectors)
            switch (simple)
            {
                case IdSelector i:
                    id ??= i.Id;
                    break;
                case ClassSelector c:
                    cls ??= c.Name;
                    break;
                case AttributeSelector a:
                    // The first `=value` predicate wins over presence filters and is kept with its value.
                    if (attrEqSeen)
                        break;
                    // An empty `=` value is handled as a presence filter.
                    if (a is { Operator: AttributeOperator.Equals } && a.Value is { Length: > 0 })
                    {
                        attr = a.Name.ToLowerInvariant();
                        attrEqValue = a.Value;
                        attrEqSeen = true;
                    }
                    else
                    {
                        attr ??= a.Name.ToLowerInvariant();
                    }
                    break;
                // The universal type adds no constraint.
                case TypeSelector t when t.Name != "*":
                    tag ??= t.Name;
                    break;
            }
        // The first kind present wins: id, class, attribute, then type.
        if (id is not null) return new CompoundFilter(CompoundFilter.KindId, id);
        if (cls is not null) return new CompoundFilter(CompoundFilter.KindClass, cls);
        if (attr is not null)
            return attrEqSeen
                ? new CompoundFilter(CompoundFilter.KindAttrEq, attr, attrEqValue)
                : new CompoundFilter(CompoundFilter.KindAttr, attr);
        if (tag is not null) return new CompoundFilter(CompoundFilter.KindTag, tag);
        return default;
    }

    /// <summary>
    /// Invalidates the direct children of <paramref name="parent"/>'s current children list that a
    /// written structural rule could restyle because the list changed around them. A rule with a
    /// child filter marks a child that matches it; a rule whose child has no filter marks every
    /// child, because such a rule reads nothing but the index. Bounded work per parent.
    /// </summary>
    public void InvalidateStructure(Element parent)
    {
        // Neither sibling combinators nor structural pseudo-classes exist, so a child-list change
        // cannot restyle unchanged children.
        if (!HasSiblingCombinator && !HasStructuralPseudo)
            return;
        // A deep unconstrained rule restyles every child and its subtree, so filtered rules add
        // nothing.
        if (_unconstrainedStructureDeep)
        {
            var deepBox = RenderBox.Get(parent);
            deepBox.RestyleChildren = true;
            deepBox.RestyleChildSubtrees = true;
            parent.MarkDirty(ElementDirtyFlags.Style);
            return;
        }
        var parentUnconstrained = _unconstrainedStructureShallow;
        var parentSubtree = false;
        var hasChildFilteredRule = false;
        // This pass looks only at rules whose child has no filter; a deep one ends the scan
        // because it already covers everything.
        for (var r = 0; r < _structureRules.Count; ++r)
        {
            var rule = _structureRules[r];
            if (!rule.Parent.Matches(parent)) continue;
            if (rule.Child.Kind == CompoundFilter.KindAny)
            {
                parentUnconstrained = true;
                if (rule.Deep)
                {
                    parentSubtree = true;
                    break;
                }
                continue;
            }
            hasChildFilteredRule = true;
        }
        if (parentUnconstrained)
        {
            var box = RenderBox.Get(parent);
            box.RestyleChildren = true;
            if (parentSubtree) box.RestyleChildSubtrees = true;
            parent.MarkDirty(ElementDirtyFlags.Style);
            // Filtered rules still run after RestyleChildren so that a deep one can add a child's
            // subtree.
            if (parentSubtree || !hasChildFilteredRule)
                return;
        }
        if (!hasChildFilteredRule)
            return;
        var children = parent.Children;
        for (var c = 0; c < children.Count; ++c)
        {
            var child = children[c];
            // Text nodes are never structural subjects.
            if (child.IsTextNode)
                continue;
            var childUnconstrained = false;
            var childSubtree = false;
            for (var r = 0; r < _structureRules.Count; ++r)
            {
                var rule = _structureRules[r];
                // Rules without a child filter were handled in the first pass.
                if (rule.Child.Kind == CompoundFilter.KindAny) continue;
                if (!rule.Parent.Matches(parent)) continue;
                if (!rule.Child.Matches(child)) continue;
                childUnconstrained = true;
                if (rule.Deep)
                {
                    childSubtree = true;
                    // A deep match already forces the subtree, so remaining rules cannot add more.
                    break;
                }
            }
            if (!childUnconstrained) continue;
            if (childSubtree) RenderBox.Get(child).RestyleSubtree = true;
            child.MarkDirty(ElementDirtyFlags.Style);
        }
    }

    /// <summary>
    /// Maps a dynamic state pseudo-class to its state bit; :enabled shares the bit of :disabled.
    /// Every other pseudo-class maps to None.
    /// </summary>
    internal static PseudoStates MapState(PseudoClass pc) => pc switch
    {
        PseudoClass.Hover => PseudoStates.Hover,
        PseudoClass.Active => PseudoStates.Active,
        PseudoClass.Focus => PseudoStates.Focus,
        PseudoClass.FocusVisible => PseudoStates.FocusVisible,
        PseudoClass.FocusWithin => PseudoStates.FocusWithin,
        PseudoClass.Disabled or PseudoClass.Enabled => PseudoStates.Disabled,
        PseudoClass.Checked => PseudoStates.Checked,
        PseudoClass.PlaceholderShown => PseudoStates.PlaceholderShown,
        _ => PseudoStates.None,
    };

    /// <summary>
    /// Selective keys (ids, classes, tags, attribute names) under which a state change may matter.
    /// </summary>
    private sealed class StateKeySet
    {
        public readonly HashSet<string> Ids = new(StringComparer.Ordinal);
        public readonly HashSet<string> Classes = new(StringComparer.Ordinal);
        public readonly HashSet<string> Tags = new(StringComparer.OrdinalIgnoreCase);
        public readonly HashSet<string> Attributes = new(StringComparer.OrdinalIgnoreCase);

        public void Clear()
        {
            Ids.Clear();
            Classes.Clear();
            Tags.Clear();
            Attributes.Clear();
        }

        public bool Matches(Element e)
        {
            if (Ids.Count > 0)
            {
                var id = e.Id;
                if (id is not null && Ids.Contains(id))
                    return true;
            }
            if (Tags.Count > 0 && Tags.Contains(e.Tag))
                return true;
            if (Classes.Count > 0)
            {
                var classes = e.Classes;
                for (var i = 0; i < classes.Count; ++i)
                    if (Classes.Contains(classes[i]))
                        return true;
            }
            if (Attributes.Count > 0)
                foreach (var name in Attributes)
                    if (e.GetAttribute(name) is not null)
                        return true;
            return false;
        }
    }

    /// <summary>
    /// One self/deep/sibling relation keyed by state bit. Universal bits match every element; the
    /// other used bits match only elements carrying one of the keys recorded under that bit.
    /// </summary>
    private sealed class StateKeyTable
    {
        public PseudoStates Used;
        public PseudoStates Universal;
        /// <summary>
        /// Slot i holds the keys for the state flag 1 &lt;&lt; i; sets are created on first use and
        /// kept across Clear.
        /// </summary>
        private readonly StateKeySet?[] _keys = new StateKeySet?[StyleInvalidation.StateBitCount];

        public void Clear()
        {
            Used = Universal = PseudoStates.None;
            foreach (var set in _keys)
                set?.Clear();
        }

        public void MarkAllUniversal()
        {
            // With StateBitCount 8 this is (1 << 8) - 1 = 255, every bit a key slot can hold.
            Used = Universal = (PseudoStates)((1 << StyleInvalidation.StateBitCount) - 1);
        }

        public void MarkUniversal(PseudoStates states)
        {
            Used |= states;
            Universal |= states;
        }

        public void AddKeys(PseudoStates states, List<(byte Kind, string Name)> keys)
        {
            Used |= states;
            for (var bit = 0; bit < StyleInvalidation.StateBitCount; ++bit)
            {
                if ((states & (PseudoStates)(1 << bit)) == 0)
                    continue;
                var set = _keys[bit] ??= new StateKeySet();
                for (var index = 0; index < keys.Count; ++index)
                {
                    var (kind, name) = keys[index];
                    switch (kind)
                    {
                        case 0: set.Ids.Add(name); break;
                        case 1: set.Classes.Add(name); break;
                        case 2: set.Tags.Add(name); break;
                        default: set.Attributes.Add(name); break;
                    }
                }
            }
        }

        public bool Matches(Element element, PseudoStates changed)
        {
            // Bits no rule uses are dropped first. If Hover and Focus change but only Hover is
            // used, only Hover's universal flag and keys are checked.
            changed &= Used;
            if (changed == PseudoStates.None)
                return false;
            // A universal bit matches every element, so no key lookup is needed.
            if ((changed & Universal) != 0)
                return true;
            for (var bit = 0; bit < StyleInvalidation.StateBitCount; ++bit)
            {
                if ((changed & (PseudoStates)(1 << bit)) == 0)
                    continue;
                var set = _keys[bit];
                if (set is not null && set.Matches(element))
                    return true;
            }
            return false;
        }
    }

    /// <summary>
    /// A single-key filter on a compound: its most selective id, class, attribute, or type.
    /// KindAny matches every element.
    /// </summary>
    private readonly struct CompoundFilter : IEquatable<CompoundFilter>
    {
        /// <summary>
        /// KindAny must stay 0: default(CompoundFilter) is relied on as the unconstrained filter in
        /// AddStructureRule and ExtractCompoundFilter.
        /// </summary>
        public const byte KindAny = 0, KindClass = 1, KindId = 2, KindTag = 3, KindAttr = 4, KindAttrEq = 5;
        public readonly byte Kind;
        public readonly string? Name;
        /// <summary>The `=value` of a KindAttrEq filter; null for every other kind.</summary>
        public readonly string? Value;

        public CompoundFilter(byte kind, string? name, string? value = null)
        {
            Kind = kind;
            Name = name;
            Value = value;
        }

        /// <summary>Whether the element carries the filter's key.</summary>
        public bool Matches(Element e) => Kind switch
        {
            KindClass => Classes(e, Name!),
            KindId => string.Equals(e.Id, Name, StringComparison.Ordinal),
            KindTag => string.Equals(e.Tag, Name, StringComparison.OrdinalIgnoreCase),
            KindAttr => e.GetAttribute(Name!) is not null,
            KindAttrEq => e.GetAttribute(Name!) is { } v && string.Equals(v, Value, StringComparison.OrdinalIgnoreCase),
            _ => true,
        };

        private static bool Classes(Element e, string wanted)
        {
            var classes = e.Classes;
            for (var i = 0; i < classes.Count; ++i)
                if (string.Equals(classes[i], wanted, StringComparison.Ordinal))
                    return true;
            return false;
        }

        /// <summary>
        /// Names compare ordinally here, so filters differing only in type case are stored as
        /// separate rules.
        /// </summary>
        public bool Equals(CompoundFilter other) =>
            Kind == other.Kind &&
            string.Equals(Name, other.Name, StringComparison.Ordinal) &&
            string.Equals(Value, other.Value, StringComparison.Ordinal);

        public override bool Equals(object? obj) => obj is CompoundFilter other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(Kind, Name, Value);
    }

    /// <summary>One structural rule: the filters on its parent and child compounds, where KindAny means
    /// unconstrained, and whether it reaches below the child.</summary>
    private readonly struct StructureRule : IEquatable<StructureRule>
    {
        public readonly CompoundFilter Parent;
        public readonly CompoundFilter Child;
        public readonly bool Deep;

        public StructureRule(CompoundFilter parent, CompoundFilter child, bool deep)
        {
            Parent = parent;
            Child = child;
            Deep = deep;
        }

        public bool Equals(StructureRule other) =>
            Deep == other.Deep && Parent.Equals(other.Parent) && Child.Equals(other.Child);

        public override bool Equals(object? obj) => obj is StructureRule other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(Parent, Child, Deep);
    }
}
