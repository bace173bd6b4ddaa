using System.Buffers;
using System.Globalization;
using System.Text;

namespace JalleDor.Css.Syntax;

/// <summary>Tokenizes CSS text according to CSS Syntax §4.</summary>
public sealed class CssTokenizer
{
    private const char Eof = '\0';
    private const int NameCacheSize = 1024;

    // Stylesheets reuse a small vocabulary of names (type selectors, hashes, properties, custom properties), so Name() keeps a lossy direct-mapped cache instead of allocating a string per token. One cache per *thread* (not per tokenizer) so constructing a tokenizer allocates nothing for it; the array holds one string per slot — bounded regardless of input, and a collision just re-allocates.
    [System.ThreadStatic]
    private static string?[]? t_names;
    /// <summary>
    /// The array is created on the first construction on each thread; every tokenizer built on that
    /// thread shares the same 1024 slots.
    /// </summary>
    private readonly string?[] _names = t_names ??= new string?[NameCacheSize]; // power of two; see Name()

    private readonly CssSourceText _src;
    private readonly string _s;
    private int _pos;
    private readonly List<CssDiagnostic> _diags;
    private StringBuilder? _sb;
    private StringBuilder Sb => _sb ??= new StringBuilder();
    public CssTokenizer(string text, List<CssDiagnostic>? diagnostics = null) : this(new CssSourceText(text), diagnostics) { }
    internal CssTokenizer(CssSourceText source, List<CssDiagnostic>? diagnostics)
    {
        _src = source;
        _s = source.Text;
        _diags = diagnostics;
    }

    public static List<CssToken> Tokenize(string text, List<CssDiagnostic>? diagnostics = null)
        => new CssTokenizer(text, diagnostics).ReadAll();

    internal List<CssToken> ReadAll()
    {
        // Presizing only, one token per four chars with a floor of 16: a 400-char sheet reserves
        // 100 slots.
        var tokens = new List<CssToken>(Math.Max(16, _s.Length / 4));
        CssToken t;
        // The EndOfFile token is added before the loop exits, so the list always ends with exactly
        // one, even for empty text.
        do { t = Next(); tokens.Add(t); } while (t.Type != CssTokenType.EndOfFile);
        return tokens;
    }

    #region Core

    /// <summary>Consumes and returns the next token (§4.3.1).</summary>
    public CssToken Next()
    {
        ConsumeComments();
        int start = _pos;
        if (_pos >= _s.Length) return Make(CssTokenType.EndOfFile, start);

        char c = _s[_pos];
        switch (c)
        {
            case '\n': case '\t': case ' ':
                _pos++;
                while (_pos < _s.Length && IsWhitespace(_s[_pos])) _pos++;
                return Make(CssTokenType.Whitespace, start);

            case '"': case '\'':
                return ConsumeString(c);

            case '#':
                // The name is taken either way; only the hash type differs: "#abc" is Id, "#123"
                // is Unrestricted.
                if (IsIdentCodePoint(At(_pos + 1)) || IsValidEscape(_pos + 1))
                {
                    _pos++;
                    var type = StartsIdentSequence(_pos) ? CssHashType.Id : CssHashType.Unrestricted;
                    string name = ConsumeIdentSequence();
                    return Make(CssTokenType.Hash, start, v: name, hashType: type);
                }
                return Delim(start);

            case '(': _pos++; return Make(CssTokenType.LeftParen, start);
            case ')': _pos++; return Make(CssTokenType.RightParen, start);
            case '[': _pos++; return Make(CssTokenType.LeftBracket, start);
            case ']': _pos++; return Make(CssTokenType.RightBracket, start);
            case '{': _pos++; return Make(CssTokenType.LeftBrace, start);
            case '}': _pos++; return Make(CssTokenType.RightBrace, start);
            case ',': _pos++; return Make(CssTokenType.Comma, start);
            case ':': _pos++; return Make(CssTokenType.Colon, start);
            case ';': _pos++; return Make(CssTokenType.Semicolon, start);

            case '+':
                if (StartsNumber(_pos)) return ConsumeNumeric();
                return Delim(start);

            case '-':
                if (StartsNumber(_pos)) return ConsumeNumeric();
                // Must be tested before the ident check, because "-->" also satisfies
                // StartsIdentSequence ('-' then '-') and would otherwise become the ident "--"
                // followed by a '>' delim.
                if (At(_pos + 1) == '-' && At(_pos + 2) == '>') { _pos += 3; return Make(CssTokenType.CDC, start); }
                if (StartsIdentSequence(_pos)) return ConsumeIdentLike();
                return Delim(start);

            case '.':
                if (StartsNumber(_pos)) return ConsumeNumeric();
                return Delim(start);

            case '<':
                if (At(_pos + 1) == '!' && At(_pos + 2) == '-' && At(_pos + 3) == '-') { _pos += 4; return Make(CssTokenType.CDO, start); }
                return Delim(start);

            case '@':
                if (StartsIdentSequence(_pos + 1))
                {
                    _pos++;
                    string name = ConsumeIdentSequence();
                    return Make(CssTokenType.AtKeyword, start, v: name);
                }
                return Delim(start);

            case '\\':
                // A backslash as the last char also counts as valid here, because At returns '\0'
                // past the end; ConsumeEscape then appends U+FFFD with a warning.
                if (IsValidEscape(_pos)) return ConsumeIdentLike();
                Error(start, start + 1, "无效的转义：反斜杠后紧跟换行。");
                return Delim(start);

            default:
                if (IsDigit(c)) return ConsumeNumeric();
                if (IsIdentStart(c)) return ConsumeIdentLike();
                return Delim(start);
        }
    }

