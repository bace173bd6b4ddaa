/*
 * Models CSS inspection results for a node: declarations with their cascade status, matched rules
 * with specificity, inherited and pseudo-element matches, computed values and style sheets. The
 * abstract StyleInspector is what a host implements to return these results and apply edits.
 * SetStyleText edits either an element's inline style or a rule, as chosen by StyleTextTarget, and
 * SetStyleSheetText returns validation diagnostics. The Notify methods forward changes to the
 * owning target's CSS domain only when diagnostics are enabled and that domain is enabled, and
 * otherwise do nothing. AddRule and ClearOverrides throw NotSupportedException unless overridden.
 */
using System;
using System.Collections.Generic;
using JalleDor.Diagnostics.Json;

namespace JalleDor.Diagnostics.Inspection
{
    /// <summary>宣言 1 件の評価状態。</summary>
    public enum StyleDeclarationStatus
    {
        /// <summary>採用された値。</summary>
        Active,
        /// <summary>カスケードで負けた宣言。</summary>
        Overridden,
        /// <summary>受理されなかった宣言。</summary>
        Invalid,
        Unsupported,
        Inactive,
    }

    public enum StyleDiagnosticSeverity
    {
        Error,
        Warning,
        Info,
    }

    public enum StyleOrigin
    {
        Default,
        /// <summary>CSS ソース。</summary>
        Author,
        DevTools,
    }

    /// <summary>カスケードの 1 宣言。</summary>
    public sealed class StyleDeclarationInfo
    {
        /// <summary>
        /// Name and value must be non-null; Status starts as Active, the enum's zero value, until
        /// set.
        /// </summary>
        public StyleDeclarationInfo(string name, string value)
        {
            Name = name ?? throw new ArgumentNullException(nameof(name));
            Value = value ?? throw new ArgumentNullException(nameof(value));
        }

        public string Name { get; }
        public string Value { get; }
        public bool Important { get; set; }
        public StyleDeclarationStatus Status { get; set; }

        /// <summary><see cref="StyleDeclarationStatus.Invalid"/> 等の理由。</summary>
        public string Reason { get; set; }

        public bool Disabled { get; set; }

        /// <summary>規則本体内での範囲。</summary>
        public (int Start, int End)? Range { get; set; }
    }

    /// <summary>特異度 (ID, クラス, 型)。</summary>
    public readonly struct StyleSpecificity : IEquatable<StyleSpecificity>
    {
        /// <summary>
        /// Counts are stored without validation; equality compares all three, and the struct
        /// defines no ordering between specificities.
        /// </summary>
        public StyleSpecificity(int ids, int classes, int types)
        {
            Ids = ids;
            Classes = classes;
            Types = types;
        }

        public int Ids { get; }
        public int Classes { get; }
        public int Types { get; }

        public bool Equals(StyleSpecificity o) => Ids == o.Ids && Classes == o.Classes && Types == o.Types;
        public override bool Equals(object obj) => obj is StyleSpecificity o && Equals(o);
        /// <summary>
        /// Hashes the same three counts that equality compares, so equal values hash alike.
        /// </summary>
        public override int GetHashCode() => HashCodeCompat.Combine(Ids, Classes, Types);
        /// <inheritdoc />
        public override string ToString() => $"({Ids},{Classes},{Types})";
    }

    /// <summary>CSS ソースの規則。</summary>
    public sealed class StyleRuleInfo
    {
        /// <summary>
        /// The id, selector text and sheet id are required; Layer, Media and Source are optional.
        /// </summary>
        public StyleRuleInfo(string id, string selectorText, StyleOrigin origin, string sheetId)
        {
            Id = id ?? throw new ArgumentNullException(nameof(id));
            SelectorText = selectorText ?? throw new ArgumentNullException(nameof(selectorText));
            Origin = origin;
            SheetId = sheetId ?? throw new ArgumentNullException(nameof(sheetId));
        }

        public string Id { get; }
        public string SelectorText { get; }
        public StyleOrigin Origin { get; }
        public string SheetId { get; }
        /// <summary>
        /// Get-only but mutable; each rule starts with its own empty list, which the implementation
        /// fills.
        /// </summary>
        public List<StyleDeclarationInfo> Declarations { get; } = new List<StyleDeclarationInfo>();
        public string Layer { get; set; }
        public string Media { get; set; }
        public SourceLocation? Source { get; set; }
    }

