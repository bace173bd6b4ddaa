using JalleDor.Graphics.Text;

namespace JalleDor.Text;

/// <summary>Shapes one script/language run and exposes boundary advances for the layout seam.</summary>
public abstract class TextShaper
{
    public abstract ShapedRun Shape(in ShapeRequest request);

    /// <summary>
    /// The default of 0 adds no kerning across the seam between two runs.
    /// </summary>
    public virtual float GetBoundaryKerning(in ShapeRequest request, ushort first, ushort second) => 0;
}
