/*
 * Checks that a component's sibling file with the .global.css suffix is compiled into that
 * component's generated source as its global style sheet. It reuses the in-memory file and options
 * types from GeneratorTests. The generated source must contain both the GlobalStyleSheet override
 * and the CSS declaration.
 */
extern alias generator;

using System.Collections.Immutable;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Xunit;

namespace JalleDor.Markup.Tests;

public class GlobalStyleSheetTests
{
    [Fact]
    public void A_components_jalledor_global_css_sibling_is_compiled_into_its_global_style_sheet()
    {
        var files = ImmutableArray.Create<AdditionalText>(
            new GeneratorTests.Text("/app/MainView.jalledor", "<div class=\"main\"></div>"),
            new GeneratorTests.Text("/app/MainView.jalledor.global.css", ".main { background-color: red; }"));
        var options = new GeneratorTests.Options(new() { ["build_property.RootNamespace"] = "App", ["build_property.ProjectDir"] = "/app/" });
        GeneratorDriver driver = CSharpGeneratorDriver.Create(
            new[] { new generator::JalleDor.Markup.Generator.JalleDorMarkupGenerator().AsSourceGenerator() }, files, optionsProvider: options);

        // Assert.Single also requires that the CSS file produces no generated source of its own.
        string main = Assert.Single(driver.RunGenerators(CSharpCompilation.Create("App")).GetRunResult().Results[0].GeneratedSources).SourceText.ToString();
        Assert.Contains("protected override string GlobalStyleSheet => GlobalStyleSheetSource;", main);
        Assert.Contains("background-color: red", main);
    }
}
