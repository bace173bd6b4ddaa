using System.Collections.Generic;
using System.Text;
using JalleDor.Platform;

namespace JalleDor.Headless;

/// <summary>
/// Holds the last built menu and lets tests invoke items by path.
/// </summary>
public sealed class HeadlessMenuBar : NativeMenuBar
{
    private NativeMenu? _menu;
    private readonly List<string> _invoked = new();

    /// <inheritdoc />
    public override NativeMenu? Menu
    {
        get => _menu;
        set
        {
            // Every assignment counts, including null or the same menu again.
            _menu = value;
            MenuSetCount++;
        }
    }

    /// <summary>Gets how many times a menu was posted.</summary>
    public int MenuSetCount { get; private set; }

    /// <summary>Gets the paths invoked so far, in order.</summary>
    public IReadOnlyList<string> InvokedPaths => _invoked;

    /// <summary>
    /// Resolves a top-level-to-leaf item path. Segments compare against
    /// <see cref="NativeMenuItem.Text"/> with mnemonic markers dropped and are trimmed, so the
    /// item text <c>&amp;File</c> and the path <c>File</c> name the same item.
    /// </summary>
    public NativeMenuItem? FindItem(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return null;
        }

        // Empty segments fail. "File//Open", a leading or trailing slash, and a segment of only
        // spaces all return null. An item whose text contains a slash cannot be reached.
        string[] segments = path.Split('/');
        NativeMenu? current = _menu;
        NativeMenuItem? item = null;
        foreach (string raw in segments)
        {
            string segment = raw.Trim();
            // current is null when the previous item has no submenu, so a path that goes past a
            // leaf returns null.
            if (segment.Length == 0 || current is null)
            {
                return null;
            }

            // When two siblings strip to the same text, the first one wins.
            item = FindChild(current, segment);
            if (item is null)
            {
                return null;
            }

            current = item.Submenu;
        }

        return item;
    }

    /// <summary>
    /// Invokes the item at <paramref name="path"/>, fires its click event, and records the path.
    /// Returns <c>false</c> when the item is absent, disabled, or a separator.
    /// </summary>
    public bool InvokeItem(string path)
    {
        NativeMenuItem? item = FindItem(path);
        if (item is null || item.IsSeparator || !item.IsEnabled)
        {
            return false;
        }

        item.RaiseClick();
        // Recorded after RaiseClick, so a throwing handler leaves the path unrecorded. The path is
        // stored untrimmed, as given.
        _invoked.Add(path);
        return true;
    }

    /// <summary>Clears recorded invocations.</summary>
    public void ClearInvocations() => _invoked.Clear();

    private static NativeMenuItem? FindChild(NativeMenu menu, string text)
    {
        foreach (NativeMenuItem item in menu.Items)
        {
            if (item is null || item.IsSeparator)
            {
                continue;
            }

            // The comparison is ordinal and so case-sensitive: "file" does not match "&File". Only
            // the path segment is trimmed, not the item text.
            if (global::System.StringComparer.Ordinal.Equals(StripMnemonic(item.Text), text))
            {
                return item;
            }
        }

        return null;
    }

    internal static string StripMnemonic(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        StringBuilder sb = new(text.Length);
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            // "&&" stands for a literal ampersand. "Save && Exit" becomes "Save & Exit", "&File"
            // becomes "File", and a trailing lone "&" is dropped.
            if (c == '&' && i + 1 < text.Length && text[i + 1] == '&')
            {
                sb.Append('&');
                i++;
                continue;
            }
            if (c == '&')
            {
                continue;
            }

            sb.Append(c);
        }

        return sb.ToString();
    }
}
