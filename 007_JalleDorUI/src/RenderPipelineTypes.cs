using System;
using System.Collections.Generic;
using JalleDor.Css;
using JalleDor.Foundation;
using JalleDor.Graphics;
using JalleDor.Graphics.Text;
using JalleDor.Layout;
using JalleDor.Text;

namespace JalleDor.UI;

internal readonly struct PaintGeometry : IEquatable<PaintGeometry>
{
	public readonly float Width, Height, ContentX, ContentY, ContentWidth, ContentHeight, ContentRight, ContentBottom, Fraction;
	/// <summary>
	/// False only for default(PaintGeometry). This tells a never-built geometry apart from a
	/// constructed all-zero one.
	/// </summary>
	public readonly bool Valid;

	public PaintGeometry(float width, float height, float contentX, float contentY, float contentWidth,
		float contentHeight, float contentRight, float contentBottom, float fraction)
	{
		Width = width; Height = height; ContentX = contentX; ContentY = contentY;
		ContentWidth = contentWidth; ContentHeight = contentHeight; ContentRight = contentRight;
		ContentBottom = contentBottom; Fraction = fraction; Valid = true;
	}

	public bool Equals(PaintGeometry o) =>
		Valid == o.Valid && Width.Equals(o.Width) && Height.Equals(o.Height) &&
		ContentX.Equals(o.ContentX) && ContentY.Equals(o.ContentY) && ContentWidth.Equals(o.ContentWidth) &&
		ContentHeight.Equals(o.ContentHeight) && ContentRight.Equals(o.ContentRight) &&
		ContentBottom.Equals(o.ContentBottom) && Fraction.Equals(o.Fraction);
	public override bool Equals(object obj) => obj is PaintGeometry o && Equals(o);
	/// <summary>
	/// Hashes only the first four fields. That stays consistent with Equals, because equal values
	/// still hash equally.
	/// </summary>
	public override int GetHashCode() =>
		HashCodeCompat.Combine(Width.GetHashCode(), Height.GetHashCode(), ContentX.GetHashCode(), ContentY.GetHashCode());
}

/// <summary>Per-frame timing and counters.</summary>
public readonly struct FrameTimings
{
	/// <summary>
	/// The older form, for frames without display-list counters; recorded and reused are 0.
	/// </summary>
	public FrameTimings(double styleMs, double layoutMs, double paintMs,
		int styledElements, int paragraphsBuilt, bool layoutRan, bool repainted, int commandCount)
		: this(styleMs, layoutMs, paintMs, styledElements, paragraphsBuilt, layoutRan, repainted, commandCount, 0, 0)
	{
	}

	public FrameTimings(double styleMs, double layoutMs, double paintMs,
		int styledElements, int paragraphsBuilt, bool layoutRan, bool repainted, int commandCount,
		int recordedElements, int reusedElements)
	{
		RecordedElements = recordedElements;
		ReusedElements = reusedElements;
		StyleMs = styleMs;
		LayoutMs = layoutMs;
		PaintMs = paintMs;
		StyledElements = styledElements;
		ParagraphsBuilt = paragraphsBuilt;
		LayoutRan = layoutRan;
		Repainted = repainted;
		CommandCount = commandCount;
	}

	public double StyleMs { get; }
	public double LayoutMs { get; }
	public double PaintMs { get; }
	public int StyledElements { get; }
	public int ParagraphsBuilt { get; }
	public bool LayoutRan { get; }
	public bool Repainted { get; }
	public int CommandCount { get; }
	/// <summary>Elements recorded into display lists. Below <see cref="StyledElements"/>
	/// when unchanged subtrees replay from cache.</summary>
	public int RecordedElements { get; }
	/// <summary>Cached subtrees replayed in place of re-walking their elements.</summary>
	public int ReusedElements { get; }

	/// <summary>
	/// Invariant formatting keeps the decimal separator fixed. "cached" marks a frame with no
	/// layout and "frame reused" one with no repaint.
	/// </summary>
	public override string ToString() => FormattableString.Invariant(
		$"style {StyleMs:F2} ms ({StyledElements} el), layout {LayoutMs:F2} ms ({ParagraphsBuilt} para{(LayoutRan ? "" : ", cached")}), paint {PaintMs:F2} ms ({CommandCount} cmds, {RecordedElements} recorded / {ReusedElements} reused{(Repainted ? "" : ", frame reused")})");
}

