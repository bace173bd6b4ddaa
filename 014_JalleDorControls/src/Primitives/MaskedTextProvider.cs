/*
 * Parses a mask string once into per-position descriptors, then keeps one character per editable
 * position, with '\0' meaning empty, and renders them with the literals into text. The constructor
 * builds lookup tables between mask positions and indices in a fixed formatted layout, in which
 * every literal contributes all its characters and every editable position exactly one; the
 * index-based members all work in that layout. Input arrives through Set, Replace, InsertAt and
 * the removal methods, and each of these case-shifts and validates a character before storing it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace JalleDor.Controls.Primitives;

/// <summary>Applies a .NET text mask to typed input.</summary>
public sealed class MaskedTextProvider
{
    /// <summary>
    /// One parsed mask element: either a literal, possibly several characters long after culture
    /// expansion, or an editable slot with a normalized kind ('0', '9', 'L', 'A' or '&amp;'), a
    /// required flag and the case shift in effect where it was parsed.
    /// </summary>
    private readonly struct MaskPosition
    {
        private MaskPosition(bool editable, string literal, char kind, bool required, char caseShift)
        {
            Editable = editable;
            Literal = literal;
            Kind = kind;
            Required = required;
            CaseShift = caseShift;
        }

        public bool Editable { get; }
        public string Literal { get; }
        public char Kind { get; }
        public bool Required { get; }
        public char CaseShift { get; }

        /// <summary>
        /// Literal positions carry no kind; Shift and Valid are only ever called for editable
        /// positions, so the '\0' kind is never consulted.
        /// </summary>
        public static MaskPosition FromLiteral(string literal) =>
            new(false, literal, '\0', false, '\0');

        public static MaskPosition FromKind(char kind, bool required, char caseShift) =>
            new(true, "", kind, required, caseShift);
    }

    /// <summary>
    /// ValidatePromptChar rejects each of these characters as a prompt.
    /// </summary>
    private const string SpecialMaskCharacters = "09#L?Aa&C\\<>|";

    /// <summary>
    /// One entry per parsed mask element; an index into this array is the mask position that
    /// Replace, InsertAt, RemoveAt and GetFormattedIndex take.
    /// </summary>
    private readonly MaskPosition[] _positions;
    /// <summary>
    /// Parallel to _positions; '\0' marks an empty editable slot, and literal slots stay '\0'.
    /// </summary>
    private readonly char[] _values;
    /// <summary>
    /// Formatted index at which each position starts; for a mask parsed to [digit, digit,
    /// two-character literal, digit, digit] this is [0, 1, 2, 4, 5].
    /// </summary>
    private readonly int[] _formattedStart;
    /// <summary>
    /// Inverse map with one entry per formatted character: the mask position for an editable
    /// character and -1 for each literal character; for the example above it is [0, 1, -1, -1, 3,
    /// 4].
    /// </summary>
    private readonly int[] _positionAtFormatted;
    /// <summary>
    /// Mask positions of the editable slots in ascending order; InsertAt walks indices of this
    /// array to step from one editable slot to the next across literals.
    /// </summary>
    private readonly int[] _editablePositions;
    private readonly CultureInfo _culture;
    private char _promptChar;

    /// <summary>Initializes a provider for a .NET mask expression.</summary>
    public MaskedTextProvider(string mask, CultureInfo? culture = null, char promptChar = '_')
    {
        if (mask is null)
        {
            throw new ArgumentNullException(nameof(mask));
        }
        // The prompt is checked before any field is assigned, so an invalid prompt throws before
        // anything is built.
        ValidatePromptChar(promptChar);

        Mask = mask;
        // The culture is only read during parsing; separator literals are expanded once, so the
        // lookup tables built below depend on it.
        _culture = culture ?? CultureInfo.CurrentCulture;
        _promptChar = promptChar;
        _positions = ParseMask(mask, _culture);
        _values = new char[_positions.Length];
        _formattedStart = new int[_positions.Length];

        // A single pass fills both maps. Each position's start is the number of formatted
        // characters emitted so far; an editable position adds one entry mapping to itself, and a
        // literal adds one -1 per character, so a multi-character currency symbol occupies several
        // formatted indices.
        var editable = new List<int>();
        var positionAtFormatted = new List<int>();
        for (var i = 0; i < _positions.Length; i++)
        {
            _formattedStart[i] = positionAtFormatted.Count;
            if (_positions[i].Editable)
            {
                editable.Add(i);
                positionAtFormatted.Add(i);
                continue;
            }
            for (var j = 0; j < _positions[i].Literal.Length; j++)
            {
                positionAtFormatted.Add(-1);
            }
        }
        _editablePositions = editable.ToArray();
        _positionAtFormatted = positionAtFormatted.ToArray();
    }

    /// <summary>Gets the .NET mask expression.</summary>
    public string Mask { get; }

    /// <summary>Gets the culture used for separators.</summary>
    public CultureInfo Culture => _culture;

    /// <summary>Gets or sets whether fixed mask characters appear in <see cref="Text"/>.</summary>
    public bool IncludeLiterals { get; set; } = true;

    /// <summary>Gets or sets whether editable empty positions appear in <see cref="Text"/>.</summary>
    public bool IncludePrompt { get; set; } = true;

    /// <summary>Gets the formatted output source of truth.</summary>
    public string Text
    {
        // Empty slots render as the prompt only when IncludePrompt is set, and literals appear
        // only when IncludeLiterals is set. When either flag is off, the result is shorter than
        // FormattedLength and its indices no longer line up with GetEditPosition and the other
        // index-based members, which always use the full layout.
        get
        {
            var builder = new StringBuilder(_positionAtFormatted.Length);
            for (var i = 0; i < _positions.Length; i++)
            {
                var position = _positions[i];
                if (position.Editable)
                {
                    if (_values[i] != '\0')
                    {
                        builder.Append(_values[i]);
                    }
                    else if (IncludePrompt)
                    {
                        builder.Append(_promptChar);
                    }
                    continue;
                }
                if (IncludeLiterals)
                {
                    builder.Append(position.Literal);
                }
            }
            return builder.ToString();
        }
    }

    /// <summary>Gets or sets the prompt character used by editable positions.</summary>
    public char PromptChar
    {
        get => _promptChar;
        set
        {
            ValidatePromptChar(value);
            _promptChar = value;
        }
    }

    /// <summary>Gets whether every required editable position is filled.</summary>
    public bool MaskCompleted
    {
        // Only positions marked required are checked; '9', '#', '?', 'a', 'C' and any element
        // right after '|' are optional, so they may stay empty.
        get
        {
            foreach (var position in _editablePositions)
            {
                if (_positions[position].Required && _values[position] == '\0')
                {
                    return false;
                }
            }
            return true;
        }
    }

    /// <summary>Gets whether every editable position is filled.</summary>
    public bool MaskFull
    {
        get
        {
            foreach (var position in _editablePositions)
            {
                if (_values[position] == '\0')
                {
                    return false;
                }
            }
            return true;
        }
    }

    /// <summary>Gets whether no editable position is filled.</summary>
    public bool IsEmpty
    {
        get
        {
            foreach (var position in _editablePositions)
            {
                if (_values[position] != '\0')
                {
                    return false;
                }
            }
            return true;
        }
    }

    /// <summary>Gets the length of the formatted text.</summary>
    public int Length => Text.Length;

    /// <summary>
    /// Length of the full layout, independent of IncludeLiterals, IncludePrompt and how many slots
    /// are filled.
    /// </summary>
    internal int FormattedLength => _positionAtFormatted.Length;

    /// <summary>Clears all editable values.</summary>
    public void Clear() => Array.Clear(_values, 0, _values.Length);

    /// <summary>Replaces all editable values from formatted or raw input.</summary>
    public void Set(string input)
    {
        // Clearing first means any slot the input does not fill ends up empty rather than keeping
        // an old value.
        Clear();
        if (string.IsNullOrEmpty(input))
        {
            return;
        }
        // Formatted input is tried first. TrySetFormatted checks the length and every literal
        // before writing anything, so when it returns false the values are still clear for the raw
        // pass.
        if (TrySetFormatted(input))
        {
            return;
        }

        // Raw input: each character goes to the next editable slot, skipping literals. A prompt
        // character consumes a slot and leaves it empty, a character that fails validation is
        // dropped without consuming a slot, and characters left after the last slot are ignored.
        // With mask "00/00", the input "1a234" fails the literal check at index 2 and then fills
        // the slots with 1, 2, 3 and 4, dropping the 'a'.
        var mask = 0;
        for (var i = 0; i < input.Length; i++)
        {
            while (mask < _positions.Length && !_positions[mask].Editable)
            {
                mask++;
            }
            if (mask >= _positions.Length)
            {
                break;
            }
            var value = input[i];
            if (value == _promptChar)
            {
                mask++;
                continue;
            }
            var shifted = Shift(_positions[mask], value);
            if (Valid(_positions[mask].Kind, shifted))
            {
                _values[mask] = shifted;
                mask++;
            }
        }
    }

    /// <summary>Replaces one editable value; the prompt character clears it.</summary>
    public bool Replace(char input, int position)
    {
        // The position is a mask position, not a formatted index; a caller holding a formatted
        // index converts it with GetEditPosition first. Returns false without changing anything
        // for an out-of-range position, a literal or an invalid character.
        if (position < 0 || position >= _positions.Length)
        {
            return false;
        }
        var editable = _positions[position];
        if (!editable.Editable)
        {
            return false;
        }
        // Typing the prompt over a slot empties it.
        if (input == _promptChar)
        {
            _values[position] = '\0';
            return true;
        }
        var value = Shift(editable, input);
        if (!Valid(editable.Kind, value))
        {
            return false;
        }
        _values[position] = value;
        return true;
    }

    /// <summary>Inserts into the next editable position and shifts filled values.</summary>
    public bool InsertAt(char input, int position)
    {
        // A position equal to _positions.Length passes this check, but no editable slot is found
        // for it and the method returns false below.
        if (position < 0 || position > _positions.Length)
        {
            return false;
        }
        // The character goes to the first editable slot at or after the position, so inserting at
        // a literal lands on the slot that follows it.
        var target = NextEditablePosition(position);
        if (target < 0)
        {
            return false;
        }
        // Unlike Replace, InsertAt rejects the prompt instead of treating it as a delete.
        if (input == _promptChar)
        {
            return false;
        }
        var value = Shift(_positions[target], input);
        if (!Valid(_positions[target].Kind, value))
        {
            return false;
        }

        // An empty target is simply filled, and nothing shifts.
        if (_values[target] == '\0')
        {
            _values[target] = value;
            return true;
        }

        // Otherwise this finds the run of filled editable slots starting at the target; end
        // becomes the editable index of the first empty slot after it, which absorbs the last
        // shifted value. If the run reaches the last slot, there is no room and the insert fails.
        var start = EditableIndexOf(target);
        var end = start;
        while (end < _editablePositions.Length && _values[_editablePositions[end]] != '\0')
        {
            end++;
        }
        if (end == _editablePositions.Length)
        {
            return false;
        }
        // Every move is validated before any is written, so a value that would not fit its new
        // slot's kind, such as a letter moving into a digit slot, leaves all values unchanged.
        // Each moved value takes the destination slot's case shift.
        for (var i = end; i > start; i--)
        {
            var destination = _positions[_editablePositions[i]];
            if (!Valid(destination.Kind, Shift(destination, _values[_editablePositions[i - 1]])))
            {
                return false;
            }
        }
        // Copying runs from right to left, so each value is read before it is overwritten. For
        // mask "000" holding 1, 2 and an empty slot, inserting '9' at 0 gives start 0 and end 2;
        // slot 2 gets 2, slot 1 gets 1, then the target gets 9, giving 9, 1, 2. Slots after the
        // first empty one are never touched.
        for (var i = end; i > start; i--)
        {
            var destination = _positions[_editablePositions[i]];
            _values[_editablePositions[i]] = Shift(destination, _values[_editablePositions[i - 1]]);
        }
        _values[target] = value;
        return true;
    }

    /// <summary>Clears one editable value and does nothing for a literal.</summary>
    public bool RemoveAt(int position)
    {
        if (position < 0 || position >= _positions.Length || !_positions[position].Editable)
        {
            return false;
        }
        // Only this slot is emptied; later values are not pulled left, whereas InsertAt pushes
        // them right.
        _values[position] = '\0';
        return true;
    }

    /// <summary>Clears editable values whose formatted index is in the range.</summary>
    public int RemoveRange(int start, int length)
    {
        // A zero or negative length clears nothing.
        if (length <= 0)
        {
            return 0;
        }
        // start and length are formatted indices. Only editable slots whose formatted index lies
        // in [start, end) are cleared, literals in the range are skipped, and the returned count
        // includes slots that were already empty.
        var end = start + length;
        var removed = 0;
        foreach (var position in _editablePositions)
        {
            var formatted = _formattedStart[position];
            if (formatted >= start && formatted < end)
            {
                _values[position] = '\0';
                removed++;
            }
        }
        return removed;
    }

    /// <summary>Maps a formatted index to a mask position.</summary>
    public int GetEditPosition(int formattedIndex)
    {
        // -1 is returned both for literal characters and for out-of-range indices, so -1 alone
        // does not tell the two cases apart.
        if (formattedIndex < 0 || formattedIndex >= _positionAtFormatted.Length)
        {
            return -1;
        }
        return _positionAtFormatted[formattedIndex];
    }

    /// <summary>Returns the formatted index at which a mask position starts.</summary>
    public int GetFormattedIndex(int position)
    {
        if (position < 0 || position >= _positions.Length)
        {
            return -1;
        }
        // For a literal, this is the index of its first character.
        return _formattedStart[position];
    }

    /// <summary>Finds the nearest editable formatted index in a direction.</summary>
    public int FindEditPositionFrom(int formattedIndex, bool forward)
    {
        // Returns a formatted index, not a mask position. The start is clamped, so a forward scan
        // from a negative index begins at 0 and a backward scan from past the end begins at the
        // last index; a forward scan starting past the end, or a backward scan starting below 0,
        // finds nothing.
        if (_positionAtFormatted.Length == 0)
        {
            return -1;
        }
        if (forward)
        {
            for (var i = Math.Max(0, formattedIndex); i < _positionAtFormatted.Length; i++)
            {
                if (_positionAtFormatted[i] >= 0)
                {
                    return i;
                }
            }
        }
        else
        {
            for (var i = Math.Min(formattedIndex, _positionAtFormatted.Length - 1); i >= 0; i--)
            {
                if (_positionAtFormatted[i] >= 0)
                {
                    return i;
                }
            }
        }
        return -1;
    }

    /// <summary>
    /// The same scan as FindEditPositionFrom, but it also requires the slot's value to be empty;
    /// returns -1 when every slot in that direction is filled.
    /// </summary>
    internal int FindEmptyEditPositionFrom(int formattedIndex, bool forward)
    {
        if (_positionAtFormatted.Length == 0)
        {
            return -1;
        }
        if (forward)
        {
            for (var i = Math.Max(0, formattedIndex); i < _positionAtFormatted.Length; i++)
            {
                if (_positionAtFormatted[i] >= 0 && _values[_positionAtFormatted[i]] == '\0')
                {
                    return i;
                }
            }
        }
        else
        {
            for (var i = Math.Min(formattedIndex, _positionAtFormatted.Length - 1); i >= 0; i--)
            {
                if (_positionAtFormatted[i] >= 0 && _values[_positionAtFormatted[i]] == '\0')
                {
                    return i;
                }
            }
        }
        return -1;
    }

    /// <summary>
    /// Accepts input only if it has exactly the full formatted length and every literal character
    /// matches in place; only then are the editable characters read, each from its own formatted
    /// index.
    /// </summary>
    private bool TrySetFormatted(string input)
    {
        if (input.Length != _positionAtFormatted.Length)
        {
            return false;
        }
        for (var i = 0; i < _positions.Length; i++)
        {
            if (_positions[i].Editable)
            {
                continue;
            }
            var literal = _positions[i].Literal;
            var start = _formattedStart[i];
            for (var j = 0; j < literal.Length; j++)
            {
                if (input[start + j] != literal[j])
                {
                    return false;
                }
            }
        }
        foreach (var position in _editablePositions)
        {
            var value = input[_formattedStart[position]];
            // Prompt characters leave their slot empty, and invalid characters are also left empty
            // rather than rejecting the whole input, so the method still returns true.
            if (value == _promptChar)
            {
                continue;
            }
            var shifted = Shift(_positions[position], value);
            if (Valid(_positions[position].Kind, shifted))
            {
                _values[position] = shifted;
            }
        }
        return true;
    }

    /// <summary>
    /// Negative input is clamped to 0; returns -1 when no editable slot remains at or after the
    /// position.
    /// </summary>
    private int NextEditablePosition(int position)
    {
        for (var i = Math.Max(0, position); i < _positions.Length; i++)
        {
            if (_positions[i].Editable)
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// Linear search; InsertAt only calls this with a target already known to be editable.
    /// </summary>
    private int EditableIndexOf(int position)
    {
        for (var i = 0; i < _editablePositions.Length; i++)
        {
            if (_editablePositions[i] == position)
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// '\0' is refused because _values uses it as the empty marker, and every character in
    /// SpecialMaskCharacters is refused as well.
    /// </summary>
    private static void ValidatePromptChar(char promptChar)
    {
        if (promptChar == '\0' || SpecialMaskCharacters.IndexOf(promptChar) >= 0)
        {
            throw new ArgumentException("The prompt character cannot be a mask character.", nameof(promptChar));
        }
    }

    /// <summary>
    /// Falls back to the mask character itself when the culture supplies a null or empty string, so
    /// each culture-dependent literal keeps at least one character.
    /// </summary>
    private static string Expand(string separator, char maskChar) =>
        string.IsNullOrEmpty(separator) ? maskChar.ToString() : separator;

    /// <summary>
    /// A '\\' makes the next character a literal; a trailing backslash with nothing after it falls
    /// through to the default case and becomes a literal backslash. '&gt;' and '&lt;' set the case
    /// shift for all following elements until the other one appears, and neither adds an element.
    /// '|' adds no element and only marks the next element as not required.
    /// </summary>
    private static MaskPosition[] ParseMask(string mask, CultureInfo culture)
    {
        var positions = new List<MaskPosition>(mask.Length);
        var caseShift = '\0';
        var nextLiteral = false;
        for (var index = 0; index < mask.Length; index++)
        {
            var c = mask[index];
            if (c == '\\' && index + 1 < mask.Length)
            {
                positions.Add(MaskPosition.FromLiteral(mask[++index].ToString()));
                continue;
            }
            if (c == '>')
            {
                caseShift = '>';
                continue;
            }
            if (c == '<')
            {
                caseShift = '<';
                continue;
            }
            if (c == '|')
            {
                nextLiteral = true;
                continue;
            }
            var required = !nextLiteral;
            nextLiteral = false;
            // The optional characters '9' and '#', '?', 'a' and 'C' map to the same kinds as '0',
            // 'L', 'A' and '&' with required set to false, so Valid deals with just four kinds;
            // '#' therefore accepts digits only, exactly like '9'.
            switch (c)
            {
                case '0':
                    positions.Add(MaskPosition.FromKind('0', required, caseShift));
                    break;
                case '9':
                case '#':
                    positions.Add(MaskPosition.FromKind('9', false, caseShift));
                    break;
                case 'L':
                    positions.Add(MaskPosition.FromKind('L', required, caseShift));
                    break;
                case '?':
                    positions.Add(MaskPosition.FromKind('L', false, caseShift));
                    break;
                case 'A':
                    positions.Add(MaskPosition.FromKind('A', required, caseShift));
                    break;
                case 'a':
                    positions.Add(MaskPosition.FromKind('A', false, caseShift));
                    break;
                case '&':
                    positions.Add(MaskPosition.FromKind('&', required, caseShift));
                    break;
                case 'C':
                    positions.Add(MaskPosition.FromKind('&', false, caseShift));
                    break;
                // These five characters are replaced by the culture's strings, which may be longer
                // than one character, for example a multi-letter currency symbol.
                case '.':
                    positions.Add(MaskPosition.FromLiteral(Expand(culture.NumberFormat.NumberDecimalSeparator, c)));
                    break;
                case ',':
                    positions.Add(MaskPosition.FromLiteral(Expand(culture.NumberFormat.NumberGroupSeparator, c)));
                    break;
                case ':':
                    positions.Add(MaskPosition.FromLiteral(Expand(culture.DateTimeFormat.TimeSeparator, c)));
                    break;
                case '/':
                    positions.Add(MaskPosition.FromLiteral(Expand(culture.DateTimeFormat.DateSeparator, c)));
                    break;
                case '$':
                    positions.Add(MaskPosition.FromLiteral(Expand(culture.NumberFormat.CurrencySymbol, c)));
                    break;
                default:
                    positions.Add(MaskPosition.FromLiteral(c.ToString()));
                    break;
            }
        }
        return positions.ToArray();
    }

    /// <summary>
    /// Invariant casing keeps the stored value independent of the provider's culture.
    /// </summary>
    private static char Shift(in MaskPosition position, char c) => position.CaseShift switch
    {
        '<' => char.ToLowerInvariant(c),
        '>' => char.ToUpperInvariant(c),
        _ => c,
    };

    /// <summary>
    /// '0' and '9' accept ASCII digits only, 'L' ASCII letters only and 'A' either; '&amp;' accepts
    /// any non-control character, so non-ASCII letters are accepted only in '&amp;' slots.
    /// </summary>
    private static bool Valid(char kind, char c) => kind switch
    {
        '0' or '9' => c is >= '0' and <= '9',
        'L' => IsAsciiLetter(c),
        'A' => IsAsciiLetter(c) || c is >= '0' and <= '9',
        _ => !char.IsControl(c),
    };

    private static bool IsAsciiLetter(char c) =>
        (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z');
}
