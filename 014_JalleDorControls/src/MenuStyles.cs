/*
 * Supplies default CSS for menu bars, menu items and their popup content, with check and chevron
 * indicators drawn from borders and a muted, right-aligned gesture label.
 */
using System.Runtime.CompilerServices;
using JalleDor;
using JalleDor.Css;
using JalleDor.Layout;
using JalleDor.UI;

namespace JalleDor.Controls;

/// <summary>
/// Items are non-wrapping flex rows at least 28px tall. The check indicator is a 9 by 5 box with
/// left and bottom borders rotated -45 degrees. The chevron is a 5 by 5 box with top and right
/// borders rotated 45 degrees and pushed right by margin-left auto. Items are highlighted on hover,
/// on focus or when data-state is open.
/// </summary>
internal static class MenuStyles
{
    /// <summary>
    /// Popup content sizes to max-content but is clamped by the popper's available-width and
    /// available-height custom properties, which fall back to the viewport size minus 16px; its
    /// min-width is the smaller of 160px and that width. When data-state is closed, pointer events
    /// are turned off on the content and on any popper wrapper that directly holds it, so a closing
    /// menu does not catch clicks.
    /// </summary>
    internal const string StyleSheet = """
@layer aw-controls-defaults {
  :where(.aw-menu) {
    display: flex;
    flex-direction: row;
    align-items: center;
    gap: 2px;
    min-width: 0;
  }
  :where(.aw-menu-item) {
    display: flex;
    flex: 0 0 auto;
    align-items: center;
    gap: 8px;
    box-sizing: border-box;
    min-height: 28px;
    padding: 4px 8px;
    border: 0;
    border-radius: var(--aw-radius, 6px);
    background-color: transparent;
    color: inherit;
    white-space: nowrap;
  }
  :where(.aw-menu-item:enabled:hover,
         .aw-menu-item:enabled:focus,
         .aw-menu-item[data-state="open"]) {
    background-color: var(--aw-control-hover, #edf1f5);
  }
  :where(.aw-menu-item:disabled) { opacity: 0.55; }
  :where(.aw-menu-item > [part="indicator"][data-indicator="check"]) {
    display: block;
    width: 9px;
    height: 5px;
    flex: none;
    margin-bottom: 3px;
    border-left: 1.5px solid currentColor;
    border-bottom: 1.5px solid currentColor;
    transform: rotate(-45deg);
  }
  :where(.aw-menu-item > [part="indicator"][data-indicator="chevron"]) {
    display: block;
    width: 5px;
    height: 5px;
    flex: none;
    margin-left: auto;
    border-top: 1px solid currentColor;
    border-right: 1px solid currentColor;
    transform: rotate(45deg);
  }
  :where(.aw-menu-item > [part="gesture"]) {
    margin-left: auto;
    padding-left: 16px;
    color: var(--aw-text-muted, #6b7280);
    font-size: 12px;
  }
  :where(.aw-menu-content) {
    display: flex;
    flex-direction: column;
    box-sizing: border-box;
    width: max-content;
    min-width: min(160px, var(--aw-popper-available-width, calc(100vw - 16px)));
    max-width: var(--aw-popper-available-width, calc(100vw - 16px));
    max-height: var(--aw-popper-available-height, calc(100vh - 16px));
    overflow: auto;
    overscroll-behavior: contain;
    padding: 4px;
    border: 1px solid var(--aw-border, #c8ced6);
    border-radius: var(--aw-radius, 6px);
    background-color: var(--aw-surface, #ffffff);
    color: var(--aw-text, #1f2328);
    z-index: var(--aw-z-popup, 50);
  }
  :where(.aw-menu-content[data-state="closed"],
         [data-aw-popper-content-wrapper]:has(> .aw-menu-content[data-state="closed"])) {
    pointer-events: none;
  }
  :where(.aw-menu-content .aw-menu-item) {
    display: flex;
    flex: 0 0 auto;
    width: 100%;
    box-sizing: border-box;
    justify-content: flex-start;
  }
  :where(.aw-menu-content [part="indicator"][data-indicator="chevron"]) { margin-left: auto; }
}
""";
}
