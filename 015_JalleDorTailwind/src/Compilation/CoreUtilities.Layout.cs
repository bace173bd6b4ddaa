/*
 * Registers the layout utilities by pairing each class name with the CSS declarations it emits.
 * Fixed names get literal property/value tuples. Token families are produced by loops over
 * token-to-property tables. Numeric and keyword families such as z-index, grid placement, line
 * clamping and aspect ratio use configurations that combine a theme lookup, a bare-value check and
 * static keywords.
 */
using JalleDor.Tailwind.Ast;
using JalleDor.Tailwind.Candidates;
using JalleDor.Tailwind.Internal;

namespace JalleDor.Tailwind.Compilation;

internal sealed partial class CoreUtilities
{
  private void RegisterLayout()
  {
    // Applies the visually-hidden declaration set. not-sr-only below resets most of these
    // properties but leaves out border-width, so the zero border from sr-only stays in effect.
    S("sr-only", new[] {("position", "absolute"), ("width", "1px"), ("height", "1px"), ("padding", "0"), ("margin", "-1px"), ("overflow", "hidden"), ("clip-path", "inset(50%)"), ("white-space", "nowrap"), ("border-width", "0")});
    S("not-sr-only", new[] {("position", "static"), ("width", "auto"), ("height", "auto"), ("padding", "0"), ("margin", "0"), ("overflow", "visible"), ("clip-path", "none"), ("white-space", "normal")});
    S("pointer-events-none", new[] {("pointer-events", "none")});
    S("pointer-events-auto", new[] {("pointer-events", "auto")});
    S("visible", new[] {("visibility", "visible")});
    S("invisible", new[] {("visibility", "hidden")});
    S("collapse", new[] {("visibility", "collapse")});
    S("static", new[] {("position", "static")});
    S("fixed", new[] {("position", "fixed")});
    S("absolute", new[] {("position", "absolute")});
    S("relative", new[] {("position", "relative")});
    S("sticky", new[] {("position", "sticky")});
    // Each inset-style token yields an auto value, a 100% value and a negated -100% value, plus
    // spacing-scale values. For example, inset-x-full gives inset-inline: 100% and -inset-x-full
    // gives inset-inline: -100%.
    foreach (var (token, prop) in new (string token, string prop)[]{("inset", "inset"), ("inset-x", "inset-inline"), ("inset-y", "inset-block"), ("inset-s", "inset-inline-start"), ("inset-e", "inset-inline-end"), ("inset-bs", "inset-block-start"), ("inset-be", "inset-block-end"), ("top", "top"), ("right", "right"), ("bottom", "bottom"), ("left", "left")})
    {
      S(token + "-auto", new[] {(prop, "auto")});
      S(token + "-full", new[] {(prop, "100%")});
      S("-" + token + "-full", new[] {(prop, "-100%")});
      // The value callback captures this per-iteration local rather than the loop tuple.
      var p = prop;
      // Theme lookup tries --inset before --spacing. This call passes an extra true flag that the
      // margin spacing call omits.
      Spacing(token, K("--inset","--spacing"), v => L(D(p, v)), true, true);
    }
    S("isolate", new[] {("isolation", "isolate")});
    S("isolation-auto", new[] {("isolation", "auto")});
    // Accepts bare integers, theme values from --z-index and the keyword auto. Negative forms are
    // enabled.
    Functional("z", new(){SupportsNegative = true, HandleBareValue = BareInteger, ThemeKeys = K("--z-index"), Handle = (v,_) => L(D("z-index", v)), StaticValues = Statics(("auto", L(D("z-index","auto"))))});
    // The first and last keywords use -9999 and 9999, which place the item before or after any
    // ordinary order values.
    Functional("order", new(){SupportsNegative = true, HandleBareValue = BareInteger, ThemeKeys = K("--order"), Handle = (v,_) => L(D("order", v)), StaticValues = Statics(("first", L(D("order","-9999"))), ("last", L(D("order","9999"))))});
    Functional("col", new(){SupportsNegative = true, HandleBareValue = BareInteger, ThemeKeys = K("--grid-column"), Handle = (v,_) => L(D("grid-column", v)), StaticValues = Statics(("auto", L(D("grid-column","auto"))))});
    // The span variants take no theme keys and do not enable negatives. The number is written into
    // both halves, so col-span-3 yields grid-column: span 3 / span 3. The full keyword yields 1 /
    // -1, which runs from the first grid line to the last.
    Functional("col-span", new(){HandleBareValue = BareInteger, Handle = (v,_) => L(D("grid-column", $"span {v} / span {v}")), StaticValues = Statics(("full", L(D("grid-column","1 / -1"))))});
    Functional("col-start", new(){SupportsNegative = true, HandleBareValue = BareInteger, ThemeKeys = K("--grid-column-start"), Handle = (v,_) => L(D("grid-column-start", v)), StaticValues = Statics(("auto", L(D("grid-column-start","auto"))))});
    Functional("col-end", new(){SupportsNegative = true, HandleBareValue = BareInteger, ThemeKeys = K("--grid-column-end"), Handle = (v,_) => L(D("grid-column-end", v)), StaticValues = Statics(("auto", L(D("grid-column-end","auto"))))});
    Functional("row", new(){SupportsNegative = true, HandleBareValue = BareInteger, ThemeKeys = K("--grid-row"), Handle = (v,_) => L(D("grid-row", v)), StaticValues = Statics(("auto", L(D("grid-row","auto"))))});
    Functional("row-span", new(){HandleBareValue = BareInteger, Handle = (v,_) => L(D("grid-row", $"span {v} / span {v}")), StaticValues = Statics(("full", L(D("grid-row","1 / -1"))))});
    Functional("row-start", new(){SupportsNegative = true, HandleBareValue = BareInteger, ThemeKeys = K("--grid-row-start"), Handle = (v,_) => L(D("grid-row-start", v)), StaticValues = Statics(("auto", L(D("grid-row-start","auto"))))});
    Functional("row-end", new(){SupportsNegative = true, HandleBareValue = BareInteger, ThemeKeys = K("--grid-row-end"), Handle = (v,_) => L(D("grid-row-end", v)), StaticValues = Statics(("auto", L(D("grid-row-end","auto"))))});
    S("float-start", new[] {("float", "inline-start")});
    S("float-end", new[] {("float", "inline-end")});
    S("float-right", new[] {("float", "right")});
    S("float-left", new[] {("float", "left")});
    S("float-none", new[] {("float", "none")});
    S("clear-start", new[] {("clear", "inline-start")});
    S("clear-end", new[] {("clear", "inline-end")});
    S("clear-right", new[] {("clear", "right")});
    S("clear-left", new[] {("clear", "left")});
    S("clear-both", new[] {("clear", "both")});
    S("clear-none", new[] {("clear", "none")});
    // Margins follow the same table-driven pattern as insets, with an auto keyword and spacing
    // values looked up under --margin, then --spacing. There is no -full variant.
    foreach (var (token, prop) in new (string token, string prop)[]{("m", "margin"), ("mx", "margin-inline"), ("my", "margin-block"), ("ms", "margin-inline-start"), ("me", "margin-inline-end"), ("mbs", "margin-block-start"), ("mbe", "margin-block-end"), ("mt", "margin-top"), ("mr", "margin-right"), ("mb", "margin-bottom"), ("ml", "margin-left")})
    {
      S(token + "-auto", new[] {(prop, "auto")});
      var p = prop;
      Spacing(token, K("--margin","--spacing"), v => L(D(p, v)), true);
    }
    S("box-border", new[] {("box-sizing", "border-box")});
    S("box-content", new[] {("box-sizing", "content-box")});
    // A numeric clamp sets four declarations together: hidden overflow, the -webkit-box display,
    // vertical orientation and the clamp count. The none keyword reverses each of them.
    Functional("line-clamp", new(){ThemeKeys = K("--line-clamp"), HandleBareValue = BareInteger, Handle = (v,_) => L(D("overflow","hidden"), D("display","-webkit-box"), D("-webkit-box-orient","vertical"), D("-webkit-line-clamp",v)), StaticValues = Statics(("none", L(D("overflow","visible"), D("display","block"), D("-webkit-box-orient","horizontal"), D("-webkit-line-clamp","unset"))))});
    // Most tokens emit a display value identical to their name. The exception is hidden, which
    // maps to display: none.
    foreach (var (token, prop) in new (string token, string prop)[]{("block", "block"), ("inline-block", "inline-block"), ("inline", "inline"), ("hidden", "none"), ("inline-flex", "inline-flex"), ("table", "table"), ("inline-table", "inline-table"), ("table-caption", "table-caption"), ("table-cell", "table-cell"), ("table-column", "table-column"), ("table-column-group", "table-column-group"), ("table-footer-group", "table-footer-group"), ("table-header-group", "table-header-group"), ("table-row-group", "table-row-group"), ("table-row", "table-row"), ("flow-root", "flow-root"), ("flex", "flex"), ("grid", "grid"), ("inline-grid", "inline-grid"), ("contents", "contents"), ("list-item", "list-item")})
    {
      S(token, new[] {("display", prop)});
    }
    S("field-sizing-content", new[] {("field-sizing", "content")});
    S("field-sizing-fixed", new[] {("field-sizing", "fixed")});
    Functional("aspect", new(){ThemeKeys = K("--aspect"), HandleBareValue = v => 
      {
        // A bare value without a fraction is rejected here, so a plain number such as aspect-2
        // never becomes a ratio through this path.
        if(v.Fraction is null) return null!;
        // Splits the fraction on '/'. For aspect-16/9 this gives the segments 16 and 9.
        var p = Js.Segment(v.Fraction, '/');
        // The value is rejected when fewer than two segments exist or when either of the first two
        // fails the quarter check. Otherwise the original fraction text is returned unchanged. Any
        // segments after the second are not checked.
        return p.Count < 2 || !Js.IsMultipleOfQuarter(p[0]) || !Js.IsMultipleOfQuarter(p[1]) ? null! : v.Fraction;
      }, Handle = (v,_) => L(D("aspect-ratio", v)), StaticValues = Statics(("auto", L(D("aspect-ratio", "auto"))), ("square", L(D("aspect-ratio", "1 / 1"))))});
  }
}
