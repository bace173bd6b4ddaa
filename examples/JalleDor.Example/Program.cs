using JalleDor.Headless;
using JalleDor.Imaging;
using JalleDor.Render;
using JalleDor.Text;
using JalleDor.Themes.Fluent;
using JalleDor.UI;

namespace JalleDor.Example;

/// <summary>
/// Runs the app on the headless platform; once its main window has presented a frame, writes that
/// frame to the PNG path given as the first argument (default example.png) and shuts down.
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        var pngPath = args.Length > 0 ? args[0] : "example.png";
        var platform = new HeadlessPlatform();
        var text = new DefaultTextEngine(new FontCollection { SystemFonts = SystemFonts.Default });
        return AwAppBuilder.Run<App>(platform, new SoftwareRenderBackend(), text, args, lifetime =>
            lifetime.WindowOpened += window =>
            {
                var host = window.Host!;
                host.UseFluentTheme();
                host.FrameCompleted += _ =>
                {
                    if (window != lifetime.MainWindow || host.Window is not HeadlessWindow hw) return;
                    File.WriteAllBytes(pngPath, PngCodec.Encode(hw.Framebuffer));
                    lifetime.Shutdown();
                };
            });
    }
}
