/*
 * Keeps one cell per element, created on first request and stored on the element, that serves two
 * roles. It answers the CSS selector matcher's questions about the element, such as tag, classes,
 * siblings, direction and inline style, and it holds retained style, layout, paint and hit-testing
 * state for that element. Small booleans and enums share one packed uint, while seldom-used data
 * sits in three side objects that are allocated only when a non-default value is written. GetView
 * binds the render pipeline that the tree-walking and inline-style members pass on, so it must run
 * before those members are read.
 */
using System.Collections.Generic;
using System.Numerics;
using JalleDor.Css;
using JalleDor.Css.Selectors;
using JalleDor.Graphics;
using JalleDor.Layout;
using JalleDor.Text;

namespace JalleDor.UI;

/// <summary>UI-side styling view and retained paint state over an <see cref="Element"/>.</summary>
internal sealed class RenderBox : StyleElement
{
   /// <summary>
   /// The wrapped element; every StyleElement override that reads tag, attributes, state or tree
   /// position delegates to it.
   /// </summary>
   public readonly Element Element;
   /// <summary>
   /// Set by GetView and handed to neighbour cells by Of; because each element has a single cell,
   /// binding another pipeline replaces this one for every holder of the cell.
   /// </summary>
   private RenderPipeline _pipeline;

   // Dirty flags (private bit field, accessors as the vocabulary): restyle cascades, and whether this node's layout style needs rebuilding.
   private const uint FlagRestyleSubtree = 1u << 0;
   private const uint FlagRestyleChildren = 1u << 1;
   private const uint FlagRestyleChildSubtrees = 1u << 2;
   // Seeded dirty: the first update maps this node's layout style.
   private const uint FlagLayoutStyleDirty = 1u << 3;
   private const uint FlagInlineBoundsStale = 1u << 4;
   private const uint FlagHasBox = 1u << 5;
   private const uint FlagClipEscape = 1u << 6;
   private const uint FlagMarkerStale = 1u << 7;

   /// <summary>
   /// Bits 0–7 are single flags, 8–10 Kind, 11–13 FlowRole, 14–15 MonotonicChildAxis and 16–19
   /// PaintChurn, so the packed fields never overlap; because only bit 3 starts set, Kind,
   /// FlowRole, the axis and churn all start at 0.
   /// </summary>
   private uint _flags = FlagLayoutStyleDirty;

   public ComputedStyle Style;
   public IReadOnlyList<string> StyledClasses;
   public LayoutNode Layout;
   public ComputedStyle MappedStyle;
   public float MappedScale;
   public TextParagraph Paragraph;
   public Rect Border;
   /// <summary>
   /// ContentX, ContentY, ContentWidth and ContentHeight describe the content area;
   /// TryGetContainerSize reports the width and height.
   /// </summary>
   public float ContentX;
   public float ContentY;
   public float ContentWidth;
   public float ContentHeight;

   /// <summary>
   /// These values are stored through MonotonicChildAxis, whose 2-bit field can hold 0 to 3.
   /// </summary>
   internal const byte MonotonicNone = 0;
   internal const byte MonotonicVertical = 1;
   internal const byte MonotonicHorizontal = 2;

   public Rect Ink;
   public PaintGeometry Geometry;
   public float OffsetX;
   public float OffsetY;
   public long DirtySerial;
   public long DamageSerial;

   /// <summary>
   /// The three side objects stay null until a setter writes a non-default value, and each getter
   /// returns that same default while the object is null, so reads never allocate.
   /// </summary>
   private BoxCache _cache;
   /// <summary>
   /// Bit values for BoxCache.Flags; all five fit in one byte.
   /// </summary>
   private const byte CacheFlagAbsoluteOrigin = 1;
   private const byte CacheFlagAbsoluteContent = 2;
   private const byte CacheFlagFixedBackground = 4;
   private const byte CacheFlagIsContext = 8;
   private const byte CacheFlagComplete = 16;

