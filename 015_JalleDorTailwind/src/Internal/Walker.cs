/*
 * Walks a tree depth-first without recursion, using a linked stack of frames, one per sibling list
 * being visited. Each frame's Index encodes two phases: a value of zero or more names the next
 * node to enter, and a bitwise complement (~i) marks node i as entered and awaiting its exit call
 * once any child frame has been popped. One WalkContext is reused and updated before each
 * callback.
 */
using System;
using System.Collections.Generic;

namespace JalleDor.Tailwind.Internal;

/// <summary>
/// Generic DFS. Enter: replace/skip prevent descend; exit runs after subtree.
/// </summary>
internal static class Walker
{
    public static void Walk<T>(
        List<T> root,
        Func<T, List<T>?> children,
        Func<T, WalkContext<T>, WalkAction<T>> enter,
        Func<T, WalkContext<T>, WalkAction<T>>? exit = null) where T : class
    {
        var ctx = new WalkContext<T>();
        WalkContext<T>.Frame frame = new() { List = root, Index = 0 };
        ctx.Top = frame;
        WalkContext<T>.Frame? top = frame;
        while (top != null)
        {
            ctx.Top = top;
            var list = top.List;
            int idx = top.Index;
            // A finished list pops its frame; at the root this leaves top null and ends the walk.
            if (idx >= list.Count)
            {
                top = top.Prev;
                ctx.Depth--;
                continue;
            }

            ctx.Parent = top.Parent;
            ctx.Siblings = list;

            if (idx >= 0)
            {
                ctx.Index = idx;
                var node = list[idx];
                var act = enter(node, ctx);
                if (act.TryGetValue(out WalkContinue _))
                {
                    var ch = children(node);
                    // Marks the node as entered: index 2 becomes ~2 = -3, and once its children
                    // are done, -3 maps back to node 2 for the exit call.
                    top.Index = ~idx;
                    if (ch != null && ch.Count > 0)
                    {
                        ctx.Depth++;
                        top = new WalkContext<T>.Frame { List = ch, Index = 0, Parent = node, Prev = top };
                    }
                    continue;
                }
                if (act.TryGetValue(out WalkStop _))
                {
                    return;
                }
                // Marks the node as entered without pushing its children, so exit still runs for a
                // skipped node.
                if (act.TryGetValue(out WalkSkip _))
                {
                    top.Index = ~idx;
                    continue;
                }
                if (act.TryGetValue(out WalkReplace<T> rep))
                {
                    // Index is left unchanged, so the first replacement node is entered next; an
                    // empty replacement moves on to the old next sibling.
                    list.RemoveAt(idx);
                    list.InsertRange(idx, rep.Nodes);
                    continue;
                }
                if (act.TryGetValue(out WalkReplaceStop<T> repStop))
                {
                    list.RemoveAt(idx);
                    list.InsertRange(idx, repStop.Nodes);
                    return;
                }
                if (act.TryGetValue(out WalkReplaceSkip<T> repSkip))
                {
                    list.RemoveAt(idx);
                    list.InsertRange(idx, repSkip.Nodes);
                    // The replacement nodes get neither enter nor exit: with 3 nodes spliced in at
                    // index 2, the walk resumes at index 5.
                    top.Index += repSkip.Nodes.Count;
                    continue;
                }
            }

            int i = ~idx;
            ctx.Index = i;
            if (exit == null)
            {
                // ~idx + 1 equals i + 1, the next sibling.
                top.Index = ~idx + 1;
                continue;
            }

            var exitNode = list[i];
            var ex = exit(exitNode, ctx);
            if (ex.TryGetValue(out WalkContinue _) || ex.TryGetValue(out WalkSkip _))
            {
                top.Index = ~idx + 1;
                continue;
            }
            if (ex.TryGetValue(out WalkStop _))
            {
                return;
            }
            if (ex.TryGetValue(out WalkReplace<T> rp))
            {
                list.RemoveAt(i);
                list.InsertRange(i, rp.Nodes);
                // Resumes after the replacement: node 2 replaced by 3 nodes at positions 2 to 4
                // continues at 5, so the new nodes get no callbacks.
                top.Index = ~idx + rp.Nodes.Count;
                continue;
            }
            if (ex.TryGetValue(out WalkReplaceSkip<T> rs))
            {
                list.RemoveAt(i);
                list.InsertRange(i, rs.Nodes);
                top.Index = ~idx + rs.Nodes.Count;
                continue;
            }
            if (ex.TryGetValue(out WalkReplaceStop<T> rst))
            {
                list.RemoveAt(i);
                list.InsertRange(i, rst.Nodes);
                return;
            }
        }
    }
}
