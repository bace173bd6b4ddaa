/*
 * Drives the language server through LspClient with the preview requests. It opens a session on
 * the example's Counter markup, clicks its button with a pointer down and up, and changes the
 * environment. It then sends an edited copy of the markup. Every request uses the session id "u",
 * so all of them reach the same preview session, and the update must keep both the click state and
 * the environment.
 */
using Xunit;
using System.Text.Json;

namespace JalleDor.LanguageServer.Tests;

public class PreviewUpdateTests
{
    // The example app's Counter inside its built project (tests/<project>/bin/<config>/net10.0 is five levels below the root).
    private static readonly string Counter = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "examples", "JalleDor.Example", "Counter.jalledor"));

    [Fact]
    public async Task A_markup_update_keeps_the_clicked_count_and_the_environment()
    {
        await using var lsp = new LspClient();
        var uri = new Uri(Counter).AbsoluteUri;
        var text = File.ReadAllText(Counter);
        await lsp.RequestAsync("jalledor/preview/open", new { sessionId = "u", uri, text });
        var button = await Find(lsp, "Button");
        // Adding 10 to the reported X and Y puts the pointer inside the button's box, just past
        // its top left corner.
        double x = button.GetProperty("X").GetDouble() + 10, y = button.GetProperty("Y").GetDouble() + 10;
        await lsp.RequestAsync("jalledor/preview/command", new { sessionId = "u", cmd = "pointer", kind = "down", x, y, button = 0, buttons = 1 });
        await lsp.RequestAsync("jalledor/preview/command", new { sessionId = "u", cmd = "pointer", kind = "up", x, y, button = 0, buttons = 0 });
        await lsp.RequestAsync("jalledor/preview/command", new { sessionId = "u", cmd = "env", width = 400, height = 240, dark = true });

        // Only the button label differs in the new text, so the clicked count and the 400 × 240
        // dark environment are expected to survive the update.
        var updated = await lsp.RequestAsync("jalledor/preview/update", new { sessionId = "u", uri, text = text.Replace("Click me", "Press me") });
        Assert.Equal(400, updated.GetProperty("width").GetInt32());
        Assert.Equal("Clicked 1 times", (await Find(lsp, "TextBlock")).GetProperty("TextPreview").GetString());
        Assert.Equal("Press me", (await Find(lsp, "#text")).GetProperty("TextPreview").GetString());
    }

    /// <summary>
    /// Returns the info object that the highlight command reports for the given tag; the test reads
    /// the box and TextPreview from it.
    /// </summary>
    private static async Task<JsonElement> Find(LspClient lsp, string tag)
        => (await lsp.RequestAsync("jalledor/preview/command", new { sessionId = "u", cmd = "highlight", tag })).GetProperty("info");
}
