/*
 * Tests how layer descriptions become layer trees under a layer budget, how two scene frames are
 * diffed into damage rectangles, how a damage region is collected, and how a layer tree is
 * flattened back into one display list. Square and TwoChildren build the shared inputs: a one-fill
 * display list, and a three-layer description whose root has a content child and a half-opacity
 * effect child.
 */
using JalleDor.Graphics;
using JalleDor.Scene;

namespace JalleDor.Scene.Tests;

public class SceneTests
{
    /// <summary>
    /// Records a single opaque red fill covering size by size and finishes it into a display list
    /// that serves as layer content.
    /// </summary>
    private static DisplayList Square(float size)
    {
        var dc = new DrawingContext();
        dc.FillRect(new Rect(0, 0, size, size), new Color(1, 0, 0, 1));
        return dc.Finish();
    }

    /// <summary>
    /// Three layers in all (ids 1, 2 and 3), so any budget under three forces children to be merged
    /// into the root.
    /// </summary>
    private static LayerDescription TwoChildren() =>
        LayerDescription.CreateContent(new LayerId(1), new Rect(0, 0, 100, 100), Square(100),
            children:
            [
                LayerDescription.CreateContent(new LayerId(2), new Rect(0, 0, 10, 10), Square(10)),
                LayerDescription.CreateEffect(new LayerId(3), new Rect(0, 0, 10, 10),
                    CompositorProps.Identity.WithOpacity(0.5f)),
            ]);

    // Job 5: layer trees.
    [Fact]
    public void Build_OverBudget_MergesChildrenAndReports()
    {
        // With maxLayers 1 the tree cannot keep its three layers, so the build is expected to fold
        // both children into the root and report both the overflow and the merge.
        LayerTreeResult result = new LayerTreeBuilder(new LayerBudget(maxLayers: 1)).Build(TwoChildren());

        Assert.Equal(1, result.LayerCount);
        Assert.Empty(result.Root.Children);
        Assert.Contains(result.Diagnostics, d => d.Kind == LayerBuildDiagnosticKind.BudgetExceeded);
        Assert.Contains(result.Diagnostics, d => d.Kind == LayerBuildDiagnosticKind.LayerMerged);
    }

    [Fact]
    public void Build_ReusesUnchangedLayersById()
    {
        var builder = new LayerTreeBuilder();
        LayerDescription description = TwoChildren();
        // The same builder given the same description twice must return the identical root object,
        // not an equal copy.
        LayerNode first = builder.Build(description).Root;
        LayerNode second = builder.Build(description).Root;

        Assert.Same(first, second);
        // Child order follows the description, so index 1 is the effect layer, and it keeps its
        // 0.5 opacity.
        Assert.IsType<EffectLayer>(second.Children[1]);
        Assert.Equal(0.5f, second.Children[1].Props.Opacity);
    }

    [Fact]
    public void Compare_MovedLayerDamagesOldAndNewPlace()
    {
        // A 10 by 10 content layer placed at (at, at), so frames differ only in position.
        static SceneFrame Frame(float at) => new(1, new PixelSize(100, 100), 1.0,
            new ContentLayer(new LayerId(1), new Rect(at, at, 10, 10), null, CompositorProps.Identity,
                null, LayerReasons.None, null));

        SceneDiffResult diff = SceneDiff.Compare(Frame(0), Frame(5));

        // Moving from 0 to 5 damages the old rect (0,0,10,10) and the new rect (5,5,10,10), which
        // coalesce to their union (0,0,15,15).
        Assert.Equal([new LayerId(1)], diff.ContentChanged);
        Assert.Equal([new PixelRect(0, 0, 15, 15)], diff.Damage.Coalesce().Rects);
    }

    [Fact]
    public void Compare_RebuiltChildMovedByParentDamagesOldAndNewPlace()
    {
        // The child's own rect stays at (50,50); only the parent's translation by x moves it on
        // screen.
        static SceneFrame Frame(float x) => new(1, new PixelSize(100, 100), 1.0,
            new EffectLayer(new LayerId(1), new Rect(0, 0, 10, 10),
                CompositorProps.Identity.WithTransform(System.Numerics.Matrix3x2.CreateTranslation(x, 0)),
                null, LayerReasons.None,
                [new ContentLayer(new LayerId(2), new Rect(50, 50, 10, 10), null, CompositorProps.Identity,
                    null, LayerReasons.None, null)],
                null, default, null));

        SceneDiffResult diff = SceneDiff.Compare(Frame(0), Frame(20));

        // Damage is checked before coalescing: a translation of 20 must damage the child's old
        // place (50,50) and its new place (70,50).
        Assert.Contains(new PixelRect(50, 50, 10, 10), diff.Damage.Rects);
        Assert.Contains(new PixelRect(70, 50, 10, 10), diff.Damage.Rects);
    }

    [Fact]
    public void DamageRegion_CollectionDropsEmptyRects()
    {
        // The second rect has zero width, so the collection initializer drops it and only one rect
        // is counted.
        DamageRegion region = [new PixelRect(0, 0, 10, 10), new PixelRect(3, 3, 0, 5)];

        Assert.Equal(1, region.Count);
    }

    [Fact]
    public void Flatten_GroupsTranslucentLayer()
    {
        LayerNode root = new LayerTreeBuilder().Build(
            LayerDescription.CreateContent(new LayerId(1), new Rect(0, 0, 10, 10), Square(10),
                CompositorProps.Identity.WithOpacity(0.5f))).Root;

        DisplayListReader reader = SceneFlattener.Flatten(root).GetReader();
        var ops = new List<DrawOp>();
        while (reader.MoveNext()) ops.Add(reader.Op);

        // A layer with opacity below 1 must be drawn inside a saved, pushed layer, with its
        // content drawn as a nested display list.
        Assert.Equal([DrawOp.Save, DrawOp.PushLayer, DrawOp.DrawDisplayList, DrawOp.PopLayer, DrawOp.Restore], ops);
    }
}