   private BoxRare _rare;
   private BoxEffects _effects;

   public Rect ContentInkLocal;

   /// <summary>
   /// Private, so cells come only from Get, which keeps one cell per element.
   /// </summary>
   private RenderBox(Element element)
   {
      Element = element;
   }

   // The render cell on the element, created on demand.
   public static RenderBox Get(Element e) => e.Render ?? (e.Render = new RenderBox(e));

   /// <summary>
   /// Returns this same instance and not a copy, after rebinding the pipeline; the most recent
   /// caller's pipeline wins.
   /// </summary>
   public RenderBox GetView(RenderPipeline pipeline)
   {
      _pipeline = pipeline;
      return this;
   }

   /// <summary>
   /// The value is masked to 4 bits before it is stored, so writing 17 stores 1 (17 &amp; 15) and
   /// the getter returns 0–15.
   /// </summary>
   public byte PaintChurn { get => (byte)((_flags >> 16) & 0b1111u); set => _flags = (_flags & ~(0b1111u << 16)) | ((value & 0b1111u) << 16); }
   public bool RestyleSubtree { get => (_flags & FlagRestyleSubtree) != 0; set => _flags = value ? _flags | FlagRestyleSubtree : _flags & ~FlagRestyleSubtree; }
   public bool RestyleChildren { get => (_flags & FlagRestyleChildren) != 0; set => _flags = value ? _flags | FlagRestyleChildren : _flags & ~FlagRestyleChildren; }
   public bool RestyleChildSubtrees { get => (_flags & FlagRestyleChildSubtrees) != 0; set => _flags = value ? _flags | FlagRestyleChildSubtrees : _flags & ~FlagRestyleChildSubtrees; }
   public bool LayoutStyleDirty { get => (_flags & FlagLayoutStyleDirty) != 0; set => _flags = value ? _flags | FlagLayoutStyleDirty : _flags & ~FlagLayoutStyleDirty; }

   // Mutually exclusive top-level kinds, stored in 3 bits.
   public BoxKind Kind { get => (BoxKind)(byte)((_flags >> 8) & 0b111u); set => _flags = (_flags & ~(0b111u << 8)) | (((byte)value & 0b111u) << 8); }

   /// <summary>
   /// NaN is the "unset" value for both query sizes; writing NaN while no rare payload exists is
   /// skipped, while any real number allocates the payload.
   /// </summary>
   internal float QueryWidth { get => _rare != null ? _rare.QueryWidth : float.NaN; set { if (_rare == null && float.IsNaN(value)) return; Rare.QueryWidth = value; } }
   internal float QueryHeight { get => _rare != null ? _rare.QueryHeight : float.NaN; set { if (_rare == null && float.IsNaN(value)) return; Rare.QueryHeight = value; } }
   internal ComputedStyle QueryStyle { get => _rare?.QueryStyle; set { if (_rare == null && value == null) return; Rare.QueryStyle = value; } }

   public bool InlineBoundsStale { get => (_flags & FlagInlineBoundsStale) != 0; set => _flags = value ? _flags | FlagInlineBoundsStale : _flags & ~FlagInlineBoundsStale; }

   // Flow role, stored in 3 bits.
   public byte FlowRole { get => (byte)((_flags >> 11) & 0b111u); set => _flags = (_flags & ~(0b111u << 11)) | ((value & 0b111u) << 11); }

   public bool HasBox { get => (_flags & FlagHasBox) != 0; set => _flags = value ? _flags | FlagHasBox : _flags & ~FlagHasBox; }

