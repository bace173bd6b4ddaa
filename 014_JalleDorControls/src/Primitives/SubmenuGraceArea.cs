using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace JalleDor.Controls.Primitives;

/// <summary>
/// Geometry used to keep a submenu open while the pointer crosses from its
/// anchor toward its content. The polygon covers both the direct path and the
/// bleed between trigger and content.
/// </summary>
public sealed class SubmenuGraceArea
{
    private readonly List<Point> _polygon = new(5);
    private float _lastPointerX = float.NaN;
    private TimeSpan _expires;

    /// <summary>Gets how long the freshly-created zone remains active.</summary>
    public TimeSpan GraceDuration { get; set; } = TimeSpan.FromMilliseconds(300);

    /// <summary>Gets the horizontal allowance used to connect trigger and content.</summary>
    public float Bleed { get; set; } = 5;

    /// <summary>Gets the last five-point triangle-plus-rectangle polygon.</summary>
    public IReadOnlyList<Point> Polygon => _polygon;
    /// <summary>Gets the open side when the zone was created.</summary>
    public Side Side { get; private set; }
    /// <summary>Gets the last measured horizontal pointer direction.</summary>
    public Side? PointerDirection { get; private set; }

    /// <summary>Returns whether the local polygon is still valid at now.</summary>
    public bool IsActive(TimeSpan now) => _polygon.Count > 0 && now < _expires;

    /// <summary>Creates a grace polygon from the exit point into submenu bounds.</summary>
    public void Begin(Point exitPoint, Rect submenuRect, Side side, TimeSpan now)
    {
        // Side is the side the submenu opens on. The apex is pushed Bleed away from the submenu so
        // the exit point itself lies inside. With exit (100,50), Side.Right, Bleed 5 and submenu
        // left 120, right 220, top 0, bottom 200, the polygon is (95,50), (120,0), (220,0),
        // (220,200), (120,200).
        _polygon.Clear();
        Side = side;
        var rightToLeft = side == Side.Left;
        var allowance = rightToLeft ? Bleed : -Bleed;
        var edgeX = rightToLeft ? submenuRect.Right : submenuRect.Left;
        var oppositeX = rightToLeft ? submenuRect.Left : submenuRect.Right;

        _polygon.Add(new Point(exitPoint.X + allowance, exitPoint.Y));
        _polygon.Add(new Point(edgeX, submenuRect.Top));
        _polygon.Add(new Point(oppositeX, submenuRect.Top));
        _polygon.Add(new Point(oppositeX, submenuRect.Bottom));
        _polygon.Add(new Point(edgeX, submenuRect.Bottom));
        _expires = now + GraceDuration;
    }

    /// <summary>Removes the current polygon.</summary>
    public void Clear() => _polygon.Clear();

    /// <summary>Records the horizontal direction of a pointer movement.</summary>
    public void TrackPointerMove(Point position)
    {
        // The first move only records X. An unchanged X keeps the previous direction.
        if (!float.IsNaN(_lastPointerX) && position.X != _lastPointerX)
        {
            PointerDirection = position.X > _lastPointerX ? Side.Right : Side.Left;
        }
        _lastPointerX = position.X;
    }

    /// <summary>Returns whether the pointer is in an unexpired zone moving toward its content.</summary>
    public bool IsPointerMovingToSubmenu(Point position, TimeSpan now) =>
        IsActive(now) && PointerDirection == Side && IsPointInPolygon(position, _polygon);

    /// <summary>Hit-tests with the standard ray-cast algorithm.</summary>
    public static bool IsPointInPolygon(Point point, IReadOnlyList<Point> polygon)
    {
        if (polygon is null)
        {
            throw new ArgumentNullException(nameof(polygon));
        }
        // An empty polygon contains no point.
        var inside = false;
        var count = polygon.Count;
        for (int i = 0, j = count - 1; i < count; j = i++)
        {
            var a = polygon[i];
            var b = polygon[j];
            // Edges with equal end Y fail the first test, so the division never divides by zero.
            if ((a.Y > point.Y) != (b.Y > point.Y) &&
                point.X < (b.X - a.X) * (point.Y - a.Y) / (b.Y - a.Y) + a.X)
            {
                inside = !inside;
            }
        }
        return inside;
    }
}
