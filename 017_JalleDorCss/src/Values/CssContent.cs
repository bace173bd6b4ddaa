namespace JalleDor.Css.Values
{
    using System;
    using System.Collections.Generic;
    using JalleDor.Css.Syntax;

    /// <summary>One piece of a formatted <c>content</c> value (CSS Content 3 §3.1).</summary>
    public readonly struct CssContentItem : IEquatable<CssContentItem>
    {
        /// <summary>
        /// Which fields matter depends on kind: Text for strings and counter names, Separator only
        /// for counters(), CounterStyle for both counter forms, Image for images.
        /// </summary>
        public CssContentItem(CssContentItemKind kind, string? text, string? separator = null, string? counterStyle = null, CssImage? image = null)
        {
            Kind = kind;
            Text = text;
            Separator = separator;
            CounterStyle = counterStyle;
            Image = image;
        }

        public CssContentItemKind Kind { get; }

        /// <summary>The literal text (<see cref="CssContentItemKind.String"/>), or the counter name
        /// (<c>counter()</c>/<c>counters()</c>).</summary>
        public string? Text { get; }

        /// <summary><c>counters()</c>' per-level separator string.</summary>
        public string? Separator { get; }

        /// <summary>The counter <c>style</c> argument (e.g. <c>"upper-roman"</c>), or <c>null</c>
        /// for the default (<c>"decimal"</c>).</summary>
        public string? CounterStyle { get; }

        /// <summary>The image (<see cref="CssContentItemKind.Image"/>).</summary>
        public CssImage? Image { get; }

        /// <summary>
        /// String == is ordinal. Image goes through object.Equals, so two null images are equal.
        /// </summary>
        public bool Equals(CssContentItem o) => Kind == o.Kind && Text == o.Text && Separator == o.Separator
            && CounterStyle == o.CounterStyle && Equals(Image, o.Image);

        public override bool Equals(object? obj) => obj is CssContentItem o && Equals(o);

        /// <summary>
        /// Separator and CounterStyle are not hashed. Items differing only there share a hash,
        /// which Equals then separates.
        /// </summary>
        public override int GetHashCode() => HashCodeCompat.Combine((int)(byte)Kind, Text?.GetHashCode() ?? 0, Image?.GetHashCode() ?? 0);

        /// <summary>CSSOM serialization (<c>"a" counter(page)</c>, <c>open-quote</c>, …).</summary>
        public override string ToString()
        {
            switch (Kind)
            {
                case CssContentItemKind.String: return CssSerializer.SerializeString(Text ?? string.Empty);
                case CssContentItemKind.Image: return Image?.ToString() ?? "none";
                // A null style is omitted, leaving the default decimal implied.
                case CssContentItemKind.Counter: return "counter(" + Text + (CounterStyle == null ? string.Empty : ", " + CounterStyle) + ")";
                case CssContentItemKind.Counters: return "counters(" + Text + ", " + CssSerializer.SerializeString(Separator ?? string.Empty) + (CounterStyle == null ? string.Empty : ", " + CounterStyle) + ")";
                case CssContentItemKind.OpenQuote: return "open-quote";
                case CssContentItemKind.CloseQuote: return "close-quote";
                case CssContentItemKind.NoOpenQuote: return "no-open-quote";
                // Covers NoCloseQuote and any other kind value.
                default: return "no-close-quote";
            }
        }
    }

    /// <summary>The <c>content</c> property value (CSS Content 3 §3): <c>normal</c>, <c>none</c> or a
    /// sequence of generated things, with an optional accessibility alternative.</summary>
    public sealed class CssContent : IEquatable<CssContent>
    {
        /// <summary>
        /// Shared instances, both with no items and no alternative text.
        /// </summary>
        public static readonly CssContent Normal = new CssContent(CssContentKind.Normal, Array.Empty<CssContentItem>(), null);
        public static readonly CssContent None = new CssContent(CssContentKind.None, Array.Empty<CssContentItem>(), null);

        private readonly CssContentItem[] _items;

        /// <summary>
        /// The array is stored without copying, so the caller must not change it afterwards.
        /// </summary>
        internal CssContent(CssContentKind kind, CssContentItem[] items, string? altText)
        {
            Kind = kind;
            _items = items;
            AltText = altText;
        }

        public CssContentKind Kind { get; }

        public IReadOnlyList<CssContentItem> Items => _items;

        /// <summary>The accessibility alternative text after <c>/</c> (e.g. <c>"content:'1.' / 'item '"</c>).</summary>
        public string? AltText { get; }

        /// <summary>The concatenated string when the value is a plain list of strings; <c>null</c> otherwise.</summary>
        public string? PlainText
        {
            get
            {
                // Normal and None yield null; an empty list yields the empty string.
                if (Kind != CssContentKind.List) { return null; }
                var sb = new System.Text.StringBuilder();
                foreach (CssContentItem item in _items)
                {
                    // Any non-string item makes the whole value non-plain.
                    if (item.Kind != CssContentItemKind.String) { return null; }
                    sb.Append(item.Text);
                }
                return sb.ToString();
            }
        }

        public bool Equals(CssContent? o)
        {
            if (ReferenceEquals(this, o)) { return true; }
            // Items are compared in order, so the same items in a different order are unequal.
            if (o == null || Kind != o.Kind || AltText != o.AltText || _items.Length != o._items.Length) { return false; }
            for (int i = 0; i < _items.Length; i++)
            {
                if (!_items[i].Equals(o._items[i])) { return false; }
            }
            return true;
        }

        public override bool Equals(object? obj) => obj is CssContent o && Equals(o);

        /// <summary>
        /// AltText is not hashed. Values differing only there share a hash, which Equals then
        /// separates.
        /// </summary>
        public override int GetHashCode()
        {
            int h = (byte)Kind;
            foreach (CssContentItem item in _items) { h = HashCodeCompat.Combine(h, item.GetHashCode()); }
            return h;
        }

        /// <summary>CSSOM serialization: items space-separated, then <c>" / "</c> plus the serialized
        /// alternative text when set (CSS Content 3 §3.1).</summary>
        public override string ToString()
        {
            if (Kind == CssContentKind.Normal) { return "normal"; }
            if (Kind == CssContentKind.None) { return "none"; }
            // Items are boxed so that string.Join uses each item's ToString.
            string list = string.Join(" ", Array.ConvertAll(_items, i => (object)i));
            return AltText != null ? list + " / " + CssSerializer.SerializeString(AltText) : list;
        }
    }

    /// <summary>The <c>quotes</c> property value (CSS Generated Content 3 §3.4): <c>auto</c>, <c>none</c>, or
    /// an even-length list of open/close quote pairs (one pair per nesting level).</summary>
    public sealed class CssQuotes : IEquatable<CssQuotes>
    {
        /// <summary>
        /// Auto and None both hold no strings; only IsAuto tells them apart.
        /// </summary>
        public static readonly CssQuotes Auto = new CssQuotes(true, Array.Empty<string>());
        public static readonly CssQuotes None = new CssQuotes(false, Array.Empty<string>());

        private readonly string[] _strings;

        /// <summary>
        /// The array is stored without copying, so the caller must not change it afterwards.
        /// </summary>
        internal CssQuotes(bool auto, string[] strings)
        {
            IsAuto = auto;
            _strings = strings;
        }

        /// <summary><c>auto</c> — the language's quotation marks.</summary>
        public bool IsAuto { get; }

        /// <summary>The specified quote strings (an even number when set; empty for <c>none</c>/<c>auto</c>).
        /// Pairs cover nesting levels, the last pair repeating.</summary>
        public IReadOnlyList<string> Strings => _strings;

        public bool Equals(CssQuotes? o)
        {
            if (ReferenceEquals(this, o)) { return true; }
            if (o == null || IsAuto != o.IsAuto || _strings.Length != o._strings.Length) { return false; }
            for (int i = 0; i < _strings.Length; i++)
            {
                if (_strings[i] != o._strings[i]) { return false; }
            }
            return true;
        }

        public override bool Equals(object? obj) => obj is CssQuotes o && Equals(o);

        /// <summary>
        /// Hashes only the flag and the count, so lists of equal length share a hash.
        /// </summary>
        public override int GetHashCode() => HashCodeCompat.Combine(IsAuto ? 1 : 0, _strings.Length);

        public override string ToString()
        {
            // Checked first because Auto also has an empty list and would otherwise print as none.
            if (IsAuto) { return "auto"; }
            if (_strings.Length == 0) { return "none"; }
            return string.Join(" ", Array.ConvertAll(_strings, (Converter<string, string>)CssSerializer.SerializeString));
        }
    }
}
