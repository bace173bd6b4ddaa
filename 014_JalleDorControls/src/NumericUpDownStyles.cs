/*
 * Supplies default CSS for a numeric up-down: a right-aligned input fills the row beside a column
 * holding the up and down buttons.
 */
using System.Runtime.CompilerServices;
using JalleDor;
using JalleDor.Css;
using JalleDor.Layout;
using JalleDor.UI;

namespace JalleDor.Controls;

internal static class NumericUpDownStyles
{
    /// <summary>
    /// Each spinner button takes half of the column height through flex 1 1 50%. The arrows are
    /// zero-size boxes with 4px transparent inline borders, so a 5px currentColor bottom border
    /// draws an up triangle and a top border draws a down one.
    /// </summary>
    internal const string StyleSheet = """
@layer aw-controls-defaults {
  :where(.aw-numeric-updown) {
    display: inline-flex;
    flex-direction: row;
    align-items: stretch;
    box-sizing: border-box;
    min-width: 0;
  }
  :where(.aw-numeric-updown > [part="container"]) {
    display: flex;
    flex-direction: row;
    align-items: center;
    flex: 1 1 auto;
    min-width: 0;
  }
  :where(.aw-numeric-updown [part="input"]) {
    flex: 1 1 auto;
    min-width: 0;
    text-align: end;
  }
  :where(.aw-numeric-updown > [part="spinner"]) {
    display: flex;
    flex-direction: column;
    flex: 0 0 auto;
    align-self: stretch;
  }
  :where(.aw-numeric-updown [part="up"]),
  :where(.aw-numeric-updown [part="down"]) {
    display: flex;
    flex: 1 1 50%;
    align-items: center;
    justify-content: center;
    min-height: 0;
    padding: 0 4px;
    border: 0;
  }
  :where(.aw-numeric-updown [part="indicator"]) {
    width: 0;
    height: 0;
    border-inline: 4px solid transparent;
  }
  :where(.aw-numeric-updown [part="up"] > [part="indicator"]) {
    border-bottom: 5px solid currentColor;
  }
  :where(.aw-numeric-updown [part="down"] > [part="indicator"]) {
    border-top: 5px solid currentColor;
  }
}
""";
}
