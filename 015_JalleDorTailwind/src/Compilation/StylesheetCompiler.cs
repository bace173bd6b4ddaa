/*
 * Compiles an input stylesheet into an AST and the DesignSystem it sets up. Compile parses the CSS
 * inside a context node that records the base directory. ResolveImports then inlines built-in and
 * resolver-supplied stylesheets recursively, wrapping each one in @layer, @media and @supports
 * nodes for its import conditions. One walk handles the at-rules: it records where utilities go,
 * keeps @utility and @custom-variant definitions as deferred actions, turns import conditions into
 * flags and contexts, and feeds @theme into a Theme. Only after the walk are the DesignSystem,
 * variants and utilities registered, and @variant, theme functions and @apply substituted, because
 * each step relies on the registrations before it.
 */
using System.Reflection;
using System.Text.RegularExpressions;
using JalleDor.Tailwind.Ast;
using JalleDor.Tailwind.Candidates;
using JalleDor.Tailwind.Internal;
using JalleDor.Tailwind.Theming;
using JalleDor.Tailwind.Variants;

namespace JalleDor.Tailwind.Compilation;

/// <summary>What compiling a stylesheet yields: the AST to print and the design system it set up.</summary>
internal sealed class CompiledStylesheet
{
    /// <summary>
    /// The same list Compile builds and walks, so keyframes appended after the walk and every later
    /// substitution show up here.
    /// </summary>
    public List<AstNode> Ast = new();
    /// <summary>
    /// Left null until Compile has finished the at-rule walk and built the design system from the
    /// collected theme.
    /// </summary>
    public DesignSystem DesignSystem = null!;
    /// <summary>Candidates named by <c>@source inline(...)</c>.</summary>
    public List<string> InlineCandidates = new();
    public List<TailwindSource> Sources = new();
    /// <summary>Where <c>@tailwind utilities</c> stood; each build fills it with the utility rules.</summary>
    public AstNode? UtilitiesNode;
}

/// <summary>
/// Compiles an input stylesheet (parseCss): resolves <c>@import</c> (the built-in
/// <c>"tailwindcss"</c> stylesheets and, through <see cref="StylesheetResolver"/>, any other),
/// collects <c>@theme</c> values into the theme, and honours <c>@source</c>, <c>@utility</c>,
/// <c>@custom-variant</c>, <c>@variant</c>, <c>@reference</c>, <c>@apply</c> and the theme
/// functions.
/// </summary>
internal static class StylesheetCompiler
{
    /// <summary>
    /// Once nesting passes 100 levels ResolveImports throws, so a stylesheet that imports itself
    /// directly or through others fails instead of recursing without end.
    /// </summary>
    private const int MaxImportDepth = 100;
    private static readonly Regex s_variantName = new("^@?[a-z0-9][a-zA-Z0-9_-]*(?<![_-])$", RegexOptions.CultureInvariant);
    /// <summary>
    /// One or more lowercase ASCII letters only: "tw" passes, while "tw-" and "Tw" fail.
    /// </summary>
    private static readonly Regex s_prefix = new("^[a-z]+$", RegexOptions.CultureInvariant);

