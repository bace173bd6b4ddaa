/*
 * Optimizes a CSS AST in two passes. Transform rebuilds the tree: it drops sort markers and
 * declarations without values, keeps rules and most at-rules only when something survives inside
 * them, hoists at-root content, and records theme variables, their var() dependencies and used
 * keyframe names in a shared State. Optimize then prunes theme variables that nothing uses,
 * removes theme keyframes that no animation names, and appends the hoisted at-root nodes. Flatten
 * turns nesting into flat rules: it resolves & against the enclosing selector and wraps output in
 * grouping at-rules. It also merges adjacent rules that share a selector and drops duplicate
 * declarations.
 */
using JalleDor.Tailwind.Ast;
using JalleDor.Tailwind.Internal;
using JalleDor.Tailwind.Theming;

namespace JalleDor.Tailwind.Compilation;

internal static class Optimizer
{
  /// <summary>
  /// At-rules that Flatten keeps as wrappers around nested content and re-creates around each
  /// flattened group.
  /// </summary>
  private static readonly HashSet<string> s_groupingAtRules =
    new(StringComparer.Ordinal) { "@container", "@layer", "@media", "@page", "@scope", "@starting-style", "@supports", "@view-transition" };

  private static readonly HashSet<string> s_conditionalAtRules =
    new(StringComparer.Ordinal) { "@container", "@media", "@page", "@scope", "@starting-style", "@supports", "@view-transition" };

  /// <summary>
  /// A combinator following one of these pseudo-elements makes a resolved nested selector invalid.
  /// </summary>
  private static readonly HashSet<string> s_knownPseudoElements = new(StringComparer.Ordinal)
  {
    "::after", "::backdrop", "::before", "::checkmark", "::column", "::cue", "::cue-region", "::details-content",
    "::file-selector-button", "::first-letter", "::first-line", "::grammar-error", "::highlight", "::marker",
    "::part", "::picker", "::picker-icon", "::placeholder", "::scroll-button", "::scroll-marker", "::scroll-marker-group",
    "::search-text", "::selection", "::slotted", "::spelling-error", "::target-text", "::view-transition",
    "::view-transition-group", "::view-transition-group-children", "::view-transition-image-pair",
    "::view-transition-new", "::view-transition-old"
  };

  public static List<AstNode> Optimize(List<AstNode> ast, DesignSystem ds, Polyfills polyfills)
  {
    State state = new();
    List<AstNode> transformed = new();
    // Each top-level node starts outside any theme or keyframes context, at depth 0.
    foreach (AstNode n in ast) Transform(n, transformed, new Ctx(false, false), 0, state, ds);

    // Remove unused theme variables.
    foreach (KeyValuePair<List<AstNode>, List<AstNode>> pair in state.ThemeVariables)
    {
      // defs is the output list that Transform appended these declarations to, so removing from it
      // edits the result tree directly.
      List<AstNode> defs = pair.Key;
      foreach (AstNode rule in pair.Value)
      {
        // A variable counts as used if it, or any theme variable whose value references it, is
        // flagged static or used.
        if (IsVariableUsed(rule.Property!, ds.Theme, state.VariableDependencies))
        {
          // Keyframe names in a used animation variable are marked used before the keyframe
          // pruning below runs.
          if (rule.Property!.StartsWith(ds.Theme.PrefixKey("--animate-"), StringComparison.Ordinal))
            foreach (string name in KeyframeNames(rule.Value ?? ""))
              state.UsedKeyframeNames.Add(name);
        }
        else
        {
          int idx = defs.IndexOf(rule);
          if (idx >= 0)
          {
            defs.RemoveAt(idx);
            // Once its list is empty, the rule owning it and its enclosing at-rules are removed
            // from the output.
            if (defs.Count == 0) RemoveEmptyAncestors(transformed, defs);
          }
        }
      }
    }

    // Remove unused keyframes from the theme.
    foreach (AstNode rule in state.ThemeKeyframes)
      if (!state.UsedKeyframeNames.Contains(rule.Params!)) state.AtRoots.Remove(rule);

    // At-root nodes go last, after keyframe pruning has removed unused entries from them.
    transformed.AddRange(state.AtRoots);

    return Flatten(transformed);
  }

