using System;
using System.Collections.Generic;

namespace JalleDor.Svg.Values;

/// <summary>Decodes data: URIs (RFC 2397).</summary>
internal static class SvgDataUri
{
  /// <summary>True if the reference is a data: URI.</summary>
  public static bool IsDataUri(string href)
  {
    // Leading whitespace is skipped before the scheme is matched, and the match ignores case, so "
    // DATA:" also counts as a data URI.
    return href.Length >= 5 &&
           string.Compare(href, LeadingWhitespace(href), "data:", 0, 5, StringComparison.OrdinalIgnoreCase) == 0;
  }

  private static int LeadingWhitespace(string s)
  {
    int i = 0;
    while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
    return i;
  }

  /// <summary>Decodes <paramref name="href"/> and returns its media type and bytes; false when the
  /// URI is malformed (rendering ignores such an element).</summary>
  public static bool TryDecode(string href, out string mediaType, out byte[] data)
  {
    mediaType = "";
    data = Array.Empty<byte>();

    // Expects a string that IsDataUri accepted: i is then the first character after "data:".
    int i = LeadingWhitespace(href) + "data:".Length;
    // Only the first comma ends the meta data; later commas belong to the payload.
    int comma = href.IndexOf(',', i);
    if (comma < 0) return false;

    // The meta data: media type followed by ';'-separated parameters, the last a bare "base64".
    string meta = href.Substring(i, comma - i);
    bool base64 = false;
    string[] tokens = meta.Split(';');
    for (int k = 0; k < tokens.Length; k++)
    {
      string t = tokens[k].Trim();
      // The first token is the media type, lowercased; "data:,x" gives an empty media type.
      if (k == 0)
        mediaType = t.ToLowerInvariant();
      else if (t.Equals("base64", StringComparison.OrdinalIgnoreCase))
        base64 = true;
      // Other parameters (charset=...) are accepted and ignored.
    }

    return base64 ? TryBase64(href, comma + 1, out data) : TryPercent(href, comma + 1, out data);
  }

  private static bool TryBase64(string s, int start, out byte[] data)
  {
    data = Array.Empty<byte>();
    // Capacity guess of 3 bytes per 4 payload characters, e.g. 8 characters reserve 6 bytes.
    var output = new List<byte>(Math.Max(0, (s.Length - start) * 3 / 4));
    int accumulator = 0, bits = 0, pad = 0;

    for (int i = start; i < s.Length; i++)
    {
      char c = s[i];
      int value;
      if (c is >= 'A' and <= 'Z') value = c - 'A';
      else if (c is >= 'a' and <= 'z') value = c - 'a' + 26;
      else if (c is >= '0' and <= '9') value = c - '0' + 52;
      else if (c is '+' or '-') value = 62;
      else if (c is '/' or '_') value = 63;    // both alphabets
      else if (c is '=') { pad++; continue; }
      else if (char.IsWhiteSpace(c)) continue;
      else if (c is '%' && i + 2 < s.Length && s[i + 1] == '2' && s[i + 2] == '0') { i += 2; continue; } // an encoded space in the payload
      else return false;

      // Any alphabet character after an '=' fails the whole URI.
      if (pad > 0) return false;   // data after padding is malformed

      // Six bits arrive per character, and a byte is emitted once 8 are held. "TQ==": T=19, Q=16
      // gives 1232 in 12 bits, which emits 1232>>4 = 77 and keeps 1232&15 = 0. Fewer than 8
      // leftover bits are dropped.
      accumulator = (accumulator << 6) | value;
      bits += 6;
      if (bits >= 8)
      {
        bits -= 8;
        output.Add((byte)(accumulator >> bits));
        accumulator &= (1 << bits) - 1;
      }
    }

    data = output.ToArray();
    // An empty payload fails, so "data:;base64," is rejected.
    return data.Length > 0;
  }

  private static bool TryPercent(string s, int start, out byte[] data)
  {
    var output = new List<byte>(s.Length - start);
    for (int i = start; i < s.Length; i++)
    {
      char c = s[i];
      // Only a '%' followed by two hex digits is an escape; otherwise the '%' is kept as a literal
      // byte.
      if (c == '%' && i + 2 < s.Length && Hex(s[i + 1]) >= 0 && Hex(s[i + 2]) >= 0)
      {
        output.Add((byte)(Hex(s[i + 1]) * 16 + Hex(s[i + 2])));
        i += 2;
        continue;
      }

      if (c < 128)
      {
        output.Add((byte)c);
        continue;
      }

      // A raw non-ASCII character: the sequence is already percent-decoded; keep its UTF-8 bytes.
      byte[] utf8 = System.Text.Encoding.UTF8.GetBytes(s.Substring(i, char.IsHighSurrogate(c) && i + 1 < s.Length ? 2 : 1));
      output.AddRange(utf8);
      // A surrogate pair was encoded as one unit, so its low half is skipped.
      if (utf8.Length > 0 && char.IsHighSurrogate(c)) i++;
    }

    data = output.ToArray();
    return data.Length > 0;
  }

  /// <summary>
  /// Returns -1 for anything that is not a hex digit.
  /// </summary>
  private static int Hex(char c)
  {
    if (c >= '0' && c <= '9') return c - '0';
    if (c >= 'a' && c <= 'f') return c - 'a' + 10;
    if (c >= 'A' && c <= 'F') return c - 'A' + 10;
    return -1;
  }
}
