using JalleDor.UI;
using JalleDor.Controls.Primitives;

namespace JalleDor.Controls;

/// <summary>
/// A structural divider between related content. A horizontal separator fills
/// the cross axis; a vertical one fills a height-bounded flex row.
/// </summary>
public sealed class Separator : Control
{
  public Orientation Orientation { get; set; }

  /// <summary>
  /// flex 0 0 auto with align-self stretch fills the cross axis without growing or shrinking along
  /// the main axis. The vertical form's 1em minimum height keeps it visible in a row with no set
  /// height.
  /// </summary>
  protected override string GlobalStyleSheet =>
    "@layer aw-controls-defaults {\n" +
    "  :where(.aw-separator) {\n" +
    "    flex: 0 0 auto;\n" +
    "    align-self: stretch;\n" +
    "    background: currentColor;\n" +
    "    opacity: 0.2;\n" +
    "  }\n" +
    "  :where(.aw-separator[data-orientation=\"horizontal\"]) {\n" +
    "    width: 100%;\n" +
    "    height: 1px;\n" +
    "  }\n" +
    "  :where(.aw-separator[data-orientation=\"vertical\"]) {\n" +
    "    width: 1px;\n" +
    "    min-height: 1em;\n" +
    "  }\n" +
    "}";

  protected override Node Build()
  {
    // Any orientation other than Vertical renders as horizontal.
    var vertical = Orientation == Orientation.Vertical;
    var element = this.Apply(new Div { Role = Role.Separator }, "aw-separator");
    element.AriaLabel = AriaLabel;
    // Separator defaults are lower than inline utilities but above primitive
    // base flexbox, including named orientation direction.
    element.Attributes["data-orientation"] = vertical ? "vertical" : "horizontal";
    // Mirrors data-orientation so assistive tech sees the same orientation the styles use.
    element.Attributes["aria-orientation"] = vertical ? "vertical" : "horizontal";
    return element;
  }

  protected override bool PropsEqual(Component other) =>
    other is Separator b && base.PropsEqual(other) &&
    Equals(Orientation, b.Orientation);

  protected override void AdoptProps(Component other)
  {
    base.AdoptProps(other);
    var b = (Separator)other;
    Orientation = b.Orientation;
  }
}