   // The axis children moved along (MonotonicNone/Vertical/Horizontal), stored in 2 bits.
   public byte MonotonicChildAxis { get => (byte)((_flags >> 14) & 0b11u); set => _flags = (_flags & ~(0b11u << 14)) | ((value & 0b11u) << 14); }
   public bool ClipEscape { get => (_flags & FlagClipEscape) != 0; set => _flags = value ? _flags | FlagClipEscape : _flags & ~FlagClipEscape; }
   public bool MarkerStale { get => (_flags & FlagMarkerStale) != 0; set => _flags = value ? _flags | FlagMarkerStale : _flags & ~FlagMarkerStale; }

   /// <summary>
   /// Child-position queries for structural pseudo-classes delegate straight to the element.
   /// </summary>
   public override int GetChildIndexFromEnd() => Element.GetChildIndexFromEnd();

   public override int GetChildIndex() => Element.GetChildIndex();

   /// <summary>
   /// A null element maps to null, and a non-null one gets its cell, created if needed and bound to
   /// the caller's pipeline, so selector walks stay on one pipeline.
   /// </summary>
   private static RenderBox Of(Element? e, RenderPipeline pipeline) =>
      e == null ? null : Get(e).GetView(pipeline);
   public override string Tag => Element.Tag;
   public override string Id => Element.Id;
   public override IReadOnlyList<string> Classes => Element.Classes;
   public override bool HasClass(string name) => Element.HasClass(name);
   public override string GetAttribute(string name) => Element.GetAttribute(name);
   public override StyleElement Parent => Of(Element.Parent, _pipeline);
   public override StyleElement PreviousSibling => Of(Element.PreviousElementSibling, _pipeline);
   public override StyleElement NextSibling => Of(Element.NextElementSibling, _pipeline);
   /// <summary>
   /// Returns null when the element has no children or only text nodes.
   /// </summary>
   public override StyleElement FirstChild
   {
      get
      {
         // Element children include text nodes — the first element child is the match target.
         var children = Element.Children;
         for (int i = 0; i < children.Count; i++)
            if (!children[i].IsTextNode)
               return Of(children[i], _pipeline);
         return null;
      }
   }

   public override ComputedStyle CurrentStyle => Style;

   /// <summary>
   /// A size is reported only when a box exists and a layout node is attached; otherwise both
   /// outputs are 0 and false tells container-query evaluation that no size is known.
   /// </summary>
   public override bool TryGetContainerSize(out float width, out float height)
   {
      if (HasBox && Layout != null)
      {
         width = ContentWidth;
         height = ContentHeight;
         return true;
      }
      width = height = 0f;
      return false;
   }

   /// <summary>
   /// Replaced elements supply their own hint text and skip the list and table hints; other
   /// elements try list hints first and fall back to table hints only while the pipeline has table
   /// layout enabled; no hint text yields null.
   /// </summary>
   public override CssInlineStyle PresentationalHints
   {
      get
      {
         if (Element is ReplacedElement replaced)
         {
            var text = replaced.PresentationalHintText;
            return text == null ? null : _pipeline.GetInlineStyle(text, Element);
         }

         var hints = ElementStyleView.ListHintText(Element) ?? (_pipeline.TableLayoutEnabled ? ElementStyleView.TableHintText(Element) : null);
         return hints == null ? null : _pipeline.GetInlineStyle(hints, Element);
      }
   }

   public override bool MatchesStatePseudoClass(PseudoClass pseudoClass) => StatePseudoClasses.Matches(Element, pseudoClass);

   // The resolved direction: the nearest explicit "dir" attribute up the ancestor chain; anything else resolves as LTR.
   public override StyleDirection Direction
   {
      get
      {
         const int MaxAncestors = 4096; // cycle guard
         int steps = 0;
         // A "dir" value other than rtl or ltr, such as "auto", does not stop the walk: with
         // dir="auto" here and dir="rtl" on the parent, the result is Rtl. The walk also gives up
         // after 4096 steps and falls back to Ltr.
         for (Element cursor = Element; cursor != null && steps < MaxAncestors; cursor = cursor.Parent, steps++)
            if (cursor.GetAttribute("dir") is { } dir)
            {
               // Matching ignores case, so "RTL" and "Rtl" both resolve to right-to-left.
               if (string.Equals(dir, "rtl", System.StringComparison.OrdinalIgnoreCase)) return StyleDirection.Rtl;
               if (string.Equals(dir, "ltr", System.StringComparison.OrdinalIgnoreCase)) return StyleDirection.Ltr;
            }
         return StyleDirection.Ltr;
      }
   }

