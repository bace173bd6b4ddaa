using JalleDor.Css.Animation;
using JalleDor.Css.Selectors;
using JalleDor.Css.Values;

namespace JalleDor.Css.Cascade;

public sealed class StyleEngine
{
    public StyleEngine(CssEnvironment? environment = null) { Environment = environment ?? new CssEnvironment(); }
    public CssEnvironment Environment { get; }
    public CustomPropertyRegistry Registry { get; } = new CustomPropertyRegistry();
    public int CompileGeneration { get; }
    internal static void FixUpBorderWidths(StyleBuilder builder, int devicePixelRatio) { }
    internal ComputedStyle ResolveForAnimation(StyleElement element, ComputedStyle parent, PseudoElementKind pseudo, bool x, CascadeLevelSink? levels, EarlyAnimatedValues? early = null) => throw new System.NotImplementedException();
    internal bool HasStartingStyle(StyleElement element, PseudoElementKind pseudo) => false;
    internal ComputedStyle ResolveStartingStyle(StyleElement element, ComputedStyle parent, PseudoElementKind pseudo) => throw new System.NotImplementedException();
    public CssKeyframes? FindKeyframes(string name) => null;
    internal void ClearAnimationFrameCaches() { }
    internal ComputedStyle ApplyComputedValues(ComputedStyle style, List<KeyValuePair<CssPropertyId, AnimatedValue>> values) => throw new System.NotImplementedException();
    internal ComputedStyle ApplyCompositedValues(ComputedStyle style, bool hasOpacity, float opacity, bool hasTransform, CssTransformList? transform) => throw new System.NotImplementedException();
    internal ComputedStyle ComputeDeclarations(StyleElement element, ComputedStyle baseStyle, ComputedStyle? parent, ParsedDeclaration[] declarations) => throw new System.NotImplementedException();
}