    private CssToken Make(CssTokenType type, int start, string? v = null,
        CssHashType hashType = default, CssNumberType numberType = default)
        => new(type, _src.GetRange(start, _pos)) { Value = v, HashType = hashType, NumberType = numberType };

    private CssToken Delim(int start)
    {
        _pos++;
        return new CssToken(CssTokenType.Delim, _src.GetRange(start, _pos)) { Delim = _s[start] };
    }

    private void Error(int start, int end, string message, CssDiagnosticSeverity severity = CssDiagnosticSeverity.Error)
        => _diags.Report("AW2008", severity, message, _src.GetRange(start, end));

    #endregion

    #region Code point helpers (§4.2)

    /// <summary>
    /// Past the end this returns '\0', which matches none of the char classes tested, so lookahead
    /// calls need no bounds checks.
    /// </summary>
    private char At(int i) => i < _s.Length ? _s[i] : Eof;

    private static bool IsDigit(char c) => c >= '0' && c <= '9';
    private static bool IsHexDigit(char c) => IsDigit(c) || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F');
    private static bool IsWhitespace(char c) => c == ' ' || c == '\t' || c == '\n';

    /// <summary>A non-ASCII code point (§4.2) is anything ≥ 0x0080. Everything else that prints is rejected.</summary>
    private static bool IsIdentStart(char c) => (uint)((c | 32) - 'a') <= 25u || c == '_' || c >= 0x80;
    private static bool IsIdentCodePoint(char c) => IsIdentStart(c) || IsDigit(c) || c == '-';
    private static bool IsNonPrintable(char c) => c <= 8 || c == 11 || (c >= 14 && c <= 31) || c == 127;

    /// <summary>§4.3.8: a backslash begins a valid escape only if it is not followed by a newline.</summary>
    private bool IsValidEscape(int i) => i < _s.Length && _s[i] == '\\' && At(i + 1) != '\n';

    /// <summary>§4.3.9.</summary>
    private bool StartsIdentSequence(int i)
    {
        char first = At(i);
        if (first == '-')
        {
            char second = At(i + 1);
            return IsIdentStart(second) || second == '-' || IsValidEscape(i + 1);
        }
        if (IsIdentStart(first)) return true;
        return first == '\\' && IsValidEscape(i);
    }

    /// <summary>§4.3.10.</summary>
    private bool StartsNumber(int i)
    {
        char first = At(i);
        if (first == '+' || first == '-')
        {
            char second = At(i + 1);
            return IsDigit(second) || (second == '.' && IsDigit(At(i + 2)));
        }
        if (first == '.') return IsDigit(At(i + 1));
        return IsDigit(first);
    }

    #endregion

    #region Comments

    /// <summary>§4.3.2.</summary>
    private void ConsumeComments()
    {
        // Loops so that back-to-back comments are all skipped; an unclosed comment swallows the
        // rest of the input with a warning.
        while (_pos + 1 < _s.Length && _s[_pos] == '/' && _s[_pos + 1] == '*')
        {
            int end = _s.IndexOf("*/", _pos + 2, StringComparison.Ordinal);
            if (end < 0)
            {
                Error(_pos, _s.Length, "注释在文件结尾处未闭合。", CssDiagnosticSeverity.Warning);
                _pos = _s.Length;
                return;
            }
            _pos = end + 2;
        }
    }

