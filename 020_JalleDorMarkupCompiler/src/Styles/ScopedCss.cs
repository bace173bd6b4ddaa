/*
 * Adds a scope attribute selector to the selectors of style rules in a stylesheet and copies all
 * other text through. Rewriter walks the source once with _pos and a stack of block kinds, reading
 * each statement as an at-rule, a rule with a selector prelude, or a declaration. Selector lists
 * are split at top-level commas, and each complex selector gets the attribute after its last
 * compound. Output is built lazily: the span from _copied to each insertion point is appended,
 * then the attribute, and Run appends the remainder at the end. Text is only ever added, except
 * that ::deep and at most one whitespace after it are dropped.
 */
using System;
using System.Globalization;
using System.Text;

namespace JalleDor.Markup.Compiler.Styles
{
    // 单文件样式的实现作用域。
    //
    // 编译器只做"语法层"的一步:把 css 块里的选择器重写成带作用域属性的形式(Rewrite)。
    // 作用域属性名由 ScopeAttributeFor 按组件全名算出;给元素打上该属性由运行时负责。
    //
    // 这不是完整的 CSS 解析器,只做选择器列表的重写:
    //   - 顶层规则序列:at 规则(@media / @supports / @layer 等)进入其块、继续处理内部的规则;
    //     @keyframes 一类 at 规则整块原样保留(选择器 from/to/百分比不能加属性)。
    //   - 规则体内:自定义属性声明原样消费,形如嵌套规则的语句同样重写其选择器。
    //   - 选择器列表在顶层逗号处切开,逐段在"最后一个复合单元之后"、伪元素之前插入作用域属性。
    //
    // `::deep` 逃生舱:`.a ::deep .b` 重写为 `.a[aw-xxxxxxxx] .b`——作用域属性插在 ::deep 之前,
    // ::deep 本身删掉,其后的部分不打属性。
    //
    // 重写永远不抛异常:任何看不懂的片段原样保留。
    public static class ScopedCss
    {
        // 规则序列当前位于哪种块里(嵌套的 at 规则会改变"语句从哪开始""; } 何意")。
        private enum Block : byte { Rules, Declarations }

        // 按组件全名算出作用域属性名 aw-xxxxxxxx。
        public static string ScopeAttributeFor(string componentFullName)
        {
            // FNV-1a 32 位,全程整数运算。
            uint hash = 2166136261;
            // Each UTF-16 char is mixed in whole, not byte by byte, and the unchecked multiply
            // wraps modulo 2^32; "x8" always gives exactly eight lowercase hex digits after "aw-".
            string s = componentFullName;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                hash = unchecked((hash ^ c) * 16777619u);
            }
            return "aw-" + hash.ToString("x8", CultureInfo.InvariantCulture);
        }

        // scopeAttribute 是不带方括号的属性名,重写时包成属性选择器 [scopeAttribute]。
        public static string Rewrite(string css, string scopeAttribute)
        {
            if (css == null) throw new ArgumentNullException(nameof(css));
            if (string.IsNullOrEmpty(scopeAttribute))
                throw new ArgumentException("作用域属性名不能为空", nameof(scopeAttribute));
            // The brackets are added once here, so every insertion appends a ready attribute
            // selector.
            return new Rewriter(css, "[" + scopeAttribute + "]").Run();
        }

        private sealed class Rewriter
        {
            private const int DeepLength = 6;  // "::deep".Length

            private readonly string _s;
            private readonly string _scope;   // "[aw-xxxxxxxx]"
            private readonly StringBuilder _out;
            /// <summary>
            /// The top of this stack decides how Run reads the next statement; an empty stack means
            /// the top level of the sheet, which holds rules.
            /// </summary>
            private readonly System.Collections.Generic.List<Block> _stack = new System.Collections.Generic.List<Block>();
            private int _pos;
            /// <summary>
            /// _copied only moves forward, and every insertion first appends the source from
            /// _copied up to the insertion point, so rewrites must happen in source order.
            /// </summary>
            private int _copied;              // 源串中已经写入 _out 的长度

            public Rewriter(string s, string scope)
            {
                _s = s;
                _scope = scope;
                _out = new StringBuilder(s.Length + 64);
            }

            private Block Current => _stack.Count == 0 ? Block.Rules : _stack[_stack.Count - 1];

