/*
 * Keeps the built-in base styles as one constant CSS string and hands out a parsed StyleSheet
 * built from it on demand. The text is parsed only when Sheet is first read, not when the class
 * loads. The result is cached for the life of the process, so every later read returns the same
 * StyleSheet object. Text is a compile-time constant, so it can be read or parsed by callers
 * independently without triggering that cached parse.
 */
namespace JalleDor.UI;

using System;
using Css;

/// <summary>
/// The JalleDor default stylesheet (the user-agent stylesheet applied beneath every author document):
/// the overall text scale, display:block elements, list rendering and spacing, styled buttons,
/// inputs and textareas. Parsed lazily and immutably; see <see cref="Sheet"/> to obtain the
/// parsed default stylesheet.
/// </summary>
public static class DefaultStyleSheet
{
    /// <summary>The default stylesheet source text.</summary>
    public const string Text = """
        * { box-sizing: border-box; scroll-behavior: smooth; }
        root {
          display: block;
          height: 100%;
          font-family: sans-serif;
          font-size: 0.875rem;
          color: #1f2328;
          background-color: #ffffff;
        }
        div, text { display: block; }
        span { display: inline; }
        [dir=ltr i] { direction: ltr; }
        [dir=rtl i] { direction: rtl; }
        img, svg, paint { display: inline-block; }
        ul, ol, menu { display: block; padding-inline-start: 40px; counter-reset: list-item; }
        ul, menu { list-style-type: disc; }
        ol { list-style-type: decimal; }
        ul ul, ol ul, ul menu, ol menu { list-style-type: circle; }
        ul ul ul, ul ol ul, ol ul ul, ol ol ul { list-style-type: square; }
        li { display: list-item; }
        ::marker { white-space: pre; font-variant-numeric: tabular-nums; text-transform: none; }
        svg.aw-icon { width: 1em; height: 1em; flex-shrink: 0; }
        button {
          display: inline-flex;
          align-items: center;
          justify-content: center;
          padding: 6px 14px;
          border: 1px solid #c8ced6;
          border-radius: 6px;
          background-color: #f6f8fa;
          color: #1f2328;
          white-space: nowrap;
          cursor: default;
          user-select: none;
        }
        button:hover { background-color: #eef1f4; }
        button:active { background-color: #e1e5ea; }
        button:focus-visible { outline: 2px solid #4f8cf7; outline-offset: 2px; }
        button:disabled { opacity: 0.5; }
        input {
          display: inline-block;
          min-width: 160px;
          padding: 6px 8px;
          border: 1px solid #c8ced6;
          border-radius: 6px;
          background-color: #ffffff;
          white-space: pre;
          cursor: text;
        }
        input:focus-visible { outline: 2px solid #4f8cf7; outline-offset: 0px; border-color: #4f8cf7; }
        input:disabled { opacity: 0.6; }
        textarea {
          display: inline-block;
          min-width: 160px;
          min-height: 72px;
          padding: 6px 8px;
          border: 1px solid #c8ced6;
          border-radius: 6px;
          background-color: #ffffff;
          white-space: pre-wrap;
          overflow-wrap: anywhere;
          cursor: text;
        }
        textarea:focus-visible { outline: 2px solid #4f8cf7; outline-offset: 0; border-color: #4f8cf7; }
        textarea:disabled { opacity: 0.6; }
        """;

    /// <summary>The parsed default stylesheet (sheet index 0 of every document). Never null; parsed lazily.</summary>
    public static StyleSheet Sheet => s_sheet.Value;

    /// <summary>
    /// With isThreadSafe set to true, Lazy runs the factory on at most one thread at a time and
    /// publishes a single result. For example, if two threads read Sheet at the same moment, one
    /// calls StyleSheet.Parse while the other blocks, and both receive the same instance. If Parse
    /// throws, Lazy caches that exception and rethrows it on every later read of Sheet instead of
    /// parsing again.
    /// </summary>
    private static readonly Lazy<StyleSheet> s_sheet = new Lazy<StyleSheet>(
        () => StyleSheet.Parse(Text, "JalleDor default stylesheet"), isThreadSafe: true);
}