    public static CompiledStylesheet Compile(string css, TailwindOptions options)
    {
        // With no base directory set, imports and @source paths of the main stylesheet resolve
        // against the empty string.
        string baseDirectory = options.BaseDirectory ?? "";
        // The outer context gives nodes of the main stylesheet their Base; each imported sheet
        // gets its own context node with its own Base, which ContextOf merges in later.
        var ast = new List<AstNode> { AstNode.CreateContext(new AstContext { Base = baseDirectory }, CssParser.Parse(css)) };
        // Imports are inlined before the main walk, so the @theme, @utility and @source rules
        // inside imported files are handled by the same walk.
        ResolveImports(ast, baseDirectory, options, 0);

        var result = new CompiledStylesheet { Ast = ast };
        var theme = new Theme();
        // Set only through the ref parameter of ApplyImportConditions, when some import carried
        // the `important` condition.
        bool important = false;
        // The first @theme is replaced by this rule. Its declarations are filled in after the
        // walk, once every @theme block has added its values.
        AstNode? themeRule = null;
        // Utility registrations wait here because the DesignSystem they register into does not
        // exist until the walk is over.
        var customUtilities = new List<Action<DesignSystem>>();
        // Keyed by variant name, so a later definition with the same name replaces the earlier
        // action.
        var customVariants = new Dictionary<string, Action<DesignSystem>>(StringComparer.Ordinal);
        // For each custom variant, the names given to @variant inside its body. Selector-form
        // variants get an empty set so OrderVariants still visits them.
        var variantDependencies = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        // Candidates from `@source not inline(...)`; they end up in the design system's
        // InvalidCandidates.
        var ignoredCandidates = new List<string>();

        AstNode.Walk(ast, (node, walk) =>
        {
            if (node.Kind != AstKind.AtRule)
                return WalkAction<AstNode>.Continue;
            // Computed from the node's ancestors, so Reference and Base reflect the import that
            // brought this node in.
            AstContext context = ContextOf(walk);
            // True when a rule or at-rule encloses the node; context wrapper nodes are ignored.
            bool nested = HasParentRuleOrAtRule(walk);

            switch (node.Name)
            {
                // Matches both "utilities" and forms with more text after it, such as "utilities
                // source(./src)", which ApplyImportConditions writes when an import carries
                // source(...).
                case "@tailwind" when node.Params == "utilities" || node.Params.StartsWith("utilities", StringComparison.Ordinal):
                    // Only the first one counts, and none inside a reference import.
                    if (result.UtilitiesNode is not null || context.Reference)
                        return WalkAction<AstNode>.Replace(new List<AstNode>());
                    // The node stays in place; after the substitutions Compile turns it into an
                    // empty context node, and each build fills that with the utility rules.
                    result.UtilitiesNode = node;
                    return WalkAction<AstNode>.Continue;

                case "@utility":
                {
                    if (nested) throw new TailwindException("`@utility` cannot be nested.");
                    if (node.Nodes.Count == 0)
                        throw new TailwindException($"`@utility {node.Params}` is empty. Utilities should include at least one property.");
                    // CustomUtilities.Create returns null for an invalid name, which is reported
                    // here as an error.
                    Action<DesignSystem> register = CustomUtilities.Create(node)
                        ?? throw new TailwindException($"`@utility {node.Params}` defines an invalid utility name. Utilities should be alphanumeric and start with a lowercase letter.");
                    customUtilities.Add(register);
                    return WalkAction<AstNode>.Continue;
                }

                case "@source":
                {
                    if (node.Nodes.Count > 0) throw new TailwindException("`@source` cannot have a body.");
                    if (nested) throw new TailwindException("`@source` cannot be nested.");
                    string path = node.Params;
                    bool negated = false, inline = false;
                    // "not " is four characters, so `not "./legacy"` leaves `"./legacy"` and marks
                    // the source as negated.
                    if (path.StartsWith("not ", StringComparison.Ordinal)) { negated = true; path = path.Substring(4); }
                    // "inline(" is seven characters and the closing paren one more, so
                    // `inline("flex")` leaves `"flex"` after trimming.
                    if (path.StartsWith("inline(", StringComparison.Ordinal) && path.EndsWith(')')) { inline = true; path = path.Substring(7, path.Length - 8).Trim(); }
                    if (!IsQuoted(path)) throw new TailwindException("`@source` paths must be quoted.");
                    // Drops the surrounding quotes checked just above.
                    string pattern = path.Substring(1, path.Length - 2);
                    if (inline)
                    {
                        // Each space-separated part is brace-expanded, so "p-{1,2}" adds p-1 and
                        // p-2. A negated inline source sends them to ignoredCandidates instead.
                        foreach (string part in Js.Segment(pattern, ' '))
                            foreach (string candidate in BraceExpansion.Expand(part))
                                (negated ? ignoredCandidates : result.InlineCandidates).Add(candidate);
                    }
                    else
                    {
                        // The declaring sheet's Base comes from its context, with the compile base
                        // as the fallback.
                        result.Sources.Add(new TailwindSource(context.Base ?? baseDirectory, pattern, negated));
                    }
                    // The @source rule itself produces no output.
                    return WalkAction<AstNode>.ReplaceSkip(new List<AstNode>());
                }

                // A @variant with no body, or with an @slot in its body, is a definition and is
                // treated like @custom-variant. Any other @variant, and any nested one, falls
                // through to Continue and is later applied by AtRules.SubstituteAtVariant.
                case "@variant" when !nested && (node.Nodes.Count == 0 || ContainsSlot(node)):
                case "@custom-variant":
                {
                    // The message names @custom-variant even when the rule was written as
                    // @variant.
                    if (nested) throw new TailwindException("`@custom-variant` cannot be nested.");
                    // The first word is the name and the rest is the selector. `@custom-variant
                    // hocus (&:hover, &:focus)` gives name "hocus" and selector "(&:hover,
                    // &:focus)".
                    List<string> parts = Js.Segment(node.Params, ' ');
                    string name = parts[0];
                    string? selector = parts.Count > 1 ? string.Join(" ", parts.GetRange(1, parts.Count - 1)) : null;
                    if (!s_variantName.IsMatch(name))
                        throw new TailwindException($"`@custom-variant {name}` defines an invalid variant name. Variants should only contain alphanumeric, dashes, or underscore characters and start with a lowercase letter or number.");
                    // A variant is defined either by a parenthesised selector list or by a body,
                    // never both.
                    if (node.Nodes.Count > 0 && selector is not null)
                        throw new TailwindException($"`@custom-variant {name}` cannot have both a selector and a body.");

                    if (node.Nodes.Count == 0)
                    {
                        if (selector is null) throw new TailwindException($"`@custom-variant {name}` has no selector or body.");
                        // Drops the first and last character (the parentheses) and splits on
                        // top-level commas: "(&:hover, &:focus)" gives "&:hover" and " &:focus". A
                        // selector shorter than two characters leaves nothing to split.
                        List<string> selectors = Js.Segment(selector.Length < 2 ? "" : selector.Substring(1, selector.Length - 2), ',');
                        var rules = new List<string>();
                        var atRules = new List<string>();
                        foreach (string s in selectors)
                        {
                            string sel = s.Trim();
                            if (sel.Length == 0) throw new TailwindException($"`@custom-variant {name} ({selector})` selector is invalid.");
                            (sel[0] == '@' ? atRules : rules).Add(sel);
                        }
                        // Plain selectors first, then at-rules, which is the order GetCompounds
                        // receives them in.
                        var all = new List<string>(rules);
                        all.AddRange(atRules);
                        // When applied, all plain selectors are joined into one rule around the
                        // utility's nodes, and each at-rule gets its own wrapper around the same
                        // node list.
                        customVariants[name] = ds => ds.Variants.Static(name, r =>
                        {
                            var wrapped = new List<AstNode>();
                            if (rules.Count > 0) wrapped.Add(AstNode.Rule(string.Join(", ", rules), r.Nodes));
                            foreach (string at in atRules) wrapped.Add(AstNode.RuleOrAtRule(at, r.Nodes));
                            r.Nodes = wrapped;
                        }, VariantRegistry.GetCompounds(all));
                        // An empty set records that this variant depends on no other, while still
                        // letting OrderVariants visit it.
                        variantDependencies[name] = new HashSet<string>(StringComparer.Ordinal);
                    }
                    else
                    {
                        var body = node.Nodes;
                        var dependencies = new HashSet<string>(StringComparer.Ordinal);
                        // Every @variant inside the body is recorded by its params, so a body
                        // using `@variant hover` depends on "hover". Names that are not custom
                        // variants are skipped by OrderVariants.
                        AstNode.Walk(body, (n, _) =>
                        {
                            if (n.Kind == AstKind.AtRule && n.Name == "@variant") dependencies.Add(n.Params);
                            return WalkAction<AstNode>.Continue;
                        });
                        // The body list itself is captured; RegisterFromAst clones it each time
                        // the variant is applied.
                        customVariants[name] = ds => RegisterFromAst(ds, name, body);
                        variantDependencies[name] = dependencies;
                    }
                    // Definitions produce no output of their own.
                    return WalkAction<AstNode>.ReplaceSkip(new List<AstNode>());
                }

                case "@media":
                    // Imports are wrapped in @media for their conditions, so this is where
                    // theme(), prefix(), important, reference and source() are handled.
                    return ApplyImportConditions(node, context, ref important);

                case "@theme":
                {
                    (ThemeOptions themeOptions, string? prefix) = ParseThemeOptions(node.Params);
                    // A @theme reached through a reference import adds only reference entries, and
                    // those are never printed.
                    if (context.Reference) themeOptions |= ThemeOptions.Reference;
                    if (prefix is not null)
                    {
                        if (!s_prefix.IsMatch(prefix))
                            throw new TailwindException($"The prefix \"{prefix}\" is invalid. Prefixes must be lowercase ASCII letters (a-z) only.");
                        // Each @theme that gives a prefix overwrites the one before, so the last
                        // valid prefix wins.
                        theme.Prefix = prefix;
                    }

                    // @keyframes go to the theme, `--` declarations are stored under their
                    // unescaped name, and comments are dropped. Any other child is an error.
                    foreach (AstNode child in node.Nodes)
                    {
                        if (child.Kind == AstKind.AtRule && child.Name == "@keyframes")
                            theme.AddKeyframes(child);
                        else if (child.Kind == AstKind.Declaration && child.Property.StartsWith("--", StringComparison.Ordinal))
                            theme.Add(Js.Unescape(child.Property), child.Value ?? "", themeOptions);
                        else if (child.Kind != AstKind.Comment)
                            throw new TailwindException("`@theme` blocks must only contain custom properties or `@keyframes`.");
                    }

                    // The first @theme becomes the rule the theme variables are printed in.
                    if (themeRule is not null)
                        return WalkAction<AstNode>.ReplaceSkip(new List<AstNode>());
                    // Starts out empty; after the walk it receives every non-reference theme
                    // variable, whichever @theme declared it.
                    themeRule = AstNode.Rule(options.ThemeRootSelector, new List<AstNode>());
                    // The first @theme is replaced by this rule and later ones are removed, so the
                    // variables print only once.
                    return WalkAction<AstNode>.ReplaceSkip(themeRule);
                }
            }
            return WalkAction<AstNode>.Continue;
        });

        // Built only now, because the theme is complete only after every @theme block has been
        // walked.
        var ds = new DesignSystem(theme);
        result.DesignSystem = ds;
        // The flag is only ever set to true here, never cleared.
        if (important) ds.Important = true;
        // Candidates excluded with `@source not inline(...)` are marked invalid for the design
        // system.
        foreach (string candidate in ignoredCandidates) ds.InvalidCandidates.Add(candidate);

        // Custom variants: placeholders first, so they can name each other, then in dependency order.
        foreach (string name in customVariants.Keys) ds.Variants.Static(name, _ => { });
        // OrderVariants lists dependencies first: if "a" uses `@variant b`, b's real registration
        // runs before a's.
        foreach (string name in OrderVariants(variantDependencies)) customVariants[name](ds);
        // Utilities are registered after all variants, in the order their @utility rules appeared.
        foreach (Action<DesignSystem> register in customUtilities) register(ds);

        if (themeRule is not null)
        {
            var declarations = new List<AstNode>();
            foreach (ThemeEntry entry in theme.Entries())
            {
                // Entries from reference themes stay usable by utilities but are not printed.
                if ((entry.Options & ThemeOptions.Reference) != 0) continue;
                // The key is passed through PrefixKey and then CSS-escaped, the reverse of the
                // unescaping done when it was added.
                declarations.Add(AstNode.Decl(Js.Escape(theme.PrefixKey(entry.Key)), entry.Value));
            }
            foreach (AstNode keyframes in theme.GetKeyframes())
                ast.Add(AstNode.CreateContext(new AstContext { Theme = true }, new List<AstNode> { AstNode.AtRoot(new List<AstNode> { keyframes }) }));
            themeRule.Nodes = new List<AstNode> { AstNode.CreateContext(new AstContext { Theme = true }, declarations) };
        }

        // @variant goes first so variant blocks are expanded before theme functions are resolved
        // inside them. @apply comes last because it compiles candidates against the registered
        // variants and utilities.
        AtRules.SubstituteAtVariant(ast, ds);
        CssFunctions.Substitute(ast, ds);
        SubstituteAtApply(ast, ds);

        if (result.UtilitiesNode is not null)
        {
            // Turning the same node object into an empty context keeps its place in the tree for
            // each build to fill.
            result.UtilitiesNode.Kind = AstKind.Context;
            result.UtilitiesNode.Context = new AstContext();
        }

        // @utility definitions produce no output of their own.
        AstNode.Walk(ast, (node, _) => node.Kind != AstKind.AtRule ? WalkAction<AstNode>.Continue
            : node.Name == "@utility" ? WalkAction<AstNode>.Replace(new List<AstNode>()) : WalkAction<AstNode>.Skip);
        return result;
    }

