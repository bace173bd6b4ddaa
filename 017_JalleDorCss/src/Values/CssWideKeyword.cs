namespace JalleDor.Css.Values
{
    /// <summary>CSS-wide keywords: initial, inherit, unset, revert and revert-layer.</summary>
    public enum CssWideKeyword : byte { Initial, Inherit, Unset, Revert, RevertLayer }
}
