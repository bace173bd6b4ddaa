/*
 * Checks that a scroller whose content shrinks below its current offset pulls that offset back
 * into range. List rebuilds with Count rows of 10px inside a 50px box. With 12 rows the range is
 * 70, so the scroller starts at offset 70; once the count drops to 3 there is no range left, and
 * the first row must sit back at y 0.
 */
namespace JalleDor.UI.Tests;

/// <summary>A scroller's offset against a range that changes under it.</summary>
public class ScrollRangeTests
{
    sealed class List : Component
    {
        public readonly Ref<Element> Box = new();
        public readonly State<int> Count = new(12);

        protected override Node Build()
        {
            var d = new Div { Ref = Box, Style = "height:50px;overflow:auto" };
            for (var i = 0; i < Count.Value; i++) d.Children.Add(new Div { Style = "height:10px" });
            return d;
        }
    }

    [Fact]
    public void AScrollerWhoseContentShrinksShowsWhatIsLeft()
    {
        var list = new List();
        using var h = new Harness(list);
        list.Box.Current!.ScrollController.JumpTo(0, 70);
        h.Frames(2);
        list.Count.Value = 3;
        h.Frames(2);
        Assert.Equal(0, list.Box.Current!.Children[0].GetBoundingClientRect().Y, 0.5f);
    }
}