            public string Run()
            {
                // Every branch moves _pos forward, so the loop ends; even a bare { at rule level
                // becomes an empty selector list and opens a Declarations block.
                while (true)
                {
                    SkipTrivia();
                    if (_pos >= _s.Length) break;
                    char c = _s[_pos];
                    if (c == '}')
                    {
                        // 块结束:弹出一层;多余的 } 直接跳过。
                        if (_stack.Count > 0) _stack.RemoveAt(_stack.Count - 1);
                        // Popping the block leaves its } to be copied unchanged at the end.
                        _pos++;
                    }
                    else if (c == ';')
                    {
                        _pos++;
                    }
                    else if (c == '@')
                    {
                        AtRule();
                    }
                    else if (Current == Block.Rules)
                    {
                        QualifiedRule();
                    }
                    else
                    {
                        DeclarationOrNestedRule();
                    }
                }
                // Everything not reached by a rewrite, including skipped at-rule blocks and
                // declarations, is copied here in one piece.
                _out.Append(_s, _copied, _s.Length - _copied);
                return _out.ToString();
            }

            // 内容是规则序列的 at 规则(@media/@supports/@layer/@scope/@document…)进入其块继续处理,
            // 其余(@keyframes/@page/@font-face/@property/@counter-style…其内容不是选择器)
            // **整块原样保留**——把关键帧选择器重写成 [aw-xxx]from 之类不报错但永不触发动画;
            // 以 ; 结束的语句(@import url(...);)原样跳过。
            private void AtRule()
            {
                // 动作名:@ 之后的 ident。
                int nameStart = _pos + 1, nameEnd = nameStart;
                while (nameEnd < _s.Length && IsNameChar(_s[nameEnd])) nameEnd++;
                // IsNameChar includes '-', so a vendor-prefixed name such as -webkit-keyframes is
                // read whole and then lowercased before matching.
                string ident = _s.Substring(nameStart, nameEnd - nameStart).ToLowerInvariant();

                // -webkit-/-moz- 等供应商前缀的同名 at 规则(-webkit-keyframes)剥掉前缀再认。
                if (ident.StartsWith("-", StringComparison.Ordinal))
                {
                    int dash = ident.IndexOf('-', 1);
                    // Drops everything up to the second '-': -webkit-keyframes becomes keyframes
                    // and -moz-document becomes document.
                    if (dash > 0) ident = ident.Substring(dash + 1);
                }

                // 跳到块头的 { 或语句尾的 ;(括号里的内容不算)。
                int end = ScanPrelude(nameEnd, out char stop);
                _pos = end;
                // A statement at-rule such as @import ...; is skipped together with its ';'; if
                // the prelude stopped at '}' or the end, _pos stays there so Run can close the
                // enclosing block.
                if (stop != '{')
                {
                    if (stop == ';') _pos++;
                    return;
                }
                _pos++; // 跳过 {
                switch (ident)
                {
                    // 这些内容是完整的 css 规则序列,选择器要重写;
                    // 嵌套在规则体里时沿用 Declarations 的语义。
                    case "media":
                    case "layer":   // @layer a { sel{} } / @layer a;
                    case "scope":   // @scope (.a) { .b{} }
                    case "supports":
                    case "document":
                    case "container":
                    case "starting-style":
                        // The pushed frame inherits the parent's mode: inside a rule body the
                        // block's contents are still read as declarations or nested rules, and at
                        // top level as rules.
                        _stack.Add(Current == Block.Declarations ? Block.Declarations : Block.Rules);
                        break;

                    // Every other name, including keyframes, font-face, page and unknown ones, is
                    // skipped to its matching }, so nothing inside it is rewritten.
                    default:
                        // 内容不是选择器,整块原样保留。
                        _pos = SkipBlock(_pos);
                        break;
                }
            }

            // 规则序列里的一条规则:选择器列表 [ws] { ... }。
            // 不以 { 结束的片段原样跳过。
            private void QualifiedRule()
            {
                int start = _pos;
                // Only a stop at '{' makes this a rule; a ';' is consumed, while a '}' is left for
                // Run to pop.
                int brace = ScanPrelude(start, out char stop);
                if (stop != '{')
                {
                    _pos = stop == ';' ? brace + 1 : brace;
                    return;
                }
                // [start, brace) may include whitespace before the '{'; the attribute goes after
                // the last token, so that whitespace stays after it.
                RewriteSelectorList(start, brace);
                _pos = brace + 1;
                _stack.Add(Block.Declarations);
            }