  /// <summary>
  /// Finds the rule whose child list is the emptied list by reference, records the path to it, then
  /// climbs back up. On each step it removes the current node from its parent.
  /// </summary>
  private static void RemoveEmptyAncestors(List<AstNode> root, List<AstNode> emptyList)
  {
    List<AstNode> path = new();
    bool found = false;
    AstNode.Walk(root, (n, ctx) =>
    {
      if (n.Kind == AstKind.Rule && ReferenceEquals(n.Nodes, emptyList))
      {
        path = ctx.Path();
        path.Add(n);
        found = true;
        return WalkAction<AstNode>.Stop;
      }
      return WalkAction<AstNode>.Continue;
    });

    if (!found || path.Count == 0) return;

    // Gives the path a top element, so the first node under the root has a parent to be removed
    // from.
    AstNode holder = AstNode.AtRoot(root);
    path.Insert(0, holder);

    while (path.Count > 1)
    {
      AstNode child = path[^1];
      path.RemoveAt(path.Count - 1);
      AstNode parent = path[^1];
      // Climbing stops at the first parent that is neither an at-rule nor the holder, for example
      // an enclosing rule.
      if (parent.Kind != AstKind.AtRoot && parent.Kind != AstKind.AtRule) break;
      int idx = parent.Nodes!.IndexOf(child);
      if (idx == -1) break;
      parent.Nodes.RemoveAt(idx);
    }
  }

  private static IEnumerable<string> KeyframeNames(string value)
  {
    // Every whitespace- or comma-separated token is a candidate name, and empty tokens are kept.
    // For example, "spin 1s linear, ping" yields spin, 1s, linear, an empty string and ping;
    // non-name tokens only add unused entries.
    foreach (string p in value.Split((char[])[' ', '\t', '\n', '\r', '\f', ','], StringSplitOptions.None))
      yield return p;
  }

  /// <summary>
  /// Depth-first search over deps, which maps a variable name to the theme variables whose values
  /// reference it. Usage therefore propagates from any referencing variable back to the variables
  /// it depends on.
  /// </summary>
  private static bool IsVariableUsed(string variable, Theme theme, Dictionary<string, HashSet<string>> deps)
  {
    HashSet<string> seen = new(StringComparer.Ordinal);
    Stack<string> stack = new();
    stack.Push(variable);
    seen.Add(variable);
    while (stack.Count > 0)
    {
      string current = stack.Pop();
      if ((theme.GetOptions(current) & (ThemeOptions.Static | ThemeOptions.Used)) != 0) return true;
      if (deps.TryGetValue(current, out HashSet<string>? children))
        foreach (string child in children)
        {
          // A name reached a second time, through a shared or cyclic reference, counts as used
          // without further checks.
          if (!seen.Add(child)) return true;
          stack.Push(child);
        }
    }
    return false;
  }

  /// <summary>
  /// Callers replace the clone's Nodes with a fresh list, so transformed children never go into the
  /// input node's list.
  /// </summary>
  private static AstNode Clone(this AstNode n)
  {
    AstNode c = new();
    c.AssignFrom(n);
    return c;
  }

  private readonly record struct Ctx(bool Theme, bool Keyframes);

  private sealed class State
  {
    public readonly List<AstNode> AtRoots = new();
    public readonly HashSet<string> SeenAtProperties = new(StringComparer.Ordinal);
    /// <summary>
    /// Pairs in first-seen order: an output list, and the theme variable declarations that were
    /// appended to it.
    /// </summary>
    public readonly List<KeyValuePair<List<AstNode>, List<AstNode>>> ThemeVariables = new();
    /// <summary>
    /// Keyed by list identity so each output list gets one pair, even when two lists hold equal
    /// contents.
    /// </summary>
    public readonly Dictionary<List<AstNode>, List<AstNode>> ThemeVariablesByParent = new(ReferenceEqualityComparer<List<AstNode>>.Instance);
    public readonly List<AstNode> ThemeKeyframes = new();
    public readonly HashSet<string> UsedKeyframeNames = new(StringComparer.Ordinal);
    /// <summary>
    /// Referenced variable name mapped to the theme variables whose values reference it.
    /// </summary>
    public readonly Dictionary<string, HashSet<string>> VariableDependencies = new(StringComparer.Ordinal);
  }