    // ------------------------------------------------------------------ imports

    /// <summary>
    /// Replaces each resolvable <c>@import</c> / <c>@reference</c> with the imported stylesheet,
    /// wrapped in <c>@layer</c>, <c>@media</c> and <c>@supports</c> for its conditions
    /// (<c>@reference</c> becomes <c>@media reference</c>).
    /// </summary>
    private static void ResolveImports(List<AstNode> ast, string baseDirectory, TailwindOptions options, int depth)
    {
        // Walks the given list and replaces every @import or @reference it can resolve. Anything
        // it cannot parse or load stays as written.
        AstNode.Walk(ast, (node, _) =>
        {
            if (node.Kind != AstKind.AtRule || (node.Name != "@import" && node.Name != "@reference"))
                return WalkAction<AstNode>.Continue;
            // ParseImport returns null for params it does not understand, and the rule is then
            // left alone.
            ImportParams? import = ParseImport(node.Params);
            if (import is null)
                return WalkAction<AstNode>.Continue;
            // @reference always becomes the media condition "reference", replacing any media list,
            // so ApplyImportConditions later makes the contents reference-only.
            if (node.Name == "@reference") import.Media = "reference";
            string uri = import.Uri;
            if (uri.StartsWith("data:", StringComparison.Ordinal) || uri.StartsWith("http://", StringComparison.Ordinal) || uri.StartsWith("https://", StringComparison.Ordinal))
                return WalkAction<AstNode>.Continue;
            if (depth > MaxImportDepth)
                throw new TailwindException($"Exceeded maximum recursion depth while resolving `{uri}` in `{baseDirectory}`)");

            // Built-in names are checked before the resolver, and a null resolver makes every
            // other import stay as written.
            ResolvedStylesheet? sheet = LoadBuiltIn(uri, options) ?? options.Resolver?.Resolve(uri, baseDirectory);
            if (sheet is null)
                return WalkAction<AstNode>.Continue; // left as a plain CSS @import
            // Nested imports in the loaded sheet resolve against its own base directory when it
            // gives one, otherwise against the importer's.
            string sheetBase = sheet.BaseDirectory ?? baseDirectory;
            var imported = CssParser.Parse(sheet.Content);
            // Recurses before wrapping, so the whole import tree is inlined by the time Compile
            // walks it.
            ResolveImports(imported, sheetBase, options, depth + 1);

            var nodes = new List<AstNode> { AstNode.CreateContext(new AstContext { Base = sheetBase }, imported) };
            // The wrappers nest with layer innermost and supports outermost: `"a.css" layer(x)
            // supports(display:grid) screen` gives @supports (display:grid) { @media screen {
            // @layer x { ... } } }.
            if (import.Layer is not null) nodes = new List<AstNode> { AstNode.AtRule("@layer", import.Layer, nodes) };
            if (import.Media is not null) nodes = new List<AstNode> { AstNode.AtRule("@media", import.Media, nodes) };
            // Supports text gets parentheses only when it does not already start with one.
            if (import.Supports is not null) nodes = new List<AstNode> { AstNode.AtRule("@supports", import.Supports[0] == '(' ? import.Supports : "(" + import.Supports + ")", nodes) };
            return WalkAction<AstNode>.ReplaceSkip(AstNode.CreateContext(new AstContext(), nodes));
        });
    }

