using System;
using System.Globalization;
using JalleDor.Foundation;
using JalleDor.Graphics;

namespace JalleDor.Svg.Values;

/// <summary>Parses the SVG path data grammar (SVG 1.1 8.3, SVG2 9.3.2) into a <see cref="PathBuilder"/>,
/// normalizing arcs and smooth curves on the way.</summary>
/// <remarks>Strict parsing: the first error stops the walk and everything parsed before it stays
/// in the builder. Coordinates are carried in doubles and flushed to float per point.</remarks>
internal static class SvgPathData
{
  /// <summary>Walks the path data; returns null on success or a message describing the first error.</summary>
  /// <remarks>Numbers after a moveto carry an implicit lineto. Every segment consumes one unit of
  /// <paramref name="budget"/>.</remarks>
  public static string? Parse(ReadOnlySpan<char> d, PathBuilder builder, ref int budget)
  {
    int i = 0;
    SvgNumber.SkipWsp(d, ref i);
    if (i >= d.Length) return null;   // an empty or whitespace-only list is a no-op, not an error

    double cx = 0, cy = 0;            // current point
    double sx = 0, sy = 0;            // start of the current subpath
    double cpx = 0, cpy = 0;          // last control point of the previous curve (S/T reflection)
    // previous holds the uppercase letter, so the S/T reflection tests ignore case.
    char previous = '\0';             // previous command in the SVG sense (any letter, including Z)
    char command = '\0';              // the effective command for implicit repetition

    Span<double> args = stackalloc double[7];

    while (true)
    {
      SvgNumber.SkipWsp(d, ref i);
      if (i >= d.Length) return null;

      char c = d[i];
      if (IsCommand(c))
      {
        command = c;
        i++;
      }
      else if (SvgNumber.IsNumberStart(c) && command != '\0' && command is not ('Z' or 'z'))
      {
        // A number after M or m is an implicit lineto (SVG 1.1 8.3.2); anything else continues the
        // command being repeated.
        if (command is 'M') command = 'L';
        else if (command is 'm') command = 'l';
      }
      else
      {
        return Describe("Unexpected character", c, i);
      }

      if (previous is '\0' && command is not ('M' or 'm'))
        return "Path data must begin with a moveto command.";

      char upper = char.ToUpperInvariant(command);
      bool relative = command != upper;

      if (upper is 'Z')
      {
        // Close costs one segment, and the current point returns to the subpath start, so a
        // relative command after z is measured from that start.
        if (--budget < 0) return "Path segment limit exceeded.";
        builder.Close();
        cx = sx;
        cy = sy;
        // Recording Z means a following S or T does not reflect an older control point.
        previous = 'Z';
        continue;
      }

      // Parameter count per command (SVG 1.1 8.3.3-8.3.11).
      int paramCount = upper switch
      {
        'M' or 'L' or 'T' => 2,
        'H' or 'V' => 1,
        'C' => 6,
        'Q' or 'S' => 4,
        'A' => 7,
        _ => 0,
      };

      bool first = true;
      while (true)
      {
        if (!first)
        {
          // If no number follows, the position is rewound so the outer loop sees the next command
          // where it began.
          int restart = i;
          bool separated = SvgNumber.SkipCommaWsp(d, ref i);
          if (i >= d.Length || !SvgNumber.IsNumberStart(d[i]))
          {
            // No further repetition: a comma before the next command is an error, otherwise the
            // outer loop reads the next command.
            if (separated) return "Unexpected comma.";
            i = restart;
            break;
          }

          // Repeats of a moveto continue as lineto.
          if (command is 'M') command = 'L';
          else if (command is 'm') command = 'l';
          upper = char.ToUpperInvariant(command);
        }
        else
        {
          SvgNumber.SkipWsp(d, ref i);
        }

        // Arc flags are single 0/1 characters and must not be read as the start of a longer number.
        for (int k = 0; k < paramCount; k++)
        {
          if (k > 0) SvgNumber.SkipCommaWsp(d, ref i);
          // Flags are read one character each, so the compact "A5 5 0 1150 0" gives large=1,
          // sweep=1, x=50, y=0.
          if (upper is 'A' && k is 3 or 4)
          {
            if (i >= d.Length || d[i] is not ('0' or '1'))
              return "Invalid arc flag.";
            args[k] = d[i] - '0';
            i++;
          }
          else if (!SvgNumber.TryScan(d, ref i, out float v))
          {
            return i >= d.Length ? "Unexpected end of path data." : Describe("Expected a number", d[i], i);
          }
          else if (!SvgNumber.IsFinite(v))
          {
            return "Number out of range.";
          }
          else
          {
            args[k] = v;
          }
        }

        // Each explicit or repeated segment is charged before anything is drawn; arcs pay their
        // extra slices below.
        if (--budget < 0) return "Path segment limit exceeded.";

        {
          // A relative offset applies to every point of the segment, control points included.
          double ox = relative ? cx : 0;
          double oy = relative ? cy : 0;

          switch (upper)
          {
            case 'M':
              cx = sx = args[0] + ox;
              cy = sy = args[1] + oy;
              builder.MoveTo(P(cx, cy));
              break;

            case 'L':
              cx = args[0] + ox;
              cy = args[1] + oy;
              builder.LineTo(P(cx, cy));
              break;

            case 'H':
              cx = args[0] + ox;
              builder.LineTo(P(cx, cy));
              break;

            case 'V':
              cy = args[0] + (relative ? cy : 0);
              builder.LineTo(P(cx, cy));
              break;

            case 'C':
            {
              // The second control point is kept for the reflection in a following S.
              cpx = args[2] + ox;
              cpy = args[3] + oy;
              builder.CubicTo(P(args[0] + ox, args[1] + oy),
                              P(cpx, cpy),
                              P(args[4] + ox, args[5] + oy));
              cx = args[4] + ox;
              cy = args[5] + oy;
              break;
            }

            case 'S':
            {
              // The first control point is the reflection of the previous one only when the previous
              // command was another cubic; otherwise it coincides with the current point.
              double c1x = cx, c1y = cy;
              if (previous is 'C' or 'S')
              {
                // Reflection through the current point: current (10,10) and old control (5,0) give
                // (15,20).
                c1x = 2 * cx - cpx;
                c1y = 2 * cy - cpy;
              }

              cpx = args[0] + ox;
              cpy = args[1] + oy;
              builder.CubicTo(P(c1x, c1y),
                              P(cpx, cpy),
                              P(args[2] + ox, args[3] + oy));
              cx = args[2] + ox;
              cy = args[3] + oy;
              break;
            }

            case 'Q':
            {
              cpx = args[0] + ox;
              cpy = args[1] + oy;
              builder.QuadTo(P(cpx, cpy),
                             P(args[2] + ox, args[3] + oy));
              cx = args[2] + ox;
              cy = args[3] + oy;
              break;
            }

            case 'T':
            {
              double x1 = cx, y1 = cy;
              if (previous is 'Q' or 'T')
              {
                x1 = 2 * cx - cpx;
                y1 = 2 * cy - cpy;
              }

              // T stores its implied control point so that a chain of T commands keeps reflecting.
              cpx = x1;
              cpy = y1;

              builder.QuadTo(P(x1, y1), P(args[0] + ox, args[1] + oy));
              cx = args[0] + ox;
              cy = args[1] + oy;
              break;
            }

            case 'A':
            {
              double tx = args[5] + ox;
              double ty = args[6] + oy;

              // Extra arc slices are charged here; the budget is next compared against zero when
              // the following segment is charged.
              budget -= AddArc(builder, cx, cy,
                               args[0], args[1], args[2],
                               args[3] != 0, args[4] != 0,
                               tx, ty);
              cx = tx;
              cy = ty;
              break;
            }

          }
        }

        previous = upper;
        first = false;
      }
    }
  }