/// <summary>
/// One node of the tree DOM-space queries walk: the transform taking that node's *parent*
/// coordinates into this node's local space, plus what a query point transformed into this
/// node's space must additionally pass to count as hitting the node's subtree.
/// </summary>
/// <remarks>
/// A 2D node keeps the precomputed inverse of its 3x2 transform, so a point costs no matrix
/// inversion. A 3D element instead carries its 4x4 forward transform and the precomputed
/// inverse: a perspective divide has no 3x2 form.
/// </remarks>
internal sealed class HitSpace
{
	private Data3D _data3D;
	internal long QueryId;
	internal Point LocalPoint;
	internal bool Inside;
	internal float HitZ;

	public HitSpace(HitSpace parent, in System.Numerics.Matrix3x2 inverse, bool hasInverse,
		Rect parentClip, in RoundRect parentClipShape, VectorPath clipPath)
	{
		Parent = parent;
		Inverse = inverse;
		HasInverse = hasInverse;
		ParentClip = parentClip;
		ParentClipShape = parentClipShape;
		ClipPath = clipPath;
		// A 2D node always joins its parent's 3D context, or 0 with no parent.
		Context3DId = parent?.Context3DId ?? 0;
	}

	public HitSpace(HitSpace parent, in System.Numerics.Matrix4x4 transform3D, in System.Numerics.Matrix4x4 inverse3D,
		int context3DId, Rect parentClip, in RoundRect parentClipShape, VectorPath clipPath)
	{
		_data3D = new Data3D { Transform3D = transform3D, Inverse3D = inverse3D };
		Parent = parent;
		// A 3D node keeps no 3x2 inverse. HasInverse is false and hit-testing must use Inverse3D.
		Inverse = System.Numerics.Matrix3x2.Identity;
		HasInverse = false;
		// A context id of 0 means the node inherits the parent's context.
		Context3DId = context3DId != 0 ? context3DId : parent?.Context3DId ?? 0;
		ParentClip = parentClip;
		ParentClipShape = parentClipShape;
		ClipPath = clipPath;
	}

	/// <summary>Rebinds this space to a new element without allocating; the same fields as the 2D
	/// constructor, with the memo reset. Strips the 3D payload - a 2D node carries no 4x4.</summary>
	internal void Reset2D(HitSpace parent, in System.Numerics.Matrix3x2 inverse, bool hasInverse,
		Rect parentClip, in RoundRect parentClipShape, VectorPath clipPath)
	{
		// Dropping the payload makes HasInverse3D false and Transform3D null for the rebound 2D
		// node.
		_data3D = null;
		Parent = parent;
		Inverse = inverse;
		HasInverse = hasInverse;
		Context3DId = parent?.Context3DId ?? 0;
		ParentClip = parentClip;
		ParentClipShape = parentClipShape;
		ClipPath = clipPath;
		// The memo fields are cleared so a rebound node carries no result computed for its
		// previous element.
		QueryId = 0;
		LocalPoint = default;
		Inside = false;
		HitZ = 0;
	}