    private sealed class ImportParams
    {
        public string Uri = "";
        public string? Layer;
        public string? Media;
        public string? Supports;
    }

    // `"uri" layer(x)? supports(...)? media-query-list?`
    private static ImportParams? ParseImport(string @params)
    {
        // Reads `"uri" layer(x)? supports(...)? media-query-list?` in order.
        List<ValueNode> nodes = ValueParser.Parse(@params);
        var result = new ImportParams();
        bool hasUri = false;
        for (int i = 0; i < nodes.Count; i++)
        {
            ValueNode node = nodes[i];
            if (node.Kind == ValueKind.Separator) continue;
            if (node.Kind == ValueKind.Word && !hasUri)
            {
                // The first word must be a quoted string, otherwise this is not an import the
                // compiler handles.
                if (node.Value.Length < 2 || (node.Value[0] != '"' && node.Value[0] != '\'')) return null;
                result.Uri = node.Value.Substring(1, node.Value.Length - 2);
                hasUri = true;
                continue;
            }
            // A url(...) function, or anything before the URI, makes the whole prelude unhandled.
            if (!hasUri || (node.Kind == ValueKind.Function && node.Value.Equals("url", StringComparison.OrdinalIgnoreCase))) return null;
            if (node.Value.Equals("layer", StringComparison.OrdinalIgnoreCase))
            {
                // A second layer gives null, which leaves the @import untouched.
                if (result.Layer is not null) return null;
                // layer must come before supports; the reverse order is an error rather than a
                // plain import.
                if (result.Supports is not null) throw new TailwindException("`layer(…)` in an `@import` should come before any other functions or conditions");
                // `layer(x)` gives "x", while a bare `layer` gives the empty string.
                result.Layer = node.Kind == ValueKind.Function ? ValueParser.ToCss(node.Nodes ?? new List<ValueNode>()) : "";
                continue;
            }
            if (node.Kind == ValueKind.Function && node.Value.Equals("supports", StringComparison.OrdinalIgnoreCase))
            {
                if (result.Supports is not null) return null;
                result.Supports = ValueParser.ToCss(node.Nodes ?? new List<ValueNode>());
                continue;
            }
            // Everything from the first unrecognised node onward is the media query list, e.g.
            // `"a.css" screen and (min-width: 1px)` gives "screen and (min-width: 1px)".
            result.Media = ValueParser.ToCss(nodes.GetRange(i, nodes.Count - i));
            break;
        }
        // Null when there was no quoted URI at all.
        return hasUri ? result : null;
    }

