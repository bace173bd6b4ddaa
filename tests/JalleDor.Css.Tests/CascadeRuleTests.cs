/*
 * Checks the cascade rules of StyleEngine: cascade layers and their reversal for important
 * declarations, revert-layer, logical properties, media rules that follow environment changes,
 * invalid-at-computed-value-time, transitions through CssAnimator, match records, counter-style
 * validation, currentColor and blockification. Most tests go through Styled, which parses one
 * sheet into an engine and resolves an html root and one child in parent-then-child order,
 * returning the child with its computed style.
 */
using JalleDor.Css.Animation;
using JalleDor.Css.Cascade;
using JalleDor.Css.Media;
using JalleDor.Css.Selectors;
using JalleDor.Css.Values;
using Xunit;

namespace JalleDor.Css.Tests;

public class CascadeRuleTests
{
    /// <summary>
    /// The root must be resolved first, because the child's inherited values come from root.Style;
    /// passing in an engine lets a test change its environment afterwards.
    /// </summary>
    private static TestElement Styled(string css, string tag = "p", string? classes = null, StyleEngine? engine = null)
    {
        engine ??= new StyleEngine();
        engine.AddStyleSheet(StyleSheet.Parse(css));
        var child = new TestElement(tag, classes);
        var root = new TestElement("html", null, child);
        root.Style = engine.Resolve(root, null);
        child.Style = engine.Resolve(child, root.Style);
        return child;
    }

    [Fact]
    public void LayersReverseForImportant()
    {
        // b is declared after a, so it wins for normal declarations, but important ones reverse
        // the layer order: a's 2px beats b's 1px and the unlayered 3px, while the unlayered green
        // beats b's red.
        var p = Styled("@layer a, b; @layer b { p { color: red; width: 1px !important } } @layer a { p { width: 2px !important } } p { color: green; width: 3px }");
        Assert.Equal("rgb(0, 128, 0)", p.Style!.Color.ToString());
        Assert.Equal("2px", p.Style.GetPropertyValueText("width"));
    }

    [Fact]
    public void RevertLayerFallsBackToEarlierLayer()
    {
        // revert-layer in b drops b's value and falls back to layer a's blue.
        var p = Styled("@layer a, b; @layer a { p { color: blue } } @layer b { p { color: revert-layer } }");
        Assert.Equal("rgb(0, 0, 255)", p.Style!.Color.ToString());
    }

    [Fact]
    public void LogicalPropertiesFollowDirection()
    {
        // Under rtl the inline start is the right side, so the 5px lands on margin-right and
        // margin-left keeps 0px.
        var p = Styled("p { direction: rtl; margin-inline-start: 5px }");
        Assert.Equal("5px", p.Style!.GetPropertyValueText("margin-right"));
        Assert.Equal("0px", p.Style.GetPropertyValueText("margin-left"));
    }

    [Fact]
    public void MediaRulesFollowTheEnvironment()
    {
        var env = new CssEnvironment();
        env.Media.Width = 500;
        var engine = new StyleEngine(env);
        // At width 500 the min-width 600px rule does not apply.
        var p = Styled("p { width: 1px } @media (min-width: 600px) { p { width: 2px } }", engine: engine);
        Assert.Equal("1px", p.Style!.GetPropertyValueText("width"));
        env.Media.Width = 800;
        // After the width changes, EnvironmentChanged must report true, and a fresh Resolve then
        // picks up the rule that now matches.
        Assert.True(engine.EnvironmentChanged());
        Assert.Equal("2px", engine.Resolve(p, p.Parent!.CurrentStyle).GetPropertyValueText("width"));
    }

    [Fact]
    public void InvalidAtComputedTimeUnsetsTheProperty()
    {
        // The last color declaration wins but names an undefined variable, so at computed time it
        // acts as unset; color inherits, so p takes html's blue instead of the earlier red.
        var p = Styled("html { color: blue } p { color: red; color: var(--missing) }");
        Assert.Equal("rgb(0, 0, 255)", p.Style!.Color.ToString());
    }

    [Fact]
    public void TransitionReportsRunStartEnd()
    {
        var engine = new StyleEngine();
        engine.AddStyleSheet(StyleSheet.Parse("div { color: red; transition: color 1s linear } div.on { color: blue }"));
        var div = new TestElement("div");
        var root = new TestElement("html", null, div);
        root.Style = engine.Resolve(root, null);
        var animator = new CssAnimator(engine);
        var events = new List<CssAnimationEvent>();
        CssAnimationState? state = null;
        // The first Resolve has no previous style and sets up the red starting point in state.
        div.Style = animator.Resolve(div, root.Style, PseudoElementKind.None, null!, true, ref state!, 0, events);
        div.ClassList.Add("on");
        // After the class change the second Resolve starts the 1s color transition at time 0 and
        // still returns red.
        var mid = animator.Resolve(div, root.Style, PseudoElementKind.None, div.Style, true, ref state!, 0, events);
        // Ticking to 2 seconds passes the 1s duration, so run, start and end are all added, in
        // that order, to the shared events list.
        animator.Tick(state!, 2, events);
        Assert.Equal(new[] { CssAnimationEventType.TransitionRun, CssAnimationEventType.TransitionStart, CssAnimationEventType.TransitionEnd },
            events.Select(e => e.Type).ToArray());
        Assert.Equal("rgb(255, 0, 0)", mid.Color.ToString());
    }

    [Fact]
    public void MatchRecordMarksTheWinner()
    {
        var engine = new StyleEngine();
        engine.AddStyleSheet(StyleSheet.Parse("p { color: red } .x { color: blue; bogus: 1 }"));
        var p = new TestElement("p", "x");
        var record = new StyleMatchRecord();
        engine.Resolve(p, null, record);
        // Both rules match p; .x wins color through higher specificity, and the unknown bogus
        // property is kept as an Unsupported declaration.
        Assert.Equal(2, record.MatchedRules.Count);
        Assert.Equal(".x", record.GetWinner(CssPropertyId.Color)!.Rule.SelectorText);
        Assert.Contains(record.Declarations, d => d.Status == DeclarationStatus.Unsupported);
    }

    [Fact]
    public void InvalidCounterStyleRuleIsIgnored()
    {
        // A cyclic system needs symbols, which this rule lacks; the sheet must still give p its
        // red.
        var p = Styled("@counter-style x { system: cyclic } p { color: red }");
        Assert.Equal("rgb(255, 0, 0)", p.Style!.Color.ToString());
    }

    [Fact]
    public void ColorCurrentColorInheritsTheParentColor()
    {
        var p = Styled("html { color: rgb(0, 0, 255) } p { color: currentColor }");
        Assert.Equal("rgb(0, 0, 255)", p.Style!.Color.ToString());
    }

    [Fact]
    public void ChildrenOfAFlexContainerAreBlockified()
    {
        // Children of a flex container are blockified, so inline-block computes to block.
        var p = Styled("html { display: flex } p { display: inline-block }");
        Assert.Equal(CssDisplay.Block, p.Style!.Display);
    }
}
