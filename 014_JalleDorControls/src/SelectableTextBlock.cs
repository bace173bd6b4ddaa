/*
 * Shows text that can be selected but not edited, by rendering a read-only text area styled to
 * look like plain text.
 */
using JalleDor.UI;

namespace JalleDor.Controls;

/// <summary>
/// Read-only, selectable text in the host layout flow.
/// </summary>
public sealed class SelectableTextBlock : Control
{
  public string? Text { get; set; }

  /// <summary>
  /// Defaults sit in a named layer behind :where, so any author style overrides them; field-sizing:
  /// content fits the box to its text, and pre-wrap keeps line breaks.
  /// </summary>
  protected override string GlobalStyleSheet =>
    "@layer aw-controls-defaults {\n" +
    "  :where(.aw-selectable-textblock) {\n" +
    "    display: block;\n" +
    "    max-width: 100%;\n" +
    "    min-width: 0;\n" +
    "    min-height: 0;\n" +
    "    padding: 0;\n" +
    "    border: 0;\n" +
    "    border-radius: 0;\n" +
    "    background: transparent;\n" +
    "    color: inherit;\n" +
    "    font: inherit;\n" +
    "    field-sizing: content;\n" +
    "    user-select: text;\n" +
    "    white-space: pre-wrap;\n" +
    "    overflow-wrap: anywhere;\n" +
    "    cursor: text;\n" +
    "  }\n" +
    "}";

  /// <summary>
  /// Null Text renders as an empty value.
  /// </summary>
  protected override Node Build()
  {
    // Reuse native text `value` as immutable text, with the UA widget chrome
    // removed.
    var element = this.Apply(new TextArea
    {
      Value = Text ?? "",
      ReadOnly = true,
      Role = Role.TextBox,
      Attributes = { ["aria-readonly"] = "true" },
    }, "aw-selectable-textblock");
    return element;
  }

  /// <summary>
  /// Rebuilds only when Text or base props differ.
  /// </summary>
  protected override bool PropsEqual(Component other) =>
    other is SelectableTextBlock b && base.PropsEqual(other) &&
    Equals(Text, b.Text);

  protected override void AdoptProps(Component other)
  {
    base.AdoptProps(other);
    var b = (SelectableTextBlock)other;
    Text = b.Text;
  }
}
