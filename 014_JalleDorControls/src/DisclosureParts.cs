using JalleDor.Controls.Primitives;
using JalleDor.UI;

namespace JalleDor.Controls;

/// <summary>Shared trigger attribute helper for the disclosure controls.</summary>
internal static class DisclosureParts
{
	/// <summary>
	/// A null label yields a null aria-label value, and disabled is the inverse of enabled.
	/// </summary>
	internal static AttributeDictionary TriggerAttributes(string? label, bool enabled) => new()
	{
		["part"] = "trigger",
		["aria-label"] = label,
		["disabled"] = !enabled,
	};
}