   public override string Language => Element.GetAttribute("lang");
   public override PseudoStates States => Element.States;
   public override bool IsEmpty => Element.IsEmpty;
   public override bool CanBeDisabled => Element.CanBeDisabled;
   /// <summary>
   /// Only a parentless element counts as the root, whatever its tag.
   /// </summary>
   public override bool IsRoot => Element.Parent == null;
   public override System.Collections.Generic.IReadOnlyList<string> Parts => Element.Parts;

   // The shadow part host: the nearest ancestor under a different owner.
   public override StyleElement PartHost
   {
      get
      {
         // Returns null when every ancestor has the same owner, so an element outside any
         // component gets no part host.
         Component owner = Element.Owner;
         for (Element ancestor = Element.Parent; ancestor != null; ancestor = ancestor.Parent)
            if (ancestor.Owner != owner)
               return Of(ancestor, _pipeline);
         return null;
      }
   }

   public override CssInlineStyle InlineStyle
   {
      get
      {
         // Per-node override beats the element attribute.
         string display = InlineOverride ?? Element.InlineStyle;
         // An override that is present but empty still wins over the attribute and yields null, so
         // it suppresses the element's own inline style; a null or empty string never reaches the
         // parser.
         return display == null || display.Length <= 0 ? null : _pipeline.GetInlineStyle(display, Element);
      }
   }

   /// <summary>
   /// Any override at all disables both sharing paths, because cached styles shared between
   /// elements would not include the per-node inline style.
   /// </summary>
   public override bool IsPlainForStyleSharing => Element.IsPlainForStyleSharing && InlineOverride == null;
   public override bool CanPreMatchShare => Element.CanPreMatchShare && InlineOverride == null;

   public override void GetStyleSharingExtras(out IReadOnlyList<KeyValuePair<string, string>> attributes, out int role, out string ariaLabel, out int? tabIndex) =>
      Element.GetStyleSharingExtras(out attributes, out role, out ariaLabel, out tabIndex);
   public override string StyleScope => Element.Scope;

   // Paint cache payload, allocated on demand.
   private BoxCache CacheData => _cache ?? (_cache = new BoxCache());

   /// <summary>
   /// These setters write through only when the cache already exists or the value is non-null, so
   /// clearing an absent cache allocates nothing.
   /// </summary>
   public DisplayList Cache { get => _cache?.List; set { if (_cache != null || value != null) CacheData.List = value; } }
   internal RenderPipeline.UnitHitCache HitCache { get => _cache?.HitCache; set { if (_cache != null || value != null) CacheData.HitCache = value; } }
   internal RenderPipeline.UnitLayerCache LayerCache { get => _cache?.LayerCache; set { if (_cache != null || value != null) CacheData.LayerCache = value; } }

   public bool CacheIsContext
   {
      get => _cache != null && (_cache.Flags & CacheFlagIsContext) != 0;
      set
      {
         // Clearing the bit on a missing cache is a no-op, since the getter already reports false.
         if (_cache == null && !value) return;
         var cache = CacheData;
         cache.Flags = (byte)(value ? cache.Flags | CacheFlagIsContext : cache.Flags & ~CacheFlagIsContext);
      }
   }