            // 规则体中的一条内容:自定义属性声明原样消费;以 { 结束的语句
            // 当作嵌套规则重写(CSS 嵌套),其余声明原样消费。
            private void DeclarationOrNestedRule()
            {
                int start = _pos;
                // A custom property value may contain braces, and text that looks like a nested
                // rule, so declarations starting with -- are consumed with bracket balancing
                // rather than read by ScanPrelude.
                if (_pos + 1 < _s.Length && _s[_pos] == '-' && _s[_pos + 1] == '-')
                {
                    _pos = ScanDeclarationValue(_pos);
                    return;
                }
                // Any other statement that reaches '{' first is a nested rule, such as .child {
                // ... } inside a rule body; color: red; stops at ';' and is consumed unchanged.
                int brace = ScanPrelude(start, out char stop);
                if (stop == '{')
                {
                    RewriteSelectorList(start, brace);
                    _pos = brace + 1;
                    _stack.Add(Block.Declarations);
                    return;
                }
                _pos = stop == ';' ? brace + 1 : brace;
            }

            // 从 from 扫描选择器/at 规则前言,跳过字符串、注释与 () [] 的内部;
            // 遇到 { ; } 停下(括号深度归零时)。
            private int ScanPrelude(int from, out char stop)
            {
                int depth = 0;
                int i = from;
                while (i < _s.Length)
                {
                    char c = _s[i];
                    // Strings, comments and escapes are stepped over whole, so a '{' or ';' inside
                    // a quoted string or after a backslash does not end the prelude.
                    int n = SkipAtom(i);
                    if (n != i)
                    {
                        i = n;
                        continue;
                    }
                    // Only () and [] nest here; an unmatched ')' or ']' at depth zero is ignored,
                    // so the depth never goes negative.
                    if (c == '(' || c == '[') depth++;
                    else if ((c == ')' || c == ']') && depth > 0) depth--;
                    else if (depth == 0 && (c == '{' || c == ';' || c == '}'))
                    {
                        stop = c;
                        return i;
                    }
                    i++;
                }
                // With no stop character before the end, the caller gets the length and '\0' and
                // treats the rest as a fragment with no block.
                stop = '\0';
                return i;
            }

            // 声明值扫描:( [ { 打开一层,) ] } 关闭一层;顶层遇到 ; 或闭括号结束,
            // 顶层的 } 留给外层处理。
            private int ScanDeclarationValue(int from)
            {
                int depth = 0;
                int i = from;
                while (i < _s.Length)
                {
                    int n = SkipAtom(i);
                    if (n != i) { i = n; continue; }
                    char c = _s[i];
                    // Unlike ScanPrelude, braces count as nesting here, so a {} block inside a
                    // custom property value stays part of the value.
                    if (c == '(' || c == '[' || c == '{') depth++;
                    else if (c == ')' || c == ']' || c == '}')
                    {
                        // A top-level '}' is returned unconsumed so Run can close the rule body,
                        // while a stray ')' or ']' at depth zero is consumed and ends the value.
                        if (depth == 0) return c == '}' ? i : i + 1;
                        depth--;
                    }
                    else if (c == ';' && depth == 0) return i + 1;
                    i++;
                }
                return i;
            }

            // 不受影响的 at-rule 整块跳过:吃到与 { 配对的 }。
            private int SkipBlock(int from)
            {
                // Starts just after the at-rule's '{' and returns past the '}' that closes it,
                // with inner blocks balanced by depth; an unclosed block runs to the end.
                int depth = 0;
                int i = from;
                while (i < _s.Length)
                {
                    int n = SkipAtom(i);
                    if (n != i) { i = n; continue; }
                    char c = _s[i];
                    if (c == '{') depth++;
                    else if (c == '}')
                    {
                        if (depth == 0) return i + 1;
                        depth--;
                    }
                    i++;
                }
                return i;
            }

            private void SkipTrivia()
            {
                while (_pos < _s.Length)
                {
                    char c = _s[_pos];
                    // "<!--" and "-->" count as trivia between statements, as CSS syntax allows;
                    // moving _pos past them does not remove them from the output.
                    if (IsWhitespace(c)) { _pos++; continue; }
                    if (c == '/' && _pos + 1 < _s.Length && _s[_pos + 1] == '*') { _pos = SkipAtom(_pos); continue; }
                    if (c == '<' && string.CompareOrdinal(_s, _pos, "<!--", 0, 4) == 0) { _pos += 4; continue; }
                    if (c == '-' && string.CompareOrdinal(_s, _pos, "-->", 0, 3) == 0) { _pos += 3; continue; }
                    return;
                }
            }