  /// <summary>
  /// Appends the transformed form of node to parent, or nothing when the node is dropped; depth
  /// counts nesting from the nearest top level or at-root.
  /// </summary>
  private static void Transform(AstNode node, List<AstNode> parent, Ctx ctx, int depth, State state, DesignSystem ds)
  {
    switch (node.Kind)
    {
      case AstKind.Declaration:
      {
        // Declarations with a null value are dropped, including ones cleared earlier.
        if (node.Property == "--tw-sort" || node.Value == null) return;

        bool isVariable = node.Property!.Length > 1 && node.Property[0] == '-' && node.Property[1] == '-';

        if (ctx.Theme && isVariable)
        {
          // A theme variable set to initial is dropped, and its value is cleared on the node
          // itself.
          if (node.Value == "initial") { node.Value = null; return; }

          // Variables declared inside keyframes are not candidates for pruning.
          if (!ctx.Keyframes)
          {
            if (!state.ThemeVariablesByParent.TryGetValue(parent, out List<AstNode>? pair))
            {
              pair = new List<AstNode>();
              state.ThemeVariablesByParent[parent] = pair;
              state.ThemeVariables.Add(new KeyValuePair<List<AstNode>, List<AstNode>>(parent, pair));
            }
            if (!pair.Contains(node)) pair.Add(node);
          }
        }

        // Inside the theme, a reference becomes a dependency edge: --a: var(--b) adds --a to the
        // set for --b. Elsewhere, the reference is reported to the design system as a use.
        if (node.Value.IndexOf("var(", StringComparison.Ordinal) >= 0)
        {
          if (ctx.Theme && isVariable)
          {
            foreach (string ident in VariableNames.Extract(node.Value))
            {
              if (!state.VariableDependencies.TryGetValue(ident, out HashSet<string>? deps))
              {
                deps = new HashSet<string>(StringComparer.Ordinal);
                state.VariableDependencies[ident] = deps;
              }
              deps.Add(node.Property!);
            }
          }
          else
          {
            ds.TrackUsedVariables(node.Value);
          }
        }

        // Tokens of the animation shorthand mark keyframes as used, the same way as animation
        // theme variables.
        if (node.Property == "animation")
          foreach (string name in KeyframeNames(node.Value!))
            state.UsedKeyframeNames.Add(name);

        parent.Add(node);
        break;
      }

      // Children are transformed first; a rule with no surviving children disappears, and a
      // survivor is a clone holding the new child list.
      case AstKind.Rule:
      {
        List<AstNode> newNodes = new();
        foreach (AstNode child in node.Nodes!)
          Transform(child, newNodes, ctx, depth + 1, state, ds);

        if (newNodes.Count > 0)
        {
          AstNode clone = Clone(node);
          clone.Nodes = newNodes;
          parent.Add(clone);
        }
        break;
      }

      case AstKind.AtRule:
      {
        // Top-level @property rules are deduplicated by params, with the first one winning, and
        // are kept even when empty.
        if (node.Name == "@property" && depth == 0)
        {
          if (!state.SeenAtProperties.Add(node.Params!)) return;
          AstNode c = Clone(node);
          c.Nodes = new List<AstNode>();
          foreach (AstNode child in node.Nodes!)
            Transform(child, c.Nodes, ctx, depth + 1, state, ds);
          parent.Add(c);
          return;
        }

        // ctx is a local copy, so the keyframes flag affects only this at-rule's descendants.
        if (node.Name == "@keyframes") ctx = new Ctx(ctx.Theme, true);

        AstNode clone = Clone(node);
        clone.Nodes = new List<AstNode>();
        foreach (AstNode child in node.Nodes!)
          Transform(child, clone.Nodes, ctx, depth + 1, state, ds);

        // The clone is recorded so Optimize can drop it from AtRoots if no animation names it.
        if (node.Name == "@keyframes" && ctx.Theme) state.ThemeKeyframes.Add(clone);

        // Empty at-rules are dropped unless they are statement-style at-rules that are meaningful
        // without a body.
        if (clone.Nodes.Count > 0 || clone.Name == "@layer" || clone.Name == "@charset" ||
            clone.Name == "@custom-media" || clone.Name == "@namespace" || clone.Name == "@import" || clone.Name == "@apply")
          parent.Add(clone);
        break;
      }

      case AstKind.AtRoot:
        // Each at-root child is transformed at depth 0 into a scratch list and collected in
        // AtRoots. Optimize emits these after the main output.
        foreach (AstNode child in node.Nodes!)
        {
          List<AstNode> nextParent = new();
          Transform(child, nextParent, ctx, 0, state, ds);
          state.AtRoots.AddRange(nextParent);
        }
        break;

      case AstKind.Context:
      {
        // Reference contexts contribute nothing. Other contexts are transparent: children go into
        // the same parent at the same depth, with the flags combined by OR.
        if (node.Context!.Reference) return;
        Ctx nextCtx = new(ctx.Theme || node.Context.Theme, ctx.Keyframes || node.Context.Keyframes);
        foreach (AstNode child in node.Nodes!)
          Transform(child, parent, nextCtx, depth, state, ds);
        break;
      }

      case AstKind.Comment:
        parent.Add(node);
        break;
    }
  }