    #endregion

    #region Idents & escapes

    /// <summary>§4.3.11. The ASCII name code points; the vectorised scan skips over them and stops at the first other char, which is then checked for non-ASCII name code points and escapes.</summary>
    private static readonly SearchValues<char> s_asciiIdentChars = SearchValues.Create("-0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ_abcdefghijklmnopqrstuvwxyz");

    private string ConsumeIdentSequence()
    {
        int start = _pos;
        // IndexOfAnyExcept finds the first char that is not an ASCII name code point.
        int k = _s.AsSpan(_pos).IndexOfAnyExcept(s_asciiIdentChars);
        // Negative means every remaining char is an ASCII name code point.
        if (k < 0) { _pos = _s.Length; return Name(start, _pos - start); }
        _pos += k;
        while (_pos < _s.Length && IsIdentCodePoint(_s[_pos])) _pos++;
        if (!IsValidEscape(_pos)) return Name(start, _pos - start);

        // An escape appeared mid-ident: copy the prefix scanned so far into the shared builder and continue there.
        var sb = Sb;
        sb.Clear();
        sb.Append(_s, start, _pos - start);
        while (true)
        {
            if (_pos < _s.Length && IsIdentCodePoint(_s[_pos])) { sb.Append(_s[_pos++]); continue; }
            if (!IsValidEscape(_pos)) return sb.ToString();
            _pos++;                   // The backslash
            ConsumeEscape(sb);
        }
    }

    /// <summary>§4.3.11. Stylesheets use a small, stable set of names (`background`, `padding`, `--color`, …); `_names` is a fixed direct-mapped array indexed by the FNV-1a hash of the source chars, so a hit is a hash + an ordinal compare and a name's string is allocated again only after its slot was taken by another.</summary>
    private string Name(int start, int length)
    {
        // Long names skip hashing and the cache, so they cost one substring and never evict the
        // short, common names.
        if (length > 24) return _s.Substring(start, length);       // Long names bypass the cache
        uint h = 2166136261; for (int i = start; i < start + length; i++) h = (h ^ _s[i]) * 16777619u;
        // NameCacheSize is a power of two, so the mask keeps the low 10 bits of the hash and the
        // slot is always 0..1023.
        int slot = (int)h & (NameCacheSize - 1);
        string? c = _names[slot];
        // Length plus ordinal compare makes a collision a miss: two names sharing a slot evict
        // each other, and the wrong string is never returned.
        if (c != null && c.Length == length && string.CompareOrdinal(c, 0, _s, start, length) == 0) return c;
        return _names[slot] = _s.Substring(start, length);
    }

    /// <summary>§4.3.12 escape beyond the first char (the backslash is consumed by the caller).</summary>
    private void ConsumeEscape(StringBuilder sb)
    {
        if (_pos >= _s.Length) { Error(_pos - 1, _pos, "转义在文件结尾处中断，按 U+FFFD 处理。", CssDiagnosticSeverity.Warning); sb.Append('�'); return; }
        char c = _s[_pos];
        if (IsHexDigit(c))
        {
            int value = 0;
            // At most six hex digits are taken and one following whitespace is eaten: "\41 x"
            // gives "Ax"; in "\1234567" the seventh digit stays a literal '7'.
            for (int n = 0; n < 6 && _pos < _s.Length && IsHexDigit(_s[_pos]); n++) { value = value * 16 + HexValue(_s[_pos]); _pos++; }
            if (_pos < _s.Length && IsWhitespace(_s[_pos])) _pos++;
            if (value == 0 || (value >= 0xD800 && value <= 0xDFFF) || value > 0x10FFFF) sb.Append('�');
            else if (value < 0x10000) sb.Append((char)value);
            else
            {
                // A supplementary code point becomes a surrogate pair: 0x1F600 - 0x10000 = 0xF600,
                // high 0xD800 + 0x3D = 0xD83D, low 0xDC00 + 0x200 = 0xDE00.
                value -= 0x10000;
                sb.Append((char)(0xD800 + (value >> 10)));
                sb.Append((char)(0xDC00 + (value & 0x3FF)));
            }
        }
        else
        {
            sb.Append(c); _pos++;
            // A non-hex escape copies the char itself; a surrogate pair is copied whole so the
            // escape never splits it.
            if (char.IsHighSurrogate(c) && _pos < _s.Length && char.IsLowSurrogate(_s[_pos])) sb.Append(_s[_pos++]);
        }
    }

    private static int HexValue(char c) => c <= '9' ? c - '0' : (c | 32) - 'a' + 10;

