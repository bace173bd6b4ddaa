/*
 * Holds the carousel's default CSS. A clipping viewport holds a sliding track, with previous and
 * next buttons floating over it and a centered row of indicator dots below. Selectors use :where()
 * inside a cascade layer, so consumer styles override them.
 */
namespace JalleDor.Controls;

/// <summary>The carousel's default style sheet.</summary>
internal static class CarouselStyles
{
    /// <summary>
    /// The 32px arrow buttons are centered vertically by top: 50% plus margin-top: -16px, half
    /// their height. Logical inset-inline-start and end swap the buttons' sides in right-to-left
    /// text. The selected indicator grows from an 8px dot to a 20px pill. The reduced-motion rule
    /// sits outside the layer, so as an unlayered rule it outranks the layered 300ms track
    /// transition.
    /// </summary>
    internal const string StyleSheet = """
        @layer aw-controls-defaults {
          :where(.aw-carousel) {
            position: relative;
            display: flex;
            flex-direction: column;
            min-width: 0;
            box-sizing: border-box;
          }
          :where(.aw-carousel > [part="viewport"]) {
            position: relative;
            overflow: clip;
            flex: 1 1 auto;
            min-width: 0;
          }
          :where(.aw-carousel [part="track"]) {
            transition: transform 300ms ease;
            touch-action: pan-y;
          }
          :where(.aw-carousel [part="slide"]) {
            position: relative;
          }
          :where(.aw-carousel [part="previous"]),
          :where(.aw-carousel [part="next"]) {
            position: absolute;
            top: 50%;
            width: 32px;
            height: 32px;
            margin-top: -16px;
            padding: 0;
            border-radius: 50%;
          }
          :where(.aw-carousel [part="previous"]) { inset-inline-start: 8px; }
          :where(.aw-carousel [part="next"]) { inset-inline-end: 8px; }
          :where(.aw-carousel [part="indicators"]) {
            display: flex;
            flex-direction: row;
            align-items: center;
            justify-content: center;
            gap: 8px;
            padding: 8px 0;
          }
          :where(.aw-carousel [part="indicator"]) {
            width: 8px;
            height: 8px;
            min-width: 0;
            padding: 0;
            border-radius: 50%;
          }
          :where(.aw-carousel [part="indicator"][aria-selected="true"]) {
            width: 20px;
            border-radius: 4px;
          }
        }
        @media (prefers-reduced-motion: reduce) {
          :where(.aw-carousel [part="track"]) { transition: none; }
        }
        """;
}
