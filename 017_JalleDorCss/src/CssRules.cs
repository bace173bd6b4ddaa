/*
 * Models a parsed stylesheet as a tree of rule objects: CssRule supplies the source range, parent
 * link and child list, CssDeclaration holds one name-value pair with its source ranges, and each
 * sealed subclass carries the data of one rule kind. Grouping rules (media, supports, container,
 * starting-style, scope, layer block, keyframes and style rules) expose their nested rules through
 * ChildRules, while the others inherit the shared empty list, so a walker can recurse uniformly.
 * Outside the assembly the objects are read-only; internal setters and fields let assembly code
 * link parents and fill style-rule contents after construction.
 */
using System;
using System.Collections.Generic;
using JalleDor.Css.Media;
using JalleDor.Css.Selectors;
using JalleDor.Css.Syntax;
using JalleDor.Css.Values;

namespace JalleDor.Css;

/// <summary>
/// Every concrete rule's constructor is internal, so only this assembly builds rules. Parent is not
/// a constructor argument and stays null until assembly code assigns it.
/// </summary>
public abstract class CssRule
{
    /// <summary>
    /// Shared empty lists serve as defaults, so an empty child or declaration list is never null
    /// and needs no allocation of its own.
    /// </summary>
    internal static readonly System.Collections.Generic.IReadOnlyList<CssRule> NoRules = System.Array.Empty<CssRule>();
    internal static readonly System.Collections.Generic.IReadOnlyList<CssDeclaration> NoDeclarations = System.Array.Empty<CssDeclaration>();
    protected CssRule(SourceRange range)
    {
        Range = range;
    }

    public SourceRange Range { get; internal set; }
    public CssRule? Parent { get; internal set; }
    /// <summary>
    /// Leaf rules keep this default and grouping rules override it, so a tree walk can recurse
    /// through ChildRules without type checks.
    /// </summary>
    public virtual System.Collections.Generic.IReadOnlyList<CssRule> ChildRules => NoRules;
}

public sealed class CssDeclaration
{
    /// <summary>
    /// ValueText keeps the value as source text and is what ToString prints; Important is stored
    /// separately, so ToString appends " !important" itself.
    /// </summary>
    internal CssDeclaration(string name, System.Collections.Generic.IReadOnlyList<CssComponentValue> value, bool important, string valueText, SourceRange range, SourceRange nameRange, SourceRange valueRange)
    {
        Name = name;
        Value = value;
        Important = important;
        ValueText = valueText;
        Range = range;
        NameRange = nameRange;
        ValueRange = valueRange;
    }

    public string Name { get; }
    /// <summary>
    /// Only a leading "--" marks a custom property: "--gap" counts, while "-webkit-box" and a lone
    /// "-" do not.
    /// </summary>
    public bool IsCustomProperty => Name.Length >= 2 && Name[0] == '-' && Name[1] == '-';
    public System.Collections.Generic.IReadOnlyList<CssComponentValue> Value { get; }
    public bool Important { get; }
    public string ValueText { get; }
    public SourceRange Range { get; }
    public SourceRange NameRange { get; }
    public SourceRange ValueRange { get; }
    /// <summary>
    /// e.g. name "color", value text "red" and Important set give "color: red !important".
    /// </summary>
    public override string ToString() => Important ? Name + ": " + ValueText + " !important" : Name + ": " + ValueText;
}

public sealed class CssStyleRule : CssRule
{
    internal CssStyleRule(
        System.Collections.Generic.IReadOnlyList<CssComponentValue> prelude,
        string selectorText,
        SelectorList selectors,
        CssStyleRule? parentStyleRule,
        SourceRange preludeRange,
        SourceRange range) : base(range)
    {
        Prelude = prelude;
        SelectorText = selectorText;
        Selectors = selectors;
        ParentStyleRule = parentStyleRule;
        PreludeRange = preludeRange;
    }

    public System.Collections.Generic.IReadOnlyList<CssComponentValue> Prelude { get; }
    public string SelectorText { get; }
    public SelectorList Selectors { get; }
    public CssStyleRule? ParentStyleRule { get; }
    public SourceRange PreludeRange { get; }
    /// <summary>
    /// Declarations and children are internal mutable fields that start as the shared empty lists,
    /// so assembly code can fill them after the rule object exists; until then both read as empty.
    /// </summary>
    internal System.Collections.Generic.IReadOnlyList<CssDeclaration> _declarations = NoDeclarations;
    public System.Collections.Generic.IReadOnlyList<CssDeclaration> Declarations => _declarations;
    internal System.Collections.Generic.IReadOnlyList<CssRule> _children = NoRules;
    public override System.Collections.Generic.IReadOnlyList<CssRule> ChildRules => _children;
}