    #endregion

    #region Ident-like

    /// <summary>§4.3.4.</summary>
    private CssToken ConsumeIdentLike()
    {
        int start = _pos;
        string name = ConsumeIdentSequence();
        if (At(_pos) == '(')
        {
            _pos++;
            if (CssSerializer.EqualsIgnoreAsciiCase(name, "url"))
            {
                // §4.3.4: collapse leading whitespace to at most one; a quoted argument makes this a function token, anything else is an unquoted url.
                while (IsWhitespace(At(_pos)) && IsWhitespace(At(_pos + 1))) _pos++;
                char n = At(_pos);
                // A quoted argument gives a plain "url(" function token; the string itself is read
                // by the next call.
                if (n is '"' or '\'' || (IsWhitespace(n) && (At(_pos + 1) == '"' || At(_pos + 1) == '\''))) { return new CssToken(CssTokenType.Function, _src.GetRange(start, _pos)) { Value = name }; }
                return ConsumeUrl(start);
            }
            return new CssToken(CssTokenType.Function, _src.GetRange(start, _pos)) { Value = name };
        }
        return new CssToken(CssTokenType.Ident, _src.GetRange(start, _pos)) { Value = name };
    }

    /// <summary>§4.3.6 - consumes the unquoted argument of url( and its closing paren.</summary>
    private CssToken ConsumeUrl(int start)
    {
        while (IsWhitespace(At(_pos))) _pos++;
        var sb = Sb; sb.Clear();
        while (true)
        {
            if (_pos >= _s.Length)
            { Error(start, _pos, "url() 在文件结尾处未闭合。", CssDiagnosticSeverity.Warning); return UrlToken(start, sb.ToString()); }
            char c = _s[_pos];
            if (c == ')') { _pos++; return UrlToken(start, sb.ToString()); }
            if (IsWhitespace(c))
            {
                while (IsWhitespace(At(_pos))) _pos++;
                if (_pos >= _s.Length)
                { Error(start, _pos, "url() 在文件结尾处未闭合。", CssDiagnosticSeverity.Warning); return UrlToken(start, sb.ToString()); }
                if (_s[_pos] == ')') { _pos++; return UrlToken(start, sb.ToString()); }
                // Whitespace is allowed only right before ')': "url(a b)" becomes a bad url.
                return BadUrl(start, "url() 中的地址含有未加引号的空白，请给地址加引号。");
            }
            if (c is '"' or '\'' or '(' || IsNonPrintable(c))
            { return BadUrl(start, "未加引号的 url() 中不能出现引号、左括号或不可打印字符，请给地址加引号。"); }
            if (c == '\\')
            {
                if (IsValidEscape(_pos))
                {
                    _pos++;     // The backslash
                    ConsumeEscape(sb);
                    continue;
                }
                return BadUrl(start, "url() 中的反斜杠后不能紧跟换行。");
            }
            sb.Append(c); _pos++;
        }
    }

    private CssToken UrlToken(int start, string value) => new(CssTokenType.Url, _src.GetRange(start, _pos)) { Value = value };

    private CssToken BadUrl(int start, string message)
    {
        while (_pos < _s.Length)
        {
            if (_s[_pos] == ')') { _pos++; break; }
            // Escapes are skipped in pairs so "\)" does not end the bad url; Math.Min keeps a
            // backslash in the last position from stepping past the end.
            if (IsValidEscape(_pos)) _pos += Math.Min(2, _s.Length - _pos); else _pos++;
        }
        Error(start, _pos, message, CssDiagnosticSeverity.Error);
        return Make(CssTokenType.BadUrl, start);
    }

    #endregion

    #region Strings

