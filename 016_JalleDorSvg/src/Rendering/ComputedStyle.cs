namespace JalleDor.Svg.Rendering;

/// <summary>The style of an element after cascade and inheritance, in a form the drawer can use directly
/// (user coordinates, resolved colors). Immutable-ish: children derive a new instance instead of mutating.</summary>
internal sealed partial class ComputedStyle {
   public SvgPaint Fill = new SvgPaint(Color.Black);
   public float FillOpacity = 1f;
   public JalleDor.Graphics.FillRule FillRule;
   public SvgPaint Stroke = SvgPaint.None;
   public float StrokeWidth = 1f;
   public float StrokeOpacity = 1f;
   public JalleDor.Graphics.StrokeCap StrokeCap;
   public JalleDor.Graphics.StrokeJoin StrokeJoin;
   public float StrokeMiterLimit = 4f;
   public float[]? StrokeDashes;                       // null/empty = solid
   public float StrokeDashOffset;
   public Color? CurrentColor;                          // null = initial `color` (black)
   public bool Visible = true;

   public JalleDor.Graphics.FillRule ClipRule;

   /// <summary>font-size as a *used* (resolved) value, so it is inherited as a length, not as the
   /// declared percentage/em. Lengths declared inside this element resolve against it.</summary>
   public float FontSize = 16f;
   public string FontFamily = "sans-serif";
   public int FontWeight = 400;
   public SvgFontStyle FontStyle;
   public SvgTextAnchor TextAnchor;
   public SvgDominantBaseline DominantBaseline;
   public float LetterSpacing;                          // extra advance after every glyph (user units)
   public SvgTextDecoration TextDecoration = SvgTextDecoration.None;

   /// <summary>The marker references an element carries, inherited like any other presentation attribute
   /// (an inner element with no marker styling keeps its parent's). null = none. They replace the
   /// <c>marker</c> shorthand and each other, so only the longhands are stored.</summary>
   public string? MarkerStart;
   public string? MarkerMid;
   public string? MarkerEnd;
   /// <summary>
   /// True if any one of the three longhands names a marker.
   /// </summary>
   public bool HasMarkers => this.MarkerStart != null || this.MarkerMid != null || this.MarkerEnd != null;

   /// <summary>`paint-order` puts stroke below fill (only the fill-first/stroke-first orders are modeled).</summary>
   public bool StrokeFirst;
   public bool AntiAlias = true;

   /// <summary>`image-rendering: pixelated` / `crisp-edges` — images scale with nearest-neighbour rather than
   /// the renderer's smooth resampling (CSS inherits image-rendering).</summary>
   public bool PixelatedImages;
   /// <summary>
   /// Not copied by InheritFrom, so each element starts at 1 and group opacity is not compounded
   /// here.
   /// </summary>
   public float Opacity = 1f;

   /// <summary>`display:none` — the element and its whole subtree are dropped.</summary>
   public bool DisplayNone;

   /// <summary>`overflow`: visible/auto leave content unclipped, hidden/scroll/clip clip it.</summary>
   public bool OverflowVisible;

   /// <summary>`clip-path: url(#id)` — only applied when the id resolves to a real <see cref="SvgClipPath"/>.</summary>
   public string? ClipPath;

   /// <summary>
   /// Stop properties are not inherited; each element starts at black and full opacity.
   /// </summary>
   public Color StopColor = Color.Black;
   public bool StopColorIsCurrent;
   public float StopOpacity = 1f;

   /// <summary>`mask: url(#id)` — only applied when the id resolves to a real <see cref="JalleDor.Svg.Model.SvgMask"/>.</summary>
   public string? Mask;

   /// <summary>`filter: url(#id)` — only applied when the id resolves to a real <see cref="JalleDor.Svg.Model.SvgFilter"/>.</summary>
   public string? Filter;