    public sealed class StyleRuleMatch
    {
        /// <summary>
        /// Specificity is stored as given, not derived from the selector text.
        /// </summary>
        public StyleRuleMatch(StyleRuleInfo rule, string matchedSelector, StyleSpecificity specificity)
        {
            Rule = rule ?? throw new ArgumentNullException(nameof(rule));
            MatchedSelector = matchedSelector ?? throw new ArgumentNullException(nameof(matchedSelector));
            Specificity = specificity;
        }

        public StyleRuleInfo Rule { get; }
        /// <summary>ノードに実際に当たったセレクター。</summary>
        public string MatchedSelector { get; }
        public StyleSpecificity Specificity { get; }
    }

    public sealed class InheritedStyleInfo
    {
        public InheritedStyleInfo(long fromNodeId) => FromNodeId = fromNodeId;
        public long FromNodeId { get; }
        public List<StyleRuleMatch> Matched { get; } = new List<StyleRuleMatch>();
    }

    public sealed class PseudoElementStyleInfo
    {
        public PseudoElementStyleInfo(string name) => Name = name ?? throw new ArgumentNullException(nameof(name));
        public string Name { get; }
        public List<StyleRuleMatch> Matched { get; } = new List<StyleRuleMatch>();
    }

    /// <summary>ノードへ効く規則一覧。</summary>
    public sealed class MatchedStylesInfo
    {
        /// <summary>
        /// All four lists start empty and are filled by the implementation; the default
        /// GetInlineStyle returns Inline.
        /// </summary>
        public List<StyleDeclarationInfo> Inline { get; } = new List<StyleDeclarationInfo>();
        public List<StyleRuleMatch> Matched { get; } = new List<StyleRuleMatch>();
        public List<InheritedStyleInfo> Inherited { get; } = new List<InheritedStyleInfo>();
        public List<PseudoElementStyleInfo> PseudoElements { get; } = new List<PseudoElementStyleInfo>();
    }

    public sealed class ComputedStyleProperty
    {
        public ComputedStyleProperty(string name, string value)
        {
            Name = name ?? throw new ArgumentNullException(nameof(name));
            Value = value ?? throw new ArgumentNullException(nameof(value));
        }

        public string Name { get; }
        public string Value { get; }
        public string FromRuleId { get; set; }
        /// <summary>
        /// FromNodeId is a plain long and reads 0 when unset, while FromOrigin uses null for unset.
        /// </summary>
        public long FromNodeId { get; set; }
        public StyleOrigin? FromOrigin { get; set; }
    }

    public sealed class StyleSheetInfo
    {
        public StyleSheetInfo(string id, StyleOrigin origin)
        {
            Id = id ?? throw new ArgumentNullException(nameof(id));
            Origin = origin;
        }

        public string Id { get; }
        public StyleOrigin Origin { get; }
        public string SourceUrl { get; set; }
        public string Title { get; set; }
        public bool Disabled { get; set; }
        /// <summary>
        /// A new sheet is editable and enabled by default, with OwnerNodeId 0 until set.
        /// </summary>
        public bool Editable { get; set; } = true;
        public long OwnerNodeId { get; set; }
    }

    /// <summary>作業文字列に対する検証診断 (setStyleSheetText の返却)。</summary>
    public sealed class StyleDiagnostic
    {
        /// <summary>
        /// Severity and message are required; Code may stay null, and Line and Column default to 0.
        /// </summary>
        public StyleDiagnostic(StyleDiagnosticSeverity severity, string message)
        {
            Severity = severity;
            Message = message ?? throw new ArgumentNullException(nameof(message));
        }

        public StyleDiagnosticSeverity Severity { get; }
        public string Message { get; }

        public string Code { get; set; }
        public int Line { get; set; }
        public int Column { get; set; }
    }

