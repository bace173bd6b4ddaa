/*
 * Minifies CSS text. Minify hands each input to a fresh Minifier, which moves a forward cursor
 * (_pos) over the string and appends to a StringBuilder. Run skips trivia and then sends each
 * construct to AtRule, QualifiedRule or DeclarationOrNestedRule. Each of these first scans ahead
 * to find where the construct ends, then re-emits that range through EmitSelector, EmitDeclaration
 * or EmitValue. A stack of frames, one per open brace, records whether that body holds rules or
 * declarations and carries a deferred semicolon: handlers push a frame after writing `{`, and Run
 * pops it on `}`. The Skip* helpers step over strings, comments, escapes and url() bodies in one
 * piece, so brackets, quotes and semicolons inside them never count as structure.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace JalleDor.Markup.Compiler.Styles
{
    /// <summary>
    /// Conservative CSS minification: drops comments and redundant whitespace while
    /// preserving every meaningful character byte-for-byte. Under-minification is the
    /// only acceptable failure mode, so the parser skips strings, url() bodies, and
    /// escape sequences verbatim instead of risking a misparse inside them.
    /// </summary>
    public static class CssMinifier
    {
        /// <exception cref="ArgumentNullException"><paramref name="css"/> is null.</exception>
        public static string Minify(string css)
        {
            if (css == null) throw new ArgumentNullException(nameof(css));
            // Empty input returns at once, without building a Minifier.
            if (css.Length == 0) return string.Empty;
            // Every call gets its own Minifier, because the cursor, the output buffer and the
            // frame stack all belong to a single input.
            return new Minifier(css).Run();
        }

        /// <summary>
        /// Says what a brace body holds. Run sends Rules bodies (selectors and at-rules) to
        /// QualifiedRule and Declarations bodies (`property: value` pairs plus nested rules) to
        /// DeclarationOrNestedRule.
        /// </summary>
        private enum Block : byte
        {
            Rules,
            Declarations,
        }

        /// <summary>
        /// One entry per open `{`. Kind chooses the handler for that body. The pending semicolon
        /// belongs to that body only, so popping the frame on `}` throws away an unwritten trailing
        /// `;`.
        /// </summary>
        private struct Frame
        {
            public Block Kind;

            // A pending `;` is only emitted once another child follows, so the
            // final declaration never leaves a trailing semicolon behind.
            public bool PendingSemicolon;

            public Frame(Block kind)
            {
                Kind = kind;
                PendingSemicolon = false;
            }
        }

        private sealed class Minifier
        {
            /// <summary>
            /// The source text, read but never changed. Every index in this class points into it.
            /// </summary>
            private readonly string _s;
            private readonly StringBuilder _out;
            /// <summary>
            /// An empty stack means top level, which Current treats as Rules and PendingSemicolon
            /// treats as having nothing pending.
            /// </summary>
            private readonly List<Frame> _stack = new List<Frame>();
            /// <summary>
            /// Next unread index in _s. Handlers move it past what they consume and usually leave a
            /// closing `}` unread, so that only Run pops frames.
            /// </summary>
            private int _pos;

            public Minifier(string s)
            {
                _s = s;
                // The input length is only a starting capacity; the builder grows if the output
                // turns out longer.
                _out = new StringBuilder(s.Length);
            }

            private Block Current => _stack.Count == 0 ? Block.Rules : _stack[_stack.Count - 1].Kind;

            /// <summary>
            /// Reads and writes the innermost frame's flag. With no frame open, a read gives false
            /// and a write is ignored.
            /// </summary>
            private bool PendingSemicolon
            {
                get { return _stack.Count > 0 && _stack[_stack.Count - 1].PendingSemicolon; }
                set
                {
                    if (_stack.Count == 0) return;
                    // Frame is a struct, so the list indexer returns a copy. The flag has to be
                    // changed on a local and written back; assigning to
                    // `_stack[i].PendingSemicolon` directly would not compile.
                    var frame = _stack[_stack.Count - 1];
                    frame.PendingSemicolon = value;
                    _stack[_stack.Count - 1] = frame;
                }
            }

            /// <summary>
            /// Called just before the next child of a declaration block is written. It turns the
            /// previous declaration's deferred `;` into output, so a separator appears only between
            /// two children.
            /// </summary>
            private void FlushSemicolon()
            {
                if (!PendingSemicolon) return;
                _out.Append(';');
                PendingSemicolon = false;
            }

            /// <summary>
            /// Trace of `a{color:red;}`: QualifiedRule writes `a{` and pushes a Declarations frame.
            /// DeclarationOrNestedRule writes `color:red`, sets the pending flag and consumes the
            /// `;`. The `}` then pops the frame with the flag still unwritten. Result:
            /// `a{color:red}`.
            /// </summary>
            public string Run()
            {
                while (true)
                {
                    SkipTrivia();
                    if (_pos >= _s.Length) break;

                    char c = _s[_pos];
                    if (c == '}')
                    {
                        // Popping discards the frame's pending semicolon. A `}` met with an empty
                        // stack is still copied to the output.
                        if (_stack.Count > 0) _stack.RemoveAt(_stack.Count - 1);
                        _out.Append('}');
                        _pos++;
                        continue;
                    }

                    // Handlers consume the `;` that ends their own construct, so any `;` reaching
                    // here is an empty statement, such as the two in `a{;;color:red}`, and is
                    // dropped.
                    if (c == ';')
                    {
                        _pos++;
                        continue;
                    }

                    // The flush keeps a declaration written before an at-rule separated from it by
                    // its `;`.
                    if (c == '@')
                    {
                        FlushSemicolon();
                        AtRule();
                        continue;
                    }

                    if (Current == Block.Rules)
                    {
                        QualifiedRule();
                        continue;
                    }

                    // Only reached when Current is Declarations, so a frame is open and the
                    // PendingSemicolon writes inside this handler take effect.
                    DeclarationOrNestedRule();
                }

                return _out.ToString();
            }

            // `@name <prelude>` then either `{ ... }` or `;`. The prelude runs to the
            // first unquoted, unparenthesized `{`, `;` or `}`. A vendor prefix is
            // dropped from the name before it is matched.
            private void AtRule()
            {
                // nameStart is the `@` itself, and i stops at the first character that is not a
                // name character. `@{` therefore yields an empty name, which falls to the default
                // case.
                int nameStart = _pos;
                int i = _pos + 1;
                while (i < _s.Length && IsNameChar(_s[i])) i++;

                // Lowercasing applies only to the copy used for matching. The output copies the
                // name from the source with its original case.
                string name = _s.Substring(nameStart + 1, i - nameStart - 1).ToLowerInvariant();
                // For `-webkit-keyframes`, the second `-` is at index 7, so name becomes
                // `keyframes`. A name such as `-x` with no second dash is kept whole.
                if (name.StartsWith("-", StringComparison.Ordinal))
                {
                    int second = name.IndexOf('-', 1);
                    if (second > 0) name = name.Substring(second + 1);
                }

                int preludeEnd = ScanPrelude(i, out char stop);

                _out.Append(_s, nameStart, i - nameStart);
                // mark is the length before a space that is written in advance. Trace: `@media
                // (min-width: 100px)` becomes `@media (min-width:100px)`, while `@font-face {` has
                // an empty prelude and becomes `@font-face{`.
                int mark = _out.Length;
                _out.Append(' ');
                EmitValue(i, preludeEnd, isAtRulePrelude: true);
                if (_out.Length == mark + 1) _out.Length = mark; // empty prelude: undo the pre-emitted space

                _pos = preludeEnd;
                // For stop `}`, or the end of input, the statement ends with no `;` written. _pos
                // stays on the `}` so that Run pops the enclosing frame.
                if (stop != '{')
                {
                    if (stop == ';')
                    {
                        _out.Append(';');
                        _pos++;
                    }
                    return;
                }

                _out.Append('{');
                _pos++;

                // Matching uses the lowercased name with any vendor prefix removed.
                switch (name)
                {
                    // Body keeps the surrounding context: a `@media` inside a
                    // declaration block yields declarations, not rules.
                    case "media":
                    case "layer":
                    case "scope":
                    case "supports":
                    case "document":
                    case "container":
                    case "starting-style":
                        _stack.Add(new Frame(Current == Block.Declarations ? Block.Declarations : Block.Rules));
                        break;
                    // A keyframes body holds selectors such as `from` or `50%`, each with its own
                    // declaration block, so it is always a Rules body.
                    case "keyframes":
                        _stack.Add(new Frame(Block.Rules));
                        break;
                    // Always declaration bodies regardless of context.
                    case "font-face":
                    case "font-palette-values":
                    case "counter-style":
                    case "page":
                    case "property":
                    case "position-try":
                        _stack.Add(new Frame(Block.Declarations));
                        break;
                    // Unlisted at-rules take the same context-following choice as the conditional
                    // group rules above.
                    default:
                        _stack.Add(new Frame(Current == Block.Declarations ? Block.Declarations : Block.Rules));
                        break;
                }
            }

            // A qualified rule's selector. A `;` or `}` met outside brackets before
            // any `{` means the input is malformed, so the run is emitted as a value.
            private void QualifiedRule()
            {
                int start = _pos;
                // The prelude ends at the first top-level `{`, `;` or `}`, skipping any such
                // characters that sit inside strings, comments or url() bodies.
                int end = ScanPrelude(start, out char stop);

                if (stop == '{')
                {
                    EmitSelector(start, end);
                    _out.Append('{');
                    // end + 1 steps past the `{` that was just written.
                    _pos = end + 1;
                    _stack.Add(new Frame(Block.Declarations));
                    return;
                }

                // Example: a top-level `a  b;` is written as `a b;`. For stop `}` or end of input,
                // _pos stays on that position so Run handles it.
                EmitValue(start, end, isAtRulePrelude: false);
                if (stop == ';')
                {
                    _out.Append(';');
                    _pos = end + 1;
                }
                else
                {
                    _pos = end;
                }
            }

            private void DeclarationOrNestedRule()
            {
                int start = _pos;

                // Values that start with `--` use the custom scanner because they may contain
                // balanced braces. `--x:{a;b}` stays a single declaration instead of ending at the
                // inner `;`.
                if (_pos + 1 < _s.Length && _s[_pos] == '-' && _s[_pos + 1] == '-')
                {
                    // The flush comes before this declaration's own text, so the previous
                    // declaration's `;` ends up in front of it.
                    FlushSemicolon();
                    int end = ScanCustomDeclarationValue(start, out bool hadSemicolon);
                    EmitDeclaration(start, end, isCustomProperty: true);
                    PendingSemicolon = true;
                    // The `;` is consumed only when it ended the value. A `}` is left for Run.
                    _pos = hadSemicolon ? end + 1 : end;
                    return;
                }

                // If a `{` comes before any top-level `;` or `}`, the run is a nested rule such as
                // `&:hover{...}`. Otherwise it is a declaration.
                int preludeEnd = ScanPrelude(start, out char stop);

                if (stop == '{')
                {
                    FlushSemicolon();
                    EmitSelector(start, preludeEnd);
                    _out.Append('{');
                    _pos = preludeEnd + 1;
                    _stack.Add(new Frame(Block.Declarations));
                    return;
                }

                FlushSemicolon();
                EmitDeclaration(start, preludeEnd, isCustomProperty: false);
                PendingSemicolon = true;
                // As in the custom case, only a terminating `;` is consumed, and a `}` or end of
                // input is left for Run.
                _pos = stop == ';' ? preludeEnd + 1 : preludeEnd;
            }

            // Advances from `from` until an unquoted, unparenthesized `{`, `;` or
            // `}`, returning its index or the input length. Parentheses and brackets
            // share one depth counter; a stray closer at depth zero is ignored.
            private int ScanPrelude(int from, out char stop)
            {
                int depth = 0;
                int i = from;

                while (i < _s.Length)
                {
                    // Atoms are skipped whole, so the `{` in `a[title='{']` does not end the
                    // prelude.
                    int next = SkipAtom(i);
                    if (next != i)
                    {
                        i = next;
                        continue;
                    }

                    char c = _s[i];
                    if (c == '(' || c == '[')
                    {
                        depth++;
                    }
                    else if (c == ')' || c == ']')
                    {
                        if (depth > 0) depth--;
                    }
                    else if (depth == 0 && (c == '{' || c == ';' || c == '}'))
                    {
                        stop = c;
                        return i;
                    }

                    i++;
                }

                // At end of input, stop is `\0` and the returned index is the input length.
                // Callers then set _pos there, as they do for `}`.
                stop = '\0';
                return i;
            }

            // Custom property values may contain `{}`, `()` and `[]` blocks, all
            // counted on one depth, so a `;` ends the value only at depth zero. A
            // `}` at depth zero ends the value without being consumed.
            private int ScanCustomDeclarationValue(int from, out bool hadSemicolon)
            {
                int depth = 0;
                int i = from;

                while (i < _s.Length)
                {
                    int next = SkipAtom(i);
                    if (next != i)
                    {
                        i = next;
                        continue;
                    }

                    char c = _s[i];
                    // Unlike ScanPrelude, `{` adds depth here, so a `;` inside a braced block
                    // within the value does not end the declaration.
                    if (c == '(' || c == '[' || c == '{')
                    {
                        depth++;
                    }
                    else if (c == '}')
                    {
                        if (depth == 0)
                        {
                            hadSemicolon = false;
                            return i;
                        }
                        // One counter serves every bracket kind, so a `}` closes whichever level
                        // is innermost, whatever opened it.
                        depth--;
                    }
                    else if (c == ')' || c == ']')
                    {
                        if (depth > 0) depth--;
                    }
                    else if (c == ';' && depth == 0)
                    {
                        hadSemicolon = true;
                        return i;
                    }

                    i++;
                }

                hadSemicolon = false;
                return i;
            }

            /// <summary>
            /// Runs only at the top of each Run iteration, between constructs. Whitespace and
            /// comments inside a construct are handled by the emit methods.
            /// </summary>
            private void SkipTrivia()
            {
                while (_pos < _s.Length)
                {
                    char c = _s[_pos];

                    if (IsWhitespace(c))
                    {
                        _pos++;
                        continue;
                    }

                    if (c == '/' && _pos + 1 < _s.Length && _s[_pos + 1] == '*')
                    {
                        int end = SkipComment(_pos);
                        if (IsLicenseComment(_pos, end)) _out.Append(_s, _pos, end - _pos);
                        _pos = end;
                        continue;
                    }

                    // HTML comment delimiters are skipped only at the top level,
                    // never inside a block.
                    if (c == '<' && _stack.Count == 0 && string.CompareOrdinal(_s, _pos, "<!--", 0, 4) == 0)
                    {
                        _pos += 4;
                        continue;
                    }

                    // Inside a block, `-` can begin an identifier or a custom property, so `-->`
                    // is only skipped at top level.
                    if (c == '-' && _stack.Count == 0 && string.CompareOrdinal(_s, _pos, "-->", 0, 3) == 0)
                    {
                        _pos += 3;
                        continue;
                    }

                    break;
                }
            }

            // Returns the index past whatever verbatim atom starts at `i`, or `i`
            // itself when no atom starts there. The callers consume everything inside
            // so that brackets, slashes and quotes embedded in strings, comments,
            // escapes and `url()` bodies are never mistaken for structure.
            private int SkipAtom(int i)
            {
                char c = _s[i];

                if (c == '/' && i + 1 < _s.Length && _s[i + 1] == '*') return SkipComment(i);
                if (c == '"' || c == '\'') return SkipString(i, _s.Length);
                if (c == '\\') return SkipEscape(i, _s.Length);
                // The preceding character is passed in so that the `url(` inside `myurl(` is not
                // taken as a url. At index 0 the `\0` sentinel means nothing precedes it.
                if ((c == 'u' || c == 'U') && IsUrlStart(i, _s.Length, i > 0 ? _s[i - 1] : '\0')) return SkipUrl(i, _s.Length);

                return i;
            }

            private int SkipComment(int i)
            {
                int end = _s.IndexOf("*/", i + 2, StringComparison.Ordinal);
                return end < 0 ? _s.Length : end + 2;
            }

            private bool IsLicenseComment(int start, int end)
            {
                return end - start >= 5 && _s[start] == '/' && _s[start + 1] == '*' && _s[start + 2] == '!';
            }

            // A backslash takes the next character with it (CR LF counts as one);
            // an unescaped newline ends the string without being consumed.
            private int SkipString(int i, int limit)
            {
                char quote = _s[i];
                int j = i + 1;

                while (j < limit)
                {
                    char c = _s[j];
                    if (c == quote) return j + 1;
                    if (c == '\\')
                    {
                        // A backslash before CR LF consumes all three characters as one line
                        // continuation.
                        if (j + 2 < limit && _s[j + 1] == '\r' && _s[j + 2] == '\n') j += 3;
                        else j = Math.Min(j + 2, limit);
                        continue;
                    }
                    // The string's position is returned at the line break, so the caller sees the
                    // break as ordinary whitespace.
                    if (c == '\n' || c == '\r' || c == '\f') return j;
                    j++;
                }

                return limit;
            }

            /// <summary>
            /// Returns the index just past the escape, clamped to limit. Trace `\31 23`: the hex
            /// digits `3` and `1` are read, then the single space that ends the escape is consumed,
            /// so the result points at `2` and `23` stays outside the escape.
            /// </summary>
            private int SkipEscape(int i, int limit)
            {
                // A backslash that is the last character of the range consumes only itself.
                if (i + 1 >= limit) return limit;

                int j = i + 1;
                int hex = 0;
                // At most six hex digits are read, so in `\1234567` the `7` is not part of the
                // escape.
                while (j < limit && hex < 6 && IsHex(_s[j]))
                {
                    j++;
                    hex++;
                }

                if (hex > 0)
                {
                    if (j < limit && IsWhitespace(_s[j]))
                    {
                        if (_s[j] == '\r' && j + 1 < limit && _s[j + 1] == '\n') j += 2;
                        else j++;
                    }
                    return j;
                }

                // A non-hex escape takes exactly one following character, and CR LF counts as that
                // one character.
                if (_s[j] == '\r' && j + 1 < limit && _s[j + 1] == '\n') return j + 2;
                return j + 1;
            }

            // Re-emits an escape verbatim, except that the whitespace ending a hex
            // escape is written as a single space.
            private void AppendEscape(int start, int end)
            {
                int endOfWhitespace = end - 1;
                // The check needs at least a backslash, one hex digit and a closing whitespace.
                // Trace `\31\r\n`: endOfWhitespace steps back to the CR, so `\31` and then one
                // space are written.
                if (end - start >= 3 && IsHex(_s[start + 1]) && IsWhitespace(_s[endOfWhitespace]))
                {
                    if (endOfWhitespace > start + 1 && _s[endOfWhitespace] == '\n' && _s[endOfWhitespace - 1] == '\r') endOfWhitespace--;
                    _out.Append(_s, start, endOfWhitespace - start);
                    _out.Append(' ');
                    return;
                }
                _out.Append(_s, start, end - start);
            }

            /// <summary>
            /// `url` is matched without regard to case, but `(` must follow at once. `url (` with a
            /// space is not a url, and neither is any `url(` preceded by a name character.
            /// </summary>
            private bool IsUrlStart(int i, int limit, char prev)
            {
                if (i + 4 > limit) return false;
                if (prev != '\0' && IsNameChar(prev)) return false;
                return (_s[i] == 'u' || _s[i] == 'U') && (_s[i + 1] == 'r' || _s[i + 1] == 'R') && (_s[i + 2] == 'l' || _s[i + 2] == 'L') && _s[i + 3] == '(';
            }

            /// <summary>
            /// Quoted form: the string, any trailing whitespace, and a `)` if one follows. Unquoted
            /// form: everything up to the first `)`, with escapes skipped so `\)` does not close
            /// it.
            /// </summary>
            private int SkipUrl(int i, int limit)
            {
                int j = i + 4;
                while (j < limit && IsWhitespace(_s[j])) j++;

                if (j < limit && (_s[j] == '"' || _s[j] == '\''))
                {
                    j = SkipString(j, limit);
                    while (j < limit && IsWhitespace(_s[j])) j++;
                    return j < limit && _s[j] == ')' ? j + 1 : j;
                }

                while (j < limit)
                {
                    char c = _s[j];
                    if (c == ')') return j + 1;
                    if (c == '\\')
                    {
                        j = SkipEscape(j, limit);
                        continue;
                    }
                    j++;
                }

                return limit;
            }

            // Re-emits a url() atom with the whitespace inside the parentheses
            // trimmed; the argument itself is kept verbatim.
            private int EmitUrl(int i, int limit)
            {
                // `url(` is copied with its source case, for example `URL(`.
                _out.Append(_s, i, 4);
                int j = i + 4;
                while (j < limit && IsWhitespace(_s[j])) j++;

                if (j < limit && (_s[j] == '"' || _s[j] == '\''))
                {
                    int end = SkipString(j, limit);
                    _out.Append(_s, j, end - j);
                    j = end;
                    while (j < limit && IsWhitespace(_s[j])) j++;
                    if (j < limit && _s[j] == ')')
                    {
                        _out.Append(')');
                        return j + 1;
                    }
                    // If no `)` follows the quoted argument, the atom ends there and EmitValue
                    // carries on from that position.
                    return j;
                }

                // An unquoted argument ends at the first unescaped `)`; trailing
                // whitespace is dropped.
                int contentStart = j;
                int contentEnd = j;
                while (j < limit)
                {
                    char c = _s[j];
                    if (c == ')')
                    {
                        _out.Append(_s, contentStart, contentEnd - contentStart);
                        _out.Append(')');
                        return j + 1;
                    }
                    if (c == '\\')
                    {
                        j = SkipEscape(j, limit);
                        // An escape counts as content even when it ends in whitespace, so the
                        // space that ends `\31 ` survives the trailing trim.
                        contentEnd = j;
                        continue;
                    }
                    j++;
                    // contentEnd moves only past non-whitespace. Trace `url( a b )`: contentStart
                    // is at `a`, contentEnd is just after `b`, so the output is `url(a b)`, with
                    // the inner space kept.
                    if (!IsWhitespace(c)) contentEnd = j;
                }

                // An unterminated url keeps its content but gets no closing `)`.
                _out.Append(_s, contentStart, contentEnd - contentStart);
                return limit;
            }

            /// <summary>
            /// Whitespace only sets a pending flag. Whether it is written depends on lastSig and
            /// lastWasCombinator when the next visible token arrives. Trace: `a &gt; b , c` becomes
            /// `a&gt;b,c`, and `a  b` becomes `a b`.
            /// </summary>
            private void EmitSelector(int start, int end)
            {
                int paren = 0;
                int bracket = 0;
                bool space = false;
                char lastSig = '\0';
                bool lastWasCombinator = false;

                int i = start;
                while (i < end)
                {
                    char c = _s[i];

                    if (IsWhitespace(c))
                    {
                        space = true;
                        i++;
                        continue;
                    }

                    if (c == '/' && i + 1 < end && _s[i + 1] == '*')
                    {
                        int endComment = Math.Min(SkipComment(i), end);
                        if (IsLicenseComment(i, endComment))
                        {
                            _out.Append(_s, i, endComment - i);
                        }
                        else if (lastSig != '\0' && NeedsSpaceAcrossComment(lastSig, endComment, end))
                        {
                            space = true;
                        }
                        i = endComment;
                        continue;
                    }

                    // Verbatim atoms: strings and escapes.

                    if (c == '"' || c == '\'')
                    {
                        int end2 = SkipString(i, end);
                        if (space && ShouldEmitSelectorSpace(lastSig, lastWasCombinator)) _out.Append(' ');
                        space = false;
                        _out.Append(_s, i, end2 - i);
                        lastSig = c;
                        lastWasCombinator = false;
                        i = end2;
                        continue;
                    }

                    if (c == '\\')
                    {
                        int end2 = SkipEscape(i, end);
                        if (space && ShouldEmitSelectorSpace(lastSig, lastWasCombinator)) _out.Append(' ');
                        space = false;
                        AppendEscape(i, end2);
                        // For spacing, an escape counts as a name character.
                        lastSig = 'a';
                        lastWasCombinator = false;
                        i = end2;
                        continue;
                    }

                    if (c == '(' || c == '[')
                    {
                        if (space && ShouldEmitSelectorSpace(lastSig, lastWasCombinator)) _out.Append(' ');
                        space = false;
                        _out.Append(c);
                        if (c == '(') paren++;
                        else bracket++;
                        lastSig = c;
                        lastWasCombinator = false;
                        i++;
                        continue;
                    }

                    if (c == ')' || c == ']')
                    {
                        // Pending space before a closer is dropped without being written, so `[
                        // href ]` becomes `[href]`.
                        space = false;
                        _out.Append(c);
                        if (c == ')' && paren > 0) paren--;
                        else if (c == ']' && bracket > 0) bracket--;
                        lastSig = c;
                        lastWasCombinator = false;
                        i++;
                        continue;
                    }

                    if (c == ',')
                    {
                        // Spaces before a comma are dropped here. Spaces after it are refused by
                        // ShouldEmitSelectorSpace, so `:is(a, b)` becomes `:is(a,b)`.
                        space = false;
                        _out.Append(',');
                        lastSig = ',';
                        lastWasCombinator = false;
                        i++;
                        continue;
                    }

                    // Combinator literals abut their selectors.
                    if (paren == 0 && bracket == 0 && (c == '>' || c == '+' || c == '~'))
                    {
                        space = false;
                        _out.Append(c);
                        lastSig = c;
                        lastWasCombinator = true;
                        i++;
                        continue;
                    }

                    // A top-level `||` is treated like the single-character combinators and
                    // advances past both characters.
                    if (paren == 0 && bracket == 0 && c == '|' && i + 1 < end && _s[i + 1] == '|')
                    {
                        space = false;
                        _out.Append("||");
                        lastSig = '|';
                        lastWasCombinator = true;
                        i += 2;
                        continue;
                    }

                    // Any other character writes the pending space only if the previous token
                    // allows it. A run of whitespace is therefore written as a single space.
                    if (space && ShouldEmitSelectorSpace(lastSig, lastWasCombinator)) _out.Append(' ');
                    space = false;
                    _out.Append(c);
                    lastSig = c;
                    lastWasCombinator = false;
                    i++;
                }
            }

            /// <summary>
            /// No space at the start of the selector, after `,`, `(` or `[`, or after a combinator.
            /// </summary>
            private static bool ShouldEmitSelectorSpace(char lastSig, bool lastWasCombinator)
            {
                if (lastSig == '\0' || lastSig == ',' || lastSig == '(' || lastSig == '[') return false;
                return !lastWasCombinator;
            }

            // `property: value`. Whitespace and comments are dropped from the
            // property name; a custom property whose value holds only whitespace
            // and comments keeps a single space. Everything else is emitted by the
            // value scanner.
            private void EmitDeclaration(int start, int end, bool isCustomProperty)
            {
                // A colon inside brackets, braces or an atom does not count. When no colon is
                // found, the whole range is written as a plain value.
                int colon = FindTopLevelColon(start, end);
                if (colon < 0)
                {
                    EmitValue(start, end, isAtRulePrelude: false);
                    return;
                }

                EmitPropertyName(start, colon);
                _out.Append(':');

                if (isCustomProperty && IsWhitespaceOrCommentsOnly(colon + 1, end, out bool hasWhitespace))
                {
                    if (hasWhitespace) _out.Append(' ');
                    return;
                }

                EmitValue(colon + 1, end, isAtRulePrelude: false);
            }

            private int FindTopLevelColon(int start, int end)
            {
                int depth = 0;
                int i = start;

                while (i < end)
                {
                    int next = SkipAtom(i);
                    if (next != i)
                    {
                        // SkipAtom scans up to the end of the whole input, so its result is
                        // clamped to this range.
                        i = Math.Min(next, end);
                        continue;
                    }

                    char c = _s[i];
                    if (c == '(' || c == '[' || c == '{')
                    {
                        depth++;
                    }
                    else if (c == ')' || c == ']' || c == '}')
                    {
                        if (depth > 0) depth--;
                    }
                    else if (c == ':' && depth == 0)
                    {
                        return i;
                    }

                    i++;
                }

                return -1;
            }

            private void EmitPropertyName(int start, int end)
            {
                int i = start;

                while (i < end)
                {
                    char c = _s[i];

                    if (IsWhitespace(c))
                    {
                        i++;
                        continue;
                    }

                    if (c == '/' && i + 1 < end && _s[i + 1] == '*')
                    {
                        i = Math.Min(SkipComment(i), end);
                        continue;
                    }

                    if (c == '\\')
                    {
                        int nextIndex = SkipEscape(i, end);
                        AppendEscape(i, nextIndex);
                        i = nextIndex;
                        continue;
                    }

                    _out.Append(c);
                    i++;
                }
            }

            // True when the range holds nothing but whitespace and comments.
            private bool IsWhitespaceOrCommentsOnly(int start, int end, out bool hasWhitespace)
            {
                // hasWhitespace ends up true if any whitespace appears, even when comments appear
                // too.
                hasWhitespace = false;
                int i = start;

                while (i < end)
                {
                    char c = _s[i];

                    if (IsWhitespace(c))
                    {
                        hasWhitespace = true;
                        i++;
                        continue;
                    }

                    if (c == '/' && i + 1 < end && _s[i + 1] == '*')
                    {
                        i = Math.Min(SkipComment(i), end);
                        continue;
                    }

                    return false;
                }

                return true;
            }

            // The value scanner shared by declaration values and at-rule preludes.
            // Whitespace is deferred in a pending flag and flushed before the next
            // significant character, decided by the preceding significant character.
            private void EmitValue(int start, int end, bool isAtRulePrelude)
            {
                // parenDepth counts only `(` and `)`. Square brackets are copied as ordinary
                // characters and do not change the depth.
                int parenDepth = 0;
                bool space = false;
                char lastSig = '\0';

                int i = start;
                while (i < end)
                {
                    char c = _s[i];

                    if (IsWhitespace(c))
                    {
                        space = true;
                        i++;
                        continue;
                    }

                    if (c == '/' && i + 1 < end && _s[i + 1] == '*')
                    {
                        // The comment end is clamped to the value range. A comment at the start of
                        // the range never forces a space, because lastSig is still `\0`.
                        int endComment = Math.Min(SkipComment(i), end);
                        if (IsLicenseComment(i, endComment))
                        {
                            _out.Append(_s, i, endComment - i);
                        }
                        else if (lastSig != '\0' && NeedsSpaceAcrossComment(lastSig, endComment, end))
                        {
                            space = true;
                        }
                        i = endComment;
                        continue;
                    }

                    // At the start of the range there is no previous character, so `\0` is passed
                    // in.
                    if ((c == 'u' || c == 'U') && IsUrlStart(i, end, i > start ? _s[i - 1] : '\0'))
                    {
                        if (space && ShouldEmitValueSpace(lastSig, isAtRulePrelude, parenDepth)) _out.Append(' ');
                        space = false;
                        i = EmitUrl(i, end);
                        // For spacing, a url counts as a closing parenthesis.
                        lastSig = ')';
                        continue;
                    }

                    if (c == '"' || c == '\'')
                    {
                        int end2 = SkipString(i, end);
                        if (space && ShouldEmitValueSpace(lastSig, isAtRulePrelude, parenDepth)) _out.Append(' ');
                        space = false;
                        _out.Append(_s, i, end2 - i);
                        lastSig = c;
                        i = end2;
                        continue;
                    }

                    if (c == '\\')
                    {
                        int end2 = SkipEscape(i, end);
                        if (space && ShouldEmitValueSpace(lastSig, isAtRulePrelude, parenDepth)) _out.Append(' ');
                        space = false;
                        AppendEscape(i, end2);
                        lastSig = 'a';
                        i = end2;
                        continue;
                    }

                    if (c == '(')
                    {
                        if (space && ShouldEmitValueSpace(lastSig, isAtRulePrelude, parenDepth)) _out.Append(' ');
                        space = false;
                        _out.Append('(');
                        parenDepth++;
                        lastSig = '(';
                        i++;
                        continue;
                    }

                    if (c == ')')
                    {
                        // Space before `)` is kept only after a comma. `f( a , )` becomes `f(a,
                        // )`, while `f( a )` becomes `f(a)`.
                        if (space && lastSig == ',') _out.Append(' ');
                        space = false;
                        _out.Append(')');
                        if (parenDepth > 0) parenDepth--;
                        lastSig = ')';
                        i++;
                        continue;
                    }

                    if (c == ',')
                    {
                        // Spaces on both sides of a comma disappear, so `1px , 2px` becomes
                        // `1px,2px`.
                        space = false;
                        _out.Append(',');
                        lastSig = ',';
                        i++;
                        continue;
                    }

                    // Inside a parenthesised at-rule prelude, spaces around `:` are dropped, so
                    // `(min-width: 100px)` becomes `(min-width:100px)`.
                    if (c == ':' && isAtRulePrelude && parenDepth > 0)
                    {
                        space = false;
                        _out.Append(':');
                        lastSig = ':';
                        i++;
                        continue;
                    }

                    // A trailing `!important` is written in canonical form and ends
                    // the value.
                    if (c == '!' && !isAtRulePrelude && TryMatchTrailingImportant(i, end))
                    {
                        // Pending space before the `!` is dropped. Trace: `red !IMPORTANT` becomes
                        // `red!important`. A `!` that fails the match is handled like any other
                        // character.
                        space = false;
                        _out.Append("!important");
                        return;
                    }

                    // Any other character writes one pending space first if the previous token
                    // allows it, so `1px   solid` becomes `1px solid`.
                    if (space && ShouldEmitValueSpace(lastSig, isAtRulePrelude, parenDepth)) _out.Append(' ');
                    space = false;
                    _out.Append(c);
                    lastSig = c;
                    i++;
                }
            }

            // A space is dropped after an opening bracket or a comma, and after a
            // colon inside a parenthesised at-rule prelude.
            private static bool ShouldEmitValueSpace(char lastSig, bool isAtRulePrelude, int parenDepth)
            {
                if (lastSig == '\0' || lastSig == '(' || lastSig == '[' || lastSig == ',') return false;
                return !(isAtRulePrelude && parenDepth > 0 && lastSig == ':');
            }

            private bool TryMatchTrailingImportant(int bangPos, int end)
            {
                int i = bangPos + 1;
                while (i < end)
                {
                    char c = _s[i];
                    if (IsWhitespace(c))
                    {
                        i++;
                        continue;
                    }
                    if (c == '/' && i + 1 < end && _s[i + 1] == '*')
                    {
                        i = Math.Min(SkipComment(i), end);
                        continue;
                    }
                    break;
                }

                int ident = i;
                if (ident + 9 > end) return false;
                if (string.Compare(_s, ident, "important", 0, 9, StringComparison.OrdinalIgnoreCase) != 0)
                    return false;

                i = ident + 9;
                while (i < end)
                {
                    char c = _s[i];
                    if (IsWhitespace(c))
                    {
                        i++;
                        continue;
                    }
                    if (c == '/' && i + 1 < end && _s[i + 1] == '*')
                    {
                        i = Math.Min(SkipComment(i), end);
                        continue;
                    }
                    return false;
                }

                return true;
            }


            // `a/*x*/b` and `10/**/.5` would otherwise collapse into a single
            // token; only identifier and number contexts need the separator.
            private bool NeedsSpaceAcrossComment(char prev, int afterComment, int end)
            {
                // A comment at the end of the range, or one followed by whitespace, needs nothing
                // from here, because that whitespace sets the pending flag on its own.
                if (afterComment >= end) return false;
                char next = _s[afterComment];
                if (IsWhitespace(next)) return false;
                // `/` followed by `*` would otherwise open a comment.
                if (prev == '/' && next == '*') return true;
                if (IsNameChar(prev) && (IsNameChar(next) || next == '\\')) return true;
                return char.IsDigit(prev) && next == '.';
            }

            /// <summary>
            /// Only the five CSS whitespace characters count. Other Unicode spaces are treated as
            /// ordinary characters.
            /// </summary>
            private static bool IsWhitespace(char c)
            {
                return c == ' ' || c == '\t' || c == '\n' || c == '\r' || c == '\f';
            }

            /// <summary>
            /// Any character above ASCII counts as a name character, as do `-` and `_`.
            /// </summary>
            private static bool IsNameChar(char c)
            {
                return c == '-' || c == '_' || char.IsLetterOrDigit(c) || c > '\u007f';
            }

            private static bool IsHex(char c)
            {
                return (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F');
            }
        }
    }
}
