using System.Collections.Generic;
using JalleDor.Markup.Compiler.Syntax;

namespace JalleDor.Markup.Compiler.Syntax
{
    /// <summary>How severe a markup diagnostic is.</summary>
    public enum DiagnosticSeverity
    {
        Error,
        Warning,
        Info,
    }
}

namespace JalleDor.Markup.Compiler
{
    /// <summary>One diagnostic: a code such as AW4001, a message, the span it covers and its severity.</summary>
    public sealed class MarkupDiagnostic
    {
        public MarkupDiagnostic(string code, string message, TextSpan span, DiagnosticSeverity severity)
        {
            Code = code;
            Message = message;
            Span = span;
            Severity = severity;
        }

        public string Code { get; }
        public string Message { get; }
        public TextSpan Span { get; }
        public DiagnosticSeverity Severity { get; }
        public bool IsError => Severity == DiagnosticSeverity.Error;

        public override string ToString() => Code + " " + Span + ": " + Message;
    }

    /// <summary>Collects the diagnostics reported against one source text.</summary>
    public sealed class DiagnosticBag
    {
        private readonly List<MarkupDiagnostic> _items = new();

        public DiagnosticBag(SourceText source)
        {
            Source = source;
        }

        public SourceText Source { get; }
        public int Count => _items.Count;
        public IReadOnlyList<MarkupDiagnostic> Items => _items;

        public void Error(string code, TextSpan span, string message) => _items.Add(new MarkupDiagnostic(code, message, span, DiagnosticSeverity.Error));

        public void Warning(string code, TextSpan span, string message) => _items.Add(new MarkupDiagnostic(code, message, span, DiagnosticSeverity.Warning));

        /// <summary>Drops the diagnostics reported after the first <paramref name="count"/>.</summary>
        public void Truncate(int count)
        {
            if (count < _items.Count) _items.RemoveRange(count, _items.Count - count);
        }

        public void AddRange(IEnumerable<MarkupDiagnostic> diagnostics) => _items.AddRange(diagnostics);
    }
}
