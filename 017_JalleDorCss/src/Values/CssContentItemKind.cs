/*
 * Item kinds in a content list: strings, images, counters and quote keywords.
 */
namespace JalleDor.Css.Values;

public enum CssContentItemKind : byte {
    String,
    Image,
    Counter,
    Counters,
    OpenQuote,
    CloseQuote,
    NoOpenQuote,
    NoCloseQuote,
}
