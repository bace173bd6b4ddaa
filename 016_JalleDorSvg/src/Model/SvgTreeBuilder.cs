using System;
using System.Collections.Generic;
using JalleDor.Svg.Css;
using JalleDor.Svg.Xml;

namespace JalleDor.Svg.Model;

/// From the syntax tree to the cascaded SVG node tree: the structure pass, the stylesheet
/// pass, then the cascade, in which every node picks up its presentation properties,
/// lowest-precedence origin first.
internal static class SvgTreeBuilder
{
    /// Builds the node tree under an <c>&lt;svg&gt;</c> root, collects its style sheets and
    /// cascades every node's declared style. <paramref name="nodes"/> lists all nodes in
    /// document order; <paramref name="ids"/> maps each id to its first element.
    public static SvgNode Build(XmlElement rootXml, SvgParseOptions options, DiagnosticBag diag,
            SourceLocator locator, out Dictionary<string, SvgNode> ids, out List<SvgNode> nodes)
    {
        // Maps each prefix to a stack of namespace URIs, innermost binding last.
        var scopes = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        // The root's own xmlns declarations must be in scope before it is tested for SVG.
        var scope = EnterScope(rootXml, scopes);

        if (rootXml.Name != "svg" || !IsSvgElement(rootXml, scopes))
        {
            var (line, column) = locator.Locate(rootXml.Offset);
            throw new SvgParseException($"The root element is <{rootXml.Name}>, not <svg>.", line, column);
        }

        ids = new Dictionary<string, SvgNode>(StringComparer.Ordinal);
        nodes = new List<SvgNode>();
        var root = new SvgNode(rootXml, SvgElementKind.Svg, null, 0);
        nodes.Add(root);
        Register(root, ids);
        // An explicit stack instead of recursion, so deep nesting cannot exhaust the call stack.
        var frames = new List<Frame> { new(rootXml, root, scope) };

        // Depth-first, children in document order.
        while (frames.Count > 0)
        {
            var frame = frames[frames.Count - 1];
            var children = frame.Xml.Children;
            // No children left: pop the frame and undo the namespace bindings its element
            // declared.
            if (children is null || frame.Next >= children.Count)
            {
                ExitScope(frame.Declared, scopes);
                frames.RemoveAt(frames.Count - 1);
                continue;
            }

            // The cursor advances before the child is pushed, so the parent resumes at the next
            // sibling.
            var child = children[frame.Next++];
            // The child's own xmlns attributes can bind its prefix, so scope is entered before the
            // test.
            var childScope = EnterScope(child, scopes);
            if (!IsSvgElement(child, scopes))
            {
                // Elements from other namespaces (<xhtml:div>, <dc:title>) are not drawing.
                ExitScope(childScope, scopes);
                // The whole subtree is skipped, including any SVG elements nested inside it.
                continue;
            }

            // nodes.Count is the new node's document-order index; the root is 0.
            var node = new SvgNode(child, SvgNode.KindOf(child.Name), frame.Node, nodes.Count);
            nodes.Add(node);
            frame.Node.AddChild(node);
            Register(node, ids);
            frames.Add(new Frame(child, node, childScope));
        }

        // Runs only after the full tree exists, so a style element placed after the elements it
        // targets still applies to them.
        var sheet = new SvgStyleSheet(options.MaxSelectorWork);
        foreach (var styleNode in nodes)
        {
            if (styleNode.Kind != SvgElementKind.Style || styleNode.Xml.Text is null)
                continue;
            // A missing, blank or text/css type, trimmed and in any case, is read; any other type
            // is ignored.
            var type = styleNode.Attr("type")?.Trim();
            // The only stylesheet language SVG 1.1 defines is CSS.
            if (type is null || type.Length == 0 || type.Equals("text/css", StringComparison.OrdinalIgnoreCase))
                sheet.Add(styleNode.Xml.Text, diag, styleNode.Offset);
        }

        // One scratch list serves every node, saving an allocation per node.
        var decls = new List<CssDeclaration>();
        foreach (var cascaded in nodes)
            Cascade(cascaded, sheet, decls, diag);

        return root;
    }