  // ---- Flatten (nesting + duplicate declaration removal) ----

  public static List<AstNode> Flatten(List<AstNode> ast)
  {
    // Walk calls the first callback on entry and the second on exit. Entry pushes onto the
    // selector and at-rule stacks, and exit pops them unless the node was added to Skipped.
    FlattenState st = new();
    AstNode.Walk(ast, (node, ctx) =>
    {
      switch (node.Kind)
      {
        case AstKind.Rule:
        {
          // Any rule or at-rule boundary closes the current declaration group, so later
          // declarations start a new output block.
          st.Group = null;

          // On a top-level rule, a bare & becomes :scope; for example, "& > a" becomes ":scope >
          // a".
          if (st.Selectors.Count == 0)
          {
            if (node.Selector!.IndexOf('&') >= 0)
            {
              List<SelectorNode> ast2 = SelectorParser.Parse(node.Selector);
              bool replaced = false;
              SelectorParser.Walk(ast2, (n, _) =>
              {
                if (n.Kind == SelectorKind.Selector && n.Value == "&") { replaced = true; n.Value = ":scope"; }
                return WalkAction<SelectorNode>.Continue;
              });
              st.Selectors.Add(new SelectorEntry { Selector = replaced ? SelectorParser.ToCss(ast2) : node.Selector });
            }
            else
            {
              st.Selectors.Add(new SelectorEntry { Selector = node.Selector });
            }
          }
          else
          {
            // A nested rule whose selector is exactly & adds no selector level. Its content stays
            // under the parent's selector, and Skipped prevents a pop on exit.
            if (node.Selector == "&")
            {
              st.Skipped.Add(node);
              return WalkAction<AstNode>.Continue;
            }

            string parentSelector = st.Selectors[^1].Selector;
            List<string> resolved = new();
            // Each comma-separated part is resolved against the parent separately.
            foreach (string part in Js.Segment(node.Selector, ',')) resolved.Add(ResolveNested(part, parentSelector, st));

            List<string> valid = new();
            // Parts that put a combinator after a pseudo-element are dropped.
            foreach (string r in resolved)
              if (!IsInvalidNesting(st.ParseSelector(r))) valid.Add(r);

            // If no part survives, an Invalid entry keeps the stack balanced, and declarations and
            // most at-rules below it are suppressed.
            if (valid.Count == 0)
            {
              st.Selectors.Add(new SelectorEntry { Selector = string.Join(", ", resolved), Invalid = true });
              break;
            }
            st.Selectors.Add(new SelectorEntry { Selector = string.Join(", ", valid) });
          }

          // A rule with at least one declaration emits all its children in order under its
          // resolved selector, and its subtree is not walked further.
          bool hasDeclarations = false;
          foreach (AstNode child in node.Nodes!)
            if (child.Kind == AstKind.Declaration) { hasDeclarations = true; break; }

          if (hasDeclarations)
          {
            foreach (AstNode child in node.Nodes!) Emit(child, st);
            return WalkAction<AstNode>.Skip;
          }
          break;
        }

        case AstKind.AtRule:
        {
          st.Group = null;

          SelectorEntry? last = st.Selectors.Count > 0 ? st.Selectors[^1] : null;
          if (last != null && last.Invalid)
          {
            // Under an invalid selector, an empty @layer statement is still emitted. The selector
            // stack is cleared temporarily so it lands outside any rule.
            if (node.Name == "@layer" && node.Nodes!.Count == 0)
            {
              List<SelectorEntry> saved = new(st.Selectors);
              st.Selectors.Clear();
              Emit(node, st);
              st.Selectors.AddRange(saved);
              st.Skipped.Add(node);
              return WalkAction<AstNode>.Skip;
            }
            // Under an invalid selector, anything other than a non-empty grouping at-rule is
            // dropped with its contents.
            if (node.Nodes!.Count == 0 || !s_groupingAtRules.Contains(node.Name!))
            {
              st.Skipped.Add(node);
              return WalkAction<AstNode>.Skip;
            }
          }

          // Childless statement at-rules such as @charset are emitted in the current context and
          // pushed nowhere.
          if (node.Nodes!.Count == 0 && !s_conditionalAtRules.Contains(node.Name!))
          {
            Emit(node, st);
            st.Skipped.Add(node);
            return WalkAction<AstNode>.Skip;
          }

          // Grouping at-rules become wrappers for descendant output; other at-rules with bodies,
          // such as @keyframes, are emitted whole.
          if (s_groupingAtRules.Contains(node.Name!))
          {
            st.AtRules.Add(new KeyValuePair<string, string>(node.Name!, node.Params!));
          }
          else
          {
            Emit(node, st);
            st.Skipped.Add(node);
            return WalkAction<AstNode>.Skip;
          }
          break;
        }

        case AstKind.Declaration:
        case AstKind.Comment:
        {
          // Declarations and comments under an invalid selector are dropped.
          SelectorEntry? last = st.Selectors.Count > 0 ? st.Selectors[^1] : null;
          if (last == null || !last.Invalid) Emit(node, st);
          break;
        }
      }
      return WalkAction<AstNode>.Continue;
    },
    (node, _) =>
    {
      // Remove returns true only for nodes that pushed nothing on entry, so they pop nothing here.
      if (st.Skipped.Remove(node)) return WalkAction<AstNode>.Continue;
      if (node.Kind == AstKind.Rule)
      {
        st.Group = null;
        st.Selectors.RemoveAt(st.Selectors.Count - 1);
      }
      else if (node.Kind == AstKind.AtRule)
      {
        st.Group = null;
        st.AtRules.RemoveAt(st.AtRules.Count - 1);
      }
      return WalkAction<AstNode>.Continue;
    });

    // Deduplicate
    foreach (List<AstNode> list in st.NeedsDedup)
    {
      // Scanning backward keeps the last identical declaration. Identity is property, value and
      // importance; the same property with a different value stays.
      HashSet<string> seen = new(StringComparer.Ordinal);
      for (int i = list.Count - 1; i >= 0; i--)
      {
        AstNode n = list[i];
        if (n.Kind != AstKind.Declaration) continue;
        string key = n.Property + "\0" + n.Value + "\0" + (n.Important ? "1" : "0");
        if (!seen.Add(key)) list.RemoveAt(i);
      }
    }

    return st.Output;
  }

