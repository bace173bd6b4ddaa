/*
 * Builds the registry of built-in variants, each of which rewrites the child list of a node
 * holding a utility's output. Static variants, mostly registered through the local helper Simple,
 * wrap those children in fixed selectors or at-rules. Functional variants (aria, data, nth,
 * supports) read the candidate's value and modifier. Compound variants (not, group, peer, in, has)
 * walk the tree built by an inner variant and rewrite the selectors they find. Each handler that
 * returns a bool returns false to reject the candidate. The static helpers below do the selector
 * and condition rewriting those handlers depend on.
 */
using System.Text.RegularExpressions;
using JalleDor.Tailwind.Ast;
using JalleDor.Tailwind.Candidates;
using JalleDor.Tailwind.Internal;
using JalleDor.Tailwind.Theming;
using static JalleDor.Tailwind.Internal.Js;

namespace JalleDor.Tailwind.Variants;

static partial class CoreVariants
{
	public static VariantRegistry Create(Theme theme)
	{
		// Every local call below, including Simple, registers into this one registry, which Create
		// returns when all calls are done.
		var v = new VariantRegistry();

		// Direct children and all descendants.
		Simple("*", selectors: [":is(& > *)"], compounds: Compounds.Never);
		Simple("**", selectors: [":is(& *)"], compounds: Compounds.Never);

		// `not-*` variants.
		v.Compound("not", Compounds.All, ApplyNot);

		// Prefix for group/peer class names.
		string prefix = theme.Prefix is not null ? theme.Prefix + @"\:" : "";

		// Group and Peer.
		v.Compound("group", Compounds.StyleRules, (c, d) => ApplyRelational(c, d, ":where(." + prefix + "group" + (d.Modifier is { } m ? @"\/" + m.Value : "") + ")", " &"));
		// Same as group, but the general-sibling combinator makes the element match when it
		// follows a marked peer.
		v.Compound("peer", Compounds.StyleRules, (c, d) => ApplyRelational(c, d, ":where(." + prefix + "peer" + (d.Modifier is { } m2 ? @"\/" + m2.Value : "") + ")", " ~ &"));

		// Pseudo-element variants.
		Simple("first-letter", selectors: ["&::first-letter"]);
		Simple("first-line", selectors: ["&::first-line"]);
		// Four sibling nodes are produced, each wrapping the same inner nodes, so markers are
		// styled on the element itself and on its descendants.
		Simple("marker", selectors: ["& *::marker", "&::marker", "& *::-webkit-details-marker", "&::-webkit-details-marker"]);
		Simple("selection", selectors: ["& *::selection", "&::selection"]);
		Simple("file", selectors: ["&::file-selector-button"]);
		Simple("placeholder", selectors: ["&::placeholder"]);
		Simple("backdrop", selectors: ["&::backdrop"]);
		Simple("details-content", selectors: ["&::details-content"]);

		// Pseudo-element :before/:after with content wrapper.
		foreach (var name in new[] { "before", "after" })
		{
			var p = name;
			v.Static(p, r =>
			{
				// The at-root @property node from Prop and the content declaration precede the
				// utility's own nodes, so a utility can still override content.
				var list = new List<AstNode> { Prop(), AstNode.Decl("content", "var(--tw-content)", false) };
				list.AddRange(r.Nodes);
				r.Nodes = [AstNode.Rule("&::" + p, list)];
			}, Compounds.Never);
		}

		// Common pseudo-classes.
		foreach (var (name, sel) in new[]
		{
			("first", "&:first-child"),
			("last", "&:last-child"),
			("only", "&:only-child"),
			("odd", "&:nth-child(odd)"),
			("even", "&:nth-child(even)"),
			("first-of-type", "&:first-of-type"),
			("last-of-type", "&:last-of-type"),
			("only-of-type", "&:only-of-type"),
			("visited", "&:visited"),
			("target", "&:target"),
			("open", "&:is([open], :popover-open, :open)"),
			("default", "&:default"),
			("checked", "&:checked"),
			("indeterminate", "&:indeterminate"),
			("placeholder-shown", "&:placeholder-shown"),
			("autofill", "&:autofill"),
			("optional", "&:optional"),
			("required", "&:required"),
			("valid", "&:valid"),
			("invalid", "&:invalid"),
			("user-valid", "&:user-valid"),
			("user-invalid", "&:user-invalid"),
			("in-range", "&:in-range"),
			("out-of-range", "&:out-of-range"),
			("read-only", "&:read-only"),
			("empty", "&:empty"),
			("focus-within", "&:focus-within")
		})
		{
			string nameF = name;
			string selF = sel;
			Simple(nameF, selectors: [selF]);
		}

		// Hover, focus, focus-visible, active, enabled, disabled, inert.
		v.Static("hover", r =>
		{
			// Hover styles apply only inside a (hover: hover) media query, so devices that cannot
			// hover do not keep a sticky hover state.
			r.Nodes = [AstNode.Rule("&:hover", [AstNode.AtRule("@media", "(hover: hover)", r.Nodes)])];
		});
		Simple("focus", selectors: ["&:focus"]);
		Simple("focus-visible", selectors: ["&:focus-visible"]);
		Simple("active", selectors: ["&:active"]);
		Simple("enabled", selectors: ["&:enabled"]);
		Simple("disabled", selectors: ["&:disabled"]);
		Simple("inert", selectors: ["&:is([inert], [inert] *)"]);

		// in-* (compound, `&` is *).
		v.Compound("in", Compounds.StyleRules, (c, d) =>
		{
			if (d.Modifier is not null) return false;
			// `&:focus` becomes `:where(*:focus) &`. RewriteTopRule returns false when no rule is
			// found or a rule sits under a non-rule.
			return RewriteTopRule(c, (s) => ":where(" + s.Replace("&", "*") + ") &");
		});

		// has-*.
		v.Compound("has", Compounds.StyleRules, (c, d) =>
		{
			if (d.Modifier is not null) return false;
			// `&:checked` becomes `&:has(*:checked)`.
			return RewriteTopRule(c, (s) => "&:has(" + s.Replace("&", "*") + ")");
		});

		// aria-*.
		v.Functional("aria", (c, d) =>
		{
			if (d.Value is null || d.Modifier is not null) return false;
			// A named value "busy" gives `[aria-busy="true"]`, and an arbitrary "sort=ascending"
			// gives `[aria-sort="ascending"]`.
			string content = d.Value.IsArbitrary ? "[aria-" + QuoteAttributeValue(d.Value.Value) + "]" : "[aria-" + d.Value.Value + "=\"true\"]";
			// Arbitrary text can produce malformed brackets, so the built selector is checked
			// before it is emitted.
			if (!IsValidAttributeSelector(content)) return false;
			c.Nodes = [AstNode.Rule("&" + content, c.Nodes)];
			return true;
		});

		// data-*.
		v.Functional("data", (c, d) =>
		{
			if (d.Value is null || d.Modifier is not null) return false;
			// Unlike aria, the value is always passed through QuoteAttributeValue: "active" gives
			// `[data-active]` and "state=open" gives `[data-state="open"]`.
			string content = "[data-" + QuoteAttributeValue(d.Value.Value) + "]";
			if (!IsValidAttributeSelector(content)) return false;
			c.Nodes = [AstNode.Rule("&" + content, c.Nodes)];
			return true;
		});

		// nth-*.
		foreach (var (name, pseudo) in new[] { ("nth", "nth-child"), ("nth-last", "nth-last-child"), ("nth-of-type", "nth-of-type"), ("nth-last-of-type", "nth-last-of-type") })
		{
			string n = name, p = pseudo;
			v.Functional(n, (c, d) =>
			{
				if (d.Value is null || d.Modifier is not null) return false;
				// Named values must pass IsPositiveInteger; arbitrary values such as `2n+1` are
				// passed into the pseudo-class unchecked.
				if (!d.Value.IsArbitrary && !IsPositiveInteger(d.Value.Value)) return false;
				c.Nodes = [AstNode.Rule("&:" + p + "(" + d.Value.Value + ")", c.Nodes)];
				return true;
			});
		}

		// supports-*.
		v.Functional("supports", (c, d) =>
		{
			if (d.Value is null || d.Modifier is not null) return false;
			string value = d.Value.Value;
			// Function-like values are parsed. The function names and, or and not are padded with
			// spaces so the serialized condition has whitespace around the keyword. selector()
			// functions are skipped, so their contents stay untouched.
			if (IsFunctionLike(value))
			{
				var changed = false;
				var ast = ValueParser.Parse(value);
				ValueParser.Walk(ast, (node, _) =>
				{
					if (node.Kind != ValueKind.Function) return WalkAction<ValueNode>.Continue;
					if (node.Value == "selector") return WalkAction<ValueNode>.Skip;
					if (node.Value == "and" || node.Value == "or" || node.Value == "not")
					{
						changed = true;
						node.Value = " " + node.Value + " ";
					}
					return WalkAction<ValueNode>.Continue;
				});
				// The original text is re-serialized only when a keyword was padded; otherwise it
				// is used verbatim.
				c.Nodes = [AstNode.AtRule("@supports", changed ? ValueParser.ToCss(ast) : value, c.Nodes)];
			}
			else
			{
				// A bare property is turned into a support test: "gap" becomes "gap: var(--tw)".
				// After this step the value is never empty, so the index checks below are safe.
				if (value.IndexOf(':') < 0) value += ": var(--tw)";
				// "display:grid" becomes "(display:grid)". A value that already starts with "("
				// and ends with ")" is left alone.
				if (value[0] != '(' || value[^1] != ')') value = "(" + value + ")";
				c.Nodes = [AstNode.AtRule("@supports", value, c.Nodes)];
			}
			return true;
		}, Compounds.AtRules);

		// Motion/contrast/orientation.
		Simple("motion-safe", selectors: ["@media (prefers-reduced-motion: no-preference)"]);
		Simple("motion-reduce", selectors: ["@media (prefers-reduced-motion: reduce)"]);
		Simple("contrast-more", selectors: ["@media (prefers-contrast: more)"]);
		Simple("contrast-less", selectors: ["@media (prefers-contrast: less)"]);

		// Breakpoints.
		RegisterBreakpoints(v, theme);

		Simple("portrait", selectors: ["@media (orientation: portrait)"]);
		Simple("landscape", selectors: ["@media (orientation: landscape)"]);

		Simple("ltr", selectors: ["&:where(:dir(ltr), [dir=\"ltr\"], [dir=\"ltr\"] *)"]);
		Simple("rtl", selectors: ["&:where(:dir(rtl), [dir=\"rtl\"], [dir=\"rtl\"] *)"]);
		Simple("dark", selectors: ["@media (prefers-color-scheme: dark)"]);
		Simple("starting", selectors: ["@starting-style"]);
		Simple("print", selectors: ["@media print"]);
		Simple("forced-colors", selectors: ["@media (forced-colors: active)"]);
		Simple("inverted-colors", selectors: ["@media (inverted-colors: inverted)"]);
		Simple("pointer-none", selectors: ["@media (pointer: none)"]);
		Simple("pointer-coarse", selectors: ["@media (pointer: coarse)"]);
		Simple("pointer-fine", selectors: ["@media (pointer: fine)"]);
		Simple("any-pointer-none", selectors: ["@media (any-pointer: none)"]);
		Simple("any-pointer-coarse", selectors: ["@media (any-pointer: coarse)"]);
		Simple("any-pointer-fine", selectors: ["@media (any-pointer: fine)"]);
		Simple("noscript", selectors: ["@media (scripting: none)"]);

		return v;

		// Entries starting with @ and selector entries both go through RuleOrAtRule. Compounds are
		// derived from the selectors unless given.
		void Simple(string name, string[] selectors, Compounds? compounds = null)
		{
			var actualCompounds = compounds ?? VariantRegistry.GetCompounds(selectors);
			v.Static(name, (r) =>
			{
				var inner = r.Nodes;
				var outer = new List<AstNode>(selectors.Length);
				// Each selector receives the same inner list, giving one outer node per selector.
				foreach (var s in selectors) outer.Add(AstNode.RuleOrAtRule(s, inner));
				r.Nodes = outer;
			}, actualCompounds);
		}
	}