   /// <summary>
   /// Copies only inherited properties. Opacity, display, overflow, clip-path, mask, filter and the
   /// stop properties fall back to their field initializers, so each element starts them fresh.
   /// StrokeDashes is shared by reference with the parent, so a dash array must be replaced, never
   /// edited in place.
   /// </summary>
   private ComputedStyle InheritFrom() => new ComputedStyle {
      Fill = this.Fill, FillOpacity = this.FillOpacity, FillRule = this.FillRule, ClipRule = this.ClipRule, FontSize = this.FontSize,
      FontFamily = this.FontFamily, FontWeight = this.FontWeight, FontStyle = this.FontStyle, TextAnchor = this.TextAnchor,
      DominantBaseline = this.DominantBaseline, LetterSpacing = this.LetterSpacing, TextDecoration = this.TextDecoration,
      MarkerStart = this.MarkerStart, MarkerMid = this.MarkerMid, MarkerEnd = this.MarkerEnd, StrokeFirst = this.StrokeFirst,
      Stroke = this.Stroke, StrokeWidth = this.StrokeWidth, StrokeOpacity = this.StrokeOpacity, StrokeCap = this.StrokeCap,
      StrokeJoin = this.StrokeJoin, StrokeMiterLimit = this.StrokeMiterLimit, StrokeDashes = this.StrokeDashes,
      StrokeDashOffset = this.StrokeDashOffset, CurrentColor = this.CurrentColor, Visible = this.Visible, AntiAlias = this.AntiAlias,
      PixelatedImages = this.PixelatedImages,
   };

   /// <summary>Builds an element's style from <paramref name="parent"/> plus the node's
   /// <see cref="JalleDor.Svg.Model.SvgNode.Style"/>, the SVG 1.x initial values being <see cref="Initial"/>.</summary>
   public static ComputedStyle Compute(ComputedStyle parent, JalleDor.Svg.Model.SvgNode node, Size viewport, DiagnosticBag? diag) {
      ComputedStyle c = parent.InheritFrom();
      var ds = node.Style;
      // With no declared style the element gets pure inheritance and initial non-inherited values.
      if (ds == null) return c;

      // `font-size` first, so em/ex inside sibling properties resolve against it; an invalid value
      // keeps the inherited size (CSS rule).
      string? fsRaw = ds[JalleDor.Svg.Model.SvgProperty.FontSize];
      if (fsRaw != null) c.ApplyFontSize(fsRaw, parent, viewport, node, diag);

      // Walks property values 0 through 36 by casting; a property whose value lies outside that
      // range is never applied from a declaration.
      for (int i = 0; i < 37; i++) {
         var p = (JalleDor.Svg.Model.SvgProperty)(byte)i;
         // Already applied before the loop.
         if (p == JalleDor.Svg.Model.SvgProperty.FontSize) continue;
         string? raw = ds[p];
         if (raw == null) continue;
         string kw = Keyword(raw);
         // `unset` means `inherit` for inherited properties and `initial` otherwise, so the
         // `unset` in the next branch is reached only for non-inherited ones.
         if (kw == "inherit" || (kw == "unset" && JalleDor.Svg.Model.SvgProperties.IsInherited(p))) c.CopyFrom(parent, p);
         else if (kw == "initial" || (kw == "unset")) c.CopyFrom(Initial, p);
         else if (!c.Apply(p, raw, viewport)) diag?.Add(SvgDiagnosticCode.InvalidValue,
            $"Invalid value '{Truncate(raw)}' for property '{Name(p)}' was ignored.", node.Offset);
      }
      return c;
   }

   /// <summary>
   /// Keeps diagnostics short when a declaration is very long; 40 characters plus an ellipsis.
   /// </summary>
   private static string Truncate(string s) => s.Length <= 40 ? s : s[..40] + "…";
   private static string Name(JalleDor.Svg.Model.SvgProperty p) => JalleDor.Svg.Model.SvgProperties.NameOf(p);
   // CSS-wide keywords are lowercase-insensitive and every other keyword is short; the cap keeps a
   // huge unclosed <style> run from being lowered wholesale.
   private static string Keyword(string v) { string t = v.Trim(); return t.Length <= 8 ? t.ToLowerInvariant() : string.Empty; }