  private sealed class SelectorEntry { public string Selector = ""; public bool Invalid; }

  /// <summary>
  /// Group is the list currently receiving declarations, and GroupProperties holds the property
  /// names already in it, to detect repeats.
  /// </summary>
  private sealed class FlattenState
  {
    public readonly List<SelectorEntry> Selectors = new();
    public readonly List<KeyValuePair<string, string>> AtRules = new();
    public readonly HashSet<string> GroupProperties = new(StringComparer.Ordinal);
    public List<AstNode>? Group;
    public readonly List<List<AstNode>> NeedsDedup = new();
    public readonly HashSet<List<AstNode>> NeedsDedupSet = new(ReferenceEqualityComparer<List<AstNode>>.Instance);
    public readonly List<AstNode> Output = new();
    public readonly HashSet<AstNode> Skipped = new(ReferenceEqualityComparer<AstNode>.Instance);
    /// <summary>
    /// Cached parse results are shared instances, so callers that rewrite a selector tree parse
    /// their own copy instead.
    /// </summary>
    public readonly Dictionary<string, List<SelectorNode>> SelectorCache = new(StringComparer.Ordinal);

    public List<SelectorNode> ParseSelector(string s)
    {
      if (!SelectorCache.TryGetValue(s, out List<SelectorNode>? ast))
      {
        ast = SelectorParser.Parse(s);
        SelectorCache[s] = ast;
      }
      return ast;
    }
  }

