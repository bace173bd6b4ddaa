/*
 * Holds four-sided values: Edges<T> for any equatable struct, BoxEdges for resolved px. Edges<T>
 * constructors follow the CSS shorthand pattern of one to four values clockwise from top, while
 * BoxEdges takes left, top, right, bottom. The extension indexers read both types in top, right,
 * bottom, left order, so index 0 is Top whichever constructor was used.
 */
using System;
using System.Collections.Generic;

namespace JalleDor.Layout;

/// <summary>
/// Sides have only init setters, so a single side can be changed with a with-expression on a copy.
/// </summary>
public readonly struct Edges<T> : IEquatable<Edges<T>> where T : struct, IEquatable<T>
{
    public Edges(T all)
        : this(all, all, all, all)
    {
    }

    /// <summary>
    /// Two values: the vertical value goes to top and bottom, the horizontal value to right and
    /// left; (1, 2) gives 1 2 1 2.
    /// </summary>
    public Edges(T vertical, T horizontal)
        : this(vertical, horizontal, vertical, horizontal)
    {
    }

    /// <summary>
    /// Three values: left mirrors right, so (1, 2, 3) gives 1 2 3 2.
    /// </summary>
    public Edges(T top, T horizontal, T bottom)
        : this(top, horizontal, bottom, horizontal)
    {
    }

    public Edges(T top, T right, T bottom, T left)
    {
        Top = top;
        Right = right;
        Bottom = bottom;
        Left = left;
    }

    public T Top
    {
        get;
        init;
    }

    public T Right
    {
        get;
        init;
    }

    public T Bottom
    {
        get;
        init;
    }

    public T Left
    {
        get;
        init;
    }

    public bool Equals(Edges<T> o)
    {
        // Uses the default comparer, so T's IEquatable<T>.Equals decides; for float sides this
        // makes NaN equal NaN.
        EqualityComparer<T> cmp = EqualityComparer<T>.Default;
        return cmp.Equals(Top, o.Top) && cmp.Equals(Right, o.Right) &&
               cmp.Equals(Bottom, o.Bottom) && cmp.Equals(Left, o.Left);
    }

    public override bool Equals(object obj) => obj is Edges<T> e && Equals(e);

    public override int GetHashCode() =>
        HashCodeCompat.Combine(Top.GetHashCode(), Right.GetHashCode(), Bottom.GetHashCode(), Left.GetHashCode());

    public static bool operator ==(Edges<T> a, Edges<T> b) => a.Equals(b);

    public static bool operator !=(Edges<T> a, Edges<T> b) => !a.Equals(b);

    public override string ToString() => $"{Top} {Right} {Bottom} {Left}";
}

/// <summary>
/// 四边的具体数值（px）：<see cref="Left"/>/<see cref="Top"/>/<see cref="Right"/>/<see cref="Bottom"/>。
/// </summary>
public readonly struct BoxEdges : IEquatable<BoxEdges>
{
    /// <summary>
    /// Parameter order is left, top, right, bottom, unlike Edges&lt;T&gt;.
    /// </summary>
    public BoxEdges(float left, float top, float right, float bottom)
    {
        Left = left;
        Top = top;
        Right = right;
        Bottom = bottom;
    }

    public float Left
    {
        get;
    }

    public float Top
    {
        get;
    }

    public float Right
    {
        get;
    }

    public float Bottom
    {
        get;
    }

    public float Horizontal => Left + Right;

    public float Vertical => Top + Bottom;

    public static BoxEdges Zero => default;

    public static BoxEdges
        operator +(BoxEdges a, BoxEdges b) => new BoxEdges(a.Left + b.Left, a.Top + b.Top, a.Right + b.Right, a.Bottom + b.Bottom);

    /// <summary>
    /// Compares with ==, so a NaN side makes the value unequal even to itself, unlike
    /// Edges&lt;T&gt;.
    /// </summary>
    public bool Equals(BoxEdges o) => Left == o.Left && Top == o.Top && Right == o.Right && Bottom == o.Bottom;

    public override bool Equals(object obj) => obj is BoxEdges e && Equals(e);

    public override int GetHashCode() => HashCodeCompat.Combine(Left.GetHashCode(), Top.GetHashCode(), Right.GetHashCode(), Bottom.GetHashCode());

    public static bool operator ==(BoxEdges a, BoxEdges b) => a.Equals(b);

    public static bool operator !=(BoxEdges a, BoxEdges b) => !a.Equals(b);

    public override string ToString() =>
        FormattableString.Invariant($"(L {Left}, T {Top}, R {Right}, B {Bottom})");
}

public static class EdgesExtensions
{
    extension<T>(Edges<T> edges) where T : struct, IEquatable<T>
    {
        /// <summary>按 上、右、下、左（0–3）的顺序取一边；其他索引抛出异常。</summary>
        public T this[int side] => side switch
        {
            0 => edges.Top,
            1 => edges.Right,
            2 => edges.Bottom,
            3 => edges.Left,
            _ => throw new ArgumentOutOfRangeException(nameof(side)),
        };
    }

    extension(BoxEdges edges)
    {
        /// <summary>按 上、右、下、左（0–3）的顺序取一边；其他索引抛出异常。</summary>
        public float this[int side] => side switch
        {
            0 => edges.Top,
            1 => edges.Right,
            2 => edges.Bottom,
            3 => edges.Left,
            _ => throw new ArgumentOutOfRangeException(nameof(side)),
        };
    }
}
