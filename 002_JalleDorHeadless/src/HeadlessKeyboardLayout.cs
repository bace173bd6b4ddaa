/*
 * Turns a physical key and its modifiers into a logical key name and optional text, using fixed
 * tables that do not depend on the host keyboard. Each layout maps a PhysicalKey to a tuple of
 * normal, shifted and AltGr strings. Translate looks the key up in that tuple table. For keys
 * missing from it, Translate falls back to the platform key-value mapping. It then drops text for
 * Control, Alt or Meta chords. The US and German tables both start from the shared letter table
 * and then overwrite or add entries. Each is built once as a static instance.
 */
using System.Collections.Generic;
using JalleDor.Platform;

namespace JalleDor.Headless;

/// <summary>
/// A deterministic logical-key and text map over <see cref="PhysicalKey"/>,
/// so event-routing tests stay independent of the host keyboard layout. Physical letter,
/// digit, and OEM codes are layout independent; text production uses an explicit layout name.
/// <para>
/// Ctrl/Alt/Meta chords never produce text.
/// </para>
/// </summary>
public sealed class HeadlessKeyboardLayout
{
    /// <summary>
    /// A null Shifted falls back to Normal, and a null AltGr falls back to the shift-or-normal
    /// choice.
    /// </summary>
    private readonly Dictionary<PhysicalKey, (string Normal, string? Shifted, string? AltGr)> _keys;

    /// <summary>
    /// Private, so the two static layouts built by the factories below are the only instances.
    /// </summary>
    private HeadlessKeyboardLayout(string name, Dictionary<PhysicalKey, (string Normal, string? Shifted, string? AltGr)> keys)
    {
        Name = name;
        _keys = keys;
    }

    /// <summary>Gets the layout name.</summary>
    public string Name { get; }

    /// <inheritdoc />
    public override string ToString() => Name;

    /// <summary>The US layout.</summary>
    public static HeadlessKeyboardLayout UnitedStates { get; } = CreateUs();

    /// <summary>The German layout.</summary>
    public static HeadlessKeyboardLayout German { get; } = CreateGerman();

    /// <summary>Maps (host key, modifiers) to logical key + text, per this layout.</summary>
    public void Translate(PhysicalKey key, KeyModifiers modifiers, out string logicalKey, out string? text)
    {
        text = null;
        bool shift = (modifiers & KeyModifiers.Shift) != 0;
        bool altGr = (modifiers & KeyModifiers.AltGraph) != 0;
        // Keys outside the table, such as arrows, function keys and the numpad, take the
        // platform's logical key. They produce no text unless handled just below.
        if (!_keys.TryGetValue(key, out var entry))
        {
            logicalKey = KeyValues.FromPhysicalKey(key, modifiers);
            // Keys in the enum range Numpad0 to NumpadDecimal, other than NumLock, reuse their
            // logical key as text.
            if (key is >= PhysicalKey.Numpad0 and <= PhysicalKey.NumpadDecimal && key != PhysicalKey.NumLock)
            {
                text = logicalKey; // numpad digits produce text with NumLock on; documented simplification
            }
            if (key == PhysicalKey.Space)
            {
                text = " ";
            }
        }
        else
        {
            // AltGr wins only when the entry defines one. For example, German Digit7 with AltGr
            // gives "{", while Digit1 with AltGr has no AltGr string, so it gives "1".
            string raw = altGr && entry.AltGr is not null ? entry.AltGr : (shift ? (entry.Shifted ?? entry.Normal) : entry.Normal);
            logicalKey = raw ?? "Unidentified";
            // A "Dead" entry still reports "Dead" as the logical key but produces no text. For
            // example, German Equal yields no text whether shifted or not.
            if (raw is not null and not "Dead")
            {
                text = raw;
            }
        }

        // This runs after both branches, so even table keys and Space lose their text when
        // Control, Alt or Meta is held.
        if ((modifiers & (KeyModifiers.Control | KeyModifiers.Alt | KeyModifiers.Meta)) != 0)
        {
            text = null;
        }
    }