   /// <summary>
   /// Serial and epoch default to 0 and the cull rectangle to an empty Rect; writing those defaults
   /// to a missing cache allocates nothing.
   /// </summary>
   public long CacheSerial { get => _cache != null ? _cache.Serial : 0L; set { if (_cache != null || value != 0L) CacheData.Serial = value; } }
   public int CacheEpoch { get => _cache != null ? _cache.Epoch : 0; set { if (_cache != null || value != 0) CacheData.Epoch = value; } }
   public Rect CacheCullLocal { get => _cache != null ? _cache.CullLocal : default(Rect); set { if (_cache != null || !value.Equals(default(Rect))) CacheData.CullLocal = value; } }

   public bool CacheComplete
   {
      get => _cache != null && (_cache.Flags & CacheFlagComplete) != 0;
      set
      {
         if (_cache == null && !value) return;
         var cache = CacheData;
         cache.Flags = (byte)(value ? cache.Flags | CacheFlagComplete : cache.Flags & ~CacheFlagComplete);
      }
   }

   // Stored inverted: no cache means a local origin.
   public bool CacheLocalOrigin
   {
      // Because the stored bit means "absolute", the default all-zero flags and a null cache both
      // read as a local origin.
      get => _cache == null || (_cache.Flags & CacheFlagAbsoluteOrigin) == 0;
      set
      {
         // Setting a local origin with no cache is skipped, since that is already the reported
         // state; only setting false allocates.
         if (_cache == null && value) return;
         var cache = CacheData;
         cache.Flags = (byte)(value ? cache.Flags & ~CacheFlagAbsoluteOrigin : cache.Flags | CacheFlagAbsoluteOrigin);
      }
   }

   /// <summary>
   /// Reads the zero point when no cache exists, and writing the zero point to a missing cache is
   /// skipped.
   /// </summary>
   public Point CacheOrigin { get => _cache != null ? _cache.Origin : default(Point); set { if (_cache != null || !value.Equals(default(Point))) CacheData.Origin = value; } }

   public bool CacheAbsoluteContent
   {
      get => _cache != null && (_cache.Flags & CacheFlagAbsoluteContent) != 0;
      set
      {
         if (_cache == null && !value) return;
         var cache = CacheData;
         cache.Flags = (byte)(value ? cache.Flags | CacheFlagAbsoluteContent : cache.Flags & ~CacheFlagAbsoluteContent);
      }
   }

   public bool CacheFixedBackground
   {
      get => _cache != null && (_cache.Flags & CacheFlagFixedBackground) != 0;
      set
      {
         if (_cache == null && !value) return;
         var cache = CacheData;
         cache.Flags = (byte)(value ? cache.Flags | CacheFlagFixedBackground : cache.Flags & ~CacheFlagFixedBackground);
      }
   }

   // Rare payload, allocated on demand.
   private BoxRare Rare => _rare ?? (_rare = new BoxRare());

   /// <summary>
   /// Setting a non-null override allocates the rare payload; setting null clears it, and
   /// InlineStyle then falls back to the element attribute.
   /// </summary>
   public string InlineOverride { get => _rare?.InlineOverride; set { if (_rare != null || value != null) Rare.InlineOverride = value; } }
   public InlineFlow Flow { get => _rare?.Flow; set { if (_rare != null || value != null) Rare.Flow = value; } }
   public byte AtomicAlign { get => _rare != null ? _rare.AtomicAlign : (byte)0; set { if (_rare != null || value != 0) Rare.AtomicAlign = value; } }
   public float AtomicShift { get => _rare != null ? _rare.AtomicShift : 0f; set { if (_rare != null || value != 0f) Rare.AtomicShift = value; } }
   public PlaceholderSize AtomicSize { get => _rare != null ? _rare.AtomicSize : default(PlaceholderSize); set { if (_rare != null || !value.Equals(default(PlaceholderSize))) Rare.AtomicSize = value; } }

   // Stacking context children, bucketed by z-index.
   public List<(RenderBox, int, int)> Negative { get => _rare?.Negative; set { if (_rare != null || value != null) Rare.Negative = value; } }
   public List<(RenderBox, int, int)> Positive { get => _rare?.Positive; set { if (_rare != null || value != null) Rare.Positive = value; } }
   public List<RenderBox> Zero { get => _rare?.Zero; set { if (_rare != null || value != null) Rare.Zero = value; } }

