/*
 * Parses comma-separated lists for mask-repeat, mask-position and mask-size. An item parser only
 * has to consume one item. List then copies the consumed tokens as normalized text and stores the
 * joined string as a single precomputed value.
 */
using System.Text;
using JalleDor.Css.Syntax;

namespace JalleDor.Css.Values
{
	internal static class RawParsers
	{
		private delegate bool ItemParser(ref ValueReader r);

		/// <summary>
		/// Requires at least one item, a comma between items and nothing after the last one. Items
		/// are joined with ", ".
		/// </summary>
		private static CssValue? List(ref ValueReader r, ItemParser item)
		{
			var sb = new StringBuilder();
			int count = 0;

			while (true)
			{
				r.SkipWhitespace();

				int before = r.Position;

				// Fails if an item fails or the list exceeds 1024 items.
				if (!item(ref r) || ++count > 1024)
					return null;

				if (count > 1)
					sb.Append(", ");

				// Copies exactly the tokens the item consumed, from before to the current
				// position.
				AppendNormalized(sb, in r, before, r.Position);

				if (r.AtEnd)
					break;

				if (!r.TryComma())
					return null;
			}

			return new PrecomputedValue<string>(sb.ToString());
		}

		internal static string SliceNormalized(in ValueReader r, int start, int end)
		{
			var sb = new StringBuilder();
			AppendNormalized(sb, in r, start, end);

			return sb.ToString();
		}

		/// <summary>
		/// Drops leading and trailing whitespace and collapses each run of inner whitespace to one
		/// space, because a space is written only before a following non-whitespace token.
		/// </summary>
		private static void AppendNormalized(
			StringBuilder sb, in ValueReader r, int start, int end)
		{
			bool pending = false;
			bool space   = false;

			for (int i = start; i < end; i++)
			{
				CssComponentValue cv = r.PeekAt(i);

				if (cv is CssToken t && t.Type == CssTokenType.Whitespace)
				{
					if (pending)
						space = true;

					continue;
				}

				if (space)
				{
					sb.Append(' ');
					space = false;
				}

				sb.Append(cv.ToCss());
				pending = true;
			}
		}

		public static CssValue? MaskRepeat(ref ValueReader r) => List(ref r, RepeatItem);

		internal static bool RepeatItem(ref ValueReader x)
		{
			string word = x.PeekIdentLower();

			// repeat-x and repeat-y must stand alone.
			if (word is "repeat-x" or "repeat-y")
			{
				x.Advance();

				return true;
			}

			int n = 0;

			// Takes one or two keywords, such as "space round".
			while (n < 2 && (word is "repeat" or "space" or "round" or "no-repeat"))
			{
				x.Advance();
				n++;

				word = x.PeekIdentLower();
			}

			return n > 0;
		}

		public static CssValue? MaskPosition(ref ValueReader r) => List(ref r, PositionItem);

		/// <summary>
		/// The parsed position and size are discarded. Only the tokens consumed matter here.
		/// </summary>
		internal static bool PositionItem(ref ValueReader x)
			=> BackgroundParsers.Position(ref x, out _, out _);

		public static CssValue? MaskSize(ref ValueReader r) => List(ref r, SizeItem);

		internal static bool SizeItem(ref ValueReader x)
			=> BackgroundParsers.Size(ref x, out _);
	}
}
