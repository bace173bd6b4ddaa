/*
 * Holds one test per area of the CSS library: declaration parsing with diagnostics, selector
 * matching and specificity, media and container queries, colour parsing, custom properties with
 * em, keyframe animation, transforms, counter styles and value completion. Engine builds a
 * StyleEngine from a sheet and hands back the given root, and ResolveTree then resolves that tree
 * top-down, passing each parent's computed style to its children so inheritance and em units work.
 */
using JalleDor.Css.Animation;
using JalleDor.Css.Cascade;
using JalleDor.Css.Introspection;
using JalleDor.Css.Media;
using JalleDor.Css.Selectors;
using JalleDor.Css.Values;
using Xunit;

namespace JalleDor.Css.Tests;

public class CssJobTests
{
    /// <summary>
    /// The root is passed through unchanged so a caller can build the tree and deconstruct the pair
    /// in one expression.
    /// </summary>
    private static (StyleEngine Engine, TestElement Root) Engine(string css, TestElement root)
    {
        var engine = new StyleEngine();
        engine.AddStyleSheet(StyleSheet.Parse(css));
        return (engine, root);
    }

    /// <summary>
    /// Each node is resolved before its children, which need its e.Style as their parent style.
    /// </summary>
    private static ComputedStyle ResolveTree(StyleEngine engine, TestElement e, ComputedStyle? parent)
    {
        e.Style = engine.Resolve(e, parent);
        foreach (var c in e.Children) ResolveTree(engine, c, e.Style);
        return e.Style;
    }

    [Fact]
    public void Job1_ParsesDeclarationsAndReportsRejectedOnes()
    {
        var diagnostics = new List<CssDiagnostic>();
        // The negative width is rejected as invalid, and margin's 1px 2px expands to four
        // longhands, giving five accepted declarations.
        var inline = CssInlineStyle.Parse("color: red; width: -5px; margin: 1px 2px", diagnostics);
        Assert.Equal(5, inline.Block.NormalDeclarations.Count); // color + four margins
        Assert.Single(inline.Block.RejectedDeclarations);
        Assert.Equal(DeclarationStatus.Invalid, inline.Block.RejectedDeclarations[0].Status);
        Assert.NotEmpty(diagnostics);
    }

    [Fact]
    public void Job2_MatchesNthChildAndHas()
    {
        var items = new[] { new TestElement("li"), new TestElement("li", "active"), new TestElement("li", "active") };
        var ul = new TestElement("ul", null, items);
        var nth = SelectorParser.Parse("ul > li:nth-child(odd).active");
        // nth-child(odd) picks the first and third li; only the third is both odd and active,
        // giving false, false, true.
        Assert.Equal(new[] { false, false, true }, items.Select(li => SelectorMatcher.Matches(nth, li)).ToArray());
        // The ul matches because a direct child carries the active class.
        Assert.True(SelectorMatcher.Matches(SelectorParser.Parse("ul:has(> .active)"), ul));
        // Specificity (0, 2, 2): the pseudo-class and the class count two, and ul and li count as
        // two type selectors.
        Assert.Equal(new Specificity(0, 2, 2), nth.Selectors[0].Specificity);
    }

    [Fact]
    public void Job3_EvaluatesMediaAndContainerConditions()
    {
        var list = MediaQueryList.Parse("screen and (min-width: 600px)");
        Assert.True(list.Matches(new MediaEnvironment { Width = 800 }));
        Assert.False(list.Matches(new MediaEnvironment { Width = 500 }));
        // The range's upper bound is inclusive, so 800 matches; the comma joins print as an
        // alternative.
        Assert.True(MediaQueryList.Parse("(400px < width <= 800px), print").Matches(new MediaEnvironment { Width = 800 }));

        var p = new TestElement("p");
        // The box reports an inline size of 400, which passes min-width 300px; after it shrinks to
        // 200 the rule stops applying and p falls back to black.
        var box = new TestElement("div", "box", p) { ContainerSize = (400, 50) };
        var (engine, _) = Engine(".box { container-type: inline-size } @container (min-width: 300px) { p { color: green } }", box);
        box.Style = engine.Resolve(box, null);
        Assert.Equal("rgb(0, 128, 0)", engine.Resolve(p, box.Style).Color.ToString());
        box.ContainerSize = (200, 50);
        Assert.Equal("rgb(0, 0, 0)", engine.Resolve(p, box.Style).Color.ToString());
    }

    [Fact]
    public void Job4_ParsesColours()
    {
        Assert.True(CssColorParser.TryParse("#ff8000", out var hex));
        Assert.Equal("rgb(255, 128, 0)", hex.ToString());
        Assert.True(CssColorParser.TryParse("color-mix(in srgb, red 50%, blue)", out var mix));
        // Mixing red and blue 50% each in srgb gives 255 * 0.5 = 127.5 for red and blue, which
        // rounds to 128.
        Assert.Equal("rgb(128, 0, 128)", mix.ToString());
        Assert.True(CssColorParser.TryParse("currentcolor", out var current));
        Assert.True(current.IsCurrentColor);
    }

    [Fact]
    public void Job5_CascadesCustomPropertiesAndEm()
    {
        var p = new TestElement("p");
        var (engine, root) = Engine(":root{--c:#336699} p{font-size:2em;color:var(--c)}", new TestElement("html", null, p));
        ResolveTree(engine, root, null);
        // 2em against the root's 16px initial font size gives 32.
        Assert.Equal(32f, p.Style!.FontSize);
        Assert.Equal("rgb(51, 102, 153)", p.Style.Color.ToString());
        // p's colour differs from the root's, so their diff must include the Paint flag.
        Assert.NotEqual(StyleDifference.None, ComputedStyle.Diff(root.Style!, p.Style) & StyleDifference.Paint);
    }

    [Fact]
    public void Job6_RunsKeyframeAnimation()
    {
        var div = new TestElement("div");
        var (engine, root) = Engine("@keyframes fade{from{opacity:0}to{opacity:1}} div{animation:fade 1s linear}", new TestElement("html", null, div));
        var rootStyle = ResolveTree(engine, root, null);
        var animator = new CssAnimator(engine);
        CssAnimationState? state = null;
        var events = new List<CssAnimationEvent>();
        animator.Resolve(div, rootStyle, PseudoElementKind.None, null!, true, ref state!, 0, events);
        var at500 = animator.Tick(state!, 0.5, events); // the animator clock is in seconds
        // Halfway through a 1s linear fade from 0 to 1, opacity is 0.5.
        Assert.Equal(0.5f, at500.Opacity, 3);
        Assert.Contains(events, e => e.Type == CssAnimationEventType.AnimationStart);
    }

    [Fact]
    public void Job7_TransformsCountersAndIntrospection()
    {
        var div = new TestElement("div");
        var (engine, _) = Engine("div { transform: translate(10px, 20px) }", div);
        var m = CssTransforms.GetTransform(engine.Resolve(div, null), new Rect(0, 0, 100, 100));
        // M41 and M42 hold the translation in this matrix layout, so they carry the 10px and 20px.
        Assert.Equal((10f, 20f), (m.M41, m.M42));
        // 3 formatted in lower-roman gives iii.
        Assert.Equal("iii", CssCounterStyleRegistry.Predefined.Format(3, "lower-roman"));
        var completions = CssValueIntrospection.Complete("display", "fl");
        // Completing "fl" for display offers each keyword with that prefix, here flex and
        // flow-root.
        Assert.Contains("flex", completions);
        Assert.Contains("flow-root", completions);
    }
}
