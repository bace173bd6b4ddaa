/*
 * Checks that a string attribute on a nested-type tag, Dialog.Trigger, binds to that type's
 * ClassValue prop through the implicit conversion from string, with no diagnostic about 'x'. The
 * test writes its own per-process temp project and opens the page inside it.
 */
using Xunit;

namespace JalleDor.LanguageServer.Tests;

public class NestedComponentPropTests
{
    [Fact]
    public async Task A_string_literal_on_a_nested_component_types_prop_is_that_string()
    {
        var dir = Path.Combine(Path.GetTempPath(), "jalledor-lsp-nested-" + Environment.ProcessId);
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "App.csproj"), "<Project Sdk=\"Microsoft.NET.Sdk\"><PropertyGroup><TargetFramework>net10.0</TargetFramework></PropertyGroup></Project>");
        File.WriteAllText(Path.Combine(dir, "Ui.cs"), """
            namespace JalleDor.UI { public abstract class Node { } public abstract class Component : Node { } public struct ClassValue { public static implicit operator ClassValue(string s) => default; } }
            namespace JalleDor.Controls { public static class Dialog { public sealed class Trigger : JalleDor.UI.Component { public JalleDor.UI.ClassValue Class { get; set; } } } }
            """);
        await using var lsp = new LspClient();
        // The trailing slash makes the URI name the directory itself.
        await lsp.RequestAsync("initialize", new { rootUri = new Uri(dir + "/").AbsoluteUri });
        await lsp.OpenAsync(new Uri(Path.Combine(dir, "Page.jalledor")).AbsoluteUri, "<Dialog.Trigger Class=\"x\" />\n");

        var diagnostics = (await lsp.NextNotificationAsync("textDocument/publishDiagnostics")).GetProperty("diagnostics");
        // A message quoting 'x' would mean the literal was not accepted for Class.
        Assert.DoesNotContain(diagnostics.EnumerateArray(), d => d.GetProperty("message").GetString()!.Contains("'x'"));
    }
}
