using JalleDor.Markup.Compiler;
using JalleDor.Markup.Compiler.CodeGen;

namespace JalleDor.LanguageServer.Workspace;

/// <summary>
/// Maps between an <c>.jalledor</c> document and the C# the compiler emitted for it, using the
/// <see cref="SourceMapping"/>s the code generator recorded while emitting.
/// </summary>
public sealed class SourceMapper
{
    private readonly SourceText _jalledorSource;
    private readonly SourceText _generatedSource;
    private readonly IReadOnlyList<SourceMapping> _mappings;

    public SourceMapper(SourceText jalledorSource, string generatedCode, IReadOnlyList<SourceMapping> mappings)
    {
        _jalledorSource = jalledorSource;
        _generatedSource = new SourceText(generatedCode ?? string.Empty);
        // Null inputs become empty text and no mappings, so every lookup then fails instead of
        // throwing.
        _mappings = mappings ?? Array.Empty<SourceMapping>();
    }

    public SourceText JalledorSource => _jalledorSource;
    public SourceText GeneratedSource => _generatedSource;
    public IReadOnlyList<SourceMapping> Mappings => _mappings;

    /// <summary>Maps an offset in the <c>.jalledor</c> document to the corresponding generated C# offset.</summary>
    public bool TryJalledorToGenerated(int jalledorOffset, out int generatedOffset, out SourceMapping mapping)
    {
        // Both span ends count as inside, so a caret just after a token still maps. The shortest
        // span wins, and equal lengths go to the higher Rank.
        var bestIndex = -1;
        var bestLength = int.MaxValue;
        for (var i = 0; i < _mappings.Count; i++)
        {
            var m = _mappings[i];
            if (jalledorOffset < m.JalledorSpan.Start || jalledorOffset > m.JalledorSpan.End)
                continue;

            var length = m.JalledorSpan.Length;
            if (length < bestLength || (length == bestLength && IsPreferred(m.Kind, _mappings[bestIndex].Kind)))
            {
                bestIndex = i;
                bestLength = length;
            }
        }

        if (bestIndex < 0)
        {
            generatedOffset = -1;
            mapping = default;
            return false;
        }

        mapping = _mappings[bestIndex];
        var delta = jalledorOffset - mapping.JalledorSpan.Start;
        // The offset within the span carries over but is capped at the generated span's end. For
        // example, jalledor 10..20 mapped to 100..104 with offset 18 gives 104.
        var mapped = mapping.GeneratedSpan.Start + Math.Min(delta, mapping.GeneratedSpan.Length);
        generatedOffset = Math.Clamp(mapped, 0, _generatedSource.Length);
        return true;
    }

    /// <summary>Maps a span in the generated C# to the enclosing span of the <c>.jalledor</c> document.</summary>
    public bool TryGeneratedToJalledor(TextSpan generatedSpan, out TextSpan jalledorSpan, out SourceMapping mapping)
    {
        var bestIndex = -1;
        var bestLength = int.MaxValue;
        for (var i = 0; i < _mappings.Count; i++)
        {
            var m = _mappings[i];
            // An empty span may sit on a mapping's end, but a non-empty one must start before it.
            var intersects = generatedSpan.Length == 0
                ? generatedSpan.Start >= m.GeneratedSpan.Start && generatedSpan.Start <= m.GeneratedSpan.End
                : generatedSpan.Start >= m.GeneratedSpan.Start && generatedSpan.Start < m.GeneratedSpan.End;
            if (!intersects) continue;

            // Narrowest containing mapping wins; fall back to the smallest overlapping one.
            var containsFully = generatedSpan.End <= m.GeneratedSpan.End;
            // The million-character penalty ranks any fully containing mapping ahead of every
            // partial overlap, provided spans stay under that size.
            var length = m.GeneratedSpan.Length + (containsFully ? 0 : 1_000_000);
            if (length < bestLength)
            {
                bestIndex = i;
                bestLength = length;
            }
        }

        if (bestIndex < 0)
        {
            jalledorSpan = default;
            mapping = default;
            return false;
        }

        mapping = _mappings[bestIndex];
        // Equal lengths are taken as a one-to-one copy and sliced. For example, generated 200..210
        // mapped to jalledor 50..60 turns span 203..205 into 53..55. Otherwise the whole jalledor span
        // is returned.
        if (mapping.JalledorSpan.Length == mapping.GeneratedSpan.Length)
        {
            var rangeStart = Math.Clamp(generatedSpan.Start - mapping.GeneratedSpan.Start, 0, mapping.JalledorSpan.Length);
            var rangeEnd = Math.Clamp(generatedSpan.End - mapping.GeneratedSpan.Start, rangeStart, mapping.JalledorSpan.Length);
            jalledorSpan = TextSpan.FromBounds(mapping.JalledorSpan.Start + rangeStart, mapping.JalledorSpan.Start + rangeEnd);
        }
        else
        {
            jalledorSpan = mapping.JalledorSpan;
        }
        return true;
    }

