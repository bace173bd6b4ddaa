using JalleDor.UI;
namespace JalleDor.Controls.Tests;
public class Scratch
{
    static string Dump(Element e, int d = 0)
    {
        var sb = new System.Text.StringBuilder();
        sb.Append(new string(' ', d * 2)).Append(e.Tag).Append(" .").Append(e.ClassName).Append(" part=").Append(e.GetAttribute("part")).Append(" state=").Append(e.GetAttribute("data-state")).Append(' ').Append(e.GetBoundingClientRect()).AppendLine();
        foreach (var c in e.Children) sb.Append(Dump(c, d + 1));
        return sb.ToString();
    }
    [Fact]
    public void DumpDate()
    {
        var log = new List<string>();
        using var h = new Harness(new CalendarDatePicker { Culture = System.Globalization.CultureInfo.InvariantCulture, TextChanged = t => log.Add("text " + t), SelectedDateChanged = d => log.Add("date " + d) });
        h.Pointer(h.ByPart("input"));
        log.Add("focused " + h.Host.Root.FocusManager.FocusedElement?.Tag);
        h.Type("2024-03-15");
        log.Add("value " + ((InputElement)h.ByPart("input")).Value);
        h.Key(JalleDor.Platform.PhysicalKey.Enter);
        log.Add("value " + ((InputElement)h.ByPart("input")).Value);
        File.WriteAllText("/tmp/g13dump.txt", string.Join("\n", log) + "\n" + Dump(h.Host.Root.RootElement));
    }
    [Fact]
    public void DumpPicker()
    {
        var log = new List<string>();
        using var h = new Harness(new ColorPicker { ColorChanged = c => log.Add("color " + c) });
        h.Pointer(h.ByPart("trigger"));
        var hex = (InputElement)h.Find(e => e is InputElement && e.Parent!.HasClass("aw-color-hex-input"));
        h.Frames(5);
        log.Add("before " + h.Host.Root.FocusManager.FocusedElement?.Tag+ " " + h.Host.Root.FocusManager.FocusedElement?.ClassName);
        var r = hex.GetBoundingClientRect();
        for (Element? x = h.Host.Pipeline.HitTest(new Point(r.X + r.Width / 2, r.Y + r.Height / 2)); x != null; x = x.Parent)
            log.Add("hit chain " + x.Tag + " ." + x.ClassName + " part=" + x.GetAttribute("part") + " " + x.GetBoundingClientRect());
        h.Pointer(hex);
        log.Add("focused " + h.Host.Root.FocusManager.FocusedElement?.Tag + " " + (h.Host.Root.FocusManager.FocusedElement == hex) + " value " + hex.Value);
        hex.SelectAll();
        h.Type("#f80");
        log.Add("value " + hex.Value + " label " + h.ByPart("label").TextContent);
        File.WriteAllText("/tmp/g13dump2.txt", string.Join("\n", log));
        File.WriteAllText("/tmp/g13dump.txt", Dump(h.Host.Root.RootElement));
    }
}