   /// <summary>
   /// -1 is the unset serial, and BoxRare starts LayerSerial at -1 so the value reads the same
   /// before and after the payload is allocated.
   /// </summary>
   public long LayerSerial { get => _rare != null ? _rare.LayerSerial : -1L; set { if (_rare != null || value != -1L) Rare.LayerSerial = value; } }
   /// <summary>
   /// The counter mark, replaced content and generated pseudo-elements all read as 0 or null until
   /// a value is stored.
   /// </summary>
   public int CounterMark { get => _rare != null ? _rare.CounterMark : 0; set { if (_rare != null || value != 0) Rare.CounterMark = value; } }
   public ReplacedContent Replaced { get => _rare?.Replaced; set { if (_rare != null || value != null) Rare.Replaced = value; } }
   internal GeneratedContentElement Before { get => _rare?.Before; set { if (_rare != null || value != null) Rare.Before = value; } }
   internal GeneratedContentElement After { get => _rare?.After; set { if (_rare != null || value != null) Rare.After = value; } }
   internal GeneratedContentElement Marker { get => _rare?.Marker; set { if (_rare != null || value != null) Rare.Marker = value; } }
   internal ComputedStyle PlaceholderStyle { get => _rare?.PlaceholderStyle; set { if (_rare != null || value != null) Rare.PlaceholderStyle = value; } }
   internal ComputedStyle SelectionStyle { get => _rare?.SelectionStyle; set { if (_rare != null || value != null) Rare.SelectionStyle = value; } }
   /// <summary>
   /// All three gutters default to 0, and the auto flags to false, when the rare payload is absent.
   /// </summary>
   internal float GutterRight { get => _rare != null ? _rare.GutterRight : 0f; set { if (_rare != null || value != 0f) Rare.GutterRight = value; } }
   internal float GutterBottom { get => _rare != null ? _rare.GutterBottom : 0f; set { if (_rare != null || value != 0f) Rare.GutterBottom = value; } }
   internal float GutterLeft { get => _rare != null ? _rare.GutterLeft : 0f; set { if (_rare != null || value != 0f) Rare.GutterLeft = value; } }
   internal bool AutoGutterX { get => _rare != null && _rare.AutoGutterX; set { if (_rare != null || value) Rare.AutoGutterX = value; } }
   internal bool AutoGutterY { get => _rare != null && _rare.AutoGutterY; set { if (_rare != null || value) Rare.AutoGutterY = value; } }

   // Visual effects payload, allocated on demand.
   private BoxEffects Effects => _effects ?? (_effects = new BoxEffects());

   /// <summary>
   /// Drops every effect value, including both cached hit spaces, so the next Reuse call allocates
   /// fresh ones.
   /// </summary>
   internal void ClearEffects() => _effects = null;

