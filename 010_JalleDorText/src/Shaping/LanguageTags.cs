/*
 * Converts a language string into a packed OpenType language-system tag, using 0 for empty or
 * unrecognized input. ToOpenType checks a per-thread cache of the last input, calls Map on a miss,
 * then stores the input and its result. Map takes the primary subtag and looks it up
 * case-insensitively, except Chinese, where a script or region subtag picks the tag.
 */
using JalleDor.Text.OpenType;

namespace JalleDor.Text.Shaping;

/// <summary>
/// Maps BCP-47 language tags to OpenType language system tags.
/// </summary>
internal static class LanguageTags
{
	/// <summary>
	/// Each thread keeps its own last input and tag, so the pair written at the end of ToOpenType
	/// is never mixed with another thread's pair.
	/// </summary>
	[ThreadStatic]
	private static string? t_lastLanguage;
	[ThreadStatic]
	private static uint t_lastTag;

	public static uint ToOpenType(string? language)
	{
		// Null and empty input return 0 without touching the cache.
		if (string.IsNullOrEmpty(language))
			return 0;

		// Fast path for consecutive shaping sessions with same language.
		if ((object?)language == t_lastLanguage)
			return t_lastTag;

		// The cache check compares references, so an equal string held in a different instance
		// misses and is mapped again, which still gives the same tag.
		uint tag = Map(language);

		t_lastLanguage = language;
		t_lastTag = tag;
		return tag;
	}

	private static uint Map(string language)
	{
		// Underscores become hyphens, so "pt_BR" and "pt-BR" both give the primary subtag "pt".
		string[] parts = language.Replace('_', '-').Split('-');
		string primary = parts[0];

		// Chinese needs script/region to disambiguate.
		if (primary.Equals("zh", StringComparison.OrdinalIgnoreCase))
		{
			// Subtags are checked in order and the first match wins: "zh-Hant-HK" gives ZHT at
			// "Hant", while "zh-HK-Hant" gives ZHH.
			foreach (string part in parts)
			{
				if (part.Equals("Hant", StringComparison.OrdinalIgnoreCase)
					|| part.Equals("TW", StringComparison.OrdinalIgnoreCase))
				{
					return OpenTypeTag.Make("ZHT ");
				}

				if (part.Equals("HK", StringComparison.OrdinalIgnoreCase)
					|| part.Equals("MO", StringComparison.OrdinalIgnoreCase))
				{
					return OpenTypeTag.Make("ZHH ");
				}
			}

			// With no script or region marker, as in "zh" or "zh-CN", the result is ZHS.
			return OpenTypeTag.Make("ZHS ");
		}

		// The lookup ignores case, so "EN-us" gives ENG, and an unlisted subtag such as "xx" gives
		// 0.
		if (!s_map.TryGetValue(primary, out string? tag))
			return 0; // DFLT or unrecognized

		return OpenTypeTag.Make(tag);
	}

	// ISO 639-1 / 639-2/B → OpenType language system tag (4 chars, padded with space).
	private static readonly Dictionary<string, string> s_map = new(StringComparer.OrdinalIgnoreCase)
	{
		["ar"] = "ARA ", ["az"] = "AZE ", ["be"] = "BEL ",
		["bg"] = "BGR ", ["bn"] = "BEN ", ["ca"] = "CAT ",
		["cs"] = "CSY ", ["cy"] = "WEL ", ["da"] = "DAN ",
		["de"] = "DEU ", ["el"] = "ELL ", ["en"] = "ENG ",
		["es"] = "ESP ", ["et"] = "ETI ", ["eu"] = "EUQ ",
		["fa"] = "FAR ", ["fi"] = "FIN ", ["fr"] = "FRA ",
		["ga"] = "IRI ", ["gl"] = "GAL ", ["gu"] = "GUJ ",
		["he"] = "IWR ", ["iw"] = "IWR ", ["hi"] = "HIN ",
		["hr"] = "HRV ", ["hu"] = "HUN ", ["hy"] = "HYE ",
		["id"] = "IND ", ["is"] = "ISL ", ["it"] = "ITA ",
		["ja"] = "JAN ", ["ka"] = "KAT ", ["kk"] = "KAZ ",
		["km"] = "KHM ", ["kn"] = "KAN ", ["ko"] = "KOR ",
		["ku"] = "KUR ", ["ky"] = "KIR ", ["lt"] = "LTH ",
		["lv"] = "LVI ", ["mk"] = "MKD ", ["ml"] = "MAL ",
		["mn"] = "MNG ", ["mr"] = "MAR ", ["ms"] = "MLY ",
		["mt"] = "MTS ", ["my"] = "BRM ", ["ne"] = "NEP ",
		["nl"] = "NLD ", ["no"] = "NOR ", ["nb"] = "NOR ",
		["nn"] = "NYN ", ["pa"] = "PAN ", ["pl"] = "PLK ",
		["ps"] = "PAS ", ["pt"] = "PTG ", ["ro"] = "ROM ",
		["mo"] = "MOL ", ["ru"] = "RUS ", ["sd"] = "SND ",
		["sk"] = "SKY ", ["sl"] = "SLV ", ["sq"] = "SQI ",
		["sr"] = "SRB ", ["sv"] = "SVE ", ["sw"] = "SWK ",
		["ta"] = "TAM ", ["te"] = "TEL ", ["th"] = "THA ",
		["tk"] = "TKM ", ["tr"] = "TRK ", ["tt"] = "TAT ",
		["ug"] = "UYG ", ["uk"] = "UKR ", ["ur"] = "URD ",
		["uz"] = "UZB ", ["vi"] = "VIT ", ["yi"] = "JII ",
		["zh"] = "ZHS ",
	};
}