public sealed class CssNestedDeclarationsRule : CssRule
{
    internal CssNestedDeclarationsRule(
        System.Collections.Generic.IReadOnlyList<CssDeclaration> declarations,
        CssStyleRule parentStyleRule,
        SourceRange range) : base(range)
    {
        Declarations = declarations;
        ParentStyleRule = parentStyleRule;
    }

    public System.Collections.Generic.IReadOnlyList<CssDeclaration> Declarations { get; }
    public CssStyleRule ParentStyleRule { get; }
    /// <summary>
    /// Reads through to the parent style rule on every access, so it always matches that rule's
    /// Selectors.
    /// </summary>
    public SelectorList Selectors => ParentStyleRule.Selectors;
}

public sealed class CssMediaRule : CssRule
{
    internal CssMediaRule(
        System.Collections.Generic.IReadOnlyList<CssComponentValue> prelude,
        MediaQueryList media,
        System.Collections.Generic.IReadOnlyList<CssRule> rules,
        SourceRange range) : base(range)
    {
        Prelude = prelude;
        Media = media;
        Rules = rules;
    }

    public System.Collections.Generic.IReadOnlyList<CssComponentValue> Prelude { get; }
    public MediaQueryList Media { get; }
    public System.Collections.Generic.IReadOnlyList<CssRule> Rules { get; }
    public override System.Collections.Generic.IReadOnlyList<CssRule> ChildRules => Rules;
}

public sealed class CssSupportsRule : CssRule
{
    internal CssSupportsRule(
        System.Collections.Generic.IReadOnlyList<CssComponentValue> prelude,
        string conditionText,
        bool matches,
        System.Collections.Generic.IReadOnlyList<CssRule> rules,
        SourceRange range) : base(range)
    {
        Prelude = prelude;
        ConditionText = conditionText;
        Matches = matches;
        Rules = rules;
    }

    public System.Collections.Generic.IReadOnlyList<CssComponentValue> Prelude { get; }
    public string ConditionText { get; }
    /// <summary>
    /// Matches is a result fixed when the rule was built; this class never re-evaluates
    /// ConditionText.
    /// </summary>
    public bool Matches { get; }
    public System.Collections.Generic.IReadOnlyList<CssRule> Rules { get; }
    public override System.Collections.Generic.IReadOnlyList<CssRule> ChildRules => Rules;
}

public sealed class CssContainerRule : CssRule
{
    internal CssContainerRule(
        System.Collections.Generic.IReadOnlyList<CssComponentValue> prelude,
        string? name,
        MediaCondition condition,
        System.Collections.Generic.IReadOnlyList<CssRule> rules,
        SourceRange range) : base(range)
    {
        Prelude = prelude;
        Name = name;
        Condition = condition;
        Rules = rules;
    }

    public System.Collections.Generic.IReadOnlyList<CssComponentValue> Prelude { get; }
    public string? Name { get; }
    public MediaCondition Condition { get; }
    public System.Collections.Generic.IReadOnlyList<CssRule> Rules { get; }
    public override System.Collections.Generic.IReadOnlyList<CssRule> ChildRules => Rules;
}

public sealed class CssStartingStyleRule : CssRule
{
    internal CssStartingStyleRule(System.Collections.Generic.IReadOnlyList<CssRule> rules, SourceRange range) : base(range)
    {
        Rules = rules;
    }

    public System.Collections.Generic.IReadOnlyList<CssRule> Rules { get; }
    public override System.Collections.Generic.IReadOnlyList<CssRule> ChildRules => Rules;
}

public sealed class CssPropertyRule : CssRule
{
    internal CssPropertyRule(string name, CssPropertySyntax syntax, bool inherits, System.Collections.Generic.IReadOnlyList<CssComponentValue>? initialValue, System.Collections.Generic.IReadOnlyList<CssDeclaration> declarations, SourceRange range) : base(range)
    {
        Name = name;
        Syntax = syntax;
        Inherits = inherits;
        InitialValue = initialValue;
        Declarations = declarations;
    }

    public string Name { get; }
    public CssPropertySyntax Syntax { get; }
    public bool Inherits { get; }
    public System.Collections.Generic.IReadOnlyList<CssComponentValue>? InitialValue { get; }
    public System.Collections.Generic.IReadOnlyList<CssDeclaration> Declarations { get; }
}

public sealed class CssCounterStyleRule : CssRule
{
    internal CssCounterStyleRule(string name, CssCounterStyle style, System.Collections.Generic.IReadOnlyList<CssDeclaration> declarations, SourceRange range) : base(range)
    {
        Name = name;
        Style = style;
        Declarations = declarations;
    }

    public string Name { get; }
    public CssCounterStyle Style { get; }
    public System.Collections.Generic.IReadOnlyList<CssDeclaration> Declarations { get; }
}

