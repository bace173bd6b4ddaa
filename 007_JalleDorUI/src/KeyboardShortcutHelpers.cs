using System.Runtime.InteropServices;
using JalleDor.Platform;
using JalleDor.Text;

namespace JalleDor.UI;

// Lines ASM-A-16, ASM-A-24：快捷键绑定的归一化（可测的确定性逻辑，
// RawKeyEvent → KeyEvent 的换算留在窗口系统层）。

/// <summary>
/// ASM-A-16：快捷键描述符的修饰键语义。
/// <para>各平台「主修饰键」不同：Windows/Linux 上是 Ctrl，在 macOS 上是 ⌘。
/// 因此快捷键来源中的 <c>Cmd+O</c>/<c>Cmd+S</c>/<c>Ctrl+W</c> 应写成
/// <see cref="KeyGesture.UsesPrimaryModifier"/> 描述符；本类负责为当前平台选择主修饰键，
/// 并在 macOS 上交换事件中的 <c>Ctrl</c> 与 <c>Meta</c>（<see cref="Normalize"/>）。</para>
/// <para>平台由 <see cref="RuntimeInformation"/> 检测；<see cref="UseMacConventions"/>
/// 的 setter 是可读写测试接缝（可测的确定性逻辑）。</para>
/// </summary>
public static class Shortcuts
{
    // ASM-A-16：-1 = 跟随平台检测；0/1 = 测试覆盖（false/true）。
    private static int s_macOverride = -1;

    /// <summary>当前是否使用 macOS 约定（主修饰键为 ⌘、<c>Ctrl</c> 与 Meta 互换）。</summary>
    public static bool UseMacConventions
    {
        // Reads the platform on every access while no override is set; only the value 1 forces
        // macOS conventions.
        get => s_macOverride < 0
            ? RuntimeInformation.IsOSPlatform(OSPlatform.OSX)
            : s_macOverride == 1;
        set => s_macOverride = value ? 1 : 0;
    }

    /// <summary>清除 <see cref="UseMacConventions"/> 的测试覆盖，恢复平台检测。</summary>
    public static void ResetPlatformConventions() => s_macOverride = -1;

    /// <summary>当前平台的主修饰键：Windows/Linux 为 Ctrl，macOS 为 ⌘。</summary>
    public static KeyModifiers PrimaryModifier
        => UseMacConventions ? KeyModifiers.Meta : KeyModifiers.Control;

    /// <summary>
    /// 是否按下了主修饰键。不检查其它修饰键：用 Shift 扩展语义的快捷键可以额外携带 Shift；
    /// 主修饰键集合的前提由 <see cref="IsPrimaryShortcut"/> 单独验证。
    /// </summary>
    public static bool HasPrimaryModifier(KeyModifiers modifiers) =>
        (modifiers & PrimaryModifier) != 0;

    /// <summary>是否是「主修饰键」的系统快捷键：忽略 Shift 后，修饰键集合等于当前平台主修饰键
    /// （不允许 Alt 或另一个 Ctrl/Meta）。</summary>
    public static bool IsPrimaryShortcut(KeyModifiers modifiers)
        => (modifiers & ~KeyModifiers.Shift) == PrimaryModifier;

    /// <summary>
    /// 字母快捷键按逻辑键字符匹配（不区分大小写），其它按键按物理键匹配。这样不同键盘布局下
    /// 产生同一字母的按键共享同一快捷键绑定。
    /// </summary>
    public static PhysicalKey ShortcutKey(PhysicalKey physical, string? logicalKey)
    {
        // Only a one-character logical key can select a letter; names such as "Enter" or longer
        // text keep the physical key.
        if (logicalKey is { Length: 1 } text)
        {
            char value = text[0];
            // Assumes A through Z are consecutive in PhysicalKey: "c" maps to A + 2, whatever
            // physical key produced it.
            if (value is >= 'a' and <= 'z') return (PhysicalKey)((int)PhysicalKey.KeyA + (value - 'a'));
            if (value is >= 'A' and <= 'Z') return (PhysicalKey)((int)PhysicalKey.KeyA + (value - 'A'));
        }
        return physical;
    }