   /// <summary>Applies a `font-size` value with CSS inheritance rules: keywords map onto numeric sizes and
   /// the declared value is also the *used* size, so percentages and lengths inside the element measure
   /// that size (and descendants inherit the resolved number).</summary>
   private void ApplyFontSize(string v, ComputedStyle parent, Size viewport, JalleDor.Svg.Model.SvgNode node, DiagnosticBag? diag) {
      string kw = Keyword(v);
      // font-size is inherited, so `unset` behaves like `inherit`.
      if (kw == "inherit" || kw == "unset") { this.FontSize = parent.FontSize; return; }
      if (kw == "initial") { this.FontSize = 16f; return; }
      // Percentages are resolved here rather than by Resolve, against the parent's used size:
      // parent 20 and `150%` gives 30. Negative sizes are rejected and keep the inherited size.
      if (JalleDor.Svg.Values.SvgLength.TryParse(v, out JalleDor.Svg.Values.SvgLength fs) && fs.Value >= 0)
         this.FontSize = fs.Unit == JalleDor.Svg.Values.SvgUnit.Percent
            ? parent.FontSize * fs.Value / 100f   // percentage of the inherited (used) size, resolved now
            : fs.Resolve(viewport, JalleDor.Svg.Values.LengthAxis.Other, parent.FontSize);
      else diag?.Add(SvgDiagnosticCode.InvalidValue, "Invalid font-size '" + Truncate(v) + "' was ignored.", node.Offset);
   }

   /// <summary>
   /// Properties without a case, including FontSize, are left unchanged.
   /// </summary>
   private void CopyFrom(ComputedStyle o, JalleDor.Svg.Model.SvgProperty p) {
      switch (p) {
         case JalleDor.Svg.Model.SvgProperty.Fill: this.Fill = o.Fill; break;
         case JalleDor.Svg.Model.SvgProperty.FillOpacity: this.FillOpacity = o.FillOpacity; break;
         case JalleDor.Svg.Model.SvgProperty.FillRule: this.FillRule = o.FillRule; break;
         case JalleDor.Svg.Model.SvgProperty.Stroke: this.Stroke = o.Stroke; break;
         case JalleDor.Svg.Model.SvgProperty.StrokeWidth: this.StrokeWidth = o.StrokeWidth; break;
         case JalleDor.Svg.Model.SvgProperty.StrokeOpacity: this.StrokeOpacity = o.StrokeOpacity; break;
         case JalleDor.Svg.Model.SvgProperty.StrokeLinecap: this.StrokeCap = o.StrokeCap; break;
         case JalleDor.Svg.Model.SvgProperty.StrokeLinejoin: this.StrokeJoin = o.StrokeJoin; break;
         case JalleDor.Svg.Model.SvgProperty.StrokeMiterlimit: this.StrokeMiterLimit = o.StrokeMiterLimit; break;
         case JalleDor.Svg.Model.SvgProperty.StrokeDasharray: this.StrokeDashes = o.StrokeDashes; break;
         case JalleDor.Svg.Model.SvgProperty.StrokeDashoffset: this.StrokeDashOffset = o.StrokeDashOffset; break;
         case JalleDor.Svg.Model.SvgProperty.Opacity: this.Opacity = o.Opacity; break;
         case JalleDor.Svg.Model.SvgProperty.Color: this.CurrentColor = o.CurrentColor; break;
         case JalleDor.Svg.Model.SvgProperty.Display: this.DisplayNone = o.DisplayNone; break;
         case JalleDor.Svg.Model.SvgProperty.Visibility: this.Visible = o.Visible; break;
         case JalleDor.Svg.Model.SvgProperty.Overflow: this.OverflowVisible = o.OverflowVisible; break;
         case JalleDor.Svg.Model.SvgProperty.ClipPath: this.ClipPath = o.ClipPath; break;
         case JalleDor.Svg.Model.SvgProperty.ClipRule: this.ClipRule = o.ClipRule; break;
         case JalleDor.Svg.Model.SvgProperty.StopColor: this.StopColor = o.StopColor; this.StopColorIsCurrent = o.StopColorIsCurrent; break;
         case JalleDor.Svg.Model.SvgProperty.StopOpacity: this.StopOpacity = o.StopOpacity; break;
         case JalleDor.Svg.Model.SvgProperty.PaintOrder: this.StrokeFirst = o.StrokeFirst; break;
         case JalleDor.Svg.Model.SvgProperty.ShapeRendering: this.AntiAlias = o.AntiAlias; break;
         case JalleDor.Svg.Model.SvgProperty.ImageRendering: this.PixelatedImages = o.PixelatedImages; break;
         case JalleDor.Svg.Model.SvgProperty.Mask: this.Mask = o.Mask; break;
         case JalleDor.Svg.Model.SvgProperty.Filter: this.Filter = o.Filter; break;
         case JalleDor.Svg.Model.SvgProperty.FontFamily: this.FontFamily = o.FontFamily; break;
         case JalleDor.Svg.Model.SvgProperty.FontWeight: this.FontWeight = o.FontWeight; break;
         case JalleDor.Svg.Model.SvgProperty.FontStyle: this.FontStyle = o.FontStyle; break;
         case JalleDor.Svg.Model.SvgProperty.TextAnchor: this.TextAnchor = o.TextAnchor; break;
         case JalleDor.Svg.Model.SvgProperty.DominantBaseline: this.DominantBaseline = o.DominantBaseline; break;
         case JalleDor.Svg.Model.SvgProperty.LetterSpacing: this.LetterSpacing = o.LetterSpacing; break;
         case JalleDor.Svg.Model.SvgProperty.TextDecoration: this.TextDecoration = o.TextDecoration; break;
         case JalleDor.Svg.Model.SvgProperty.MarkerStart: this.MarkerStart = o.MarkerStart; break;
         case JalleDor.Svg.Model.SvgProperty.MarkerMid: this.MarkerMid = o.MarkerMid; break;
         case JalleDor.Svg.Model.SvgProperty.MarkerEnd: this.MarkerEnd = o.MarkerEnd; break;
         // The shorthand copies all three longhands at once.
         case JalleDor.Svg.Model.SvgProperty.Marker: this.MarkerStart = o.MarkerStart; this.MarkerMid = o.MarkerMid; this.MarkerEnd = o.MarkerEnd; break;
         // FontSize is handled separately (needs the parent's size to resolve percentages).
      }
   }

