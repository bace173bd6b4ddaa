/*
 * Parses one SVG/CSS color string into a Color. TryParse trims the text and picks a path by its
 * shape. A leading '#' goes to TryParseHex, the keyword transparent succeeds at once, and text
 * without '(' is looked up in Named. A function form is split into three or four numbers, scaled
 * into 0..1, sent through HslToRgb and Hue when it is HSL, and clamped per channel. Named is
 * filled once by BuildNamed when the class is first used.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace JalleDor.Svg.Values;

/// <summary>CSS color values as SVG uses them: hex forms, rgb()/rgba(), hsl()/hsla(), the CSS
/// named colors and <c>transparent</c>. <c>currentColor</c> and <c>none</c> are left to callers.</summary>
internal static class SvgColor
{
  /// <summary>The CSS named colors as "name:rrggbb" pairs.</summary>
  private static readonly Dictionary<string, Color> Named = BuildNamed(
      "aliceblue:f0f8ff antiquewhite:faebd7 aqua:00ffff aquamarine:7fffd4 azure:f0ffff beige:f5f5dc " +
      "bisque:ffe4c4 black:000000 blanchedalmond:ffebcd blue:0000ff blueviolet:8a2be2 brown:a52a2a " +
      "burlywood:deb887 cadetblue:5f9ea0 chartreuse:7fff00 chocolate:d2691e coral:ff7f50 " +
      "cornflowerblue:6495ed cornsilk:fff8dc crimson:dc143c cyan:00ffff darkblue:00008b " +
      "darkcyan:008b8b darkgoldenrod:b8860b darkgray:a9a9a9 darkgreen:006400 darkgrey:a9a9a9 " +
      "darkkhaki:bdb76b darkmagenta:8b008b darkolivegreen:556b2f darkorange:ff8c00 darkorchid:9932cc " +
      "darkred:8b0000 darksalmon:e9967a darkseagreen:8fbc8f darkslateblue:483d8b darkslategray:2f4f4f " +
      "darkslategrey:2f4f4f darkturquoise:00ced1 darkviolet:9400d3 deeppink:ff1493 deepskyblue:00bfff " +
      "dimgray:696969 dimgrey:696969 dodgerblue:1e90ff firebrick:b22222 floralwhite:fffaf0 " +
      "forestgreen:228b22 fuchsia:ff00ff gainsboro:dcdcdc ghostwhite:f8f8ff gold:ffd700 " +
      "goldenrod:daa520 gray:808080 green:008000 greenyellow:adff2f grey:808080 honeydew:f0fff0 " +
      "hotpink:ff69b4 indianred:cd5c5c indigo:4b0082 ivory:fffff0 khaki:f0e68c lavender:e6e6fa " +
      "lavenderblush:fff0f5 lawngreen:7cfc00 lemonchiffon:fffacd lightblue:add8e6 lightcoral:f08080 " +
      "lightcyan:e0ffff lightgoldenrodyellow:fafad2 lightgray:d3d3d3 lightgreen:90ee90 " +
      "lightgrey:d3d3d3 lightpink:ffb6c1 lightsalmon:ffa07a lightseagreen:20b2aa lightskyblue:87cefa " +
      "lightslategray:778899 lightslategrey:778899 lightsteelblue:b0c4de lightyellow:ffffe0 " +
      "lime:00ff00 limegreen:32cd32 linen:faf0e6 magenta:ff00ff maroon:800000 mediumaquamarine:66cdaa " +
      "mediumblue:0000cd mediumorchid:ba55d3 mediumpurple:9370db mediumseagreen:3cb371 " +
      "mediumslateblue:7b68ee mediumspringgreen:00fa9a mediumturquoise:48d1cc mediumvioletred:c71585 " +
      "midnightblue:191970 mintcream:f5fffa mistyrose:ffe4e1 moccasin:ffe4b5 navajowhite:ffdead " +
      "navy:000080 oldlace:fdf5e6 olive:808000 olivedrab:6b8e23 orange:ffa500 orangered:ff4500 " +
      "orchid:da70d6 palegoldenrod:eee8aa palegreen:98fb98 paleturquoise:afeeee palevioletred:db7093 " +
      "papayawhip:ffefd5 peachpuff:ffdab9 peru:cd853f pink:ffc0cb plum:dda0dd powderblue:b0e0e6 " +
      "purple:800080 rebeccapurple:663399 red:ff0000 rosybrown:bc8f8f royalblue:4169e1 " +
      "saddlebrown:8b4513 salmon:fa8072 sandybrown:f4a460 seagreen:2e8b57 seashell:fff5ee " +
      "sienna:a0522d silver:c0c0c0 skyblue:87ceeb slateblue:6a5acd slategray:708090 slategrey:708090 " +
      "snow:fffafa springgreen:00ff7f steelblue:4682b4 tan:d2b48c teal:008080 thistle:d8bfd8 " +
      "tomato:ff6347 turquoise:40e0d0 violet:ee82ee wheat:f5deb3 white:ffffff whitesmoke:f5f5f5 " +
      "yellow:ffff00 yellowgreen:9acd32");

  private static Dictionary<string, Color> BuildNamed(string table)
  {
    // OrdinalIgnoreCase lets a lookup for Red or RED find the lower-case key without TryParse
    // lower-casing the input.
    var map = new Dictionary<string, Color>(StringComparer.OrdinalIgnoreCase);
    foreach (var pair in table.Split(' ', StringSplitOptions.RemoveEmptyEntries))
    {
      // The text after the first ':' is read as hex. For example, red:ff0000 gives v = 0xFF0000,
      // so the shifts and byte casts below give r = 0xFF, g = 0x00 and b = 0x00.
      int v = int.Parse(pair.AsSpan(pair.IndexOf(':') + 1), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
      map[pair[..pair.IndexOf(':')]] = Color.FromRgb((byte)(v >> 16), (byte)(v >> 8), (byte)v);
    }
    return map;
  }

  /// <summary>ASCII case-insensitive comparison of a span with a lower-case keyword.</summary>
  public static bool EqualsIgnoreCase(ReadOnlySpan<char> s, string keyword) =>
    s.Equals(keyword.AsSpan(), StringComparison.OrdinalIgnoreCase);

  /// <summary>Parses one color value, trimmed of surrounding whitespace.</summary>
  public static bool TryParse(string text, out Color color)
  {
    // Every failing return leaves color at default, and transparent also returns true with color
    // still at default.
    color = default;
    var s = text.AsSpan().Trim();
    if (s.Length == 0) return false;
    // Only the text after '#' is passed on, so #ff8800 reaches TryParseHex as ff8800.
    if (s[0] == '#') return TryParseHex(s[1..], out color);
    if (EqualsIgnoreCase(s, "transparent")) return true;
    int open = s.IndexOf('(');
    // Text with no parenthesis is taken as a plain keyword, and any name missing from Named fails
    // here.
    if (open < 0) return Named.TryGetValue(s.ToString(), out color);
    // After trimming, a function form must end in ')', so rgb(1,2,3 with no closing parenthesis is
    // refused.
    if (s[^1] != ')') return false;
    var fn = s[..open].Trim();
    bool rgb = EqualsIgnoreCase(fn, "rgb") || EqualsIgnoreCase(fn, "rgba");
    bool hsl = EqualsIgnoreCase(fn, "hsl") || EqualsIgnoreCase(fn, "hsla");
    if (!rgb && !hsl) return false;

    // Both the legacy comma form and the space form with "/ alpha" are read.
    var args = s[(open + 1)..^1].ToString();
    // With commas, each entry is trimmed. Without commas, '/' becomes a space, so rgb(255 0 0 /
    // 50%) splits into 255, 0, 0 and 50%.
    var parts = args.Contains(',')
      ? args.Split(',', StringSplitOptions.TrimEntries)
      : args.Replace('/', ' ').Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
    if (parts.Length is not (3 or 4)) return false;
    // Alpha starts at 1, so a three-part value comes out opaque.
    Span<float> c = stackalloc float[4];
    c[3] = 1f;
    for (int i = 0; i < parts.Length; i++)
    {
      var p = parts[i];
      bool percent = p.EndsWith('%');
      // Only the hue may carry deg, which is cut off before the number is read, so 120deg becomes
      // 120.
      if (hsl && i == 0 && p.EndsWith("deg", StringComparison.OrdinalIgnoreCase)) p = p[..^3];
      if (!SvgNumber.TryParse(percent ? p[..^1] : p, out float v)) return false;
      // Alpha is v, or v/100 with a percent. RGB channels are divided by 255, and a percent is
      // first scaled by 2.55, so 50% gives 127.5/255 = 0.5. For HSL the hue stays in degrees,
      // while saturation and lightness are divided by 100 with or without %, so 50% and 50 both
      // give 0.5.
      c[i] = i == 3 ? (percent ? v / 100f : v)
        : rgb ? (percent ? v * 2.55f : v) / 255f
        : i == 0 ? v : v / 100f;
    }
    // HslToRgb overwrites c[0..2] with red, green and blue, and c[3] keeps the alpha.
    if (hsl) HslToRgb(c[0], c[1], c[2], c);
    // Clamping turns out-of-range input such as rgb(300,0,0) into 1 instead of failing.
    color = new Color(Clamp(c[0]), Clamp(c[1]), Clamp(c[2]), Clamp(c[3]));
    return true;
  }

  private static float Clamp(float v) => v < 0f ? 0f : (v > 1f ? 1f : v);

  /// <summary>#rgb, #rgba, #rrggbb and #rrggbbaa.</summary>
  private static bool TryParseHex(ReadOnlySpan<char> hex, out Color color)
  {
    color = default;
    // Each short-form digit doubles, so #f80 is #ff8800.
    string full = hex.Length is 3 or 4 ? string.Concat(hex.ToString().Select(ch => new string(ch, 2))) : hex.ToString();
    // HexNumber rejects any non-hex digit, so #ggg fails even though its length is right.
    if (full.Length is not (6 or 8)
        || !uint.TryParse(full, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint v))
      return false;
    // Six digits get an opaque alpha byte: 0xff8800 becomes 0xff8800ff, so both lengths unpack the
    // same way below.
    if (full.Length == 6) v = (v << 8) | 0xFF;
    color = Color.FromRgba((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
    return true;
  }

  /// <summary>Hue in degrees, saturation and lightness 0..1; writes r, g, b into c[0..3].</summary>
  private static void HslToRgb(float h, float s, float l, Span<float> c)
  {
    s = Clamp(s); l = Clamp(l);
    // Wraps any hue, negative ones too, into 0..1 of a turn. For example, -30 gives -30 + 360 =
    // 330, and 330 / 360 ≈ 0.917.
    h = ((h % 360f) + 360f) % 360f / 360f;
    // q and p are the upper and lower channel levels for this lightness and saturation. For hsl(0,
    // 100%, 50%), q = 0.5 * 2 = 1 and p = 0, which Hue turns into red 1, green 0 and blue ≈ 0.
    float q = l < 0.5f ? l * (1f + s) : l + s - l * s;
    float p = 2f * l - q;
    // Red, green and blue sample the same curve at hue offsets of +1/3, 0 and -1/3 of a turn.
    c[0] = Hue(p, q, h + 1f / 3f);
    c[1] = Hue(p, q, h);
    c[2] = Hue(p, q, h - 1f / 3f);
  }

  private static float Hue(float p, float q, float t)
  {
    // h lies in 0..1, so t starts within -1/3..4/3, and a single wrap by 1 brings it into 0..1.
    if (t < 0f) t += 1f;
    if (t > 1f) t -= 1f;
    // The curve rises from p to q over the first sixth, holds q up to one half, falls back to p by
    // two thirds and stays at p after that.
    if (t < 1f / 6f) return p + (q - p) * 6f * t;
    if (t < 0.5f) return q;
    if (t < 2f / 3f) return p + (q - p) * (2f / 3f - t) * 6f;
    return p;
  }
}
