/*
 * Picks a key name in order: the platform's logical key, then short non-control input text, then a
 * name derived from the physical key and modifiers.
 */
using JalleDor.Platform;

namespace JalleDor.UI;

/// <summary>为原始按键事件确定逻辑键名。</summary>
internal static class KeyNames
{
    /// <summary>
    /// 优先使用平台提供的逻辑键；否则使用不超过两个字符、且不是控制字符的输入文本；
    /// 再否则由物理键与修饰键推导。
    /// </summary>
    public static string Get(in RawKeyEvent raw, string? text)
    {
        string? logical = raw.LogicalKey;
        if (logical != null) return logical;
        if (!string.IsNullOrEmpty(text) && text.Length <= 2 && !char.IsControl(text[0])) return text;
        return KeyValues.FromPhysicalKey(raw.Key, raw.Modifiers);
    }
}