	/// <summary>
	/// Skips a leading run of letters, digits, "_" and "-", then whitespace, and reports whether
	/// "(" follows. "not (a)" and "(a:b)" both count, while "display:grid" does not.
	/// </summary>
	static bool IsFunctionLike(string value)
	{
		int j = 0;
		while (j < value.Length && (char.IsLetterOrDigit(value[j]) || value[j] == '_' || value[j] == '-')) j++;
		while (j < value.Length && char.IsWhiteSpace(value[j])) j++;
		return j < value.Length && value[j] == '(';
	}

	/// <summary>Wraps the selector in <c>:is(...)</c> for group/peer variants.</summary>
	static bool ApplyRelational(AstNode c, Variant d, string marker, string combinatorAndAmp)
	{
		// Relative arbitrary inner variants are rejected.
		if (d.Inner.Kind == VariantKind.Arbitrary && d.Inner.Relative) return false;
		var ok = false;
		AstNode.Walk([c], (n, w) =>
		{
			if (n.Kind != AstKind.Rule) return WalkAction<AstNode>.Continue;
			// Any rule nested under a non-rule ancestor (for example an at-rule) stops the walk
			// and reports failure.
			foreach (var p in w.Path())
			{
				if (p.Kind != AstKind.Rule) { ok = false; return WalkAction<AstNode>.Stop; }
			}
			var inner = n.Selector.Replace("&", marker);
			// A selector list such as `&:hover, &:focus` is wrapped in :is() so the combinator
			// applies to the whole list.
			if (Segment(inner, ',').Count > 1) inner = ":is(" + inner + ")";
			n.Selector = ":is(" + inner + combinatorAndAmp + ")";
			ok = true;
			return WalkAction<AstNode>.Continue;
		});
		return ok;
	}

