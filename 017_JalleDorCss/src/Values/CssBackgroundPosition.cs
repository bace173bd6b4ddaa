/*
 * Holds background-position and background-size lists as written, with each length kept as a
 * CalcNode, and fills in their computed lists in the constructor when no item depends on the
 * element's context. That step runs every node against BackgroundParsers.NeutralContext. If any
 * item is context-dependent, the constructor returns early and Computed stays null, so a caller
 * must compute with a real LengthContext, which BackgroundSizeListValue.Compute accepts for sizes.
 */
using System.Linq;

namespace JalleDor.Css.Values;

/// <summary>
/// A <c>background-position</c> list with each position left symbolic;
/// the computed list is filled in up front when no position depends on
/// the element's context.
/// </summary>
internal sealed class BackgroundPositionListValue : CssValue {
	public BackgroundPositionListValue(CalcNode[] items) {
		Items = items;
		foreach (var item in items)
			if (item.IsContextDependent)
				return;
		var ctx = BackgroundParsers.NeutralContext;
		var computed = new LengthPercentage[items.Length];
		for (int i = 0; i < computed.Length; i++)
			computed[i] = items[i].Compute(in ctx).ToLengthPercentage();
		Computed = new CssList<LengthPercentage>(computed, ", ");
	}

	public CalcNode[] Items { get; }
	public CssList<LengthPercentage> Computed { get; }

	public override string ToString() => BackgroundParsers.Join(Items, n => n.ToString());
}

/// <summary>
/// One background layer size as written, with each length left symbolic
/// so the computed value can keep percentages.
/// </summary>
internal readonly struct SpecifiedBackgroundSize {
	public SpecifiedBackgroundSize(
			CssBackgroundSizeKind kind, CalcNode? width, CalcNode? height) {
		Kind = kind;
		Width = width;
		Height = height;
	}

	/// <summary>
	/// The default has a null Width and Height; for a kind other than cover or contain, ToString
	/// prints this as "auto".
	/// </summary>
	public static SpecifiedBackgroundSize Auto => default;

	public CssBackgroundSizeKind Kind { get; }
	public CalcNode? Width { get; }
	public CalcNode? Height { get; }

	public bool IsContextDependent =>
		(Width?.IsContextDependent ?? false)
		|| (Height?.IsContextDependent ?? false);
	public bool UsesViewport =>
		(Width?.UsesViewport ?? false) || (Height?.UsesViewport ?? false);

	/// <summary>
	/// A null height is dropped rather than printed, so a width-only size such as 50% serializes as
	/// "50%" instead of "50% auto".
	/// </summary>
	public override string ToString() => Kind switch {
		CssBackgroundSizeKind.Cover => "cover",
		CssBackgroundSizeKind.Contain => "contain",
		_ => (Width?.ToString() ?? "auto")
			+ (Height == null ? "" : " " + Height),
	};
}

/// <summary>
/// A computed `background-size` layer list.
/// </summary>
internal sealed class BackgroundSizeListValue : CssValue {
	public BackgroundSizeListValue(SpecifiedBackgroundSize[] items) {
		Items = items;
		foreach (var item in items)
			if (item.IsContextDependent)
				return;
		Computed = Compute(items, BackgroundParsers.NeutralContext);
	}

	public SpecifiedBackgroundSize[] Items { get; }
	public CssList<CssBackgroundSize> Computed { get; }

	internal static CssList<CssBackgroundSize> Compute(
			SpecifiedBackgroundSize[] items, in LengthContext ctx) {
		var computed = new CssBackgroundSize[items.Length];
		for (int i = 0; i < computed.Length; i++) {
			var size = items[i];
			computed[i] = size.Kind switch {
				CssBackgroundSizeKind.Cover => CssBackgroundSize.Cover,
				CssBackgroundSizeKind.Contain => CssBackgroundSize.Contain,
				_ => new CssBackgroundSize(cv(size.Width, in ctx), cv(size.Height, in ctx)),
			};
		}
		return new CssList<CssBackgroundSize>(computed, ", ");
	}

	public override string ToString() => BackgroundParsers.Join(Items, s => s.ToString());

	/// <summary>
	/// Null stays null, meaning auto. A fixed negative length is clamped to zero, so -5px computes
	/// as 0. Values whose IsFixed is false pass through unchanged, even when negative.
	/// </summary>
	internal static LengthPercentage? cv(CalcNode? n, in LengthContext ctx) {
		if (n == null)
			return null;
		var value = n.Compute(in ctx).ToLengthPercentage();
		return value.IsFixed && value.Length < 0f ? LengthPercentage.Zero : value;
	}
}
