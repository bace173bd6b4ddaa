namespace JalleDor.Css.Cascade;

using JalleDor.Css.Animation;

/// <summary>A <c>@keyframes</c> candidate: the source rule plus its sheet, layer, media gate and
/// source order.</summary>
internal sealed class KeyframesCandidate
{
    /// <summary>
    /// Arguments are stored as given, without null checks. Only Compiled can change later, and it
    /// stays null until something assigns it.
    /// </summary>
    public KeyframesCandidate(CssKeyframesRule rule, CascadeStyleSheet sheet, LayerNode layer,
        MediaGate media, int order)
    {
        Rule = rule; Sheet = sheet; Layer = layer; Media = media; Order = order;
    }

    public CssKeyframesRule Rule { get; }
    public CascadeStyleSheet Sheet { get; }
    public LayerNode Layer { get; }
    public MediaGate Media { get; }
    public int Order { get; }

    /// <summary>The compiled animation for this candidate.</summary>
    public CssKeyframes Compiled;
}
