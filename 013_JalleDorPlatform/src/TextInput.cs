using System;
using System.Collections.Generic;
using JalleDor.Graphics;
using JalleDor.Threading;

namespace JalleDor.Platform
{
    /// <summary>
    /// A half-open [Start, End) range, as ToString shows. The constructor guarantees 0 &lt;= Start
    /// &lt;= End.
    /// </summary>
    public readonly struct TextInputRange : IEquatable<TextInputRange>
    {
        public TextInputRange(int start, int end)
        {
            // Negative ends are raised to 0 before reversed ends are swapped. For example, (5, 2)
            // gives [2, 5), (-3, 4) gives [0, 4), and (3, -1) gives [0, 3).
            if (start < 0) start = 0;
            if (end < 0) end = 0;
            if (end < start)
            {
                var t = end;
                end = start;
                start = t;
            }

            Start = start;
            End = end;
        }

        /// <summary>
        /// A caret is an empty range. A negative offset becomes [0, 0).
        /// </summary>
        public static TextInputRange Caret(int offset) => new TextInputRange(offset, offset);

        public int Start { get; }
        public int End { get; }
        public int Length => End - Start;
        public bool IsEmpty => Start == End;

        public TextInputRange Clamp(int length)
        {
            // A negative length counts as 0. For example, [3, 10) clamped to 6 gives [3, 6),
            // clamped to 2 gives [2, 2), and clamped to -1 gives [0, 0).
            var any = Math.Max(0, length);
            return new TextInputRange(Math.Min(Start, any), Math.Min(End, any));
        }

        public bool Equals(TextInputRange other) => Start == other.Start && End == other.End;
        public override bool Equals(object? obj) => obj is TextInputRange o && Equals(o);
        public override int GetHashCode() => Start * 397 ^ End;
        public static bool operator ==(TextInputRange a, TextInputRange b) => a.Equals(b);
        public static bool operator !=(TextInputRange a, TextInputRange b) => !a.Equals(b);
        public override string ToString() => "[" + Start + ", " + End + ")";
    }

