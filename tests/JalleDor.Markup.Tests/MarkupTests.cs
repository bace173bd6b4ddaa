/*
 * Calls the markup compiler directly, without the source generator. It checks analysis diagnostics
 * for broken or invalid markup, the C# emitted for a counter component, formatting, scoped CSS
 * rewriting and CSS minification. Analyze returns a tree that carries its diagnostics and source
 * text. Compile returns the generated code together with its class name, namespace, diagnostics
 * and source mappings.
 */
using JalleDor.Markup.Compiler;
using JalleDor.Markup.Compiler.CodeGen;
using JalleDor.Markup.Compiler.Formatting;
using JalleDor.Markup.Compiler.Styles;
using Xunit;

namespace JalleDor.Markup.Tests;

public class MarkupTests
{
    /// <summary>
    /// A button whose click handler increments a field that the button's content shows; both
    /// compile tests reuse it.
    /// </summary>
    private const string Counter = """
        <button class="btn" @onclick="Inc">@count</button>

        @code {
            int count;
            void Inc() => count++;
        }
        """;

    [Fact]
    public void Unclosed_element_is_reported_as_AW4001()
    {
        MarkupAnalysis analysis = MarkupCompiler.Analyze("<div>", "Broken.jalledor");

        MarkupDiagnostic diagnostic = Assert.Single(analysis.Tree.Diagnostics);
        Assert.Equal("AW4001", diagnostic.Code);
        Assert.True(diagnostic.IsError);
        Assert.Equal(new LinePosition(1, 2), analysis.Tree.Source.GetLinePosition(diagnostic.Span.Start));
    }

    [Fact]
    public void Counter_compiles_to_a_component_class_building_UI_nodes()
    {
        // The class name comes from the file name and the namespace from the options. The @code
        // body must be carried into the class, and the click handler is wrapped for a
        // PointerEvent.
        MarkupCompilation compilation = MarkupCompiler.Compile(Counter, "/app/Counter.jalledor", new CSharpEmitOptions { Namespace = "App" });

        Assert.Empty(compilation.Diagnostics);
        Assert.Equal("Counter", compilation.ClassName);
        Assert.Equal("App", compilation.Namespace);
        Assert.Contains("partial class Counter : global::JalleDor.UI.Component", compilation.GeneratedCode);
        Assert.Contains("new global::JalleDor.UI.Button()", compilation.GeneratedCode);
        Assert.Contains(".OnClick = global::JalleDor.UI.EventHandlers.Wrap<global::JalleDor.UI.PointerEvent>(", compilation.GeneratedCode);
        Assert.Contains("int count;", compilation.GeneratedCode);
        Assert.NotEmpty(compilation.SourceMappings);
    }

    [Fact]
    public void Component_without_a_namespace_is_emitted_as_valid_CSharp()
    {
        // As the generator passes it for a project without a root namespace.
        MarkupCompilation compilation = MarkupCompiler.Compile(Counter, "/app/Counter.jalledor", new CSharpEmitOptions { Namespace = "" });

        // Roslyn parses the emitted code, and finding no syntax diagnostics shows that an empty
        // namespace still yields valid C#.
        var tree = Microsoft.CodeAnalysis.CSharp.CSharpSyntaxTree.ParseText(compilation.GeneratedCode);
        Assert.Empty(tree.GetDiagnostics());
    }

    [Fact]
    public void Validation_reports_unknown_elements_bad_enum_values_and_unkeyed_loop_items()
    {
        MarkupAnalysis analysis = MarkupCompiler.Analyze("""
            <dvi></dvi>
            <input type="chekbox" />
            @foreach (var i in items) { <span>@i</span> }
            <svg><circle r="1" /></svg>
            """, "2Bad.jalledor");

        // Diagnostics are ordered with AW4013 first and the rest by code, so the check does not
        // depend on the order they are found. The messages suggest div for dvi and checkbox for
        // chekbox, and AW4008 for the unkeyed loop item is a warning.
        Assert.Equal(["AW4013", "AW4002", "AW4004", "AW4008"], analysis.Tree.Diagnostics.Select(d => d.Code).OrderBy(c => c == "AW4013" ? 0 : 1).ThenBy(c => c));
        Assert.Contains("<div>", analysis.Tree.Diagnostics.Single(d => d.Code == "AW4002").Message);
        Assert.Contains("\"checkbox\"", analysis.Tree.Diagnostics.Single(d => d.Code == "AW4004").Message);
        Assert.False(analysis.Tree.Diagnostics.Single(d => d.Code == "AW4008").IsError);
    }

    [Fact]
    public void Unknown_role_is_reported_with_a_suggestion()
    {
        MarkupCompilation compilation = MarkupCompiler.Compile("<div role=\"buton\"></div>", "R.jalledor");

        MarkupDiagnostic diagnostic = Assert.Single(compilation.Diagnostics);
        Assert.Equal("AW4004", diagnostic.Code);
        Assert.Contains("\"button\"", diagnostic.Message);
    }

    [Fact]
    public void Formats_scopes_and_minifies()
    {
        // TryFormat succeeds on a well-formed tree and fails on a tree with an unclosed element.
        Assert.True(MarkupFormatter.TryFormat(MarkupCompiler.Analyze("<div><span>a</span></div>").Tree, out string formatted));
        Assert.Contains("<span>a</span>", formatted);
        Assert.False(MarkupFormatter.TryFormat(MarkupCompiler.Analyze("<div>").Tree, out _));

        // The scope attribute derived from the full type name must appear as an attribute selector
        // in the rewritten rule.
        string scope = ScopedCss.ScopeAttributeFor("App.Counter");
        Assert.Contains("[" + scope + "]", ScopedCss.Rewrite(".btn { color: red; }", scope));
        Assert.Equal(".a{color:red}", CssMinifier.Minify(".a {\n  color: red;\n}\n"));
    }
}