            // 原子跳过:注释、字符串(遇到换行视为未闭合并停在换行处)与反斜杠转义整体跳过,
            // 不是原子时返回 i 本身。`#` 不是原子——它是合法的 ID 选择器 / 颜色值开头。
            private int SkipAtom(int i)
            {
                char c = _s[i];
                if (c == '/' && i + 1 < _s.Length && _s[i + 1] == '*')
                {
                    int close = _s.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    // An unclosed comment runs to the end of the input.
                    return close >= 0 ? close + 2 : _s.Length;
                }
                if (c == '"' || c == '\'')
                {
                    int j = i + 1;
                    while (j < _s.Length)
                    {
                        char d = _s[j];
                        if (d == c) return j + 1;
                        if (d == '\\') { j += 2; continue; }
                        // A string stops before a raw line break and returns its index unconsumed;
                        // a string with no closing quote runs to the end, and a backslash takes
                        // the next character with it.
                        if (d == '\n' || d == '\r' || d == '\f') return j;
                        j++;
                    }
                    return _s.Length;
                }
                // An escape such as \: or \, is one unit, so an escaped colon, comma or brace
                // never acts as syntax.
                if (c == '\\') return Math.Min(i + 2, _s.Length);
                return i;
            }

            // 把 [start, end) 这一段选择器列表里每个复杂选择器插上作用域属性。
            // 嵌套在括号里的逗号(`:is(.a, .b)`)不拆分。
            private void RewriteSelectorList(int start, int end)
            {
                // Depth tracks only () and [], so ".a, .b:is(.c, .d)" splits into just ".a" and "
                // .b:is(.c, .d)", and each is rewritten on its own.
                int depth = 0;
                int segStart = start;
                int i = start;
                while (i < end)
                {
                    int n = SkipAtom(i);
                    if (n != i)
                    {
                        // An atom is clamped to end so the scan never runs into the rule's '{'.
                        i = Math.Min(n, end);
                        continue;
                    }
                    char c = _s[i];
                    if (c == '(' || c == '[') depth++;
                    else if ((c == ')' || c == ']') && depth > 0) depth--;
                    else if (c == ',' && depth == 0)
                    {
                        RewriteComplex(segStart, i);
                        segStart = i + 1;
                    }
                    i++;
                }
                // The last segment runs to end; a trailing comma leaves an empty segment, which
                // gets no attribute.
                RewriteComplex(segStart, end);
            }

