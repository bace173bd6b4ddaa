namespace JalleDor.Css.Values
{
    /// <summary>CSS interpolate-size inherited mode.</summary>
    public enum CssInterpolateSize : byte { NumericOnly, AllowKeywords }
}