   /// <summary>Whether <paramref name="value"/> is a valid declaration for <paramref name="p"/> (used by the
   /// stylesheet parser so bad declarations are dropped instead of clobbering lower-precedence sources).
   /// Relative font sizes cannot be resolved without the parent, so only their syntax is checked here.</summary>
   public static bool IsValidDeclaration(JalleDor.Svg.Model.SvgProperty p, string value) {
      string kw = Keyword(value);
      if (kw == "inherit" || kw == "initial" || kw == "unset") return true;
      // Only the syntax and sign are checked; resolution needs the parent's size.
      if (p == JalleDor.Svg.Model.SvgProperty.FontSize) {
         // A percentage is relative to the parent's size and is accepted at the source, like `em`/`ex`.
         return JalleDor.Svg.Values.SvgLength.TryParse(value, out JalleDor.Svg.Values.SvgLength fs) && fs.Value >= 0;
      }
      // A throwaway instance with a default viewport: only success matters, so the resolved
      // numbers and any relative weight are discarded.
      var probe = new ComputedStyle();
      return probe.Apply(p, value, default);
   }

   private bool Apply(JalleDor.Svg.Model.SvgProperty p, string raw, Size viewport) {
      // All values are compared after trimming surrounding whitespace.
      string v = raw.Trim();
      switch (p) {
         case JalleDor.Svg.Model.SvgProperty.Fill:
            if (!SvgPaint.TryParse(v, out SvgPaint fk)) return false;
            this.Fill = fk; return true;
         case JalleDor.Svg.Model.SvgProperty.Stroke:
            if (!SvgPaint.TryParse(v, out SvgPaint sk)) return false;
            this.Stroke = sk; return true;
         case JalleDor.Svg.Model.SvgProperty.FillOpacity: return TryOpacity(v, ref this.FillOpacity);
         case JalleDor.Svg.Model.SvgProperty.StrokeOpacity: return TryOpacity(v, ref this.StrokeOpacity);
         case JalleDor.Svg.Model.SvgProperty.Opacity: return TryOpacity(v, ref this.Opacity);
         case JalleDor.Svg.Model.SvgProperty.StopOpacity: return TryOpacity(v, ref this.StopOpacity);
         case JalleDor.Svg.Model.SvgProperty.FillRule: return TryFillRule(v, ref this.FillRule);
         case JalleDor.Svg.Model.SvgProperty.ClipRule: return TryFillRule(v, ref this.ClipRule);
         case JalleDor.Svg.Model.SvgProperty.StrokeWidth:
            if (!JalleDor.Svg.Values.SvgLength.TryParse(v, out JalleDor.Svg.Values.SvgLength sw) || sw.Value < 0) return false;
            // this.FontSize already holds the element's own resolved font-size because it was
            // applied before the loop; with font-size 20, `0.5em` gives a stroke width of 10.
            this.StrokeWidth = sw.Resolve(viewport, JalleDor.Svg.Values.LengthAxis.Other, this.FontSize); return true;
         case JalleDor.Svg.Model.SvgProperty.StrokeLinecap:
            // Keyword values are matched case-insensitively.
            switch (v.ToLowerInvariant()) {
               case "butt": this.StrokeCap = JalleDor.Graphics.StrokeCap.Butt; return true;
               case "round": this.StrokeCap = JalleDor.Graphics.StrokeCap.Round; return true;
               case "square": this.StrokeCap = JalleDor.Graphics.StrokeCap.Square; return true;
               default: return false;
            }
         case JalleDor.Svg.Model.SvgProperty.StrokeLinejoin:
            switch (v.ToLowerInvariant()) {
               // `miter-clip` and `arcs` are drawn as plain miter joins.
               case "miter": case "miter-clip": case "arcs": this.StrokeJoin = JalleDor.Graphics.StrokeJoin.Miter; return true;
               case "round": this.StrokeJoin = JalleDor.Graphics.StrokeJoin.Round; return true;
               case "bevel": this.StrokeJoin = JalleDor.Graphics.StrokeJoin.Bevel; return true;
               default: return false;
            }
         case JalleDor.Svg.Model.SvgProperty.StrokeMiterlimit:
            // A miter limit below 1 is rejected rather than clamped.
            if (!JalleDor.Svg.Values.SvgNumber.TryParse(v, out float ml) || ml < 1) return false;
            this.StrokeMiterLimit = ml; return true;
         case JalleDor.Svg.Model.SvgProperty.StrokeDasharray: return TryDashArray(v, viewport);
         case JalleDor.Svg.Model.SvgProperty.StrokeDashoffset:
            if (!JalleDor.Svg.Values.SvgLength.TryParse(v, out JalleDor.Svg.Values.SvgLength dro)) return false;
            this.StrokeDashOffset = dro.Resolve(viewport, JalleDor.Svg.Values.LengthAxis.Other, this.FontSize); return true;
         case JalleDor.Svg.Model.SvgProperty.Color:
            // `currentColor` is the initial value; as an explicit value it is the same as the parent.
            if (v.Equals("currentColor", StringComparison.OrdinalIgnoreCase)) return true;
            if (!JalleDor.Svg.Values.SvgColor.TryParse(v, out Color col)) return false;
            this.CurrentColor = col; return true;
         // Every value is accepted; anything other than `none` counts as displayed.
         case JalleDor.Svg.Model.SvgProperty.Display: this.DisplayNone = v.Equals("none", StringComparison.OrdinalIgnoreCase); return true;
         case JalleDor.Svg.Model.SvgProperty.Visibility:
            switch (v.ToLowerInvariant()) {
               case "visible": this.Visible = true; return true;
               case "hidden": case "collapse": this.Visible = false; return true;   // (collapse == hidden without table rows)
               default: return false;
            }
         case JalleDor.Svg.Model.SvgProperty.Overflow:
            switch (v.ToLowerInvariant()) {
               case "visible": case "auto": this.OverflowVisible = true; return true;   // auto == visible w/o scrollbars
               case "hidden": case "scroll": case "clip": this.OverflowVisible = false; return true;  // scroll is clipped (no scrollbars)
               default: return false;
            }
         case JalleDor.Svg.Model.SvgProperty.ClipPath:
            // The reference is stored unparsed; validity is decided when the id is resolved.
            this.ClipPath = v.Equals("none", StringComparison.OrdinalIgnoreCase) ? null : v; return true;
         case JalleDor.Svg.Model.SvgProperty.StopColor:
            // `currentColor` with no cascade on a stop is the element's color (black initial color).
            if (v.Equals("currentColor", StringComparison.OrdinalIgnoreCase)) { this.StopColorIsCurrent = true; return true; }
            if (!JalleDor.Svg.Values.SvgColor.TryParse(v, out Color sc)) return false;
            this.StopColor = sc; this.StopColorIsCurrent = false; return true;
         case JalleDor.Svg.Model.SvgProperty.PaintOrder:
            string pk = v.ToLowerInvariant();
            if (pk == "normal") { this.StrokeFirst = false; return true; }
            string[] order = pk.Split(new[] { ' ', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            if (order.Length == 0 || order.Length > 3) return false;
            foreach (string t in order) if (t != "fill" && t != "stroke" && t != "markers") return false;
            int fi = Array.IndexOf(order, "fill"), si = Array.IndexOf(order, "stroke");
            // Stroke comes first only if it appears and precedes fill; `stroke` alone gives true,
            // `markers stroke fill` gives true, `fill stroke` gives false. Where markers sit is
            // ignored, and repeated names are accepted.
            this.StrokeFirst = si >= 0 && (fi < 0 || si < fi);
            return true;
         case JalleDor.Svg.Model.SvgProperty.ShapeRendering:
            switch (v.ToLowerInvariant()) {
               case "auto": case "geometricprecision": this.AntiAlias = true; return true;
               // `optimizespeed` is accepted by both shape-rendering and image-rendering and turns
               // off smoothing in each.
               case "crispedges": case "optimizespeed": this.AntiAlias = false; return true;  // shared values with image-rendering
               default: return false;
            }
         case JalleDor.Svg.Model.SvgProperty.ImageRendering:
            switch (v.ToLowerInvariant()) {
               case "auto": case "optimizequality": case "smooth": case "high-quality": this.PixelatedImages = false; return true;
               case "pixelated": case "crisp-edges": case "optimizespeed": this.PixelatedImages = true; return true;
               default: return false;
            }
         case JalleDor.Svg.Model.SvgProperty.Mask:
            // Stored unparsed; applied only if the id resolves to a mask.
            this.Mask = v.Equals("none", StringComparison.OrdinalIgnoreCase) ? null : v; return true;
         case JalleDor.Svg.Model.SvgProperty.Filter:
            // Stored unparsed; applied only if the id resolves to a filter.
            this.Filter = v.Equals("none", StringComparison.OrdinalIgnoreCase) ? null : v; return true;
         // Font longhands (font-size is handled in Compute()).
         case JalleDor.Svg.Model.SvgProperty.FontFamily:
            // The trimmed value is kept whole, including commas and quotes; only an empty value is
            // rejected.
            if (v.Length == 0) return false;
            this.FontFamily = v; return true;
         case JalleDor.Svg.Model.SvgProperty.FontWeight: return TryFontWeight(v, ref this.FontWeight);
         case JalleDor.Svg.Model.SvgProperty.FontStyle:
            switch (v.ToLowerInvariant()) {
               case "normal": this.FontStyle = SvgFontStyle.Normal; return true;
               case "italic": this.FontStyle = SvgFontStyle.Italic; return true;
               case "oblique": this.FontStyle = SvgFontStyle.Oblique; return true;
               default: return false;
            }
         case JalleDor.Svg.Model.SvgProperty.TextAnchor:
            switch (v.ToLowerInvariant()) {
               case "start": this.TextAnchor = SvgTextAnchor.Start; return true;
               case "middle": this.TextAnchor = SvgTextAnchor.Middle; return true;
               case "end": this.TextAnchor = SvgTextAnchor.End; return true;
               default: return false;
            }
         case JalleDor.Svg.Model.SvgProperty.DominantBaseline:
            switch (v.ToLowerInvariant()) {
               case "auto": this.DominantBaseline = SvgDominantBaseline.Auto; return true;
               case "alphabetic": this.DominantBaseline = SvgDominantBaseline.Alphabetic; return true;
               case "middle": this.DominantBaseline = SvgDominantBaseline.Middle; return true;
               case "central": this.DominantBaseline = SvgDominantBaseline.Central; return true;
               case "hanging": this.DominantBaseline = SvgDominantBaseline.Hanging; return true;
               case "text-top": case "text-before-edge": this.DominantBaseline = SvgDominantBaseline.TextTop; return true;
               case "text-bottom": case "ideographic": case "text-after-edge": this.DominantBaseline = SvgDominantBaseline.TextBottom; return true;
               case "mathematical": this.DominantBaseline = SvgDominantBaseline.Mathematical; return true;
               default: return false;
            }
         case JalleDor.Svg.Model.SvgProperty.LetterSpacing:
            if (v.Equals("normal", StringComparison.OrdinalIgnoreCase)) { this.LetterSpacing = 0f; return true; }
            if (!JalleDor.Svg.Values.SvgLength.TryParse(v, out JalleDor.Svg.Values.SvgLength ls)) return false;
            // Negative spacing is allowed; viewport-relative units resolve on the horizontal axis.
            this.LetterSpacing = ls.Resolve(viewport, JalleDor.Svg.Values.LengthAxis.X, this.FontSize); return true;
         case JalleDor.Svg.Model.SvgProperty.TextDecoration: return TryTextDecoration(v, ref this.TextDecoration);
         case JalleDor.Svg.Model.SvgProperty.MarkerStart: return TryMarkerRef(v, out this.MarkerStart);
         case JalleDor.Svg.Model.SvgProperty.MarkerMid: return TryMarkerRef(v, out this.MarkerMid);
         case JalleDor.Svg.Model.SvgProperty.MarkerEnd: return TryMarkerRef(v, out this.MarkerEnd);
         case JalleDor.Svg.Model.SvgProperty.Marker:
            // The chained assignment compared with mk is always true; it exists only to set all
            // three longhands inside the expression. Because of &&, the longhands change only when
            // the reference parses, so `marker: url(#m)` sets start, mid and end to "m".
            return TryMarkerRef(v, out string? mk) && (this.MarkerStart = this.MarkerMid = this.MarkerEnd = mk) == mk;
      }
      // Properties without a case, such as FontSize, are reported as invalid.
      return false;
   }

   /// <summary><c>none</c> clears the reference (an element has no own markers), anything else must be a
   /// <c>url(#id)</c>.</summary>
   private static bool TryMarkerRef(string v, out string? markerId) {
      markerId = null;
      if (v.Equals("none", StringComparison.OrdinalIgnoreCase)) return true;
      // Requiring n to equal the whole length rejects trailing text after the url(...).
      if (SvgRef.TryParseUrl(v, out string? id, out int n) && n == v.Length) { markerId = id; return true; }
      return false;
   }

   // `font-weight` takes a number 1–1000, `normal`/`bold` keywords, or the
   // `bolder`/`lighter` keywords that shift by the parent's weight (resolved at cascade time).
   private static bool TryFontWeight(string v, ref int target) {
      switch (v.ToLowerInvariant()) {
         case "normal": target = 400; return true;
         case "bold": target = 700; return true;
         // The shift is relative to target, which holds the inherited weight at cascade time: 700
         // `bolder` gives 900, 800 `bolder` is capped at 900, and 200 `lighter` is capped at 100.
         case "bolder": target = Math.Min(900, target + 200); return true;
         case "lighter": target = Math.Max(100, target - 200); return true;
      }
      // The range guards the float→int conversion.
      if (JalleDor.Svg.Values.SvgNumber.TryParse(v, out float w) && w >= 1 && w <= 1000) { target = (int)Math.Round(w); return true; }
      return false;
   }

   /// <summary>`none`, or a nonempty combination of `underline`/`line-through`/`overline`.</summary>
   private static bool TryTextDecoration(string v, ref SvgTextDecoration target) {
      string kw = v.ToLowerInvariant();
      if (kw == "none") { target = SvgTextDecoration.None; return true; }
      var flags = SvgTextDecoration.None;
      foreach (string t in kw.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
         switch (t) {
            case "underline": flags |= SvgTextDecoration.Underline; break;
            case "line-through": flags |= SvgTextDecoration.LineThrough; break;
            case "overline": flags |= SvgTextDecoration.Overline; break;
            default: return false;   // blink/line-flip etc. invalidate the whole list
         }
      // Also covers a value that is only whitespace.
      if (flags == SvgTextDecoration.None) return false;   // "" — empty list
      target = flags;
      return true;
   }
   /// <summary>`nonzero` or `evenodd` (fill-rule and clip-rule share the keywords).</summary>
   private static bool TryFillRule(string v, ref JalleDor.Graphics.FillRule target) {
      if (v.Equals("nonzero", StringComparison.OrdinalIgnoreCase)) { target = JalleDor.Graphics.FillRule.NonZero; return true; }
      if (v.Equals("evenodd", StringComparison.OrdinalIgnoreCase)) { target = JalleDor.Graphics.FillRule.EvenOdd; return true; }
      return false;
   }
   private static bool TryOpacity(string v, ref float target) {
      if (!JalleDor.Svg.Values.SvgNumber.TryParseNumberOrPercent(v, out float o)) return false;
      // The parsed value is clamped to 0..1, so 1.5 becomes 1 and -0.2 becomes 0.
      target = o < 0 ? 0 : (o > 1 ? 1 : o); return true;
   }

   private bool TryDashArray(string v, Size viewport) {
      if (v.Equals("none", StringComparison.OrdinalIgnoreCase)) {
         this.StrokeDashes = null;
         return true;
      }
      // The value is already trimmed, so an empty value yields no entries and fails below.
      var span = v.AsSpan();
      int i = 0;
      var list = new System.Collections.Generic.List<float>();
      JalleDor.Svg.Values.SvgNumber.SkipWsp(span, ref i);
      while (i < span.Length) {
         // Caps the list at 1024 entries so a very long value cannot grow the list without bound.
         if (list.Count >= 1024) return false;
         // One negative or unparsable entry rejects the whole dash array.
         if (!JalleDor.Svg.Values.SvgLength.TryScan(span, ref i, out JalleDor.Svg.Values.SvgLength e) || e.Value < 0) return false;
         list.Add(e.Resolve(viewport, JalleDor.Svg.Values.LengthAxis.Other, this.FontSize));
         // Separators are optional and irregular (`10,5` vs `10 5`); a *trailing* comma is invalid.
         if (JalleDor.Svg.Values.SvgNumber.SkipCommaWsp(span, ref i)) {
            // A comma with nothing after it, as in `10,5,`, rejects the whole list.
            if (i >= span.Length) return false;
         }
      }
      if (list.Count == 0) return false;
      double total = 0; foreach (float f in list) total += f;
      // The sum is taken in double; `0 0` or `0` leaves the stroke solid. Lists of odd length are
      // stored unchanged.
      this.StrokeDashes = total > 0 ? list.ToArray() : null;   // all-zero dashes are treated as no dashes
      return true;
   }

   /// <summary>
   /// Every `initial` and non-inherited `unset` copies from this one shared instance, so it must
   /// never be modified.
   /// </summary>
   public static ComputedStyle Initial { get; } = new ComputedStyle();
}