	/// <summary>Wraps the rule's selector via <c>rewrite</c>, for in-*/has-* variants.</summary>
	static bool RewriteTopRule(AstNode c, Func<string, string> rewrite)
	{
		var ok = false;
		AstNode.Walk([c], (n, w) =>
		{
			if (n.Kind != AstKind.Rule) return WalkAction<AstNode>.Continue;
			foreach (var p in w.Path())
			{
				if (p.Kind != AstKind.Rule) { ok = false; return WalkAction<AstNode>.Stop; }
			}
			n.Selector = rewrite(n.Selector);
			ok = true;
			return WalkAction<AstNode>.Continue;
		});
		return ok;
	}

	static bool ApplyNot(AstNode c, Variant d)
	{
		if (d.Inner.Kind == VariantKind.Arbitrary && d.Inner.Relative) return false;
		if (d.Modifier is not null) return false;
		var ok = false;
		AstNode.Walk([c], (n, w) =>
		{
			// Only a rule or at-rule with no children is handled. The chain from the root down to
			// it is treated as the set of conditions to negate.
			if (n.Kind != AstKind.Rule && n.Kind != AstKind.AtRule) return WalkAction<AstNode>.Continue;
			if (n.Nodes.Count > 0) return WalkAction<AstNode>.Continue;
			// Collect enclosing rules and at-rules; give up on more than one of either.
			var atRules = new List<AstNode>();
			var rules = new List<AstNode>();
			var path = w.Path();
			path.Add(n);
			foreach (var p in path)
			{
				if (p.Kind == AstKind.AtRule) atRules.Add(p);
				else if (p.Kind == AstKind.Rule) rules.Add(p);
			}
			// More than one enclosing at-rule or more than one rule cannot be negated as a single
			// condition, so the walk stops without setting ok.
			if (atRules.Count > 1) return WalkAction<AstNode>.Stop;
			if (rules.Count > 1) return WalkAction<AstNode>.Stop;

			// For the path [@media (hover: hover), &:hover], the replacements are `&:not(*:hover)`
			// and `@media not (hover: hover)`. They become children of a bare `&` rule that
			// replaces c.
			var replacements = new List<AstNode>();
			foreach (var r in rules)
			{
				var neg = NegateSelector(r.Selector);
				if (neg is null) { ok = false; return WalkAction<AstNode>.Stop; }
				replacements.Add(AstNode.Rule(neg, new List<AstNode>()));
			}
			foreach (var r in atRules)
			{
				var neg = NegateAtRule(r);
				if (neg is null) { ok = false; return WalkAction<AstNode>.Stop; }
				replacements.Add(neg);
			}
			c.AssignFrom(AstNode.Rule("&", replacements));
			ok = true;
			// Skip keeps the walk from descending into the node that was just replaced.
			return WalkAction<AstNode>.Skip;
		});

		// When only one replacement exists, the `&` wrapper is dropped: not-focus yields
		// `&:not(*:focus)` directly.
		if (c.Kind == AstKind.Rule && c.Selector == "&" && c.Nodes.Count == 1)
		{
			c.AssignFrom(c.Nodes[0]);
		}
		return ok;
	}