    /// <summary>§4.3.5.</summary>
    private CssToken ConsumeString(char quote)
    {
        int start = _pos;
        _pos++;
        int bodyStart = _pos;
        // A string without escapes or newlines is sliced straight from the source; `indexOf` is the first quote, newline or backslash, or -1.
        int indexOf = _s.AsSpan(_pos).IndexOfAny(quote, '\n', '\\');
        // Fast path: _pos has not moved yet, so Make2 takes the end explicitly; "'ab'" yields the
        // value "ab" without touching the builder.
        if (indexOf >= 0 && _s[_pos + indexOf] == quote) { var tok = Make2(CssTokenType.String, start, _pos + indexOf + 1); tok.Value = _s[bodyStart..(_pos + indexOf)]; _pos = _pos + indexOf + 1; return tok; }
        // Otherwise _pos stops at the first newline or backslash, or at the end when none was
        // found.
        _pos = indexOf >= 0 ? _pos + indexOf : _s.Length;
        var sb = Sb;
        sb.Clear(); sb.Append(_s, bodyStart, _pos - bodyStart);    // Scanned above; the body so far is one slice
        while (true)
        {
            if (_pos >= _s.Length) { Error(start, _pos, "字符串在文件结尾处未闭合。", CssDiagnosticSeverity.Warning); var eof = Make(CssTokenType.String, start); eof.Value = sb.ToString(); return eof; }
            char c = _s[_pos];
            if (c == quote) { _pos++; var tok = Make(CssTokenType.String, start); tok.Value = sb.ToString(); return tok; }
            if (c == '\n')
            { Error(start, _pos, "字符串中出现未转义的换行；需要换行时请写 \\A 或在行尾加反斜杠。"); return Make(CssTokenType.BadString, start); }
            if (c == '\\')
            {
                if (_pos + 1 >= _s.Length) { _pos++; continue; }        // EOF after backslash: nothing added on next turn
                if (_s[_pos + 1] == '\n') { _pos += 2; continue; }      // Line continuation
                _pos++;                    // The backslash
                ConsumeEscape(sb);
            }
            else { sb.Append(c); _pos++; }
        }
    }

    private CssToken Make2(CssTokenType type, int start, int end)
        => new(type, _src.GetRange(start, end));

    #endregion

    #region Numbers

    /// <summary>§4.3.3.</summary>
    private CssToken ConsumeNumeric()
    {
        int start = _pos;
        double value = ConsumeNumber(out var numberType, out bool sign);
        CssToken token;
        // "10px" is a dimension and "10%" a percentage; "10e" is a dimension with unit "e", since
        // an 'e' without digits after it is no exponent.
        if (StartsIdentSequence(_pos))
        { string unit = ConsumeIdentSequence(); token = Make(CssTokenType.Dimension, start); token.Unit = unit; }
        else if (At(_pos) == '%')
        { _pos++; token = Make(CssTokenType.Percentage, start); }
        else token = Make(CssTokenType.Number, start);

        // HasSign keeps an explicit sign, so "+0" and "0" stay distinguishable.
        token.Number = value; token.NumberType = numberType; token.HasSign = sign;
        return token;
    }

    /// <summary>§4.3.13. Consumes the numeric literal and reports the resulting type and sign. Integers of up to 15 digits are accumulated exactly without parsing a substring; fractional, exponent and longer numbers go through <see cref="ParseDouble"/>.</summary>
    private double ConsumeNumber(out CssNumberType type, out bool sign)
    {
        type = CssNumberType.Integer;
        int start = _pos;
        sign = false;

        bool negative = false;
        char first = _s[_pos];
        if (first == '+' || first == '-') { sign = true; negative = first == '-'; _pos++; }
        int digitsStart = _pos;
        while (IsDigit(At(_pos))) _pos++;
        int intCount = _pos - digitsStart;

        // The '.' must be followed by a digit, so "1." gives the number 1 and then a '.' delim.
        if (At(_pos) == '.' && IsDigit(At(_pos + 1))) { _pos += 2; while (IsDigit(At(_pos))) _pos++; type = CssNumberType.Number; }

        char t = At(_pos);
        if (t == 'e' || t == 'E')
        {
            char after = At(_pos + 1);
            if (IsDigit(after)) { _pos += 2; while (IsDigit(At(_pos))) _pos++; type = CssNumberType.Number; }
            else if (after is '+' or '-' && IsDigit(At(_pos + 2))) { _pos += 3; while (IsDigit(At(_pos))) _pos++; type = CssNumberType.Number; }
        }

        // Up to 15 digits the sum stays below 2^53 and is exact; "-0" returns negative zero here.
        // A 16-digit or longer integer goes through ParseDouble and may round.
        if (type == CssNumberType.Integer && intCount <= 15)    // 15 digits accumulate exactly (10^15 < 2^53).
        {
            long intValue = 0; for (int i = digitsStart; i < _pos; i++) intValue = intValue * 10 + (_s[i] - '0');
            double v = intValue;
            return negative ? -v : v;
        }
        return ParseDouble(start, _pos - start);
    }

    /// <summary>Parses the scanned literal with the invariant culture.</summary>
    private double ParseDouble(int start, int length)
        => double.Parse(_s.AsSpan(start, length), NumberStyles.Float, CultureInfo.InvariantCulture);

    #endregion
}