    private static Dictionary<PhysicalKey, (string Normal, string? Shifted, string? AltGr)> Letters()
    {
        var d = new Dictionary<PhysicalKey, (string Normal, string? Shifted, string? AltGr)>();
        for (PhysicalKey k = PhysicalKey.KeyA; k <= PhysicalKey.KeyZ; k++)
        {
            // The character is the offset from KeyA. For example, KeyC, two past KeyA, maps to "c"
            // and shifted "C".
            char c = (char)('a' + ((ushort)k - (ushort)PhysicalKey.KeyA));
            d[k] = (c.ToString(), char.ToUpperInvariant(c).ToString(), null);
        }
        return d;
    }

    private static HeadlessKeyboardLayout CreateUs()
    {
        var d = Letters();
        void P(PhysicalKey k, string n, string s) => d[k] = (n, s, null);
        for (int i = 0; i < 10; i++)
        {
            // The index picks the matching character from both strings. For example, i = 2 gives
            // "2" and shifted "@".
            d[PhysicalKey.Digit0 + (ushort)i] = ("0123456789".Substring(i, 1), ")!@#$%^&*(".Substring(i, 1), null);
        }
        P(PhysicalKey.Minus, "-", "_");
        P(PhysicalKey.Equal, "=", "+");
        P(PhysicalKey.BracketLeft, "[", "{");
        P(PhysicalKey.BracketRight, "]", "}");
        P(PhysicalKey.Backslash, "\\", "|");
        P(PhysicalKey.Semicolon, ";", ":");
        P(PhysicalKey.Quote, "'", "\"");
        P(PhysicalKey.Backquote, "`", "~");
        P(PhysicalKey.Comma, ",", "<");
        P(PhysicalKey.Period, ".", ">");
        P(PhysicalKey.Slash, "/", "?");
        return new HeadlessKeyboardLayout("en-US", d);
    }

    private static HeadlessKeyboardLayout CreateGerman()
    {
        var d = Letters();
        // These entries overwrite the shared letter table, so the same physical codes produce
        // different text than in the US layout.
        d[PhysicalKey.KeyY] = ("z", "Z", null); // German QWERTZ swaps Y/Z at these physical codes
        d[PhysicalKey.KeyZ] = ("y", "Y", null);
        d[PhysicalKey.KeyQ] = ("q", "Q", "@");
        d[PhysicalKey.KeyE] = ("e", "E", "€");
        d[PhysicalKey.KeyM] = ("m", "M", "µ");
        void P(PhysicalKey k, string n, string s, string? a = null) => d[k] = (n, s, a);
        P(PhysicalKey.Digit1, "1", "!");
        P(PhysicalKey.Digit2, "2", "\"", "²");
        P(PhysicalKey.Digit3, "3", "§", "³");
        P(PhysicalKey.Digit4, "4", "$");
        P(PhysicalKey.Digit5, "5", "%");
        P(PhysicalKey.Digit6, "6", "&");
        P(PhysicalKey.Digit7, "7", "/", "{");
        P(PhysicalKey.Digit8, "8", "(", "[");
        P(PhysicalKey.Digit9, "9", ")", "]");
        P(PhysicalKey.Digit0, "0", "=", "}");
        P(PhysicalKey.Minus, "ß", "?", "\\");
        P(PhysicalKey.Equal, "Dead", "Dead");
        P(PhysicalKey.BracketLeft, "ü", "Ü");
        P(PhysicalKey.BracketRight, "+", "*", "~");
        P(PhysicalKey.Semicolon, "ö", "Ö");
        P(PhysicalKey.Quote, "ä", "Ä");
        P(PhysicalKey.Backslash, "#", "'");
        P(PhysicalKey.Backquote, "Dead", "°");
        P(PhysicalKey.Comma, ",", ";");
        P(PhysicalKey.Period, ".", ":");
        P(PhysicalKey.Slash, "-", "_");
        P(PhysicalKey.IntlBackslash, "<", ">", "|");
        return new HeadlessKeyboardLayout("de-DE", d);
    }
}