	static string? NegateSelector(string selector)
	{
		// Pseudo-elements cannot appear inside :not(), so any selector containing "::" makes the
		// not variant fail.
		if (selector.IndexOf("::", StringComparison.Ordinal) >= 0) return null;
		var l = Segment(selector, ',');
		// `&:hover, &:focus` becomes `&:not(*:hover, *:focus)`.
		for (int i = 0; i < l.Count; i++) l[i] = l[i].Replace("&", "*");
		return "&:not(" + string.Join(", ", l) + ")";
	}

	static AstNode? NegateAtRule(AstNode rule)
	{
		switch (rule.Name)
		{
			case "@media" or "@supports" or "@container":
			{
				var parts = Segment(rule.Params, ',');
				// Only a single condition is negated; a comma list returns null, and so does any
				// at-rule other than these three.
				if (parts.Count > 1) return null;
				var l = new List<string>();
				foreach (var part in parts)
				{
					l.Add(NegateCondition(rule.Name, part));
				}
				return AstNode.AtRule(rule.Name, string.Join(", ", l));
			}
			default:
				return null;
		}
	}

	/// <summary>Negates a single media/supports/container condition.</summary>
	static string NegateCondition(string ruleName, string m)
	{
		if (ruleName == "@container")
		{
			var ast = ValueParser.Parse(m.Trim());
			// Indexes 0, 2 and 4 are checked, with separators expected at 1 and 3. "style(--x)"
			// gives "not style(--x)", and "not style(--x)" gives "style(--x)".
			if (ast.Count >= 1 && ast[0].Kind == ValueKind.Function) return "not " + m;
			if (ast.Count >= 3 && ast[0] is { Kind: ValueKind.Word, Value: "not" } && ast[2].Kind == ValueKind.Function)
			{
				ast.RemoveRange(0, 2);
				return ValueParser.ToCss(ast);
			}
			// A named query "card not style(--x)" loses its not and becomes "card style(--x)".
			if (ast.Count >= 5 && ast[0].Kind == ValueKind.Word && ast[2] is { Kind: ValueKind.Word, Value: "not" } && ast[4].Kind == ValueKind.Function)
			{
				ast.RemoveRange(2, 2);
				return ValueParser.ToCss(ast);
			}
			// "card style(--x)" gets not inserted after the name, giving "card not style(--x)".
			if (ast.Count >= 3 && ast[0].Kind == ValueKind.Word && ast[0].Value != "not" && ast[2].Kind == ValueKind.Function)
			{
				ast.InsertRange(1, [ValueNode.Separator(" "), ValueNode.Word("not")]);
				return ValueParser.ToCss(ast);
			}
			return "not " + m;
		}

		m = m.Trim();
		var segments = Segment(m, ' ');
		// "not print" gives "print", and "(hover: hover)" gives "not (hover: hover)".
		if (segments[0] == "not")
		{
			return string.Join(" ", segments.GetRange(1, segments.Count - 1));
		}
		return "not " + m;
	}

