/*
 * Checks parts that the Fluent sheet draws for controls by mounting them, applying UseFluentTheme,
 * running two frames so styles reach layout and paint, and then measuring element boxes or
 * sampling pixels of a snapshot. Colours are checked with channel thresholds, and the failing
 * colour or rectangle is given as the assertion message.
 */
using JalleDor.Themes.Fluent;
using JalleDor.UI;

namespace JalleDor.Controls.Tests;

/// <summary>The parts of controls that the Fluent sheet draws for them.</summary>
public class FluentThemePartsTests
{
    [Fact]
    public void NumericUpDownAndDatePickerInputsAreWideEnoughForTheirText()
    {
        using var h = new Harness(new Div { Children = [new NumericUpDown { Value = 100 }, new CalendarDatePicker { Watermark = "Pick a date" }] });
        h.Host.UseFluentTheme();
        h.Frames(2);
        // Every input, the numeric one and the date picker's, must be at least 64 px wide.
        Assert.All(h.All().Where(e => e.Tag == "input"), e => Assert.True(e.GetBoundingClientRect().Width >= 64, e.GetBoundingClientRect().ToString()));
    }

    [Fact]
    public void ColorViewHueTrackShowsTheHuesAndAlphaTrackFadesToTheColor()
    {
        using var h = new Harness(new ColorView { DefaultColor = Color.FromRgb(255, 0, 0) });
        h.Host.UseFluentTheme();
        h.Frames(2);
        var snapshot = h.Host.CaptureSnapshot();
        // Finds the first track element after the given slider class in tree order, then samples
        // the snapshot at that fraction of its width, halfway down.
        Color At(string slider, double fraction)
        {
            var r = h.All().SkipWhile(e => !e.HasClass(slider)).First(e => e.GetAttribute("part") == "track").GetBoundingClientRect();
            return snapshot.GetPixel((int)(r.X + r.Width * fraction), (int)(r.Y + r.Height / 2));
        }
        // Two thirds of the way along a full hue track falls at blue.
        var blue = At("aw-color-hue-slider", 0.67);
        Assert.True(blue.B > 0.8f && blue.R < 0.3f && blue.G < 0.3f, blue.ToString());
        // Because the default colour is red, the alpha track is expected to show mostly red at 80
        // percent along.
        var red = At("aw-color-alpha-slider", 0.8);
        Assert.True(red.R > 0.7f && red.B < 0.4f, red.ToString());
    }

    [Fact]
    public void PlatformHighContrastTurnsTheSystemVariantBlackAndYellow()
    {
        using var h = new Harness(new Button { IsAccent = true, Children = ["Themed"] });
        h.Host.UseFluentTheme();
        // The high-contrast setting is turned on before the frames run, so the first themed render
        // already uses it.
        h.Platform.HeadlessSettings.SetHighContrast(true);
        h.Frames(2);
        var box = h.ByClass("aw-button").GetBoundingClientRect();
        var snapshot = h.Host.CaptureSnapshot();
        var fill = snapshot.GetPixel((int)box.X + 3, (int)(box.Y + box.Height / 2));
        // Samples the page 20 px below the button, which is expected to be black.
        var page = snapshot.GetPixel((int)box.X + 3, (int)box.Bottom + 20);
        Assert.True(fill.R > 0.9f && fill.G > 0.9f && fill.B < 0.1f, fill.ToString());
        Assert.True(page.R < 0.1f && page.G < 0.1f && page.B < 0.1f, page.ToString());
    }
}
