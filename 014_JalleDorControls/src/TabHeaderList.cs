/*
 * Builds the tab header row for a tab control from callbacks: the caller gives the tab count, an
 * enabled test, a header lookup and a select action, and keeps any tab or panel state itself.
 * Build resolves the selected index, creates one tab button per index, and puts only the selected
 * tab in the Tab order so arrow keys move focus among the tabs. Move handles those keys: it reads
 * the text direction from `dir` attributes, asks RovingFocus for the next tab, and selects that
 * tab only after it has taken focus.
 */
using JalleDor.Controls.Primitives;
using JalleDor.Layout;
using JalleDor.UI;

namespace JalleDor.Controls;

// Build the roving tablist around supplied tab/panel composites; owns no tab/panel model.
internal static class TabHeaderList
{
    internal readonly record struct Header(string Label, object? Key, string? Id, string PanelId);

    internal static string Axis(Orientation orientation) => orientation is Orientation.Vertical ? "vertical" : "horizontal";

    internal static Div Build(int count, int requested, Orientation orientation, string? label,
        Func<int, bool> isEnabled, Func<int, Header> headerAt, Action<int> select, out int selectedIndex)
    {
        // The uint casts reject negative and too-large indexes in one comparison: -1 becomes a
        // huge unsigned value and fails the test. A disabled or out-of-range request falls back to
        // the first enabled tab.
        selectedIndex = (uint)requested < (uint)count && isEnabled(requested)
            ? requested
            : RovingFocus.Navigate(FocusIntent.First, -1, count, isEnabled, false, 0);
        Div list = new() { Role = Role.TabList, AriaLabel = label };
        list.Attributes["part"] = "tab-list";
        list.Attributes["aria-orientation"] = Axis(orientation);
        for (int i = 0; i < count; i++)
        {
            // A `for` loop variable is shared by every closure made in the loop, so the handlers
            // capture this per-iteration copy; without it, each tab would see the final loop
            // value.
            int index = i; Header header = headerAt(i); bool selected = i == selectedIndex, enabled = isEnabled(i);
            UI.Button tab = new(header.Label) { Class = "aw-button", Role = Role.Tab, Id = header.Id };
            // A missing key falls back to a key based on the tab's position, so reordering keyless
            // headers changes which tab is which.
            tab.Key = header.Key ?? Node.BoxKey(i); tab.Disabled = !enabled;
            tab.TabIndex = selected ? 0 : -1;
            tab.OnKeyDown = e => Move(e, index, count, orientation, isEnabled, select);
            // The enabled flag is read once at build time, so a click on a tab that became
            // disabled is ignored only after the next build.
            tab.OnClick = e => { if (!e.DefaultPrevented && enabled) select(index); };
            tab.Attributes["part"] = "tab"; tab.Attributes["type"] = "button"; tab.Attributes["aria-selected"] = PartProps.Bool(selected);
            tab.Attributes["aria-controls"] = header.PanelId;
            list.Children.Add(tab);
        }
        return list;
    }

    private static void Move(KeyEvent e, int index, int count, Orientation orientation, Func<int, bool> isEnabled, Action<int> select)
    {
        // Only key presses aimed at the tab itself count; events that bubble up from inside the
        // tab are ignored.
        if (e.DefaultPrevented || e.Target != e.CurrentTarget || e.CurrentTarget?.Parent is not { } list) return;
        Direction direction = Direction.Ltr;
        // The nearest ancestor with a dir attribute decides. "ltr" stops the search, and no dir at
        // all leaves the direction on Ltr.
        for (Element? ancestor = list; ancestor is not null; ancestor = ancestor.Parent)
        {
            string? dir = ancestor.GetAttribute("dir");
            if (string.Equals(dir, "rtl", StringComparison.OrdinalIgnoreCase)) { direction = Direction.Rtl; break; }
            if (string.Equals(dir, "ltr", StringComparison.OrdinalIgnoreCase)) break;
        }
        RovingFocusOptions options = new() { Orientation = orientation, Direction = direction, Loop = true };
        int target = RovingFocus.HandleKeyDown(e.Key, e.Modifiers, index, count, isEnabled, options);
        // A negative result means the key is not a navigation key, so the event is left untouched
        // for other handlers.
        if (target < 0) return;
        e.PreventDefault();
        // Selection follows focus: if focusing the target fails, or the rendered list has fewer
        // children than count, nothing is selected.
        if (target != index && target < list.Children.Count &&
            list.Children[target].Focus(new FocusOptions { Origin = FocusOrigin.Programmatic })) select(target);
    }
}