    /// <summary>Applies LSP text edits (full or incremental) to the current document text.</summary>
    public static string ApplyChanges(string text, IReadOnlyList<LspTextChange> changes)
    {
        var current = text;
        foreach (var change in changes)
        {
            if (change.Range is not { } range)
            {
                // A change without a range replaces the whole document.
                current = change.Text;
                continue;
            }
            // Each range refers to the text after earlier changes, so the SourceText is rebuilt
            // for every change.
            var source = new SourceText(current);
            var start = PositionToOffset(source, range.Start);
            var end = PositionToOffset(source, range.End);
            // A reversed range becomes an insertion at its start.
            if (end < start) end = start;
            current = string.Concat(current.AsSpan(0, start), change.Text, current.AsSpan(end));
        }
        return current;
    }

    /// <summary>Converts an LSP (0-based line/character) position into a source offset.</summary>
    public static int PositionToOffset(SourceText source, LspPosition position)
    {
        // Negative lines clamp to the start of the text, and lines past the last clamp to its end.
        if (source.Length == 0 || position.Line < 0) return 0;
        if (position.Line >= source.LineCount) return source.Length;
        var lineIndex = position.Line + 1; // SourceText lines are 1-based
        var lineStart = source.GetLineStart(lineIndex);
        var lineEnd = lineIndex < source.LineCount ? source.GetLineStart(lineIndex + 1) : source.Length;
        // Line terminators are excluded, so an overlong character stays on its own line. In
        // "ab\r\n", character 9 gives the offset after b.
        while (lineEnd > lineStart && (source[lineEnd - 1] == '\n' || source[lineEnd - 1] == '\r'))
            lineEnd--;
        return Math.Clamp(lineStart + Math.Max(0, position.Character), lineStart, lineEnd);
    }

    /// <summary>Converts a source offset into an LSP (0-based line/character) position.</summary>
    public static LspPosition OffsetToPosition(SourceText source, int offset)
    {
        var clamped = Math.Clamp(offset, 0, source.Length);
        var pos = source.GetLinePosition(clamped);
        // SourceText positions are 1-based, while LSP positions are 0-based.
        return new LspPosition(Math.Max(0, pos.Line - 1), Math.Max(0, pos.Column - 1));
    }

    /// <summary>Converts a <see cref="TextSpan"/> into an LSP range.</summary>
    public static LspRange SpanToRange(SourceText source, TextSpan span) =>
        new(OffsetToPosition(source, span.Start), OffsetToPosition(source, span.End));

    /// <summary>
    /// Breaks length ties in TryJalledorToGenerated, where the higher rank wins.
    /// </summary>
    private static bool IsPreferred(SourceMappingKind candidate, SourceMappingKind current) =>
        Rank(candidate) > Rank(current);

    private static int Rank(SourceMappingKind kind) => kind switch
    {
        SourceMappingKind.AttributeValue => 10,
        SourceMappingKind.MarkupExtension => 9,
        SourceMappingKind.ResourceDefinition => 8,
        SourceMappingKind.BindingDefinition => 7,
        SourceMappingKind.Tag => 6,
        SourceMappingKind.ChildContent => 5,
        SourceMappingKind.Node => 4,
        SourceMappingKind.AttributeName => 3,
        SourceMappingKind.Component => 2,
        _ => 1,
    };
}