	/// <summary>Rebinds this space to a new element's 4x4 transform without allocating; the
	/// 3D-space counterpart of <see cref="Reset2D"/>, with the memo reset.</summary>
	internal void Reset3D(HitSpace parent, in System.Numerics.Matrix4x4 transform3D, in System.Numerics.Matrix4x4 inverse3D,
		int context3DId, Rect parentClip, in RoundRect parentClipShape, VectorPath clipPath)
	{
		// Any existing payload is reused, so rebinding one 3D node to another allocates nothing.
		var d3 = _data3D ?? (_data3D = new Data3D());
		d3.Transform3D = transform3D;
		d3.Inverse3D = inverse3D;
		Parent = parent;
		Inverse = System.Numerics.Matrix3x2.Identity;
		HasInverse = false;
		Context3DId = context3DId != 0 ? context3DId : parent?.Context3DId ?? 0;
		ParentClip = parentClip;
		ParentClipShape = parentClipShape;
		ClipPath = clipPath;
		QueryId = 0;
		LocalPoint = default;
		Inside = false;
		HitZ = 0;
	}

	public HitSpace Parent { get; private set; }
	public System.Numerics.Matrix3x2 Inverse { get; private set; }
	public bool HasInverse { get; private set; }
	/// <summary>This element's own 3D transform (parent -> here); null for a 2D node.</summary>
	public System.Numerics.Matrix4x4? Transform3D => _data3D?.Transform3D;
	public System.Numerics.Matrix4x4? Inverse3D => _data3D?.Inverse3D;
	public bool HasInverse3D => _data3D is not null;
	/// <summary>The nearest enclosing 3D transform context (shared by its preserve-3d run).</summary>
	public int Context3DId { get; private set; }
	/// <summary>The nearest clip an ancestor applies before this node's transforms.</summary>
	public Rect ParentClip { get; private set; }
	public RoundRect ParentClipShape { get; private set; }
	public VectorPath ClipPath { get; private set; }

	private sealed class Data3D
	{
		public System.Numerics.Matrix4x4 Transform3D, Inverse3D;
	}
}

/// <summary>The pseudo-element content one inline-level element generates, each optional.</summary>
internal sealed class InlinePseudo
{
	/// <summary>Its ::first-line declarations - present only on block containers, where
	/// :first-line applies; null on descendants, where it computes to inherited values.</summary>
	public ComputedStyle FirstLine;
	/// <summary>::first-letter generated content on block containers (CSS 2.1 5.12.2).</summary>
	public GeneratedContentElement FirstLetter;
	/// <summary>The ::first-line run/layout retarget, when FirstLine is set.</summary>
	public FirstLineStyler Styler;
}

/// <summary>
/// Restyles the runs of a :first-line line (CSS 2.1 5.12.1). The runs a block container
/// contributes are contiguous from offset 0, so that line's prefix is a prefix of the combined
/// text.
/// </summary>
internal sealed class FirstLineStyler
{
	private const int MaxMapEntries = 256;       // distinct source styles mapped into a map
	private readonly Dictionary<TextStyle, TextStyle> _map = new();
	public readonly TextStyle Root, FirstLineStyle;
	public readonly Color Background;
	public readonly Func<TextStyle, TextStyle> Map;
	private TextLayout _allSource, _all;
	private readonly (TextLayout Source, int Length, TextLayout Prefixed)[] _recent = new (TextLayout, int, TextLayout)[4];
	private int _recentCount;
	private const int MaxRecent = 4;
	private readonly (TextLayout, int, TextLayout)[] _probes = new (TextLayout, int, TextLayout)[2];
	private const int ProbeLength = 512;

	public FirstLineStyler(TextStyle root, TextStyle firstLine, Color background)
	{
		Root = root;
		FirstLineStyle = firstLine;
		Background = background;
		Map = MapStyle;
	}

	/// <summary>The :first-line retarget - the root with whichever ::first-line properties were
	/// specified by the pseudo cascade - memoized per distinct source style so a source layout
	/// mapped at several widths, and many sources, share TextStyle instances.</summary>
	private TextStyle MapStyle(TextStyle s)
	{
		if (_map.TryGetValue(s, out var t)) return t;
		t = Merge(s, Root, FirstLineStyle, false);
		// The memo is cleared wholesale rather than evicted per entry, which caps it at
		// MaxMapEntries.
		if (_map.Count >= MaxMapEntries) _map.Clear();
		_map[s] = t;
		return t;
	}