	/// <summary>Quotes the value part of an attribute expression such as <c>name=value</c>.</summary>
	static string QuoteAttributeValue(string input)
	{
		if (input.IndexOf('=') < 0) return input;
		// The operator character stays with the name: "class~=foo" gives `class~="foo"`. Later "="
		// signs are rejoined into the value.
		var parts = Segment(input, '=');
		var attribute = parts[0];
		var rest = string.Join("=", parts.GetRange(1, parts.Count - 1));
		var trimmed = rest.Trim();
		// Values that already start with a quote are returned unchanged.
		if (trimmed.Length > 0 && (trimmed[0] == '\'' || trimmed[0] == '"')) return input;
		if (trimmed.Length > 1)
		{
			char last = trimmed[^1];
			// A trailing case flag is kept outside the quotes: "name=value i" gives `name="value"
			// i`.
			if (trimmed[^2] == ' ' && (last == 'i' || last == 'I' || last == 's' || last == 'S'))
			{
				return $"{attribute}=\"{trimmed[..^2]}\" {last}";
			}
		}
		return $"{attribute}=\"{trimmed}\"";
	}

	static bool IsWs(char c) => c == ' ' || c == '\t' || c == '\n' || c == '\r';

	/// <summary>Checks that the text is a well-formed attribute selector.</summary>
	static bool IsValidAttributeSelector(string s)
	{
		// Accepts `[ name ]`, `[ name op value ]` or `[ name op value flag ]`, with optional
		// whitespace, between the enclosing brackets.
		if (s.Length < 2 || s[0] != '[' || s[^1] != ']') return false;
		int i = 1, end = s.Length - 1;

		while (i < end && IsWs(s[i])) i++;
		int nameStart = i;
		while (i < end)
		{
			char ch = s[i];
			// A backslash escapes the next character, which is consumed whatever it is; an escape
			// at the very end fails.
			if (ch == '\\') { if (i + 1 >= end) return false; i += 2; continue; }
			if ((ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9') || ch == '-' || ch == '_' || ch >= 0x80) { i++; continue; }
			break;
		}
		if (nameStart == i) return false;

		while (i < end && IsWs(s[i])) i++;
		if (i == end) return true;

		// Operators are "=" or one of ~ | ^ $ * followed by "=". Any other character after the
		// name, such as a second word, fails.
		char op = s[i];
		if (op == '=') i++;
		else if (op == '~' || op == '|' || op == '^' || op == '$' || op == '*')
		{
			if (i + 1 < s.Length && s[i + 1] == '=') i += 2;
			else return false;
		}
		else return false;

		while (i < end && IsWs(s[i])) i++;
		if (i == end) return false;

		char q = s[i];
		if (q == '\'' || q == '"')
		{
			i++;
			int vEnd = i;
			// The value ends after the last matching quote before "]", with backslash escapes
			// skipped.
			for (int j = i; j < end; ++j)
			{
				char ch = s[j];
				if (ch == q) vEnd = j + 1;
				else if (ch == '\\') j++;
			}
			i = vEnd;
		}
		else
		{
			while (i < end && !IsWs(s[i])) i++;
		}

		while (i < end && IsWs(s[i])) i++;
		if (i == end) return true;

		char valueModifier = s[i];
		// Only i, I, s or S may follow the value, and only whitespace may come after it.
		if (valueModifier is 'i' or 'I' or 's' or 'S') i++;
		else return false;

		while (i < end && IsWs(s[i])) i++;
		return i == end;
	}

	internal static AstNode Prop()
	{
		// Registers --tw-content as a non-inheriting property of any syntax with an empty-string
		// initial value. It is wrapped in an at-root node for use by before and after.
		return AstNode.AtRoot(
		[
			AstNode.AtRule("@property", "--tw-content", [
				AstNode.Decl("syntax", "\"*\"", false),
				AstNode.Decl("initial-value", "\"\"", false),
				AstNode.Decl("inherits", "false", false),
			]),
		]);
	}

	internal static int CompareResolved(Variant a, Variant z, bool ascending, Func<Variant, string?> resolve)
	{
		if (ReferenceEquals(a, z)) return 0;
		var aR = resolve(a);
		// An unresolved a sorts first when ascending and last otherwise; this is checked before z
		// is resolved, so it also decides when both are unresolved.
		if (aR is null) return ascending ? -1 : 1;
		var zR = resolve(z);
		if (zR is null) return ascending ? 1 : -1;
		// When both resolve, the resolved breakpoint strings are compared in the requested
		// direction.
		return CompareBreakpoints(aR, zR, ascending);
	}
}
