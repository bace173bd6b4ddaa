namespace JalleDor.Css.Values;

/// <summary>
/// The color scheme a <see cref="LengthContext"/> resolves <c>light-dark()</c> colors against.
/// </summary>
internal abstract class ColorSchemeSource
{
    public abstract bool IsDark { get; }

    public virtual CssColor Resolve(CssColor color)
    {
        // The context is built from IsDark alone, with null as its second argument.
        var context = new ColorSchemeContext(IsDark, null);
        return color.ResolveColorScheme(in context);
    }
}