	/// <summary>The source layout with its first line at the given width restyled by the
	/// retarget, memoized per source and line length.</summary>
	public TextLayout Apply(TextLayout source, float width)
	{
		// Empty text has no first line to restyle, so the source comes back as it is.
		if (source.Text.Length == 0) return source;
		var pf = FirstLineEnd(source, width);
		// When the first line holds the whole text, every run takes the retarget, and that single
		// fully restyled layout is shared through All.
		if (pf >= source.Text.Length) return All(source);
		// A recent entry for the same line length but another source is handed to WithPrefixStyles
		// as its third argument.
		TextLayout stale = null;
		for (var i = 0; i < _recentCount; i++)
		{
			var (seed, len, prefixed) = _recent[i];
			if (len != pf) continue;
			if (ReferenceEquals(seed, source))
			{
				// Promote the hit to the front.
				if (i > 0) { Array.Copy(_recent, 0, _recent, 1, i); _recent[0] = (seed, len, prefixed); }
				return prefixed;
			}
			stale ??= prefixed;
		}
		var p = source.WithPrefixStyles(pf, Map, stale);
		// Inserts at the front and keeps at most MaxRecent entries. With four cached, three shift
		// down and the oldest falls off.
		var carry = Math.Min(_recentCount, MaxRecent - 1);
		Array.Copy(_recent, 0, _recent, 1, carry);
		_recent[0] = (source, pf, p);
		_recentCount = carry + 1;
		return p;
	}

	private TextLayout All(TextLayout source)
	{
		// Holds one source only. A new source replaces it, and the previous layout is passed along
		// to WithPrefixStyles.
		if (!ReferenceEquals(_allSource, source)) { _all = source.WithPrefixStyles(int.MaxValue, Map, _all); _allSource = source; }
		return _all;
	}

	private int FirstLineEnd(TextLayout source, float width)
	{
		var text = source.Text.Length;
		// Probing only runs for text past ProbeLength, at a finite non-NaN width, and without
		// ellipsis wrapping. Otherwise the full text is laid out once.
		if (text > ProbeLength && !float.IsPositiveInfinity(width) && !float.IsNaN(width) &&
			string.IsNullOrEmpty(source.Style.Ellipsis))
			for (var length = ProbeLength; length < text;
				length = length > text / 4 ? text : length * 4)
			{
				var probe = Probe(source, length);
				// Probes carry the retarget on every run, so the break reflects first-line
				// metrics. The 0.01 slack matches the full layout below.
				probe.Layout(width + 0.01f);
				// Three or more lines means the first line ends well inside the probe, so the
				// probe's break stands in for the full text's.
				if (probe.LineCount >= 3) return probe.GetLine(0).EndOffset;
			}
		var layout = All(source);
		layout.Layout(width + 0.01f);
		// Zero lines yields the full length, which Apply then treats as an all-first-line text.
		return layout.LineCount > 0 ? layout.GetLine(0).EndOffset : text;
	}

	private TextLayout Probe(TextLayout source, int length)
	{
		// Two-slot cache keyed by source reference and prefix length. A new probe takes slot 0 and
		// the older slot 0 moves to slot 1.
		for (var i = 0; i < _probes.Length; i++)
			if (ReferenceEquals(_probes[i].Item1, source) && _probes[i].Item2 == length)
				return _probes[i].Item3;
		var probe = source.PrefixWithStyles(length, Map);
		_probes[1] = _probes[0];
		_probes[0] = (source, length, probe);
		return probe;
	}