   public ComputedStyle EffectsStyle { get => _effects?.Style; set { if (_effects != null || value != null) Effects.Style = value; } }
   public Rect EffectsBorder { get => _effects != null ? _effects.Border : default(Rect); set { if (_effects != null || !value.Equals(default(Rect))) Effects.Border = value; } }
   public float EffectsScale { get => _effects != null ? _effects.Scale : 0f; set { if (_effects != null || value != 0f) Effects.Scale = value; } }
   public bool HasTransform { get => _effects != null && _effects.HasTransform; set { if (_effects != null || value) Effects.HasTransform = value; } }
   /// <summary>
   /// Transforms default to identity both in the getter and in BoxEffects' initializers, and an
   /// identity write to a missing payload is skipped, so "no effects" and "identity" read the same.
   /// </summary>
   public Matrix3x2 Transform { get => _effects != null ? _effects.Transform : Matrix3x2.Identity; set { if (_effects != null || !value.IsIdentity) Effects.Transform = value; } }
   public Matrix3x2 InverseTransform { get => _effects != null ? _effects.InverseTransform : Matrix3x2.Identity; set { if (_effects != null || !value.IsIdentity) Effects.InverseTransform = value; } }
   public bool HasPerspectiveTransform { get => _effects != null && _effects.HasPerspectiveTransform; set { if (_effects != null || value) Effects.HasPerspectiveTransform = value; } }
   /// <summary>
   /// Matrix4x4 is compared by value here, so only a matrix equal to identity in every element
   /// skips allocation.
   /// </summary>
   public Matrix4x4 Transform3D { get => _effects != null ? _effects.Transform3D : Matrix4x4.Identity; set { if (_effects != null || value != Matrix4x4.Identity) Effects.Transform3D = value; } }
   public Matrix4x4 InverseHomography { get => _effects != null ? _effects.InverseHomography : Matrix4x4.Identity; set { if (_effects != null || value != Matrix4x4.Identity) Effects.InverseHomography = value; } }
   public bool HasParentPerspective { get => _effects != null && _effects.HasParentPerspective; set { if (_effects != null || value) Effects.HasParentPerspective = value; } }
   public ComputedStyle EffectsParentStyle { get => _effects?.ParentStyle; set { if (_effects != null || value != null) Effects.ParentStyle = value; } }
   public Rect EffectsParentBorder { get => _effects != null ? _effects.ParentBorder : default(Rect); set { if (_effects != null || !value.Equals(default(Rect))) Effects.ParentBorder = value; } }
   public bool EffectsInvisible { get => _effects != null && _effects.Invisible; set { if (_effects != null || value) Effects.Invisible = value; } }
   public Filter Filter { get => _effects?.Filter; set { if (_effects != null || value != null) Effects.Filter = value; } }
   public Filter BackdropFilter { get => _effects?.BackdropFilter; set { if (_effects != null || value != null) Effects.BackdropFilter = value; } }
   public VectorPath ClipPath { get => _effects?.ClipPath; set { if (_effects != null || value != null) Effects.ClipPath = value; } }
   public bool HasEffects { get => _effects != null && _effects.HasEffects; set { if (_effects != null || value) Effects.HasEffects = value; } }
   internal bool HasLocalTransform3D { get => _effects != null && _effects.HasLocalTransform3D; set { if (_effects != null || value) Effects.HasLocalTransform3D = value; } }
   internal Matrix4x4 LocalTransform3D { get => _effects != null ? _effects.LocalTransform3D : Matrix4x4.Identity; set { if (_effects != null || value != Matrix4x4.Identity) Effects.LocalTransform3D = value; } }

   // Hit spaces are reused across frames: reset in place when cached, created and cached otherwise.
   internal HitSpace Reuse2DHitSpace(HitSpace parent, in Matrix3x2 inverse, bool hasInverse, Rect parentClip, in RoundRect parentClipShape, VectorPath clipPath)
   {
      // Reading Effects always allocates the payload, so calling this on a box with no effects
      // creates one to hold the cached space.
      var effects = Effects;
      var cached = effects.Cached2DHitSpace;
      if (cached != null)
      {
         // The same instance is returned each frame with its fields replaced, so a caller keeping
         // a reference from an earlier frame sees the new state.
         cached.Reset2D(parent, in inverse, hasInverse, parentClip, in parentClipShape, clipPath);
         return cached;
      }
      var space = new HitSpace(parent, in inverse, hasInverse, parentClip, in parentClipShape, clipPath);
      effects.Cached2DHitSpace = space;
      return space;
   }