  /// <summary>
  /// Registers a list for the dedup pass at most once, comparing lists by reference.
  /// </summary>
  private static void MarkDedup(FlattenState st, List<AstNode> list)
  {
    if (st.NeedsDedupSet.Add(list)) st.NeedsDedup.Add(list);
  }

  /// <summary>
  /// Places node in the output: in the open group, at top level, or in a new group wrapped in the
  /// current selector and grouping at-rules.
  /// </summary>
  private static void Emit(AstNode node, FlattenState st)
  {
    if (st.Group != null)
    {
      // A repeated property name marks the group for the dedup pass.
      if (node.Kind == AstKind.Declaration && !st.GroupProperties.Add(node.Property!)) MarkDedup(st, st.Group);
      st.Group.Add(node);
      return;
    }

    if (st.Selectors.Count == 0 && st.AtRules.Count == 0)
    {
      AstNode? prev = st.Output.Count > 0 ? st.Output[^1] : null;
      // Consecutive identical childless at-rules at top level collapse to one, for example two
      // equal @layer statements in a row.
      if (prev != null && prev.Kind == AstKind.AtRule && node.Kind == AstKind.AtRule &&
          prev.Nodes!.Count == 0 && node.Nodes!.Count == 0 && prev.Name == node.Name && prev.Params == node.Params) return;
      st.Output.Add(node);
      return;
    }

    st.Group = new List<AstNode> { node };
    st.GroupProperties.Clear();
    if (node.Kind == AstKind.Declaration) st.GroupProperties.Add(node.Property!);

    AstNode? root = null;
    List<AstNode> target = st.Output;
    int skipped = 0;

    // Reuse at-rules already emitted at the tail of the output.
    AstNode? seg = target.Count > 0 ? target[^1] : null;
    // Reuses at-rule wrappers already at the output's tail. With stack [@media A, @supports B] and
    // output ending in @media A { @supports B {…} }, skipped becomes 2 and target becomes the
    // inner list.
    if (seg != null && seg.Kind == AstKind.AtRule)
    {
      for (int i = 0; i < st.AtRules.Count; i++)
      {
        KeyValuePair<string, string> rule = st.AtRules[i];
        if (seg == null || seg.Kind != AstKind.AtRule || seg.Name != rule.Key || seg.Params != rule.Value) break;
        skipped++;
        target = seg.Nodes!;
        seg = seg.Nodes!.Count > 0 ? seg.Nodes[^1] : null;
      }
    }

    if (st.Selectors.Count > 0)
    {
      string selector = st.Selectors[^1].Selector;
      // When every wrapper was reused and the target ends with a rule of the same selector, the
      // group merges into that rule. It is marked for dedup because merged properties may repeat.
      if (st.AtRules.Count - skipped <= 0)
      {
        AstNode? last = target.Count > 0 ? target[^1] : null;
        if (last != null && last.Kind == AstKind.Rule && last.Selector == selector)
        {
          last.Nodes!.AddRange(st.Group);
          st.Group = last.Nodes;
          MarkDedup(st, st.Group);
          return;
        }
      }
      root = AstNode.RuleOrAtRule(selector, st.Group);
    }

    // Wraps from the innermost at-rule outward, covering only the at-rules that were not reused.
    for (int i = st.AtRules.Count - 1; i >= skipped; i--)
    {
      KeyValuePair<string, string> rule = st.AtRules[i];
      string name = rule.Key, paramsValue = rule.Value;
      List<AstNode> children = root == null ? st.Group : new List<AstNode> { root };
      root = AstNode.AtRule(name, paramsValue, children);
    }

    // root is null only with no selector and every wrapper reused; the nodes are appended in
    // place, and that list becomes the open group.
    if (root != null) target.Add(root);
    else
    {
      target.AddRange(st.Group);
      st.Group = target;
    }
  }