  private static bool IsCommand(char c)
  {
    return c is 'M' or 'm' or 'Z' or 'z' or 'L' or 'l' or 'H' or 'h' or 'V' or 'v'
               or 'C' or 'c' or 'S' or 's' or 'Q' or 'q' or 'T' or 't' or 'A' or 'a';
  }

  /// <summary>
  /// Coordinates are narrowed to float before flushing, so a double that rounds below float's
  /// normal range becomes 0.
  /// </summary>
  private static Point P(double x, double y) => new(Flush((float)x), Flush((float)y));

  private static float Flush(float v)
  {
    // Values beneath float32's normal minimum flush to zero (after rounding to float).
    return v > -SvgNumber.MinNormal && v < SvgNumber.MinNormal ? 0.0f : v;
  }

  private static string Describe(string what, char c, int pos)
  {
    return what + " '" + c + "' at offset " + pos.ToString(CultureInfo.InvariantCulture) + ".";
  }

  /// <summary>Appends an elliptical arc from (x1, y1) to (x2, y2) as cubic beziers, following the SVG 1.1
  /// F.6.5 endpoint-to-center conversion with F.6.6 radii correction.</summary>
  /// <returns>The number of segments emitted beyond the first: an arc is approximated by one cubic
  /// per quarter turn (or a line for a degenerate arc).</returns>
  internal static int AddArc(PathBuilder b,   double x1, double y1,
                             double rx, double ry, double angleDeg,
                             bool largeArc, bool sweep,
                             double x2, double y2)
  {
    // Identical endpoints omit the arc (SVG 1.1 F.6.6.1).
    if (x1 == x2 && y1 == y2) return 0;

    // Only the magnitude of a radius matters; a negative radius acts like its absolute value.
    rx = Math.Abs(rx);
    ry = Math.Abs(ry);

    // Zero radius degenerates to a straight line (F.6.6.2).
    if (rx == 0 || ry == 0)
    {
      b.LineTo(P(x2, y2));
      return 0;
    }

    // The remainder keeps its sign: -450 becomes -90 degrees.
    double angle = angleDeg % 360.0 * Math.PI / 180.0;
    double cosPhi = Math.Cos(angle), sinPhi = Math.Sin(angle);

    // Step 1: endpoint in the rotated frame.
    double h1 = (x1 - x2) / 2, h2 = (y1 - y2) / 2;
    double x1p = cosPhi * h1 + sinPhi * h2;
    double y1p = -sinPhi * h1 + cosPhi * h2;

    // Step 2: scale up radii that cannot span the endpoints.
    double lambda = x1p * x1p / (rx * rx) + y1p * y1p / (ry * ry);
    // Example: rx = ry = 1 from (0,0) to (4,0) gives x1p = -2 and lambda = 4. Scaling by 2 makes
    // an exact half circle.
    if (lambda > 1)
    {
      double s = Math.Sqrt(lambda);
      rx *= s;
      ry *= s;
    }

    // Step 3: center in the rotated frame.
    double rxSq = rx * rx, rySq = ry * ry;
    double num = rxSq * rySq - rxSq * y1p * y1p - rySq * x1p * x1p;
    double den = rxSq * y1p * y1p + rySq * x1p * x1p;
    // Rounding can push num slightly below zero, so it is clamped; den is positive because the
    // endpoints differ.
    double coef = den > 0 ? Math.Sqrt(Math.Max(0, num / den)) : 0;
    // Equal flags put the center on the other side of the chord.
    if (largeArc == sweep) coef = -coef;

    double cxp = coef * (rx * y1p / ry);
    double cyp = coef * -(ry * x1p / rx);

    // Step 4: center in user space.
    double cx = cosPhi * cxp - sinPhi * cyp + (x1 + x2) / 2;
    double cy = sinPhi * cxp + cosPhi * cyp + (y1 + y2) / 2;

    // Maps a point of the unit circle through the ellipse transform.
    Point Map(double ux0, double uy0)
    {
      double ex = ux0 * rx, ey = uy0 * ry;
      return P(cosPhi * ex - sinPhi * ey + cx, sinPhi * ex + cosPhi * ey + cy);
    }

    // Step 5: start and sweep angles between the unit vectors from (cx, cy) to each endpoint.
    double ux = (x1p - cxp) / rx, uy = (y1p - cyp) / ry;
    double vx = (-x1p - cxp) / rx, vy = (-y1p - cyp) / ry;

    double startAngle = Math.Atan2(uy, ux);
    // atan2(cross, dot) gives the signed angle between u and v in (-π, π].
    double sweepAngle = Math.Atan2(ux * vy - uy * vx, ux * vx + uy * vy);

    // Normalize into the direction given by the sweep flag.
    if (!sweep && sweepAngle > 0) sweepAngle -= 2 * Math.PI;
    else if (sweep && sweepAngle < 0) sweepAngle += 2 * Math.PI;

    if (double.IsNaN(cx) || double.IsNaN(cy) || double.IsNaN(sweepAngle) || double.IsInfinity(cx) || double.IsInfinity(cy))
    {
      // Extreme radii can overflow the transform; fall back to the straight chord.
      b.LineTo(P(x2, y2));
      return 0;
    }

    // One cubic per <=90 degree slice; the constant k gives the standard circular-arc approximation.
    int slices = Math.Max(1, (int)Math.Ceiling(Math.Abs(sweepAngle) / (Math.PI / 2) - 1e-7));
    double step = sweepAngle / slices;
    // For a 90-degree slice, k ≈ 0.5523.
    double k = 4.0 / 3.0 * Math.Tan(step / 4);

    double a = startAngle;
    double ca = Math.Cos(a), sa = Math.Sin(a);
    for (int n = 0; n < slices; n++)
    {
      double a2 = a + step;
      double ca2 = Math.Cos(a2), sa2 = Math.Sin(a2);

      double e1x = ca - k * sa, e1y = sa + k * ca;
      double e2x = ca2 + k * sa2, e2y = sa2 - k * ca2;
      double e3x = ca2, e3y = sa2;

      Point p1 = Map(e1x, e1y);
      Point p2 = Map(e2x, e2y);
      Point p3 = n == slices - 1 ? P(x2, y2) : Map(e3x, e3y);   // land exactly on the endpoint

      b.CubicTo(p1, p2, p3);

      a = a2;
      ca = ca2;
      sa = sa2;
    }

    // Example: three slices return 2, because the caller already charged one segment.
    return slices - 1;
  }
}