public sealed class CssScopeRule : CssRule
{
    internal CssScopeRule(
        System.Collections.Generic.IReadOnlyList<CssComponentValue> prelude,
        SelectorList start,
        SelectorList end,
        System.Collections.Generic.IReadOnlyList<CssRule> rules,
        SourceRange range) : base(range)
    {
        Prelude = prelude;
        Start = start;
        End = end;
        Rules = rules;
    }

    public System.Collections.Generic.IReadOnlyList<CssComponentValue> Prelude { get; }
    public SelectorList Start { get; }
    public SelectorList End { get; }
    public System.Collections.Generic.IReadOnlyList<CssRule> Rules { get; }
    public override System.Collections.Generic.IReadOnlyList<CssRule> ChildRules => Rules;
}

public sealed class CssLayerBlockRule : CssRule
{
    internal CssLayerBlockRule(
        string? name,
        System.Collections.Generic.IReadOnlyList<CssRule> rules,
        SourceRange range) : base(range)
    {
        Name = name;
        Rules = rules;
    }

    public string? Name { get; }
    public System.Collections.Generic.IReadOnlyList<CssRule> Rules { get; }
    public override System.Collections.Generic.IReadOnlyList<CssRule> ChildRules => Rules;
}

public sealed class CssLayerStatementRule : CssRule
{
    internal CssLayerStatementRule(System.Collections.Generic.IReadOnlyList<string> names, SourceRange range) : base(range)
    {
        Names = names;
    }

    public System.Collections.Generic.IReadOnlyList<string> Names { get; }
}

public sealed class CssKeyframesRule : CssRule
{
    internal CssKeyframesRule(string name, System.Collections.Generic.IReadOnlyList<CssKeyframeRule> keyframes, SourceRange range) : base(range)
    {
        Name = name;
        Keyframes = keyframes;
    }

    public string Name { get; }
    public System.Collections.Generic.IReadOnlyList<CssKeyframeRule> Keyframes { get; }
    /// <summary>
    /// Keyframe rules are returned as the generic child list through IReadOnlyList covariance, so
    /// walking ChildRules visits each keyframe without copying the list.
    /// </summary>
    public override System.Collections.Generic.IReadOnlyList<CssRule> ChildRules => Keyframes;
}

public sealed class CssKeyframeRule : CssRule
{
    internal CssKeyframeRule(System.Collections.Generic.IReadOnlyList<double> offsets, string? keyText, System.Collections.Generic.IReadOnlyList<CssDeclaration> declarations, SourceRange range) : base(range)
    {
        Offsets = offsets;
        KeyText = keyText;
        Declarations = declarations;
    }

    /// <summary>
    /// Offsets is a list, so one keyframe rule can stand for several positions that share the same
    /// declarations; KeyText may be null.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<double> Offsets { get; }
    public string? KeyText { get; }
    public System.Collections.Generic.IReadOnlyList<CssDeclaration> Declarations { get; }
}

public sealed class CssFontFaceRule : CssRule
{
    internal CssFontFaceRule(System.Collections.Generic.IReadOnlyList<CssDeclaration> declarations, SourceRange range) : base(range)
    {
        Declarations = declarations;
    }

    public System.Collections.Generic.IReadOnlyList<CssDeclaration> Declarations { get; }
}

public sealed class CssImportRule : CssRule
{
    /// <summary>
    /// Defaults to true and can be written only inside the assembly, so an import reads as matching
    /// unless assembly code sets this false.
    /// </summary>
    public bool SupportsMatches { get; internal set; } = true;

    internal CssImportRule(string url, bool hasLayer, string? layerName, string? supportsText, MediaQueryList media, SourceRange range) : base(range)
    {
        Url = url;
        HasLayer = hasLayer;
        LayerName = layerName;
        SupportsText = supportsText;
        Media = media;
    }

    public string Url { get; }
    public bool HasLayer { get; }
    public string? LayerName { get; }
    public string? SupportsText { get; }
    public MediaQueryList Media { get; }
}

public sealed class CssUnknownAtRule : CssRule
{
    internal CssUnknownAtRule(
        string name,
        System.Collections.Generic.IReadOnlyList<CssComponentValue> prelude,
        CssSimpleBlock? block,
        bool isKnown,
        SourceRange range) : base(range)
    {
        Name = name;
        Prelude = prelude;
        Block = block;
        // The constructor's isKnown flag is exposed as IsKnownUnsupported, and Block may be null.
        IsKnownUnsupported = isKnown;
    }

    public string Name { get; }
    public System.Collections.Generic.IReadOnlyList<CssComponentValue> Prelude { get; }
    public CssSimpleBlock? Block { get; }
    public bool IsKnownUnsupported { get; }
}
