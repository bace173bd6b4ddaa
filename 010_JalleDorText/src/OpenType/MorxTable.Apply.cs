using JalleDor.Text.Shaping;

namespace JalleDor.Text.OpenType;

internal sealed partial class MorxTable {
	/// <summary>Runs every enabled subtable over the buffer, in chain order.</summary>
	public void Apply(GlyphBuffer b) {
		var s = _data.Span;
		foreach (var sub in _subtables) {
			// A descending subtable processes the glyphs from the end of the text. Without the logical
			// bit the order is the layout order, which runs against the text when it is right-to-left.
			bool reverse = sub.Descending != (!sub.Logical && b.RightToLeft);
			if (reverse) ReverseInfo(b);
			switch (sub.Type) {
				case 0: ApplyRearrangement(s, sub.DataOffset, sub.DataLength, b); break;
				case 1: ApplyContextual(s, sub.DataOffset, sub.DataLength, b); break;
				case 2: ApplyLigature(s, sub.DataOffset, sub.DataLength, b); break;
				case 4: ApplyNonContextual(s, sub.DataOffset, b); break;
				case 5: ApplyInsertion(s, sub.DataOffset, sub.DataLength, b); break;
			}
			if (reverse) ReverseInfo(b);
		}
	}

	/// <summary>Whether no subtable can change <paramref name="glyph"/> when it starts the text.</summary>
	public bool IsGlyphNeutral(ushort glyph) {
		var s = _data.Span;
		try {
			foreach (var sub in _subtables) {
				bool neutral = sub.Type switch {
					0 => IsRearrangementNeutral(s, sub.DataOffset, sub.DataLength, glyph),
					1 => IsContextualNeutral(s, sub.DataOffset, sub.DataLength, glyph),
					2 => IsLigatureNeutral(s, sub.DataOffset, sub.DataLength, glyph),
					4 => !AatLookup.TryLookup(s, sub.DataOffset, glyph, out _),
					5 => IsInsertionNeutral(s, sub.DataOffset, sub.DataLength, glyph),
					_ => true,
				};
				if (!neutral) return false;
			}
			return true;
		}
		catch (InvalidFontException) {
			return false;
		}
	}
}
