/*
 * Converts between markup text and the plain text it stands for. Decode turns named references,
 * decimal or hex numeric references and, when asked, @@ back into characters, relying on
 * TryDecodeEntity for each '&' and copying anything rejected as it stands. EncodeText escapes only
 * '<', '&' and '@', and Decode with atAt true turns its output back into the input.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace JalleDor.Markup.Compiler.Parsing
{
    // 标记文本里的字符实体引用(&amp; &#x41; 等)与 @@ 转义的解码和编码。
    static class Entities
    {
        /// <summary>
        /// Lookup is ordinal and case-sensitive, so &amp;AMP; is not recognized and stays as
        /// written.
        /// </summary>
        private static readonly Dictionary<string, string> Named = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["amp"] = "&", ["lt"] = "<", ["gt"] = ">", ["quot"] = "\"", ["apos"] = "'",
            ["nbsp"] = "\u00A0", ["ensp"] = "\u2002", ["emsp"] = "\u2003", ["thinsp"] = "\u2009",
            ["zwnj"] = "\u200C", ["zwj"] = "\u200D", ["shy"] = "\u00AD",
            ["copy"] = "©", ["reg"] = "®", ["trade"] = "™", ["hellip"] = "…",
            ["mdash"] = "—", ["ndash"] = "–", ["lsquo"] = "‘", ["rsquo"] = "’",
            ["ldquo"] = "“", ["rdquo"] = "”", ["laquo"] = "«", ["raquo"] = "»",
            ["bull"] = "•", ["middot"] = "·", ["times"] = "×", ["divide"] = "÷",
            ["deg"] = "°", ["plusmn"] = "±", ["para"] = "¶", ["sect"] = "§",
            ["euro"] = "€", ["yen"] = "¥", ["pound"] = "£", ["cent"] = "¢",
            ["larr"] = "←", ["rarr"] = "→", ["uarr"] = "↑", ["darr"] = "↓", ["check"] = "✓",
        };

        /// <summary>解码实体引用;atAt 时把 @@ 还原为 @。认不出的实体原样保留。</summary>
        public static string Decode(string raw, bool atAt = true)
        {
            // Returns the input string itself when nothing could be decoded, without building a
            // new one.
            if (raw.IndexOf('&') < 0 && (!atAt || raw.IndexOf("@@", StringComparison.Ordinal) < 0))
                return raw;
            var sb = new StringBuilder(raw.Length);
            for (int i = 0; i < raw.Length; i++)
            {
                char c = raw[i];
                // Pairs are taken left to right, so @@@ becomes @@: the first two collapse to one
                // @ and the third is copied alone.
                if (atAt && c == '@' && i + 1 < raw.Length && raw[i + 1] == '@') { sb.Append('@'); i++; continue; }
                if (c == '&' && TryDecodeEntity(raw, i, out string value, out int len))
                {
                    sb.Append(value);
                    // len covers the whole reference, including '&' and ';', and the loop's own
                    // i++ supplies the last step.
                    i += len - 1;
                    continue;
                }
                sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// 尝试解码 pos 处以 &amp; 开始、以 ; 结束的实体引用(命名实体或 &amp;#十进制; / &amp;#x十六进制;)。
        /// 成功时返回解码后的文本与整个引用的长度。
        /// </summary>
        public static bool TryDecodeEntity(string s, int pos, out string value, out int length)
        {
            value = null;
            length = 0;
            int semi = -1;
            // Only letters, digits and '#' may come before the ';', which must lie within 33
            // characters of the '&', leaving a body of at most 32; anything else, or no ';' in
            // range, leaves the '&' literal.
            for (int i = pos + 1; i < s.Length && i <= pos + 33; i++)
            {
                if (s[i] == ';') { semi = i; break; }
                if (!char.IsLetterOrDigit(s[i]) && s[i] != '#') return false;
            }
            if (semi < 0 || semi == pos + 1) return false;
            string body = s.Substring(pos + 1, semi - pos - 1);
            if (body[0] == '#')
            {
                bool hex = body.Length > 1 && (body[1] == 'x' || body[1] == 'X');
                string digits = body.Substring(hex ? 2 : 1);
                // At most eight digits are read, and the value is checked against 0x10FFFF after
                // each digit, so it never grows large enough to overflow int.
                if (digits.Length == 0 || digits.Length > 8) return false;
                int code = 0;
                foreach (char c in digits)
                {
                    // The scan above admits any Unicode letter or digit, so each digit is checked
                    // again here against ASCII only.
                    int v = hex ? HexValue(c) : (c >= '0' && c <= '9') ? c - '0' : -1;
                    if (v < 0) return false;
                    code = code * (hex ? 16 : 10) + v;
                    if (code > 0x10FFFF) return false;
                }
                // char.ConvertFromUtf32 rejects surrogate code points, so they and zero are
                // refused first; code points above the BMP come back as two UTF-16 units. Example:
                // &#x41; gives code 65 and a length of 6.
                if (code == 0 || (code >= 0xD800 && code <= 0xDFFF)) return false;  // 代理项区间
                value = char.ConvertFromUtf32(code);
            }
            else if (!Named.TryGetValue(body, out value))
            {
                return false;
            }
            length = semi - pos + 1;
            return true;
        }

        private static int HexValue(char c) =>
            c >= '0' && c <= '9' ? c - '0' :
            c >= 'a' && c <= 'f' ? c - 'a' + 10 :
            c >= 'A' && c <= 'F' ? c - 'A' + 10 : -1;

        /// <summary>把文本编码成可放进标记的形式:&lt; &amp; 转成实体,@ 转成 @@。</summary>
        public static string EncodeText(string value)
        {
            // Only '<', '&' and '@' are rewritten, while '>' and quotes pass through: "a<b@c"
            // becomes "a&lt;b@@c".
            var sb = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                switch (c)
                {
                    case '<': sb.Append("&lt;"); break;
                    case '&': sb.Append("&amp;"); break;
                    case '@': sb.Append("@@"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }
    }
}
