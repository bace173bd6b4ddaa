/*
 * Translates a Role value into its lowercase role string through one switch expression that holds
 * no state and allocates nothing, since each arm returns a string literal.
 */
namespace JalleDor.UI;

/// <summary>
/// Canonical ARIA role vocabulary. Unknown roles map to an empty string.
/// </summary>
internal static class RoleNames
{
    /// <summary>
    /// Most arms return the member name in lowercase, but Image yields "img" and Cell yields
    /// "gridcell", so the output can't be derived from the enum name. A Role member added later
    /// needs its own arm here, or it falls to the discard arm.
    /// </summary>
    public static string Get(Role role) => role switch
    {
        Role.Generic => "generic",
        Role.Button => "button",
        Role.Link => "link",
        Role.Text => "text",
        Role.Image => "img",
        Role.TextBox => "textbox",
        Role.CheckBox => "checkbox",
        Role.Radio => "radio",
        Role.Switch => "switch",
        Role.Slider => "slider",
        Role.SpinButton => "spinbutton",
        Role.ProgressBar => "progressbar",
        Role.ComboBox => "combobox",
        Role.ListBox => "listbox",
        Role.Option => "option",
        Role.List => "list",
        Role.ListItem => "listitem",
        Role.Tree => "tree",
        Role.TreeItem => "treeitem",
        Role.Grid => "grid",
        Role.Row => "row",
        Role.Cell => "gridcell",
        Role.Tab => "tab",
        Role.TabList => "tablist",
        Role.TabPanel => "tabpanel",
        Role.Menu => "menu",
        Role.MenuBar => "menubar",
        Role.MenuItem => "menuitem",
        Role.Dialog => "dialog",
        Role.AlertDialog => "alertdialog",
        Role.Alert => "alert",
        Role.Status => "status",
        Role.Tooltip => "tooltip",
        Role.Toolbar => "toolbar",
        Role.Separator => "separator",
        Role.Group => "group",
        Role.Region => "region",
        Role.Navigation => "navigation",
        Role.Heading => "heading",
        Role.Presentation => "presentation",
        _ => "",
    };
}