    /// Hints passed to the platform input method (Android's
    /// <c>EditorInfo.inputType</c>, AppKit's <c>NSTextContentType</c>, Win32's
    /// IME mode, browser <c>inputMode</c> / <c>type</c>). The default is a
    /// plain text field; specialised fields (e-mail, URL, password) can
    /// request appropriate keyboard hints without each backend guessing.
    public readonly struct TextInputOptions : IEquatable<TextInputOptions>
    {
        public TextInputOptions(
            TextInputContentType contentType = TextInputContentType.Text,
            bool multiline = false,
            bool autoCorrect = true)
        {
            ContentType = contentType;
            Multiline = multiline;
            // Autocorrect is forced off for Password and NewPassword, whatever the argument says.
            AutoCorrect = autoCorrect && contentType != TextInputContentType.Password
                                       && contentType != TextInputContentType.NewPassword;
            // default(TextInputOptions) skips this constructor, leaving AutoCorrect and
            // ShowSuggestions false. Those values differ from an instance built through this
            // constructor.
            ShowSuggestions = true;
            // Default to a permissive autodetect so the OS shows its own
            // keyboard-or-numeric choice without us overcommitting.
            InputMode = TextInputMode.Default;
            ReturnKeyType = TextInputReturnKeyType.Default;
            AutoCapitalization = TextInputAutoCapitalization.None;
        }

        public TextInputContentType ContentType { get; }
        public bool Multiline { get; }
        public bool AutoCorrect { get; }
        /// <summary>
        /// Derived from ContentType, so Equals and GetHashCode leave it out.
        /// </summary>
        public bool IsPassword => ContentType is TextInputContentType.Password
                                              or TextInputContentType.NewPassword;

        /// Hint to the platform about where the field's keyboard / input method should land.
        public TextInputMode InputMode { get; init; }

        /// Return-key hint. Mobile (Android, iOS) renders this as a key
        /// glyph; desktop ignores it.
        public TextInputReturnKeyType ReturnKeyType { get; init; }

        /// Whether the platform should auto-capitalise input (sentence start, words, all caps, none).
        public TextInputAutoCapitalization AutoCapitalization { get; init; }

        /// True when the input should be private — disables autocorrect, autocompletion, learning dictionary updates.
        public bool IsSensitive { get; init; }

        /// Suggestion-popup policy. The constructor defaults it to <c>true</c>.
        public bool ShowSuggestions
        {
            get;
            init;
        }

        /// True for fields that should appear editable but reject any
        /// keystroke at the OS level.
        public bool IsReadOnly { get; init; }

        /// Locale tags the editor expects (BCP-47). Order matters; first
        /// is the primary locale OS hints prefer.
        public IReadOnlyList<string>? LocaleHints { get; init; }

        /// <summary>
        /// Must stay in step with GetHashCode. Locale hints compare by position with ordinal string
        /// rules.
        /// </summary>
        public bool Equals(TextInputOptions o) =>
               ContentType == o.ContentType
            && Multiline == o.Multiline
            && AutoCorrect == o.AutoCorrect
            && InputMode == o.InputMode
            && ReturnKeyType == o.ReturnKeyType
            && AutoCapitalization == o.AutoCapitalization
            && IsSensitive == o.IsSensitive
            && ShowSuggestions == o.ShowSuggestions
            && IsReadOnly == o.IsReadOnly
            && LocaleHintsEqual(LocaleHints, o.LocaleHints);

        public override bool Equals(object? obj) => obj is TextInputOptions o && Equals(o);

        public override int GetHashCode()
        {
            // Fold the enum / bool fields first (cheap), then walk locale
            // tags. Locale tag order matters for the equality contract so
            // we fold positionally rather than XORing.
            int h = HashCodeCompat.Combine((int)ContentType, (int)ReturnKeyType);
            h = HashCodeCompat.Combine(h, (int)InputMode);
            h = HashCodeCompat.Combine(h, (int)AutoCapitalization);
            // Each flag gets its own bit. For example, Multiline plus ShowSuggestions folds as 1 |
            // 8 = 9.
            h = HashCodeCompat.Combine(h,
                  (Multiline ? 1 : 0)
                | (AutoCorrect ? 2 : 0)
                | (IsSensitive ? 4 : 0)
                | (ShowSuggestions ? 8 : 0)
                | (IsReadOnly ? 16 : 0));
            var locales = LocaleHints;
            if (locales is not null)
            {
                // Null lists skip this block while empty lists fold their count of 0. This matches
                // Equals, which treats null and empty as unequal.
                h = HashCodeCompat.Combine(h, locales.Count);
                for (var i = 0; i < locales.Count; i++)
                    h = HashCodeCompat.Combine(h, locales[i]?.GetHashCode() ?? 0);
            }
            return h;
        }

        /// Positional, ordinal comparison of locale tags.
        private static bool LocaleHintsEqual(IReadOnlyList<string>? a, IReadOnlyList<string>? b)
        {
            // Covers both-null and the same list instance before any element walk.
            if (ReferenceEquals(a, b)) return true;
            if (a is null || b is null) return false;
            if (a.Count != b.Count) return false;
            for (var i = 0; i < a.Count; i++)
                if (!string.Equals(a[i], b[i], StringComparison.Ordinal)) return false;
            return true;
        }
    }

    /// Backend-owned IME or text-input client integration. The backend calls
    /// <see cref="SetClient"/> after binding a native input view to its current UI thread.
    public abstract class TextInputMethod
    {
        private ITextInputClient? _client;
        /// Raised after <see cref="Client"/> changes. Consumers must marshal back
        /// to their UI thread before touching the client.
        public event Action<ITextInputClient?>? ClientChanged;

        /// Current text-input client.
        public ITextInputClient? Client => _client;

        /// <summary>
        /// Setting the same instance again is a no-op and raises nothing. Otherwise the field is
        /// updated first, so OnClientChanged and then ClientChanged both observe the new Client.
        /// </summary>
        public void SetClient(ITextInputClient? client)
        {
            if (ReferenceEquals(_client, client)) return;
            var old = _client;
            _client = client;
            OnClientChanged(old, client);
            ClientChanged?.Invoke(client);
        }

        /// Called by widgets when text, selection, bounds or text input options change.
        public virtual void NotifyStateChanged() { }
        /// Called after an app-responsibility edit so a still-composing IME does
        /// not overwrite the update with stale preedit text.
        public virtual void ResetComposition() { }
        public virtual void Show() { }
        public virtual void Hide() { }

        /// True when the platform IME (Windows ITfContext) owns Ctrl+Z/X/C/V;
        /// the widget event router then skips the application handler so
        /// both paths do not apply the operation.
        public virtual bool HandlesClipboardShortcuts => false;

        /// <summary>
        /// Backend hook that runs before ClientChanged subscribers, with both the old and new
        /// client. Either may be null.
        /// </summary>
        protected abstract void OnClientChanged(ITextInputClient? oldClient, ITextInputClient? newClient);
    }
}
