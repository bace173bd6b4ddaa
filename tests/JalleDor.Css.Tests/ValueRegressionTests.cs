/*
 * Pins down edge cases in CSS values: calc serialisation under a factor, em inside transform
 * functions, a rejected counter-style system descriptor, property syntax parsing and popping the
 * ancestor Bloom filter out of order.
 */
using JalleDor.Css.Cascade;
using JalleDor.Css.Selectors;
using JalleDor.Css.Values;
using Xunit;

namespace JalleDor.Css.Tests;

public class ValueRegressionTests
{
    [Fact]
    public void MixedLeafKeepsParenthesesUnderAFactor()
    {
        // Leaf(5, 50) serialises as the sum 50% + 5px, so multiplying it must keep parentheses
        // around it.
        var product = new CalcExpression.Product(new CalcExpression.Leaf(5, 50), 2);
        Assert.Equal("calc((50% + 5px) * 2)", product.ToString());
        var sum = new CalcExpression.Sum(new CalcExpression[] { new CalcExpression.Leaf(5, 50), product });
        Assert.Equal("calc(50% + 5px + ((50% + 5px) * 2))", sum.ToString());
    }

    [Fact]
    public void PerspectiveLengthUsesTheElementFontSize()
    {
        var engine = new StyleEngine();
        engine.AddStyleSheet(StyleSheet.Parse("div { font-size: 20px; transform: perspective(10em) }"));
        var style = engine.Resolve(new TestElement("div"), null);
        // 10em at font-size 20px gives 200.
        Assert.Equal(200f, style.Transform.Functions[0].A);
    }

    [Fact]
    public void RejectedSystemDeclarationKeepsTheEarlierSystem()
    {
        // The second system declaration is rejected, so fixed 3 stays, with 3 as its first symbol
        // value.
        var sheet = StyleSheet.Parse("@counter-style x { system: fixed 3; system: cyclic extra; symbols: a b }");
        var style = sheet.Rules.OfType<CssCounterStyleRule>().Single().Style;
        Assert.Equal(CssCounterSystem.Fixed, style.System);
        Assert.Equal(3, style.FirstSymbolValue);
    }

    [Fact]
    public void SyntaxOfABareMultiplierIsInvalid()
    {
        // A multiplier with nothing before it makes the whole syntax invalid, so Parse returns
        // null.
        Assert.Null(CssPropertySyntax.Parse("<length> | +"));
    }

    [Fact]
    public void PoppingANonTopAncestorDoesNotUndoItTwice()
    {
        var outer = new TestElement("div");
        var inner = new TestElement("div");
        var filter = new AncestorBloomFilter();
        filter.Push(outer);
        filter.Push(inner);
        filter.Push(new TestElement("p"));
        // inner is popped while p is still on top; the two later pops must not undo inner a second
        // time, so outer's div hash remains.
        filter.Pop(inner);
        filter.Pop();
        filter.Pop();
        Assert.True(filter.MayContain(AncestorBloomFilter.HashTag("div")));
    }
}