    /// <summary>
    /// The built-in stylesheets: <c>tailwindcss</c> (layers, theme, preflight, utilities) and its
    /// parts <c>tailwindcss/theme</c>, <c>/preflight</c> and <c>/utilities</c>.
    /// </summary>
    private static ResolvedStylesheet? LoadBuiltIn(string uri, TailwindOptions options)
    {
        // Each built-in part answers to its name with or without ".css".
        switch (uri)
        {
            case "tailwindcss":
            case "tailwindcss/index.css":
                // The index sheet only declares the layer order and imports the three parts, which
                // ResolveImports then loads in turn from this method.
                return new ResolvedStylesheet(
                    "@layer theme, base, components, utilities;\n" +
                    "@import \"tailwindcss/theme.css\" layer(theme);\n" +
                    "@import \"tailwindcss/preflight.css\" layer(base);\n" +
                    "@import \"tailwindcss/utilities.css\" layer(utilities);\n");
            case "tailwindcss/theme":
            case "tailwindcss/theme.css":
                // Read from an embedded resource through the cache in ReadResource.
                return new ResolvedStylesheet(ReadResource("theme.css"));
            case "tailwindcss/preflight":
            case "tailwindcss/preflight.css":
                // JalleDor's own elements bring their default styles, so its base only resets the box model.
                return new ResolvedStylesheet(options.Preflight == PreflightKind.Tailwind
                    ? ReadResource("preflight.css")
                    : "*, ::after, ::before, ::backdrop {\n  box-sizing: border-box;\n  border: 0 solid;\n  margin: 0;\n  padding: 0;\n}\n");
            case "tailwindcss/utilities":
            case "tailwindcss/utilities.css":
                // The utilities part is just the directive that marks where generated utilities
                // go.
                return new ResolvedStylesheet("@tailwind utilities;\n");
            default:
                return null;
        }
    }

