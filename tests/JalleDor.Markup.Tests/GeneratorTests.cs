/*
 * Runs the markup source generator through Roslyn's generator driver on markup files and build
 * properties held in memory, then checks the generated output. The Counter page's source must show
 * the folder namespace, the using from _Imports, the component base class, the hot reload hook,
 * and the nested Greeting component with its Name set. The unclosed div in Broken must produce an
 * AW4001 error. Text and Options are the in-memory additional file and options provider, which
 * GlobalStyleSheetTests also uses.
 */
extern alias generator;

using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Diagnostics;
using Microsoft.CodeAnalysis.Text;
using Xunit;

namespace JalleDor.Markup.Tests;

public class GeneratorTests
{
    [Fact]
    public void App_components_are_generated_with_folder_namespace_imports_and_Debug_hot_reload_hooks()
    {
        var files = ImmutableArray.Create<AdditionalText>(
            new Text("/app/Pages/Counter.jalledor", "<button @onclick=\"Inc\">@count</button><Greeting Name=\"World\" />\n@code { int count; void Inc() => count++; }"),
            new Text("/app/Greeting.jalledor", "<span>@Name</span>\n@code { public string Name { get; set; } = \"\"; }"),
            new Text("/app/_Imports.jalledor", "@using App.Models"),
            new Text("/app/Pages/Broken.jalledor", "<div>"));
        // The generator reads the root namespace, project directory and configuration from these
        // global build properties; Debug is the configuration this test expects the hot reload
        // hook under.
        var options = new Options(new() { ["build_property.RootNamespace"] = "App", ["build_property.ProjectDir"] = "/app/", ["build_property.Configuration"] = "Debug" });
        GeneratorDriver driver = CSharpGeneratorDriver.Create(
            new[] { new generator::JalleDor.Markup.Generator.JalleDorMarkupGenerator().AsSourceGenerator() }, files, optionsProvider: options);

        // An empty compilation is enough, because the generator works from the additional files
        // and options.
        GeneratorDriverRunResult run = driver.RunGenerators(CSharpCompilation.Create("App")).GetRunResult();

        // The hint name joins the root namespace, the folder and the file name, so
        // Pages/Counter.jalledor becomes App.Pages.Counter.jalledor.g.cs.
        string counter = Assert.Single(run.Results[0].GeneratedSources, s => s.HintName == "App.Pages.Counter.jalledor.g.cs").SourceText.ToString();
        Assert.Contains("namespace App.Pages", counter);
        Assert.Contains("using App.Models;", counter);
        Assert.Contains("partial class Counter : global::JalleDor.UI.Component", counter);
        Assert.Contains("HotReloadRegistry", counter);
        Assert.Contains(" global::App.Greeting()", counter);
        Assert.Contains("Name = \"World\";", counter);
        Assert.Contains(run.Diagnostics, d => d.Id == "AW4001" && d.Severity == DiagnosticSeverity.Error);
    }

    internal sealed class Text(string path, string text) : AdditionalText
    {
        public override string Path => path;
        public override SourceText GetText(CancellationToken cancellationToken = default) => SourceText.From(text);
    }

    internal sealed class Options(Dictionary<string, string> global) : AnalyzerConfigOptionsProvider
    {
        public override AnalyzerConfigOptions GlobalOptions { get; } = new Values(global);
        /// <summary>
        /// Per-file options are always empty; only the global options carry values.
        /// </summary>
        public override AnalyzerConfigOptions GetOptions(SyntaxTree tree) => new Values(new());
        public override AnalyzerConfigOptions GetOptions(AdditionalText textFile) => new Values(new());

        private sealed class Values(Dictionary<string, string> values) : AnalyzerConfigOptions
        {
            public override bool TryGetValue(string key, [NotNullWhen(true)] out string? value) => values.TryGetValue(key, out value);
        }
    }
}