    /// The cascade for one node. <paramref name="decls"/> is one scratch list, overwritten
    /// for every node.
    private static void Cascade(SvgNode node, SvgStyleSheet sheet, List<CssDeclaration> decls, DiagnosticBag diag)
    {
        // Stays null unless some origin declares a property, so unstyled nodes carry no
        // DeclaredStyle.
        DeclaredStyle? style = null;
        string? styleAttr = null;

        // Origin 1: presentation attributes.
        foreach (var a in node.Xml.Attributes)
        {
            // Prefixed attributes are read neither as presentation attributes nor as style.
            if (a.Prefix is not null)
                continue;
            if (a.Name == "style")
            {
                // Kept aside: inline declarations are applied after the sheet's normal ones.
                styleAttr = a.Value;
            }
            else if (SvgProperties.TryGet(a.Name, out var p))
            {
                (style ??= new DeclaredStyle()).Set(p, a.Value);
            }
        }

        // Origins 2/3: style sheets, normal declarations first, in stylesheet order.
        var matched = sheet.IsEmpty ? null : sheet.Match(node, diag);
        if (matched is not null)
        {
            foreach (var rule in matched)
                foreach (var d in rule.Declarations)
                    if (!d.Important)
                        (style ??= new DeclaredStyle()).Set(d.Property, d.Value);
        }

        // Origin 4: inline style="" normal declarations. Stylesheet !important outranks them.
        decls.Clear();
        if (!string.IsNullOrEmpty(styleAttr))
            CssDeclarations.Parse(styleAttr!, decls, diag, node.Offset);
        foreach (var d in decls)
            if (!d.Important)
                (style ??= new DeclaredStyle()).Set(d.Property, d.Value);

        // Origins 5-8: every !important declaration.
        if (matched is not null)
        {
            foreach (var rule in matched)
                foreach (var d in rule.Declarations)
                    if (d.Important)
                        (style ??= new DeclaredStyle()).Set(d.Property, d.Value);
        }

        // Inline !important comes last, so it beats stylesheet !important.
        foreach (var d in decls)
            if (d.Important)
                (style ??= new DeclaredStyle()).Set(d.Property, d.Value);

        node.Style = style;
    }

    /// The namespace bound to <c>svg</c>; an <c>svg:</c>-prefixed element counts only bound
    /// to this (other prefixes for it are legal and still mean SVG).
    private const string SvgNamespace = "http://www.w3.org/2000/svg";

    private static void Register(SvgNode n, Dictionary<string, SvgNode> ids)
    {
        if (n.Id is not null && !ids.ContainsKey(n.Id))
            ids.Add(n.Id, n); // the first element with a given id wins
    }

    private static List<string>? EnterScope(XmlElement e, Dictionary<string, List<string>> scopes)
    {
        List<string>? declared = null;
        foreach (var a in e.Attributes)
        {
            if (a.Prefix != "xmlns")
                continue;
            // One stack per prefix lets a nested redeclaration shadow the outer binding and
            // restore it on exit.
            if (!scopes.TryGetValue(a.Name, out var stack))
                stack = scopes[a.Name] = new List<string>();
            // declared records every push, so ExitScope pops exactly what this element pushed,
            // even a prefix declared twice.
            stack.Add(a.Value);
            (declared ??= new List<string>()).Add(a.Name);
        }

        return declared;
    }

    private static void ExitScope(List<string>? declared, Dictionary<string, List<string>> scopes)
    {
        if (declared is null)
            return;
        for (int i = 0; i < declared.Count; ++i)
        {
            var stack = scopes[declared[i]];
            stack.RemoveAt(stack.Count - 1);
        }
    }

    private static bool IsSvgElement(XmlElement e, Dictionary<string, List<string>> scopes)
    {
        // An unprefixed element counts as SVG whatever the default namespace is; only prefixed
        // ones are checked.
        if (e.Prefix is null)
            return true;
        return scopes.TryGetValue(e.Prefix, out var stack)
            && stack.Count > 0
            && stack[stack.Count - 1] == SvgNamespace;
    }

    private sealed class Frame
    {
        public readonly XmlElement Xml;
        public readonly SvgNode Node;
        public readonly List<string>? Declared;
        /// <summary>
        /// Index of the next child of Xml to visit.
        /// </summary>
        public int Next;

        public Frame(XmlElement xml, SvgNode node, List<string>? declared)
        {
            Xml = xml;
            Node = node;
            Declared = declared;
        }
    }
}