   internal HitSpace Reuse3DHitSpace(HitSpace parent, in Matrix4x4 transform3D, in Matrix4x4 inverse3D, int context3DId, Rect parentClip, in RoundRect parentClipShape, VectorPath clipPath)
   {
      // The 3D space is cached in its own slot, so a box switching between 2D and 3D keeps both
      // objects instead of rebuilding either one.
      var effects = Effects;
      var cached = effects.Cached3DHitSpace;
      if (cached != null)
      {
         cached.Reset3D(parent, in transform3D, in inverse3D, context3DId, parentClip, in parentClipShape, clipPath);
         return cached;
      }
      var space = new HitSpace(parent, in transform3D, in inverse3D, context3DId, parentClip, in parentClipShape, clipPath);
      effects.Cached3DHitSpace = space;
      return space;
   }

   // Content ink in the border box's coordinate space; empty when the local ink has no extent.
   public Rect ContentInk =>
      ContentInkLocal.Width > 0f || ContentInkLocal.Height > 0f
         ? ContentInkLocal.Offset(Border.X, Border.Y)
         : default(Rect);

   /// <summary>
   /// The null-conditional is there so ToString does not throw if Element is null.
   /// </summary>
   public override string ToString() => "RenderBox(" + Element?.ToString() + ", " + Kind.ToString() + ")";

   /// <summary>
   /// Flags holds the CacheFlag bits declared above; the other fields default to null or zero,
   /// matching the outer getters' fallbacks.
   /// </summary>
   private sealed class BoxCache
   {
      public DisplayList List;
      public RenderPipeline.UnitHitCache HitCache;
      public RenderPipeline.UnitLayerCache LayerCache;
      public long Serial;
      public int Epoch;
      public Rect CullLocal;
      public Point Origin;
      public byte Flags;
   }

   /// <summary>
   /// LayerSerial and the query sizes have non-zero initializers so a newly allocated payload
   /// reports the same defaults, -1 and NaN, as the outer getters do when it is absent.
   /// </summary>
   private sealed class BoxRare
   {
      public string InlineOverride;
      public InlineFlow Flow;
      public byte AtomicAlign;
      public float AtomicShift;
      public PlaceholderSize AtomicSize;
      public List<(RenderBox, int, int)> Negative;
      public List<(RenderBox, int, int)> Positive;
      public List<RenderBox> Zero;
      public int CounterMark;
      public ReplacedContent Replaced;
      public GeneratedContentElement Before;
      public GeneratedContentElement After;
      public GeneratedContentElement Marker;
      public ComputedStyle PlaceholderStyle;
      public ComputedStyle SelectionStyle;
      public ComputedStyle QueryStyle;
      public float GutterRight;
      public float GutterBottom;
      public float GutterLeft;
      public bool AutoGutterX;
      public bool AutoGutterY;
      public long LayerSerial = -1L;
      public float QueryWidth = float.NaN;
      public float QueryHeight = float.NaN;
   }

   /// <summary>
   /// The matrix initializers to identity mirror the outer getters' fallbacks; the two hit-space
   /// slots are filled only by the Reuse methods and are discarded by ClearEffects.
   /// </summary>
   private sealed class BoxEffects
   {
      public ComputedStyle Style;
      public Rect Border;
      public float Scale;
      public bool HasTransform;
      public bool HasPerspectiveTransform;
      public bool HasLocalTransform3D;
      public bool Invisible;
      public bool HasEffects;
      public bool HasParentPerspective;
      public ComputedStyle ParentStyle;
      public Rect ParentBorder;
      public Filter Filter;
      public Filter BackdropFilter;
      public VectorPath ClipPath;
      public HitSpace Cached2DHitSpace;
      public HitSpace Cached3DHitSpace;
      public Matrix3x2 Transform = Matrix3x2.Identity;
      public Matrix3x2 InverseTransform = Matrix3x2.Identity;
      public Matrix4x4 LocalTransform3D = Matrix4x4.Identity;
      public Matrix4x4 Transform3D = Matrix4x4.Identity;
      public Matrix4x4 InverseHomography = Matrix4x4.Identity;
   }
}
