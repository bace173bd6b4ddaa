/*
 * Whether empty table cells show or hide; Show is default.
 */
namespace JalleDor.Css.Values;

public enum CssEmptyCells : byte { Show, Hide }
