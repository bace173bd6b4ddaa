namespace JalleDor.UI.Tests;

/// <summary>The dir attribute as the default style sheet maps it to direction.</summary>
public class DirAttributeTests
{
    [Fact]
    public void ADirRtlRowIsLaidOutRightToLeft()
    {
        var first = new Ref<Element>();
        using var h = new Harness(new Div
        {
            Style = "display:flex", Attributes = { ["dir"] = "rtl" },
            Children = { new Div { Ref = first, Style = "width:20px;height:10px" }, new Div { Style = "width:20px;height:10px" } }
        });
        Assert.Equal(180, first.Current!.GetBoundingClientRect().X, 0.5f);
    }
}
