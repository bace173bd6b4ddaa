/*
 * Carries platform input into JalleDor as immutable records: RawPointerEvent holds one pointer or
 * wheel sample and RawKeyEvent one key event, each filled once by its constructor. PhysicalKeys
 * classifies physical key codes by location and modifier status. KeyValues turns key codes into
 * DOM-style logical key strings and tests whether a logical key counts as a character. Several
 * helpers compare enum values by range, so they depend on the declaration order of PhysicalKey.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace JalleDor.Platform;

/// <summary>Pointer and wheel state reported by a platform implementation. Wheel deltas are sanitized on construction.</summary>
[SuppressMessage("Reliability", "CA1815:Override equals and operator equals on value types",
    Justification = "Pointer IDs intentionally preserve synthetic IDs beyond uint and native input event identity.")]
public readonly struct RawPointerEvent
{
    /// <summary>
    /// Shorthand constructor: the wheel mode follows preciseWheel (Pixel when true, Line
    /// otherwise), both scroll phases are None, and the sample is not predicted.
    /// </summary>
    public RawPointerEvent(
        RawPointerEventType type,
        PointerType device,
        long pointerId,
        Point position,
        PointerButtons changedButton,
        PointerButtons buttons,
        KeyModifiers modifiers,
        TimeSpan timestamp,
        float pressure = 0.5f,
        float wheelDeltaX = 0f,
        float wheelDeltaY = 0f,
        bool preciseWheel = false)
        : this(type, device, pointerId, position, changedButton, buttons, modifiers, timestamp, pressure, wheelDeltaX, wheelDeltaY, preciseWheel, preciseWheel ? WheelDeltaMode.Pixel : WheelDeltaMode.Line, ScrollPhase.None, ScrollPhase.None, isPredicted: false)
    {
    }

    /// <summary>Create a full pointer sample, optionally marked as predicted.</summary>
    public RawPointerEvent(
        RawPointerEventType type,
        PointerType device,
        long pointerId,
        Point position,
        PointerButtons changedButton,
        PointerButtons buttons,
        KeyModifiers modifiers,
        TimeSpan timestamp,
        float pressure,
        float wheelDeltaX,
        float wheelDeltaY,
        bool preciseWheel,
        bool isPredicted)
        : this(type, device, pointerId, position, changedButton, buttons, modifiers, timestamp, pressure, wheelDeltaX, wheelDeltaY, preciseWheel, preciseWheel ? WheelDeltaMode.Pixel : WheelDeltaMode.Line, ScrollPhase.None, ScrollPhase.None, isPredicted)
    {
    }

    /// <summary>
    /// Every other constructor and CreateWheel funnel into this one; only through it can the wheel
    /// mode be chosen apart from preciseWheel and real scroll and momentum phases be passed.
    /// </summary>
    private RawPointerEvent(
        RawPointerEventType type,
        PointerType device,
        long pointerId,
        Point position,
        PointerButtons changedButton,
        PointerButtons buttons,
        KeyModifiers modifiers,
        TimeSpan timestamp,
        float pressure,
        float wheelDeltaX,
        float wheelDeltaY,
        bool preciseWheel,
        WheelDeltaMode mode,
        ScrollPhase phase,
        ScrollPhase momentum,
        bool isPredicted)
    {
        Type = type;
        Device = device;
        PointerId = pointerId;
        Position = position;
        ChangedButton = changedButton;
        Buttons = buttons;
        Modifiers = modifiers;
        Timestamp = timestamp;
        // Pressure is stored as given, with no range check; only the two wheel deltas pass through
        // WheelDeltas.Sanitize.
        Pressure = pressure;
        WheelDeltaX = WheelDeltas.Sanitize(wheelDeltaX);
        WheelDeltaY = WheelDeltas.Sanitize(wheelDeltaY);
        PreciseWheel = preciseWheel;
        WheelDeltaMode = mode;
        ScrollPhase = phase;
        MomentumPhase = momentum;
        IsPredicted = isPredicted;
    }

    /// <summary>
    /// Builds a wheel sample with the mode and both phases chosen by the caller, so precise and
    /// mode are independent here, unlike in the public constructors; the changed button is None,
    /// pressure is 0 and the sample is not predicted.
    /// </summary>
    public static RawPointerEvent CreateWheel(
        Point position,
        float deltaX,
        float deltaY,
        WheelDeltaMode mode,
        bool precise,
        ScrollPhase phase,
        ScrollPhase momentumPhase,
        PointerButtons buttons,
        KeyModifiers modifiers,
        TimeSpan timestamp,
        PointerType device = PointerType.Mouse,
        long pointerId = 0)
        => new(RawPointerEventType.Wheel, device, pointerId, position, PointerButtons.None, buttons, modifiers,
               timestamp, 0f, deltaX, deltaY, precise, mode, phase, momentumPhase, false);

    public RawPointerEventType Type { get; }
    public PointerType Device { get; }
    public long PointerId { get; }
    public Point Position { get; }
    public PointerButtons ChangedButton { get; }
    public PointerButtons Buttons { get; }
    public KeyModifiers Modifiers { get; }
    public TimeSpan Timestamp { get; }
    public float Pressure { get; }
    public float WheelDeltaX { get; }
    public float WheelDeltaY { get; }
    public bool PreciseWheel { get; }
    public WheelDeltaMode WheelDeltaMode { get; }
    public ScrollPhase ScrollPhase { get; }
    public ScrollPhase MomentumPhase { get; }
    public bool IsPredicted { get; }
}

/// <summary>Keyboard input reported by a platform implementation. Logical keys that are empty or longer than
/// <see cref="KeyValues.MaxLength"/> are dropped.</summary>
[SuppressMessage("Reliability", "CA1815:Override equals and operator equals on value types",
    Justification = "Key events are transient dispatch records; native code and diagnostics compare key codes, not event objects.")]
public readonly struct RawKeyEvent
{
    /// <summary>
    /// Key event without a logical key, so LogicalKey ends up null.
    /// </summary>
    public RawKeyEvent(
        RawKeyEventType type,
        PhysicalKey key,
        KeyModifiers modifiers,
        bool isRepeat,
        int nativeCode,
        TimeSpan timestamp)
        : this(type, key, modifiers, isRepeat, nativeCode, timestamp, null)
    {
    }

    public RawKeyEvent(
        RawKeyEventType type,
        PhysicalKey key,
        KeyModifiers modifiers,
        bool isRepeat,
        int nativeCode,
        TimeSpan timestamp,
        string? logicalKey)
    {
        Type = type;
        Key = key;
        Modifiers = modifiers;
        IsRepeat = isRepeat;
        NativeCode = nativeCode;
        Timestamp = timestamp;
        // A logical key is kept only if it is 1 to 32 chars long: "a" or "Enter" is kept, while ""
        // or a 33-char string becomes null, so consumers never see an empty LogicalKey.
        LogicalKey = logicalKey is { Length: > 0 and <= KeyValues.MaxLength } ? logicalKey : null;
    }

    public RawKeyEventType Type { get; }
    public PhysicalKey Key { get; }
    /// <summary>
    /// Computed from Key on every read rather than stored, so it always agrees with
    /// PhysicalKeys.GetLocation.
    /// </summary>
    public KeyLocation Location => PhysicalKeys.GetLocation(Key);
    public KeyModifiers Modifiers { get; }
    public bool IsRepeat { get; }

    /// <summary>Platform-owned scan code or logical code for logging.</summary>
    public int NativeCode { get; }
    public TimeSpan Timestamp { get; }
    public string? LogicalKey { get; }
}

public static class PhysicalKeys
{
    /// <summary>
    /// Marks F24 as the highest key code for code that works by enum range.
    /// </summary>
    public const PhysicalKey Last = PhysicalKey.F24;

    /// <summary>
    /// Left and right variants of Shift, Control, Alt and Meta map to Left and Right; any other key
    /// is Numpad if IsNumpad says so and Standard otherwise, so lock keys report Standard.
    /// </summary>
    public static KeyLocation GetLocation(PhysicalKey key) => key switch
    {
        PhysicalKey.ShiftLeft or PhysicalKey.ControlLeft or PhysicalKey.AltLeft or PhysicalKey.MetaLeft => KeyLocation.Left,
        PhysicalKey.ShiftRight or PhysicalKey.ControlRight or PhysicalKey.AltRight or PhysicalKey.MetaRight => KeyLocation.Right,
        _ when IsNumpad(key) => KeyLocation.Numpad,
        _ => KeyLocation.Standard,
    };

    /// <summary>
    /// Range test by enum order: every key declared from Numpad0 through NumpadComma counts,
    /// including any declared between them.
    /// </summary>
    public static bool IsNumpad(PhysicalKey key) => key >= PhysicalKey.Numpad0 && key <= PhysicalKey.NumpadComma;

    /// <summary>Lock and modifier keys can emit no logical character in JalleDor.</summary>
    public static bool IsModifier(PhysicalKey key) => key switch
    {
        PhysicalKey.CapsLock or PhysicalKey.ShiftLeft or PhysicalKey.ShiftRight or PhysicalKey.ControlLeft or
        PhysicalKey.ControlRight or PhysicalKey.AltLeft or PhysicalKey.AltRight or PhysicalKey.MetaLeft or
        PhysicalKey.MetaRight or PhysicalKey.NumLock or PhysicalKey.ScrollLock => true,
        _ => false,
    };
}

public static class KeyValues
{
    /// <summary>Maximum length of a logical key value.</summary>
    public const int MaxLength = 32;

    public const string Unidentified = "Unidentified";
    public const string Dead = "Dead";

    public const string Enter = "Enter";
    public const string Tab = "Tab";
    public const string Space = " ";
    public const string Backspace = "Backspace";
    public const string Delete = "Delete";
    public const string Escape = "Escape";

    public const string AltGraph = "AltGraph";

    /// <summary>
    /// Accepts a string of 1 to 32 chars with no control chars and no lone surrogate halves; it
    /// counts code points, a surrogate pair counting once, and records whether any ASCII letter or
    /// digit appears.
    /// </summary>
    public static bool IsCharacter(string? key)
    {
        if (key == null || key.Length == 0 || key.Length > MaxLength)
            return false;
        var hasPrintableBase = false;
        // Traces: "a" or a single emoji pair gives a count of 1 and returns true; "ab" or "Tab"
        // gives more than one with an ASCII letter and returns false; "¿?" has two code points but
        // no ASCII letter or digit and returns true.
        var graphemes = 0;
        for (var i = 0; i < key.Length; i++)
        {
            var ch = key[i];
            if (char.IsControl(ch))
                return false;
            // A high surrogate must be followed by a low one, and the pair is consumed together; a
            // stray low surrogate rejects the whole string.
            if (char.IsHighSurrogate(ch))
            {
                if (i + 1 >= key.Length || !char.IsLowSurrogate(key[i + 1]))
                    return false;
                i++;
            }
            else if (char.IsLowSurrogate(ch))
                return false;
            else if ((ch >= 'a' && ch <= 'z') || (ch >= 'A' && ch <= 'Z') || (ch >= '0' && ch <= '9'))
                hasPrintableBase = true;
            // Incremented once per code point, including after a consumed surrogate pair.
            graphemes++;
        }

        // A complete single-code-point character may be a combining or symbol grapheme; multi-code-point text
        // counts as a character only when it holds no ASCII letter or digit.
        return graphemes == 1 || !hasPrintableBase;
    }

    /// <summary>Returns the literal character for every character-producing physical key. Modifiers follow the standard Shift layout.
    /// Function, navigation and command keys return names.</summary>
    public static string FromPhysicalKey(PhysicalKey key, KeyModifiers modifiers = KeyModifiers.None)
    {
        // Only Shift affects the result; other modifier flags are ignored.
        var shift = (modifiers & KeyModifiers.Shift) != 0;
        // The offset from KeyA picks the letter: KeyC is 2 past KeyA, giving "c", or "C" with
        // Shift.
        if (key >= PhysicalKey.KeyA && key <= PhysicalKey.KeyZ)
            return ((char)((shift ? 'A' : 'a') + (key - PhysicalKey.KeyA))).ToString();
        if (key >= PhysicalKey.Digit0 && key <= PhysicalKey.Digit9)
        {
            var position = key - PhysicalKey.Digit0;
            // The shifted string is indexed by digit value, so Digit2 with Shift takes index 2 and
            // yields "@", and Digit0 with Shift yields ")".
            return shift ? ")!@#$%^&*(".Substring(position, 1) : ((char)('0' + position)).ToString();
        }
        // Numpad digits ignore Shift.
        if (key >= PhysicalKey.Numpad0 && key <= PhysicalKey.Numpad9)
            return ((char)('0' + (key - PhysicalKey.Numpad0))).ToString();
        // Function keys get "F" plus their ordinal in invariant culture; F1 is offset 0 and
        // becomes "F1".
        if (key >= PhysicalKey.F1 && key <= PhysicalKey.F12)
            return "F" + ((key - PhysicalKey.F1) + 1).ToString(global::System.Globalization.CultureInfo.InvariantCulture);
        // F13 to F24 form a separate enum run, so the offset starts at 13: F15 is 2 past F13 and
        // yields "F15".
        if (key >= PhysicalKey.F13 && key <= PhysicalKey.F24)
            return "F" + ((key - PhysicalKey.F13) + 13).ToString(global::System.Globalization.CultureInfo.InvariantCulture);

        // Remaining keys map one by one; shifted punctuation follows a US-style layout, left and
        // right modifier keys collapse to one name such as "Shift", and any key not listed returns
        // Unidentified.
        return key switch
        {
            PhysicalKey.Enter or PhysicalKey.NumpadEnter => Enter,
            PhysicalKey.Escape => Escape,
            PhysicalKey.Backspace => Backspace,
            PhysicalKey.Tab => Tab,
            PhysicalKey.Space => Space,
            PhysicalKey.Minus => shift ? "_" : "-",
            PhysicalKey.Equal => shift ? "+" : "=",
            PhysicalKey.BracketLeft => shift ? "{" : "[",
            PhysicalKey.BracketRight => shift ? "}" : "]",
            PhysicalKey.Backslash => shift ? "|" : "\\",
            PhysicalKey.Semicolon => shift ? ":" : ";",
            PhysicalKey.Quote => shift ? "\"" : "'",
            PhysicalKey.Backquote => shift ? "~" : "`",
            PhysicalKey.Comma => shift ? "<" : ",",
            PhysicalKey.Period => shift ? ">" : ".",
            PhysicalKey.Slash => shift ? "?" : "/",
            PhysicalKey.IntlBackslash => shift ? ">" : "<",
            PhysicalKey.NumpadAdd => "+",
            PhysicalKey.NumpadSubtract => "-",
            PhysicalKey.NumpadMultiply => "*",
            PhysicalKey.NumpadDivide => "/",
            PhysicalKey.NumpadDecimal => ".",
            PhysicalKey.NumpadEqual => "=",
            PhysicalKey.NumpadComma => ",",
            PhysicalKey.CapsLock => "CapsLock",
            PhysicalKey.NumLock => "NumLock",
            PhysicalKey.ScrollLock => "ScrollLock",
            PhysicalKey.Pause => "Pause",
            PhysicalKey.PrintScreen => "PrintScreen",
            PhysicalKey.Insert => "Insert",
            PhysicalKey.Delete => Delete,
            PhysicalKey.Home => "Home",
            PhysicalKey.End => "End",
            PhysicalKey.PageUp => "PageUp",
            PhysicalKey.PageDown => "PageDown",
            PhysicalKey.ArrowLeft => "ArrowLeft",
            PhysicalKey.ArrowRight => "ArrowRight",
            PhysicalKey.ArrowUp => "ArrowUp",
            PhysicalKey.ArrowDown => "ArrowDown",
            PhysicalKey.ShiftLeft or PhysicalKey.ShiftRight => "Shift",
            PhysicalKey.ControlLeft or PhysicalKey.ControlRight => "Control",
            PhysicalKey.AltLeft or PhysicalKey.AltRight => "Alt",
            PhysicalKey.MetaLeft or PhysicalKey.MetaRight => "Meta",
            PhysicalKey.ContextMenu => "ContextMenu",
            _ => Unidentified,
        };
    }

    /// <summary>Returns the DOM-style name for a control, function, navigation, lock, punctuation, or command key.
    /// Printable characters and key codes without a standard name, including IntlBackslash, do not invent a value.</summary>
    public static string? NamedKey(PhysicalKey key)
    {
        // Letter and digit-row keys produce characters rather than names, so they get none.
        if (key is >= PhysicalKey.KeyA and <= PhysicalKey.KeyZ or >= PhysicalKey.Digit0 and <= PhysicalKey.Digit9)
            return null;
        // The whole numpad run is excluded except NumpadEnter, which then resolves to "Enter"
        // below.
        if (key is >= PhysicalKey.Numpad0 and <= PhysicalKey.NumpadComma && key != PhysicalKey.NumpadEnter)
            return null;
        // These range tests depend on enum declaration order: every key from Minus through Slash
        // and from IntlBackslash through IntlYen returns null, even when FromPhysicalKey has a
        // string for it.
        if (key is PhysicalKey.Unknown or >= PhysicalKey.Minus and <= PhysicalKey.Slash or >= PhysicalKey.IntlBackslash and <= PhysicalKey.IntlYen)
            return null;
        // Called without modifiers, so names come out unshifted, e.g. F5 gives "F5"; a key
        // FromPhysicalKey cannot map returns Unidentified and becomes null here.
        var value = FromPhysicalKey(key);
        return value == Unidentified ? null : value;
    }
}