    /// <summary>
    /// <see cref="StyleInspector.SetStyleText"/> の編集対象。要素 (NodeId) か、規則 (ruleId) かのどちらか。
    /// </summary>
    public readonly struct StyleTextTarget
    {
        /// <summary>
        /// Private, so only ForNode and ForRule build targets.
        /// </summary>
        private StyleTextTarget(long nodeId, string ruleId)
        {
            NodeId = nodeId;
            RuleId = ruleId;
        }

        /// <summary>インライン指定の対象要素。</summary>
        public long NodeId { get; }

        /// <summary>規則の指定 (null のときはインライン)。</summary>
        public string RuleId { get; }

        /// <summary>
        /// ForNode(42) is inline and prints "node 42", while ForRule("r1") prints "rule r1".
        /// default(StyleTextTarget) also reads as inline with NodeId 0.
        /// </summary>
        public bool IsInline => RuleId == null;

        public static StyleTextTarget ForNode(long nodeId) => new StyleTextTarget(nodeId, null);

        /// <summary>
        /// Null is rejected because a null RuleId would turn the target into an inline one.
        /// </summary>
        public static StyleTextTarget ForRule(string ruleId) => new StyleTextTarget(0, ruleId ?? throw new ArgumentNullException(nameof(ruleId)));

        /// <inheritdoc />
        public override string ToString() => IsInline ? $"node {NodeId}" : $"rule {RuleId}";
    }

    public abstract class StyleInspector
    {
        internal Protocol.DevToolsTarget Owner;
        public Protocol.DevToolsTarget Target => Owner;

        /// <summary>強制可能な擬似状態の語彙。</summary>
        public static IReadOnlyList<string> ForceablePseudoStates { get; } =
            new[] { "hover", "active", "focus", "focus-visible", "focus-within", "disabled", "checked", "placeholder-shown" };

        public abstract MatchedStylesInfo GetMatchedRules(long nodeId);

        public abstract IReadOnlyList<ComputedStyleProperty> GetComputedStyle(long nodeId);

        public abstract IReadOnlyList<StyleSheetInfo> GetStyleSheets();
        public abstract string GetStyleSheetText(string sheetId);

        public abstract IReadOnlyList<StyleDeclarationInfo> SetStyleText(StyleTextTarget target, string text);

        public abstract IReadOnlyList<StyleDiagnostic> SetStyleSheetText(string sheetId, string text);

        public abstract bool ForcePseudoState(long nodeId, IReadOnlyList<string> states);

        /// <summary>
        /// Returns the Inline list of GetMatchedRules, or null when that returns null.
        /// </summary>
        public virtual IReadOnlyList<StyleDeclarationInfo> GetInlineStyle(long nodeId) => GetMatchedRules(nodeId)?.Inline;

        /// <summary>
        /// Throws NotSupportedException unless overridden.
        /// </summary>
        public virtual StyleRuleInfo AddRule(string selector, string text) =>
            throw new NotSupportedException("Adding rules is not supported.");

        /// <summary>
        /// Throws NotSupportedException unless overridden.
        /// </summary>
        public virtual bool ClearOverrides(long? nodeId) => throw new NotSupportedException("Clearing overrides is not supported.");
        // ---------------------------------------------------------------- 生成側通知

        public void NotifyStyleSheetChanged(string sheetId)
        {
            // The argument check comes before TryGetDomain, so a null id throws even when
            // diagnostics are off.
            if (sheetId == null) throw new ArgumentNullException(nameof(sheetId));
            // Returns silently when there is no enabled domain to notify.
            if (!TryGetDomain(out var target, out var domain)) return;
            domain.OnStyleSheetChanged(target, sheetId);
        }

        public void NotifyStyleSheetAdded(StyleSheetInfo sheet)
        {
            if (sheet == null) throw new ArgumentNullException(nameof(sheet));
            if (!TryGetDomain(out var target, out var domain)) return;
            domain.OnStyleSheetAdded(target, sheet);
        }

        public void NotifyStyleSheetRemoved(string sheetId)
        {
            if (sheetId == null) throw new ArgumentNullException(nameof(sheetId));
            if (!TryGetDomain(out var target, out var domain)) return;
            domain.OnStyleSheetRemoved(target, sheetId);
        }

        /// <summary>
        /// Has no argument check, because the node id is a value type.
        /// </summary>
        public void NotifyComputedStyleInvalidated(long nodeId)
        {
            if (!TryGetDomain(out var target, out var domain)) return;
            domain.OnComputedStyleInvalidated(target, nodeId);
        }

        /// <summary>
        /// Checks, in order, the global feature flag, then Owner, Owner.Agent and its Css domain
        /// for null, then whether that domain is enabled. target is assigned even when the method
        /// returns false.
        /// </summary>
        private bool TryGetDomain(out Protocol.DevToolsTarget target, out Protocol.CssDevToolsDomain domain)
        {
            target = Owner;
            domain = null;
            if (!DiagnosticsFeature.IsEnabled) return false;
            var d = target?.Agent?.Css;
            if (d is null || !d.IsEnabled) return false;
            domain = d;
            return true;
        }
    }
}
