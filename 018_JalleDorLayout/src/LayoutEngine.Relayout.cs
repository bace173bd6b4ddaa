namespace JalleDor.Layout;

public sealed partial class LayoutEngine
{
    /// <summary>
    /// The next cheapest step after <see cref="TryKeepCleanLeaf"/>: a measured leaf whose
    /// content changed is laid out again inside its clean parent only. The parent's cached
    /// sizing inputs and its final input are recomputed; when every output and the parent's
    /// scroll extent come out as before, nothing above the parent can change, and true is
    /// returned with the parent's subtree updated in place. Otherwise false is returned and the
    /// caller marks the leaf dirty, which also discards what was recomputed here.
    /// </summary>
    public bool TryRelayoutCleanParent(LayoutNode node)
    {
        if (node is null || node._isDirty || node.Measure is null || node.ChildCount != 0)
            return false;
        var p = node.Parent;
        // The parent must be a clean box with a committed final layout, and its cache must be
        // small enough to replay in full, as in TryKeepCleanLeaf.
        if (p is null || p._isDirty || !p._hasFinal || p._hidden || p.Measure is not null
            || p.Style.Display is Display.None or Display.Contents)
            return false;
        int count = p._cacheCount;
        if (count >= LayoutNode.CacheSize || p._cacheNext != 0)
            return false;
        // Out-of-flow boxes placed by an ancestor would not move with a relayout of the parent.
        EnsureEscapeFlags(p);
        if (p._escAbs || p._escFixed || node.Style.IsOutOfFlow)
            return false;

        var inputs = new LayoutInput[count];
        var outputs = new LayoutOutput[count];
        for (int i = 0; i < count; i++)
        {
            inputs[i] = p._cache![i].Input;
            outputs[i] = p._cache[i].Output;
        }
        LayoutInput finalInput = p._finalInput;
        LayoutOutput finalOutput = p._finalOutput;
        float scrollW = p._scrollW, scrollH = p._scrollH;

        // The leaf's memos and measurements belong to its old content.
        node._mCount = 0;
        node._cacheCount = 0;
        node._hasFinal = false;
        p._cacheCount = 0;
        p._hasFinal = false;

        for (int i = 0; i < count; i++)
        {
            var fresh = ComputeNode(p, in inputs[i]);
            if (!SameOutput(in outputs[i], in fresh))
                return false;
        }
        var final = ComputeNode(p, in finalInput);
        if (!SameOutput(in finalOutput, in final) || !SameFloat(scrollW, p._scrollW) || !SameFloat(scrollH, p._scrollH))
            return false;

        // The parent's subtree moved without its ancestors being laid out again, so the rounding
        // walk must still reach it.
        for (var a = p.Parent; a is not null; a = a.Parent)
            a._subtreeNeedsRound = true;
        return true;
    }
}