            // 一段复杂选择器:作用域属性插在最后一个复合单元之后、伪元素(::before 等)之前。
            // 段内出现 ::deep(前面已有内容)时,属性插在 ::deep 之前的最后一个词元之后,
            // ::deep 及其后一个空白删掉,其余原样保留。
            private void RewriteComplex(int start, int end)
            {
                int lastEnd = -1;         // 最后一个非空白词元的结束位置
                int compoundStart = -1;   // 最后一个复合单元的起点
                bool atBoundary = true;   // 下一个词元开始一个新的复合单元
                bool deep = false;
                int depth = 0;
                int i = start;
                while (i < end)
                {
                    // Worked example for ".a > .b:hover::before": the '>' clears compoundStart,
                    // the token after the space starts .b, lastEnd lands after "before", and
                    // FindPseudoElement returns the "::", giving ".a > .b:hover[scope]::before".
                    char c = _s[i];
                    // ::deep is honoured only outside brackets, once per segment, and only after
                    // some earlier token; a leading ::deep gets no special treatment.
                    if (depth == 0 && !deep && IsDeep(i, end) && lastEnd > start)
                    {
                        // For ".a ::deep .b", lastEnd is 2 and i is 3. This appends ".a", the
                        // attribute and the space, then _copied skips the six characters of ::deep
                        // and the following space, leaving ".a[scope] .b".
                        _out.Append(_s, _copied, lastEnd - _copied);
                        _out.Append(_scope);
                        _out.Append(_s, lastEnd, i - lastEnd);
                        _copied = i + DeepLength;
                        // ".a ::deep .b" 只留下一个空白。
                        if (_copied < end && IsWhitespace(_s[_copied]) && lastEnd < i && IsWhitespace(_s[i - 1]))
                            _copied++;
                        deep = true;
                        i = _copied;
                    }
                    else if (c == '/' && i + 1 < end && _s[i + 1] == '*')
                    {
                        i = Math.Min(SkipAtom(i), end);
                        // A comment separates compounds like whitespace but leaves lastEnd alone,
                        // so the attribute is never placed after a trailing comment.
                        if (depth == 0) atBoundary = true;
                    }
                    else if (depth == 0 && IsWhitespace(c))
                    {
                        atBoundary = true;
                        i++;
                    }
                    else
                    {
                        // 组合符(> + ~ ||)结束当前复合单元,自己不算单元。
                        if (depth == 0 && (c == '>' || c == '+' || c == '~' || c == '|' && i + 1 < end && _s[i + 1] == '|'))
                        {
                            // A segment that ends in a combinator, such as ".a >", is left with no
                            // compound and gets no attribute; a single '|' is a namespace
                            // separator and stays inside the compound.
                            atBoundary = true;
                            compoundStart = -1;
                            i += c == '|' ? 2 : 1;
                            continue;
                        }
                        if (atBoundary && depth == 0)
                        {
                            // The compound is marked at its first token before that token is
                            // consumed, so an escape or quoted string can start it.
                            compoundStart = i;
                            atBoundary = false;
                        }
                        int n = SkipAtom(i);
                        if (n != i)
                        {
                            i = Math.Min(n, end);
                            lastEnd = i;
                        }
                        else
                        {
                            // Bracket contents such as :not(.a .b) move lastEnd, but at depth
                            // above zero they neither start compounds nor treat whitespace as a
                            // boundary.
                            if (c == '(' || c == '[') depth++;
                            else if ((c == ')' || c == ']') && depth > 0) depth--;
                            i++;
                            lastEnd = i;
                        }
                    }
                }

                if (deep) return;
                // Nothing to scope: the segment was empty, held only whitespace or comments, or
                // ended in a combinator.
                if (compoundStart < 0 || lastEnd <= compoundStart) return;

                // The attribute goes before the first pseudo-element of the last compound, or at
                // the end of its last token, so trailing whitespace stays after it: ".a .b "
                // becomes ".a .b[scope] ".
                int tail = FindPseudoElement(compoundStart, lastEnd);
                _out.Append(_s, _copied, tail - _copied);
                _out.Append(_scope);
                _copied = tail;
            }

            // 位置 i 是否为逃生舱词元:"::deep" 不后接 name 字符(::deepx 不算)。
            private bool IsDeep(int i, int end)
            {
                // The match ignores case, and the next character must not be a name character, so
                // ::deeper stays an ordinary pseudo-element.
                return i + DeepLength <= end
                    && string.Compare(_s, i, "::deep", 0, DeepLength, StringComparison.OrdinalIgnoreCase) == 0
                    && (i + DeepLength == end || !IsNameChar(_s[i + DeepLength]));
            }

            // 在 [start, end) 中找伪元素的起点(::xxx,或单冒号写法的 :before/:after/
            // :first-line/:first-letter),括号内部不算;没有则返回 end。
            private int FindPseudoElement(int start, int end)
            {
                // Only the last compound is searched; single-colon forms are matched by full name,
                // so ":after" is found but ":after-x" and ":hover" are not.
                int depth = 0;
                int i = start;
                while (i < end)
                {
                    int n = SkipAtom(i);
                    if (n != i) { i = n; continue; }
                    char c = _s[i];
                    if (c == '(' || c == '[') { depth++; i++; continue; }
                    if ((c == ')' || c == ']') && depth > 0) { depth--; i++; continue; }
                    if (c == ':' && depth == 0)
                    {
                        if (i + 1 < end && _s[i + 1] == ':') return i;
                        int n2 = i + 1;
                        while (n2 < end && IsNameChar(_s[n2])) n2++;
                        string name = _s.Substring(i + 1, n2 - i - 1).ToLowerInvariant();
                        if (name == "before" || name == "after" || name == "first-line" || name == "first-letter")
                            return i;
                    }
                    i++;
                }
                return end;
            }

            private static bool IsWhitespace(char c)
            {
                return c == ' ' || c == '\t' || c == '\n' || c == '\r' || c == '\f';
            }

            private static bool IsNameChar(char c)
            {
                // Every char above 127 counts, as CSS treats non-ASCII code points as name
                // characters.
                return c == '-' || c == '_' || char.IsLetterOrDigit(c) || c > 127;
            }
        }
    }
}
