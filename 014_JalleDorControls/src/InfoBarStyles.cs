/*
 * Supplies default CSS for an info bar laid out as one row: an icon, a content column with a bold
 * title, an action, and a close button.
 */
using System.Runtime.CompilerServices;
using JalleDor;
using JalleDor.Css;
using JalleDor.Layout;
using JalleDor.UI;

namespace JalleDor.Controls;

internal static class InfoBarStyles
{
    /// <summary>
    /// The content part grows with flex 1 1 auto while icon, action and close keep their natural
    /// size, and min-width 0 lets long content shrink instead of overflowing. Severity comes from
    /// the data-severity attribute, and only warning and error make the icon bold.
    /// </summary>
    internal const string StyleSheet = """
@layer aw-controls-defaults {
  :where(.aw-infobar) {
    display: flex;
    flex-direction: row;
    align-items: flex-start;
    gap: 8px;
    padding: 8px 12px;
    min-width: 0;
  }
  :where(.aw-infobar [part="icon"]) {
    flex: 0 0 auto;
    display: inline-flex;
    align-items: center;
    justify-content: center;
    min-width: 20px;
    min-height: 20px;
  }
  :where(.aw-infobar [part="content"]) {
    display: flex;
    flex: 1 1 auto;
    flex-direction: column;
    gap: 2px;
    min-width: 0;
  }
  :where(.aw-infobar [part="title"]) {
    font-weight: 600;
  }
  :where(.aw-infobar [part="action"]) {
    flex: 0 0 auto;
  }
  :where(.aw-infobar [part="close"]) {
    flex: 0 0 auto;
    display: inline-flex;
    align-items: center;
    justify-content: center;
    min-width: 24px;
    min-height: 24px;
    padding: 0;
    border: 0;
    background: transparent;
    font: inherit;
    cursor: pointer;
  }
  :where(.aw-infobar[data-severity="success"] [part="icon"]) { color: currentColor; }
  :where(.aw-infobar[data-severity="warning"] [part="icon"]),
  :where(.aw-infobar[data-severity="error"] [part="icon"]) { font-weight: 700; }
}
""";
}