    /// <summary>
    /// 把平台事件的修饰键归一化为当前平台的快捷键约定：macOS 上交换 Ctrl 与 Meta 位，
    /// 其余修饰键保持不变；其它平台原样返回。
    /// </summary>
    public static KeyModifiers Normalize(KeyModifiers modifiers)
    {
        if (!UseMacConventions) return modifiers;
        // 清除 Control(原始物理 Ctrl) 与 Meta(原始物理 Cmd)，再各自映射到另一个位：
        // 这样系统 Cmd+W 作为 Ctrl+W 到达应用。
        KeyModifiers result = modifiers & ~(KeyModifiers.Control | KeyModifiers.Meta);
        // Both tests read the original modifiers, not result, so Ctrl+Cmd stays Control|Meta while
        // Cmd+Shift becomes Control|Shift.
        if ((modifiers & KeyModifiers.Control) != 0) result |= KeyModifiers.Meta;
        if ((modifiers & KeyModifiers.Meta) != 0) result |= KeyModifiers.Control;
        return result;
    }
}

/// <summary>
/// 按键组合描述符。解析 <c>Mod+S</c>、<c>Ctrl+Shift+P</c>、<c>F1</c>、<c>Alt+Left</c>、
/// <c>Ctrl+[</c> 等格式。
/// <see cref="UsesPrimaryModifier"/> 标记出现了 <c>Mod</c> 前缀：它在匹配时表示当前平台
/// 的主修饰键（<c>Shortcuts.PrimaryModifier</c>）。
/// 修饰键与主键必须同时匹配（修饰键集合精确相等）：<c>Ctrl+S</c> 不匹配 <c>Ctrl+Shift+S</c>。
/// 用两份相同按键但修饰键不同的描述符即可覆盖 Open、Save As 这类快捷键。
/// </summary>
/// <remarks>
/// 本类型携带派发语义（可比较的值 + <see cref="Matches(KeyEvent)"/>），因此以值类型承载（不是字符串 typedef）。
/// <see cref="Parse"/> 是外部字符串（快捷键 JSON 绑定，ASM-A-24）的唯一实现点。
/// 未知按键名／组合 → <see cref="Parse"/> 在加载期抛出（不变量可检查，不在派发热路径）。
/// </remarks>
public readonly struct KeyGesture : IEquatable<KeyGesture>
{
    /// <summary>主物理键。</summary>
    public PhysicalKey Key { get; }
    /// <summary>修饰键集合（与主键必须同时匹配）。</summary>
    public KeyModifiers Modifiers { get; }
    /// <summary>
    /// 是否用了当前平台的主修饰键（<c>Mod</c> 前缀：Windows/Linux 为 Ctrl，macOS 为 ⌘）。
    /// 匹配时所需修饰键为 <c>Modifiers | Shortcuts.PrimaryModifier</c>。
    /// </summary>
    public bool UsesPrimaryModifier { get; }

    /// <summary>所需修饰键集合：<c>UsesPrimaryModifier</c> 时把当前平台主修饰键并入 <see cref="Modifiers"/>。</summary>
    public KeyModifiers EffectiveModifiers => UsesPrimaryModifier
        ? Modifiers | Shortcuts.PrimaryModifier
        : Modifiers;

    /// <summary>构造描述符。</summary>
    public KeyGesture(PhysicalKey key, KeyModifiers modifiers, bool usesPrimary = false)
    {
        Key = key;
        Modifiers = modifiers;
        // UsesPrimaryModifier is kept apart from Modifiers, so Equals treats Mod+S and Ctrl+S as
        // different even where both match the same event.
        UsesPrimaryModifier = usesPrimary;
    }

    /// <summary>
    /// 是否匹配一个按键事件（主键与所需修饰键都必须相等）。字母键按逻辑键字符比较，
    /// 其它按键按物理键比较。
    /// </summary>
    public bool Matches(KeyEvent e) => Shortcuts.ShortcutKey(e.PhysicalKey, e.Key) == Key
        && e.Modifiers == EffectiveModifiers;

    /// <summary>按物理键与修饰键直接匹配（不做逻辑键换算）。</summary>
    public bool Matches(PhysicalKey key, KeyModifiers modifiers)
        => key == Key && modifiers == EffectiveModifiers;

    /// <summary>解析描述符；格式非法时抛 <see cref="FormatException"/>。</summary>
    public static KeyGesture Parse(string text)
    {
        if (!TryParse(text, out KeyGesture gesture))
            throw new FormatException("无效的快捷键描述：" + text);
        return gesture;
    }

    /// <summary>
    /// 尝试解析描述符（格式 <c>[Mod+][Ctrl+][Alt+][Shift+]&lt;键&gt;</c>，大小写不敏感）：
    /// 修饰键 <c>Mod</c>、<c>Ctrl</c>/<c>Control</c>、<c>Cmd</c>/<c>Win</c>/<c>Meta</c>/<c>Command</c>/<c>Super</c>、
    /// <c>Alt</c>/<c>Opt</c>/<c>Option</c>、<c>Shift</c>；键为 ASCII 字母（<c>A</c>–<c>Z</c>）、数字（<c>0</c>–<c>9</c>）、
    /// 方向键（<c>Left</c>/<c>Right</c>/<c>Up</c>/<c>Down</c>）、功能键（<c>F1</c>–<c>F20</c>）、
    /// 常见标点（<c>[ ] , . / ; = -</c>）与 <c>Return</c>/<c>Enter</c>/<c>Esc</c>/<c>Escape</c>/<c>Backspace</c>/
    /// <c>Tab</c>/<c>Del</c>/<c>Delete</c>/<c>Space</c>/<c>Home</c>/<c>End</c>/<c>PageUp</c>/<c>PageDown</c>。
    /// 未知按键名、缺少主键或多余的非修饰段 → 返回 <c>false</c>。
    /// </summary>
    /// <remarks>
    /// 自写小解析器：单字符、别名与标点先行处理，其余才回退到 <c>Enum.TryParse</c>
    /// 并限制在功能键范围内（ASM-A-24）。
    /// </remarks>
    public static bool TryParse(string? text, out KeyGesture gesture)
    {
        gesture = default;
        // Null, empty and whitespace-only text fail here, before splitting.
        if (string.IsNullOrWhiteSpace(text)) return false;

        // Splitting on '+' means "Ctrl++" yields empty segments, which fail below; a leading or
        // trailing '+' fails the same way.
        string[] parts = text.Split('+');
        KeyModifiers mods = KeyModifiers.None;
        bool usesPrimary = false;
        PhysicalKey key = PhysicalKey.Unknown;

        for (int i = 0; i < parts.Length; i++)
        {
            string token = parts[i].Trim();
            if (token.Length == 0) return false;
            bool isLast = i == parts.Length - 1;

            // 非最后一段：只能是修饰键；最后一段：不是修饰键名时当按键名。
            if (isLast && !IsModifierName(token))
            {
                if (!TryParseKey(token, out key)) return false;
                break;
            }

            // Lower-invariant matching makes "CTRL" and "ctrl" equal; repeating a modifier, as in
            // Ctrl+Ctrl+S, just sets the same bit again.
            switch (token.ToLowerInvariant())
            {
                // Mod sets no bit here; EffectiveModifiers adds Control or Meta at match time, so
                // the binding follows later changes to UseMacConventions.
                case "mod": usesPrimary = true; break;
                case "ctrl":
                case "control": mods |= KeyModifiers.Control; break;
                case "cmd":
                case "win":
                case "meta":
                case "command":
                case "super": mods |= KeyModifiers.Meta; break;
                case "alt":
                case "opt":
                case "option": mods |= KeyModifiers.Alt; break;
                case "shift": mods |= KeyModifiers.Shift; break;
                default: return false; // 未知修饰名
            }

            // 最后一段是修饰键名（缺少主键，如 Ctrl+Shift）→ 失败。
            if (isLast) return false;
        }

        if (key == PhysicalKey.Unknown) return false;
        gesture = new KeyGesture(key, mods, usesPrimary);
        return true;
    }

    /// <summary>
    /// Keep in step with the switch in TryParse; this decides whether a last segment counts as a
    /// modifier, which fails the gesture, or as a key name.
    /// </summary>
    private static bool IsModifierName(string token) => token.ToLowerInvariant() switch
    {
        "mod" or "cmd" or "win" or "alt" or "opt" or "ctrl" or "control" or "meta" or "command"
            or "super" or "shift" or "option" => true,
        _ => false,
    };

    private static bool TryParseKey(string token, out PhysicalKey key)
    {
        key = PhysicalKey.Unknown;
        // 单字符：字母 A-Z / 数字 0-9 / 标点表
        if (token.Length == 1)
        {
            // Upper-casing first makes "s" and "S" the same key; digits and punctuation are
            // unaffected.
            char c = char.ToUpperInvariant(token[0]);
            if (c is >= 'A' and <= 'Z') { key = (PhysicalKey)((ushort)PhysicalKey.KeyA + (c - 'A')); return true; }
            // Assumes Digit0 through Digit9 are consecutive: '7' maps to Digit0 + 7.
            if (c is >= '0' and <= '9') { key = (PhysicalKey)((ushort)PhysicalKey.Digit0 + (c - '0')); return true; }
            switch (c)
            {
                case '-': key = PhysicalKey.Minus; return true;
                case '=': key = PhysicalKey.Equal; return true;
                case ',': key = PhysicalKey.Comma; return true;
                case '.': key = PhysicalKey.Period; return true;
                case '/': key = PhysicalKey.Slash; return true;
                case ';': key = PhysicalKey.Semicolon; return true;
                case '[': key = PhysicalKey.BracketLeft; return true;
                case ']': key = PhysicalKey.BracketRight; return true;
            }
            // Any other single character, such as a backslash or a quote, is rejected.
            return false;
        }

        // 常见别名：Esc/Del 缩写、方向键短名与 Return。
        switch (token.ToLowerInvariant())
        {
            case "esc": key = PhysicalKey.Escape; return true;
            case "del": key = PhysicalKey.Delete; return true;
            case "left": key = PhysicalKey.ArrowLeft; return true;
            case "right": key = PhysicalKey.ArrowRight; return true;
            case "up": key = PhysicalKey.ArrowUp; return true;
            case "down": key = PhysicalKey.ArrowDown; return true;
            case "return": key = PhysicalKey.Enter; return true;
        }
        // 其余按 PhysicalKey 枚举名解析（Enter/Backspace/Tab/F1..F20/Home/End/PageUp/
        // PageDown/Insert/Space/Escape/Delete）。超出该范围的枚举名 → 失败。
        if (char.IsDigit(token[0])) return false;
        // Enum.TryParse also accepts numeric strings, hence the digit check before it; the range
        // check then admits only values from 1 through F20, so other enum names fail.
        return Enum.TryParse<PhysicalKey>(token, ignoreCase: true, out key)
            && ((ushort)key > 0) && ((ushort)key <= (ushort)PhysicalKey.F20);
    }

    // ---- IEquatable / 相等性 ----

    /// <inheritdoc />
    public bool Equals(KeyGesture other)
        => Key == other.Key && Modifiers == other.Modifiers && UsesPrimaryModifier == other.UsesPrimaryModifier;

    /// <inheritdoc />
    public override bool Equals(object? obj) => obj is KeyGesture other && Equals(other);

    /// <inheritdoc />
    public override int GetHashCode()
        => HashCodeCompat.Combine((int)Key, (int)Modifiers, UsesPrimaryModifier ? 1 : 0);

    /// <inheritdoc />
    public override string ToString()
    {
        // Fixed order Mod, Ctrl, Meta, Alt, Shift, then the enum name: KeyGesture(S, Shift, true)
        // prints "Mod+Shift+S".
        string s = "";
        if (UsesPrimaryModifier) s += "Mod+";
        if ((Modifiers & KeyModifiers.Control) != 0) s += "Ctrl+";
        if ((Modifiers & KeyModifiers.Meta) != 0) s += "Meta+";
        if ((Modifiers & KeyModifiers.Alt) != 0) s += "Alt+";
        if ((Modifiers & KeyModifiers.Shift) != 0) s += "Shift+";
        return s + Key.ToString();
    }
}