    /// <summary>
    /// Shared by every compilation; the lock in ReadResource guards it.
    /// </summary>
    private static readonly Dictionary<string, string> s_resources = new(StringComparer.Ordinal);

    /// <summary>
    /// The manifest name is the name with the "JalleDor.Tailwind." prefix. It is read once and then
    /// served from s_resources, and a missing resource throws.
    /// </summary>
    private static string ReadResource(string name)
    {
        lock (s_resources)
        {
            if (s_resources.TryGetValue(name, out string? text))
                return text;
            using Stream stream = typeof(StylesheetCompiler).Assembly.GetManifestResourceStream("JalleDor.Tailwind." + name)
                ?? throw new TailwindException("Missing built-in stylesheet " + name);
            using var reader = new StreamReader(stream);
            text = reader.ReadToEnd();
            s_resources[name] = text;
            return text;
        }
    }

    /// <summary>
    /// The conditions an import put on an <c>@media</c>: <c>theme(...)</c> and <c>prefix(...)</c>
    /// pass to its @theme blocks, <c>important</c> marks every utility important, <c>reference</c>
    /// makes the contents reference-only, <c>source(...)</c> goes to <c>@tailwind utilities</c>.
    /// Real media queries stay.
    /// </summary>
    private static WalkAction<AstNode> ApplyImportConditions(AstNode node, AstContext context, ref bool important)
    {
        // Each space-separated part is either an import condition or part of a real media query.
        // `theme(inline) screen` passes "inline" to the @theme blocks and keeps "screen".
        List<string> parts = Js.Segment(node.Params, ' ');
        var media = new List<string>();
        foreach (string part in parts)
        {
            // source(...) is added to the first `@tailwind utilities` inside, which is then
            // wrapped in a context whose SourceBase is the importing sheet's base. ReplaceStop
            // ends the search there.
            if (part.StartsWith("source(", StringComparison.Ordinal) && part.EndsWith(')'))
            {
                string path = part.Substring(7, part.Length - 8);
                AstNode.Walk(node.Nodes, (n, _) =>
                {
                    if (n.Kind == AstKind.AtRule && n.Name == "@tailwind" && n.Params == "utilities")
                    {
                        n.Params += " source(" + path + ")";
                        return WalkAction<AstNode>.ReplaceStop(AstNode.CreateContext(new AstContext { SourceBase = context.Base }, new List<AstNode> { n }));
                    }
                    return WalkAction<AstNode>.Continue;
                });
            }
            else if (part.StartsWith("theme(", StringComparison.Ordinal) && part.EndsWith(')'))
            {
                // The text inside theme(...) is appended to each @theme's params, where
                // ParseThemeOptions reads it.
                string themeParams = part.Substring(6, part.Length - 7);
                // With reference, any non-at-rule content outside context wrappers is an error.
                bool reference = themeParams.Contains("reference", StringComparison.Ordinal);
                AstNode.Walk(node.Nodes, (n, _) =>
                {
                    if (n.Kind == AstKind.Context) return WalkAction<AstNode>.Continue;
                    if (n.Kind != AstKind.AtRule)
                    {
                        if (reference)
                            throw new TailwindException("Files imported with `@import \"…\" theme(reference)` must only contain `@theme` blocks.\nUse `@reference \"…\";` instead.");
                        return WalkAction<AstNode>.Continue;
                    }
                    if (n.Name == "@theme")
                    {
                        n.Params += " " + themeParams;
                        return WalkAction<AstNode>.Skip;
                    }
                    return WalkAction<AstNode>.Continue;
                });
            }
            else if (part.StartsWith("prefix(", StringComparison.Ordinal) && part.EndsWith(')'))
            {
                // prefix(...) is appended to every @theme inside, where ParseThemeOptions reads it
                // back.
                string prefix = part.Substring(7, part.Length - 8);
                AstNode.Walk(node.Nodes, (n, _) =>
                {
                    if (n.Kind == AstKind.AtRule && n.Name == "@theme")
                    {
                        n.Params += " prefix(" + prefix + ")";
                        return WalkAction<AstNode>.Skip;
                    }
                    return WalkAction<AstNode>.Continue;
                });
            }
            else if (part == "important")
            {
                // Reaches Compile through the ref parameter and makes the design system mark
                // utilities important.
                important = true;
            }
            else if (part == "reference")
            {
                // Wrapping the children in a Reference context makes ContextOf report Reference
                // for everything inside.
                node.Nodes = new List<AstNode> { AstNode.CreateContext(new AstContext { Reference = true }, node.Nodes) };
            }
            else
            {
                media.Add(part);
            }
        }

        // Only the real media query parts stay on the @media rule.
        if (media.Count > 0)
        {
            node.Params = string.Join(" ", media);
            return WalkAction<AstNode>.Continue;
        }
        // When every part was a condition, the @media is replaced by its children. Empty params
        // keep the rule.
        return parts.Count > 0 ? WalkAction<AstNode>.Replace(node.Nodes) : WalkAction<AstNode>.Continue;
    }