  /// <summary>
  /// Replaces each &amp; with ":is(parent)", then simplifies it to the bare parent where that keeps
  /// the meaning. Parent ".a" and "&amp;:hover" give ".a:hover". A selector without &amp; is joined
  /// as a descendant: ".a .b".
  /// </summary>
  private static string ResolveNested(string selector, string parent, FlattenState st)
  {
    if (selector.IndexOf('&') >= 0)
    {
      // Parsed directly, not through the cache, because the walk rewrites this tree.
      List<SelectorNode> ast = SelectorParser.Parse(selector);
      bool found = false;
      SelectorParser.Walk(ast, (o, ctx) =>
      {
        if (o.Kind != SelectorKind.Selector || o.Value != "&") return WalkAction<SelectorNode>.Continue;
        found = true;
        o.Value = ":is(" + parent + ")";

        if (ctx.Parent == null) return WalkAction<SelectorNode>.Continue;

        List<SelectorNode> parentAst = st.ParseSelector(parent);
        // A comma list parent keeps its :is wrapper so its commas do not split the resolved
        // selector.
        if (parentAst.Count == 1 && parentAst[0].Kind == SelectorKind.List) return WalkAction<SelectorNode>.Continue;

        SelectorNode? parentFirst = parentAst.Count > 0 ? parentAst[0] : null;
        bool parentIsComplex = parentFirst != null && parentFirst.Kind == SelectorKind.Complex;

        if (ctx.Parent.Kind == SelectorKind.Complex)
        {
          // & leading a complex selector takes the bare parent. A later & keeps :is for a complex
          // parent: ".x &" with parent ".a .b" gives ".x :is(.a .b)".
          if (ctx.Index == 0) { o.Value = parent; return WalkAction<SelectorNode>.Continue; }
          if (parentIsComplex) return WalkAction<SelectorNode>.Continue;
          o.Value = parent;
          return WalkAction<SelectorNode>.Continue;
        }
        if (ctx.Parent.Kind == SelectorKind.Compound)
        {
          if (parentIsComplex)
          {
            List<SelectorNode> path = ctx.Path();
            SelectorNode? grandparent = path.Count >= 2 ? path[^2] : null;
            // Inside a complex selector, a compound that is not the first one keeps :is when the
            // parent itself is complex.
            if (grandparent != null && grandparent.Kind == SelectorKind.Complex && grandparent.Nodes![0] != ctx.Parent)
              return WalkAction<SelectorNode>.Continue;
          }
          // A following universal or type selector would end up after the parent's text inside one
          // compound, so :is is kept; "&div" is one case.
          for (int i = ctx.Index + 1; i < ctx.Siblings!.Count; i++)
          {
            SelectorNode n = ctx.Siblings[i];
            if (SelectorParser.IsUniversal(n) || SelectorParser.IsTypeSelector(n)) return WalkAction<SelectorNode>.Continue;
          }
          if (ctx.Index == 0) { o.Value = parent; return WalkAction<SelectorNode>.Continue; }
          if (parentFirst != null)
          {
            // A parent that starts with a type or universal selector cannot be placed after other
            // parts of a compound.
            if (parentIsComplex || SelectorParser.IsUniversal(parentFirst) || SelectorParser.IsTypeSelector(parentFirst))
              return WalkAction<SelectorNode>.Continue;
          }
          o.Value = parent;
          return WalkAction<SelectorNode>.Continue;
        }
        if (ctx.Parent.Kind == SelectorKind.Function) { o.Value = parent; return WalkAction<SelectorNode>.Continue; }
        return WalkAction<SelectorNode>.Continue;
      },
      (o, ctx) =>
      {
        // On exit, a leading universal selector is removed from a compound that has other members,
        // unless the next member starts with a namespace bar.
        if (ctx.Index == 0 && ctx.Siblings!.Count > 1 && ctx.Parent != null)
        {
          bool isCompound = ctx.Parent.Kind == SelectorKind.Compound;
          if (isCompound && SelectorParser.IsUniversal(o))
          {
            SelectorNode next = ctx.Siblings[1];
            if (next.Kind == SelectorKind.Selector && next.Value!.Length > 0 && next.Value[0] == '|') return WalkAction<SelectorNode>.Continue;
            return WalkAction<SelectorNode>.ReplaceSkip(new List<SelectorNode>());
          }
        }
        return WalkAction<SelectorNode>.Continue;
      });
      if (found) return SelectorParser.ToCss(ast);
    }

    List<SelectorNode> parentAst2 = st.ParseSelector(parent);
    // A comma list parent is wrapped in :is before the descendant join, so ".a, .b" with ".c"
    // gives ":is(.a, .b) .c".
    return (parentAst2.Count == 1 && parentAst2[0].Kind == SelectorKind.List ? ":is(" + parent + ")" : parent) + " " + selector;
  }

