using JalleDor.Graphics.Text;
using JalleDor.Text;

namespace JalleDor.Text.Tests;

/// <summary>The DejaVu fonts of the machine (Debian's fonts-dejavu-core), through the system font provider.</summary>
internal static class Fonts
{
    public const string Dir = "/usr/share/fonts/truetype/dejavu";

    public static FontCollection Create() => new() { SystemFonts = SystemFonts.Default };

    public static TextEngine Engine() => new DefaultTextEngine(Create());

    public static ParagraphStyle Style(float size = 16, string family = "DejaVu Sans") =>
        new() { TextStyle = new TextStyle { FontFamilies = new[] { family }, FontSize = size } };
}