    // ------------------------------------------------------------------ helpers

    private static (ThemeOptions, string?) ParseThemeOptions(string @params)
    {
        // Options are flags OR-ed together. "reference prefix(tw)" gives Reference and prefix
        // "tw", and unknown words are ignored.
        ThemeOptions options = ThemeOptions.None;
        string? prefix = null;
        foreach (string option in Js.Segment(@params, ' '))
        {
            switch (option)
            {
                case "reference": options |= ThemeOptions.Reference; break;
                case "inline": options |= ThemeOptions.Inline; break;
                case "default": options |= ThemeOptions.Default; break;
                case "static": options |= ThemeOptions.Static; break;
                default:
                    if (option.StartsWith("prefix(", StringComparison.Ordinal) && option.EndsWith(')'))
                        prefix = option.Substring(7, option.Length - 8);
                    break;
            }
        }
        return (options, prefix);
    }

    // The merged context of the node's Context ancestors.
    private static AstContext ContextOf(WalkContext<AstNode> walk)
    {
        // Every Context ancestor's context is merged in the order walk.Path() yields them; with
        // none, the result is an empty context.
        var context = new AstContext();
        foreach (AstNode ancestor in walk.Path())
            if (ancestor.Kind == AstKind.Context && ancestor.Context is not null)
                context = context.Merge(ancestor.Context);
        return context;
    }

    // Whether a rule or at-rule (not a context wrapper, @layer or @media from imports aside) encloses the node.
    private static bool HasParentRuleOrAtRule(WalkContext<AstNode> walk)
    {
        // Returns true on the first Rule or AtRule ancestor; Context ancestors are skipped.
        foreach (AstNode ancestor in walk.Path())
            if (ancestor.Kind == AstKind.Rule || ancestor.Kind == AstKind.AtRule)
                return true;
        return false;
    }

    /// <summary>
    /// Both ends must be the same quote character: `"a"` and `'a'` pass, while `"a'` and a lone `"`
    /// fail.
    /// </summary>
    private static bool IsQuoted(string s)
        => s.Length >= 2 && ((s[0] == '"' && s[^1] == '"') || (s[0] == '\'' && s[^1] == '\''));