  // ---- Invalid nesting detection ----

  private static bool IsKnownPseudoElement(SelectorNode e)
  {
    // Single-colon forms and vendor-prefixed "::-" forms count as known; other double-colon names
    // must be in the list.
    if ((e.Kind != SelectorKind.Selector && e.Kind != SelectorKind.Function) || !SelectorParser.IsPseudoElement(e))
      return false;

    string lower = e.Value!.ToLowerInvariant();
    return !lower.StartsWith("::", StringComparison.Ordinal) || lower.StartsWith("::-", StringComparison.Ordinal) || s_knownPseudoElements.Contains(lower);
  }

  /// <summary>
  /// A selector list is invalid only when every entry has a combinator after a pseudo-element; an
  /// empty list is valid.
  /// </summary>
  private static bool IsInvalidNesting(List<SelectorNode> ast)
  {
    if (ast.Count == 0) return false;
    foreach (SelectorNode s in ast)
      if (!HasPseudoElementCombinator(s, 0)) return false;
    return true;
  }

  private static bool HasPseudoElementCombinator(SelectorNode e, int depth)
  {
    // Beyond 128 levels, the selector is treated as having no such combinator.
    if (depth > 128) return false;

    switch (e.Kind)
    {
      case SelectorKind.List:
        foreach (SelectorNode s in e.Nodes!) if (!HasPseudoElementCombinator(s, depth + 1)) return false;
        return true;
      case SelectorKind.Complex:
        for (int i = 0; i < e.Nodes!.Count; i++)
        {
          SelectorNode node = e.Nodes[i];
          if (node.Kind != SelectorKind.Combinator)
          {
            if (HasPseudoElementCombinator(node, depth + 1)) return true;
            continue;
          }
          // A leading combinator has no preceding part to check.
          if (i == 0) continue;
          SelectorNode previous = e.Nodes[i - 1];
          if (IsKnownPseudoElement(previous)) return true;
          if (previous.Kind == SelectorKind.Compound)
            foreach (SelectorNode n in previous.Nodes!) if (IsKnownPseudoElement(n)) return true;
        }
        return false;
      case SelectorKind.Compound:
        foreach (SelectorNode n in e.Nodes!) if (HasPseudoElementCombinator(n, depth + 1)) return true;
        return false;
      case SelectorKind.Function:
        // Only :is and :where arguments are examined; other functional pseudo-classes count as
        // valid.
        if (e.Value != ":is" && e.Value != ":where") return false;
        return IsInvalidNesting(e.Nodes!);
      default:
        return false;
    }
  }
}
