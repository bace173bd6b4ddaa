/*
 * Gives walk callbacks the current node's parent, siblings, index and depth, plus the chain of
 * open frames that Path reads.
 */
using System.Collections.Generic;

namespace JalleDor.Tailwind.Internal;

internal sealed class WalkContext<T> where T : class
{
    public T? Parent { get; internal set; }
    public List<T>? Siblings { get; internal set; }
    public int Index { get; internal set; }
    public int Depth { get; internal set; }

    internal Frame? Top;

    internal sealed class Frame
    {
        public List<T> List = default!;
        public int Index;
        public T Parent = default!;
        public Frame? Prev;
    }

    /// <summary>
    /// Lists ancestors from outermost to innermost; the root frame has no parent and adds nothing.
    /// </summary>
    public List<T> Path()
    {
        var stack = new List<T>();
        for (Frame? n = Top; n != null; n = n.Prev)
        {
            if (n.Parent != null) stack.Add(n.Parent);
        }
        stack.Reverse();
        return stack;
    }
}