    private static bool ContainsSlot(AstNode node)
    {
        bool found = false;
        AstNode.Walk(node.Nodes, (n, _) =>
        {
            if (n.Kind == AstKind.AtRule && n.Name == "@slot") { found = true; return WalkAction<AstNode>.Stop; }
            return WalkAction<AstNode>.Continue;
        });
        return found;
    }

    /// <summary>
    /// A custom variant with a body: the body is cloned around the utility, its <c>@slot</c>
    /// replaced by the utility's nodes and any <c>@variant</c> inside applied.
    /// </summary>
    private static void RegisterFromAst(DesignSystem ds, string name, List<AstNode> body)
    {
        // Selectors from rules and non-@slot at-rules in the body are collected once for
        // GetCompounds; @variant only records that a substitution is needed.
        var selectors = new List<string>();
        bool usesVariant = false;
        AstNode.Walk(body, (n, _) =>
        {
            if (n.Kind == AstKind.Rule) selectors.Add(n.Selector);
            else if (n.Kind == AstKind.AtRule && n.Name == "@variant") usesVariant = true;
            else if (n.Kind == AstKind.AtRule && n.Name != "@slot") selectors.Add(n.Name + " " + n.Params);
            return WalkAction<AstNode>.Continue;
        });

        ds.Variants.Static(name, r =>
        {
            // Each application clones the body, so utilities never share or change the stored
            // tree.
            List<AstNode> copy = AstNode.CloneList(body);
            // @variant inside the body is expanded at use time, after every custom variant has
            // been registered.
            if (usesVariant) AtRules.SubstituteAtVariant(copy, ds);
            List<AstNode> inner = r.Nodes;
            // Every @slot is replaced by the same list of the utility's nodes.
            AstNode.Walk(copy, (n, _) => n.Kind == AstKind.AtRule && n.Name == "@slot"
                ? WalkAction<AstNode>.ReplaceSkip(inner)
                : WalkAction<AstNode>.Continue);
            r.Nodes = copy;
        }, VariantRegistry.GetCompounds(selectors));
    }

    // Depth-first order so a variant comes after the custom variants its body uses.
    private static List<string> OrderVariants(Dictionary<string, HashSet<string>> dependencies)
    {
        // done holds finished names and visiting holds names on the current path, which is how a
        // cycle is found.
        var done = new HashSet<string>(StringComparer.Ordinal);
        var visiting = new HashSet<string>(StringComparer.Ordinal);
        var order = new List<string>();
        void Visit(string name)
        {
            // Names without an entry, such as built-in variants, are skipped, and so are names
            // already placed.
            if (!dependencies.TryGetValue(name, out HashSet<string>? deps) || done.Contains(name)) return;
            // Meeting a name that is still being visited means a cycle: if a uses b and b uses a,
            // the revisit of a throws.
            if (!visiting.Add(name))
                throw new TailwindException($"Circular dependency detected in custom variants: {name}");
            // Dependencies are placed before the name itself, so a body that uses b yields the
            // order [b, a].
            foreach (string dep in deps) Visit(dep);
            visiting.Remove(name);
            done.Add(name);
            order.Add(name);
        }
        foreach (string name in dependencies.Keys) Visit(name);
        return order;
    }

    /// <summary>
    /// Replaces each <c>@apply a b:c</c> with the declarations (and nested variant rules) the
    /// candidates compile to. An unknown candidate is an error.
    /// </summary>
    private static void SubstituteAtApply(List<AstNode> ast, DesignSystem ds)
    {
        AstNode.Walk(ast, (node, _) =>
        {
            if (node.Kind != AstKind.AtRule || node.Name != "@apply")
                return WalkAction<AstNode>.Continue;

            var candidates = new List<string>();
            // Candidates are split on any whitespace, with empty entries dropped, so `@apply
            // flex\n p-2` gives flex and p-2.
            foreach (string part in node.Params.Split(new[] { ' ', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
                candidates.Add(part);
            // The callback throws on the first candidate that does not compile.
            CompileResult compiled = CandidateCompiler.CompileCandidates(candidates, ds, candidate =>
                throw new TailwindException($"Cannot apply unknown utility class `{candidate}`"), false);

            var replacement = new List<AstNode>();
            foreach (AstNode candidateNode in compiled.AstNodes)
            {
                // A rule's children (the candidate's declarations) are lifted out of its selector;
                // other nodes, such as at-rules from variants, are kept whole.
                if (candidateNode.Kind == AstKind.Rule) replacement.AddRange(candidateNode.Nodes);
                else replacement.Add(candidateNode);
            }
            return WalkAction<AstNode>.ReplaceSkip(replacement);
        });
    }
}