	/// <summary>Merges a :first-line retarget into a styled run: the root with whichever ::first-line
	/// properties cascaded set - the retarget the pseudo compiles to.</summary>
	internal static TextStyle Merge(TextStyle inner, TextStyle root, TextStyle overlay, bool overlayWins)
	{
		// True means the overlay's value is used. Without overlayWins that happens when the run
		// still has the root's value; with it, when the overlay differs from the root.
		bool Pick<T>(Func<TextStyle, T> get, Func<T, T, bool> eq)
		{
			var i = get(inner); var r = get(root); var o = get(overlay);
			return overlayWins ? !eq(o, r) : eq(i, r);
		}
		var fontFamilies = Pick(s => s.FontFamilies, SameList);
		var fontSize = Pick(s => s.FontSize, (a, b) => a == b);
		var fontWeight = Pick(s => s.FontWeight, EqualityComparer<FontWeight>.Default.Equals);
		var fontStyle = Pick(s => s.FontStyle, EqualityComparer<FontStyle>.Default.Equals);
		var fontStretch = Pick(s => s.FontStretch, EqualityComparer<FontStretch>.Default.Equals);
		// Color and Foreground are taken together so a run never mixes one side's color with the
		// other's brush.
		var colored = overlayWins
			? !overlay.Color.Equals(root.Color) || !Equals(overlay.Foreground, root.Foreground)
			: inner.Color.Equals(root.Color) && Equals(inner.Foreground, root.Foreground);
		var letterSpacing = Pick(s => s.LetterSpacing, (a, b) => a == b);
		var wordSpacing = Pick(s => s.WordSpacing, (a, b) => a == b);
		var lineHeight = Pick(s => s.LineHeight, EqualityComparer<LineHeight?>.Default.Equals);
		var transform = Pick(s => s.TextTransform, EqualityComparer<TextTransform>.Default.Equals);
		var shadows = Pick(s => s.Shadows, SameList);
		var features = Pick(s => s.Features, SameList);
		var variation = Pick(s => s.Variation, EqualityComparer<FontVariation>.Default.Equals);
		// Decoration lines always combine from both sides, whatever overlayWins is.
		var decoration = inner.Decoration | overlay.Decoration;
		// The longhands come from whichever side specified them: lines the ::first-line side
		// set carry their own, lines it did not keep the underlying text's.
		var anyDecoration = (overlayWins
			? (overlay.Decoration & ~root.Decoration) != 0 ||
				(overlay.Decoration != TextDecorationLine.None && inner.Decoration == TextDecorationLine.None)
			: inner.Decoration == TextDecorationLine.None ||
				(inner.Decoration == root.Decoration && (overlay.Decoration & ~root.Decoration) != 0))
			? overlay
			: inner;
		var underlineOffset = Pick(s => s.UnderlineOffset, (a, b) => a == b);
		var underlinePosition = Pick(s => s.UnderlinePosition, EqualityComparer<UnderlinePosition>.Default.Equals);
		return new TextStyle
		{
			FontFamilies = fontFamilies ? overlay.FontFamilies : inner.FontFamilies,
			FontSize = fontSize ? overlay.FontSize : inner.FontSize,
			FontWeight = fontWeight ? overlay.FontWeight : inner.FontWeight,
			FontStyle = fontStyle ? overlay.FontStyle : inner.FontStyle,
			FontStretch = fontStretch ? overlay.FontStretch : inner.FontStretch,
			Color = colored ? overlay.Color : inner.Color,
			Foreground = colored ? overlay.Foreground : inner.Foreground,
			Decoration = decoration,
			DecorationColor = decoration == TextDecorationLine.None ? null : anyDecoration.DecorationColor,
			DecorationStyle = anyDecoration.DecorationStyle,
			DecorationThickness = anyDecoration.DecorationThickness,
			UnderlineOffset = underlineOffset ? overlay.UnderlineOffset : inner.UnderlineOffset,
			UnderlinePosition = underlinePosition ? overlay.UnderlinePosition : inner.UnderlinePosition,
			Shadows = shadows ? overlay.Shadows : inner.Shadows,
			BaselineShift = overlayWins ? inner.BaselineShift + overlay.BaselineShift : inner.BaselineShift,
			// The retarget narrows just the named spacing/height properties.
			LetterSpacing = letterSpacing ? overlay.LetterSpacing : inner.LetterSpacing,
			WordSpacing = wordSpacing ? overlay.WordSpacing : inner.WordSpacing,
			LineHeight = lineHeight ? overlay.LineHeight : inner.LineHeight,
			TextTransform = transform ? overlay.TextTransform : inner.TextTransform,
			Locale = inner.Locale, // both formats derive from the same inherited lang
			Features = features ? overlay.Features : inner.Features,
			Variation = variation ? overlay.Variation : inner.Variation,
		};
	}

