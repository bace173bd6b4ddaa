/*
 * Wraps an array of transform functions as one transform list, composes them into a single
 * Matrix4x4, and compares and prints them function by function. None is a shared empty list.
 */
using System.Numerics;

namespace JalleDor.Css.Values;

/// <summary>
/// Ordered 〈transform-list〉. A point transforms through the last function
/// first, so multiplication is in reverse list order (row-vector convention).
/// </summary>
public sealed class CssTransformList : System.IEquatable<CssTransformList>
{
    public static readonly CssTransformList None = new(System.Array.Empty<CssTransformFunction>());
    private readonly CssTransformFunction[] _functions;

    internal CssTransformList(CssTransformFunction[] functions) => _functions = functions;

    public System.Collections.Generic.IReadOnlyList<CssTransformFunction> Functions => _functions;

    public bool IsNone => _functions.Length == 0;

    public Matrix4x4 ToMatrix(float referenceWidth, float referenceHeight)
    {
        var result = Matrix4x4.Identity;
        // Walking back from the last function builds result = fn × … × f1. For translate(10px)
        // scale(2), the point (1, 0) is first scaled to (2, 0) and then moved to (12, 0).
        for (int i = _functions.Length - 1; i >= 0; i--)
            result = result * _functions[i].ToMatrix(referenceWidth, referenceHeight);
        return result;
    }

    public bool Equals(CssTransformList o)
    {
        if (ReferenceEquals(this, o))
            return true;
        if (o is null || o._functions.Length != _functions.Length)
            return false;
        for (int i = 0; i < _functions.Length; i++)
        {
            if (!_functions[i].Equals(o._functions[i]))
                return false;
        }
        return true;
    }

    public override bool Equals(object obj)
        => obj is CssTransformList o && Equals(o);

    public override int GetHashCode()
    {
        // Starts from the function count and folds in each function's hash in order, so the same
        // functions in another order usually hash differently.
        int h = _functions.Length;
        foreach (var f in _functions)
            h = HashCodeCompat.Combine(h, f.GetHashCode());
        return h;
    }

    public override string ToString() => IsNone ? "none" : string.Join(" ", _functions);
}
