using System;
using System.Globalization;
using System.Collections.Generic;
using JalleDor.Diagnostics;
using JalleDor.Diagnostics.Inspection;
using JalleDor.Graphics;
using JalleDor.Text;

namespace JalleDor.UI;

/// <summary>
/// Assigns stable ids to <see cref="Bitmap"/> resources (R-OD-8-6): the same bitmap instance surfaces under the
/// same id across walks for the inspector's lifetime. Backed by the existing diagnostics
/// <see cref="ObjectRegistry"/> table.
/// </summary>
internal sealed class ImageIdMap
{
    /// <summary>
    /// Ids are scoped to this map. Each inspector owns its own map, so the same bitmap can get
    /// different ids in different inspectors.
    /// </summary>
    private readonly ObjectRegistry _ids = new();

    /// <summary>The stable id (<c>"imgN"</c>) of <paramref name="bitmap"/>, allocating one on first use.</summary>
    public string GetId(Bitmap bitmap) =>
        "img" + _ids.GetOrAddId(bitmap).ToString(CultureInfo.InvariantCulture);
}

/// <summary>
/// Serves the resource-inventory domain from the live frame pipeline (R-OD-8-3..8-6). The frame's composited
/// <see cref="DisplayList"/> is the sole source: the <see cref="Bitmap"/>s among its resources and those of
/// nested display lists yield the image inventory, and the frame's encoded byte size yields the memory rollup.
/// Atlas pages are not exposed.
/// </summary>
internal sealed class ElementResourceInspector : ResourceInspector
{
    private readonly RenderPipeline _pipeline;
    private readonly TextEngine _textEngine;
    private readonly ImageIdMap _imageIds = new();

    public ElementResourceInspector(RenderPipeline pipeline, TextEngine textEngine)
    {
        _pipeline = pipeline ?? throw new ArgumentNullException(nameof(pipeline));
        _textEngine = textEngine ?? throw new ArgumentNullException(nameof(textEngine));
    }

    /// <inheritdoc/>
    public override IReadOnlyList<ResourceImageInfo> GetImages()
    {
        var images = new List<Bitmap>();
        // The set removes duplicates across nested lists: a bitmap referenced several times is
        // listed once, at its first position.
        var seen = new HashSet<Bitmap>();
        Collect(_pipeline.Frame, images, seen);

        var result = new List<ResourceImageInfo>(images.Count);
        foreach (Bitmap bitmap in images)
        {
            // An id is allocated the first time a bitmap is listed. The decoded size assumes 4
            // bytes per pixel and uses long arithmetic: 1920x1080 gives 8,294,400.
            result.Add(new ResourceImageInfo(_imageIds.GetId(bitmap))
            {
                Size = new Size(bitmap.Width, bitmap.Height),
                DecodedBytes = (long)bitmap.Width * bitmap.Height * 4,
            });
        }
        return result;
    }

    /// <summary>
    /// Walks <paramref name="list"/>'s resources — descending into nested <see cref="DisplayList"/>
    /// resources — and appends each not-yet-seen <see cref="Bitmap"/> in first-seen order.
    /// </summary>
    private static void Collect(DisplayList list, List<Bitmap> images, HashSet<Bitmap> seen)
    {
        IReadOnlyList<object> resources = list.Resources;
        for (int i = 0; i < resources.Count; i++)
        {
            object? resource = resources[i];
            switch (resource)
            {
                // A repeated bitmap fails the guard and matches no case, because it is not a
                // DisplayList. Null and other resource types are ignored.
                case Bitmap bitmap when seen.Add(bitmap):
                    images.Add(bitmap);
                    break;
                case DisplayList nested:
                    // Nested lists are not deduplicated. A list referenced twice is walked twice,
                    // but its bitmaps are still listed once.
                    Collect(nested, images, seen);
                    break;
            }
        }
    }

    /// <inheritdoc/>
    public override IReadOnlyList<ResourceFontInfo> GetFonts()
    {
        // The font families known to the text engine's registry, in the registry's order.
        IReadOnlyList<string> families = _textEngine.Fonts.FamilyNames;
        var result = new List<ResourceFontInfo>(families.Count);
        foreach (string family in families)
            result.Add(new ResourceFontInfo(family));
        return result;
    }

    /// <inheritdoc/>
    public override JalleDor.Diagnostics.Inspection.ResourceAtlasInfo GetAtlas(string kind, int page) => throw new NotSupportedException("Glyph atlas pages are not exposed by the UI runtime.");

    /// <inheritdoc/>
    public override ResourceMemoryInfo GetMemory()
    {
        // CommandBytes.Length is the frame's encoded byte size.
        long displayListBytes = _pipeline.Frame.CommandBytes.Length;
        // The breakdown has a single entry, equal to DisplayListBytes.
        var breakdown = new Dictionary<string, long> { ["displayList"] = displayListBytes };
        // Passing false does not trigger a collection, so ManagedBytes is an approximate reading.
        return new ResourceMemoryInfo
        {
            ManagedBytes = System.GC.GetTotalMemory(forceFullCollection: false),
            TextureBytes = null,
            DisplayListBytes = displayListBytes,
            Breakdown = breakdown,
        };
    }
}
