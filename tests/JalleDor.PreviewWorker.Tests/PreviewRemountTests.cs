/*
 * Checks that a new mount in a preview worker session drops what the previous mount left. In
 * process, a component whose Build throws is replaced by a plain one, and the next frame must
 * carry no error. Out of process, the example assembly is mounted twice, and then a component
 * style patch replaces Counter's sheet. The highlighted counter must then report no top padding,
 * so the padding rule from the first copy's sheet no longer applies.
 */
using System.Diagnostics;
using System.Text.Json;
using JalleDor.UI;
using Xunit;

namespace JalleDor.PreviewWorker.Tests;

/// <summary>A new mount in a worker session starts clean of what the earlier mount left behind.</summary>
public sealed class PreviewRemountTests
{
    private sealed class Throwing : Component
    {
        protected override Node Build() => throw new InvalidOperationException("broken render");
    }

    private sealed class Plain : Component
    {
        protected override Node Build() => new Div();
    }

    [Fact]
    public void A_mount_after_a_throwing_component_renders_without_its_error()
    {
        using var session = new PreviewSession(useTestTextEngine: true);
        session.MountComponentType(typeof(Throwing));
        session.MountComponentType(typeof(Plain));
        // The second mount must clear the error the throwing Build left, and the tree's first
        // child must be the newly mounted component.
        Assert.Null(session.RenderFrame().Error);
        Assert.Equal("Plain", session.GetVisualTree().Children[0].ComponentName);
    }

    [Fact]
    public void A_rule_removed_after_a_remount_no_longer_applies()
    {
        // The worker runs as a child dotnet process that reads one JSON request per line on stdin
        // and writes one reply per line on stdout.
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "JalleDor.PreviewWorker.dll"));
        using var worker = Process.Start(psi)!;
        // Writes one request and blocks until a reply line arrives; Clone copies the root element
        // so it does not depend on the parsed document.
        JsonElement Send(string json)
        {
            worker.StandardInput.WriteLine(json);
            return JsonDocument.Parse(worker.StandardOutput.ReadLine()!).RootElement.Clone();
        }
        // Each mountBytes loads a new copy of the assembly; Counter's scoped sheet pads .counter by 16px.
        var mountBytes = JsonSerializer.Serialize(new { cmd = "mountBytes", dllBase64 = Convert.ToBase64String(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "JalleDor.Example.dll"))), componentType = "JalleDor.Example.Counter" });
        Send(mountBytes);
        Send(mountBytes);
        Send("""{"cmd":"stylePatch","key":"c","css":".counter { display: flex; flex-direction: column; }","componentTypeName":"JalleDor.Example.Counter"}""");
        var counter = Send("""{"cmd":"highlight","className":"counter"}""").GetProperty("info");
        // Closing stdin lets the worker finish, and the wait caps the shutdown at ten seconds
        // before the assertion runs.
        worker.StandardInput.Close();
        worker.WaitForExit(10_000);
        Assert.Equal(0, counter.GetProperty("PaddingTop").GetDouble());
    }
}
