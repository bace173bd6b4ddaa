using System;
using System.Numerics;

namespace JalleDor.Svg.Values;

/// <summary>Parses the SVG transform attribute (SVG 1.1 7.6) into a 3x2 matrix.</summary>
/// <remarks>matrix(a, b, c, d, e, f) maps a point p as:
///   | a c e |   | x |
///   | b d f | * | y |
///   | 0 0 1 |   | 1 |
/// i.e. x' = a*x + c*y + e, y' = b*x + d*y + f.</remarks>
internal static class SvgTransform
{
  /// <summary>Parses a transform list, composing the functions in order.</summary>
  public static bool TryParse(string? text, out Matrix3x2 result)
  {
    result = Matrix3x2.Identity;

    var s = text.AsSpan();
    int i = 0;
    Span<float> args = stackalloc float[6];

    // An empty or whitespace-only list gives the identity matrix.
    var accumulated = Matrix3x2.Identity;

    SvgNumber.SkipWsp(s, ref i);
    while (i < s.Length)
    {
      int nameStart = i;
      while (i < s.Length && char.IsAsciiLetter(s[i])) i++;
      var name = s.Slice(nameStart, i - nameStart);

      SvgNumber.SkipWsp(s, ref i);
      if (i >= s.Length || s[i] != '(') return false;
      i++;

      // A transform function takes at most six numbers; a seventh rejects the whole attribute.
      SvgNumber.SkipWsp(s, ref i);
      int count = 0;
      while (i < s.Length && s[i] != ')')
      {
        // The limit is checked before a seventh number is read, so matrix(1 2 3 4 5 6 7) fails.
        if (count == 6) return false;

        // Commas between arguments are optional.
        if (count > 0) SvgNumber.SkipCommaWsp(s, ref i);
        if (!SvgNumber.TryScan(s, ref i, out float v) || !SvgNumber.IsFinite(v)) return false;
        args[count++] = v;
        SvgNumber.SkipWsp(s, ref i);
      }

      if (i >= s.Length) return false;   // unterminated function
      i++;                                // ')'

      Matrix3x2 m;
      // Names are matched case-sensitively, and the argument count must fit the function, so
      // translate with three numbers fails.
      if (Is(name, "matrix") && count == 6)
      {
        m = new Matrix3x2(args[0], args[1], args[2], args[3], args[4], args[5]);
      }
      else if (Is(name, "translate") && (count == 1 || count == 2))
      {
        float tx = args[0];
        float ty = count == 2 ? args[1] : 0;   // ty defaults to 0 when omitted
        m = Matrix3x2.CreateTranslation(tx, ty);
      }
      else if (Is(name, "scale") && (count == 1 || count == 2))
      {
        float sx = args[0];
        float sy = count == 2 ? args[1] : sx;  // sy defaults to sx
        m = Matrix3x2.CreateScale(sx, sy);
      }
      else if (Is(name, "rotate") && (count == 1 || count == 3))
      {
        // rotate(angle [cx cy])
        float angle = Radians(args[0]);
        m = count == 3 ? Rotate(angle, args[1], args[2]) : Rotate(angle, 0, 0);
      }
      else if (Is(name, "skewX") && count == 1)
      {
        m = new Matrix3x2(1, 0, (float)Math.Tan(Radians(args[0])), 1, 0, 0);
      }
      else if (Is(name, "skewY") && count == 1)
      {
        m = new Matrix3x2(1, (float)Math.Tan(Radians(args[0])), 0, 1, 0, 0);
      }
      else
      {
        return false;
      }

      // System.Numerics uses row vectors, so the left factor acts first. For "translate(10)
      // scale(2)" a point is scaled and then translated, so the rightmost function applies first.
      accumulated = m * accumulated;

      // Functions may be separated by whitespace, a comma, or nothing.
      SvgNumber.SkipCommaWsp(s, ref i);
    }

    // Each argument was finite, but the composed product can still overflow and is rejected here.
    if (!IsFinite(in accumulated)) return false;

    result = accumulated;
    return true;
  }

  private static float Radians(float degrees)
  {
    return (float)(degrees * Math.PI / 180.0);
  }

  /// <summary>Rotation by the given angle, optionally about a point.</summary>
  /// <remarks>Sine and cosine are snapped to exactly 0 below a tolerance so that rotate(90) yields a
  /// clean mapping rather than 6e-8 residue.</remarks>
  private static Matrix3x2 Rotate(float radians, float cx, float cy)
  {
    double angle = radians;
    double ca = Math.Cos(angle), sa = Math.Sin(angle);
    // cos(π/2) in double is about 6e-17, and float π/2 leaves about 4e-8 residue; both snap to 0
    // here.
    if (Math.Abs(ca) < 1e-7) ca = 0;
    if (Math.Abs(sa) < 1e-7) sa = 0;

    // In row-vector form this is x' = x·cos - y·sin and y' = x·sin + y·cos.
    var rotation = new Matrix3x2((float)ca, (float)sa, (float)-sa, (float)ca, 0, 0);
    if (cx == 0 && cy == 0) return rotation;

    // Move the center to the origin, rotate, and move it back. rotate(90, 10, 0) maps (20,0) to
    // (10,0), then to (0,10), then to (10,10).
    return Matrix3x2.CreateTranslation(-cx, -cy) * rotation * Matrix3x2.CreateTranslation(cx, cy);
  }

  private static bool Is(ReadOnlySpan<char> name, string token)
  {
    return name.SequenceEqual(token.AsSpan());
  }

  /// <summary>True when every element of the matrix is finite, so a composed product that overflows to
  /// Infinity or NaN can be rejected like a non-finite attribute value.</summary>
  public static bool IsFinite(in Matrix3x2 m)
  {
    return SvgNumber.IsFinite(m.M11) && SvgNumber.IsFinite(m.M12)
        && SvgNumber.IsFinite(m.M21) && SvgNumber.IsFinite(m.M22)
        && SvgNumber.IsFinite(m.M31) && SvgNumber.IsFinite(m.M32);
  }
}