	private static bool SameList<T>(IReadOnlyList<T> a, IReadOnlyList<T> b)
	{
		if (ReferenceEquals(a, b)) return true;
		// A null list and an empty list count as equal, since both have count 0.
		var ca = a?.Count ?? 0; var cb = b?.Count ?? 0;
		if (ca != cb) return false;
		var eq = EqualityComparer<T>.Default;
		for (var i = 0; i < ca; i++) if (!eq.Equals(a[i], b[i])) return false;
		return true;
	}
}

internal sealed class GutterLength : LayoutCalc
{
	private readonly LengthPercentage _inner;
	private readonly float _add;
	public GutterLength(LengthPercentage inner, float add) { _inner = inner; _add = add; }

	// The inner value resolves against the basis; a negative result is clamped to 0 before the
	// gutter is added, as for plain lengths in AddGutter.
	public override float Resolve(float percentBasis) {
		var v = _inner.Kind switch {
			DimensionKind.Percent => _inner.Value / 100f * percentBasis,
			DimensionKind.Calc => _inner.Calc.Resolve(percentBasis),
			_ => _inner.Value
		};
		return Math.Max(0f, v) + _add;
	}
}

/// <summary>
/// An anonymous block box wrapping inline-level children (CSS 2.1 9.2.1.1). It is rebuilt
/// with the container's layout tree, so it carries no node of its own beyond a key pair
/// for tracking.
/// </summary>
internal sealed class AnonymousBlockElement : Element
{
	public AnonymousBlockElement(Element container) : base("::anonymous")
	{
		_parent = container;
		_root = container._root;
		// Starts with every dirty flag cleared, since the box is rebuilt along with the
		// container's layout tree.
		ClearDirty(ElementDirtyFlags.All, true);
	}
	internal Element KeyBlock;
	internal Element KeyFirst;
	/// <summary>
	/// With no parent this yields just "::anonymous".
	/// </summary>
	public override string ToString() => _parent?.ToString() + "::anonymous";
}

internal sealed class InlineFlow
{
	public readonly Element Container;

	/// <summary>The anonymous block boxes wrapping this container's inline content; a shared
	/// empty list until the first is added.</summary>
	public List<AnonymousBlockElement> Anonymous { get; private set; } = s_noAnonymous;
	/// <summary>
	/// Shared by every flow without anonymous boxes. It must stay empty, so additions go through
	/// AddAnonymous.
	/// </summary>
	private static readonly List<AnonymousBlockElement> s_noAnonymous = new();

	public InlineFlow(Element container) => Container = container;

	public List<Element> SplitElements;

	public bool SplitPending;

	/// <summary>The children an inline flow lays out - the container's children unless
	/// <see cref="OwnBoxes"/> replaces them.</summary>
	public IReadOnlyList<Element> Boxes => OwnBoxes ?? Container.Children;

	/// <summary>The boxes laid out in place of the container's children; null when the
	/// children are laid out as they stand.</summary>
	public List<Element> OwnBoxes;

	/// <summary>True when the flow has its own boxes or any anonymous block.</summary>
	public bool HasInlineContent => OwnBoxes is not null || Anonymous.Count > 0;

	public void AddAnonymous(AnonymousBlockElement anon)
	{
		// Replaces the shared empty list on the first add so the shared instance is never
		// modified.
		if (ReferenceEquals(Anonymous, s_noAnonymous)) Anonymous = new();
		Anonymous.Add(anon);
	}
}
