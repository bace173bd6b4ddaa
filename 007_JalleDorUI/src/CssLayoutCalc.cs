/*
 * Adapts CSS length-percentage and calc-size values to the layout engine's abstract LayoutCalc and
 * LayoutCalcSize types. CssLayoutCalc resolves a length-percentage against a percent basis.
 * CssLayoutCalcSize maps the CSS basis kind to a layout basis. For a non-fixed basis that has a
 * calc or a nonzero length, it wraps that basis in a CssLayoutCalc so layout can resolve it on its
 * own.
 */
using JalleDor.Css.Values;
using JalleDor.Layout;
using LengthPercentage = JalleDor.Css.Values.LengthPercentage;

namespace JalleDor.UI;

internal sealed class CssLayoutCalc : LayoutCalc {
	private readonly LengthPercentage _value;

	public CssLayoutCalc(LengthPercentage value) {
		_value = value;
	}

	public override float Resolve(float percentBasis) => _value.Resolve(percentBasis);
}

internal sealed class CssLayoutCalcSize : LayoutCalcSize {
	private readonly CalcSizeValue _value;
	private readonly LayoutCalc? _basisCalc;

	public CssLayoutCalcSize(CalcSizeValue value) {
		_value = value;
		// A plain percentage (no calc, zero length) is not wrapped, so Basis reports Percentage
		// and BasisValue carries it; a mixed basis such as 50% plus 10px gets a BasisCalc instead.
		if (value.BasisKind == CalcSizeBasisKind.LengthPercentage &&
			!value.BasisLength.IsFixed && (value.BasisLength.Calc is not null || value.BasisLength.Length != 0f))
			_basisCalc = new CssLayoutCalc(value.BasisLength);
	}

	public override CalcSizeBasis Basis
		=> _value.BasisKind switch {
			CalcSizeBasisKind.Auto => CalcSizeBasis.Auto,
			CalcSizeBasisKind.Any => CalcSizeBasis.Any,
			CalcSizeBasisKind.MinContent => CalcSizeBasis.MinContent,
			CalcSizeBasisKind.MaxContent => CalcSizeBasis.MaxContent,
			CalcSizeBasisKind.FitContent => CalcSizeBasis.FitContent,
			_ => _value.BasisLength.IsFixed
				? CalcSizeBasis.Length
				: _basisCalc is not null ? CalcSizeBasis.PercentageCalc : CalcSizeBasis.Percentage
		};

	/// <summary>
	/// Fixed 10px gives 10 and a plain percentage gives its Percentage field; a calc basis gives 0
	/// because its value comes from BasisCalc.
	/// </summary>
	public override float BasisValue
		=> _value.BasisKind == CalcSizeBasisKind.LengthPercentage
			? (_value.BasisLength.IsFixed
				? _value.BasisLength.Length
				: _basisCalc is null ? _value.BasisLength.Percentage : 0f)
			: 0f;

	public override LayoutCalc? BasisCalc => _basisCalc;
	public override bool HasPercentage => _value.HasPercentage;
	public override bool UsesSize => _value.UsesSize;
	/// <summary>
	/// Returns NaN rather than evaluating when an indefinite basis would be needed: an indefinite
	/// percent basis with a percentage in the expression, or an indefinite size basis when the size
	/// is used.
	/// </summary>
	public override float Resolve(float percentBasis, float sizeBasis) {
		if (float.IsNaN(percentBasis) && _value.Expression.HasPercentage) return float.NaN;
		if (float.IsNaN(sizeBasis) && _value.UsesSize) return float.NaN;
		return _value.Evaluate(percentBasis, sizeBasis);
	}

	public override bool Equals(object? obj)
		=> obj is CssLayoutCalcSize other && other._value.Equals(_value);

	public override int GetHashCode() => _value.GetHashCode();
	public override string ToString() => _value.ToString();
}
