using System;
using System.Collections.Generic;
using JalleDor.Css.Values;
using JalleDor.Graphics;
using JalleDor.Svg;

namespace JalleDor.UI;

/// <summary>
/// The images one element has on its background, border and mask. Owns no decoder: it borrows each layer from the shared
/// <see cref="ImageCache"/> and releases it again when the layer list changes or the pipeline goes away.
/// </summary>
internal sealed class BackgroundImageSet : IImageUser
{
    private readonly Element _owner;
    /// <summary>
    /// The layer lists last bound. They are compared by reference to detect that nothing changed.
    /// </summary>
    private ImageList _images;

    /// <summary>The border and mask image layers.</summary>
    private ImageList _border, _mask;

    /// <summary>
    /// The cache that the held entries came from. Each entry is released back through its own
    /// cache.
    /// </summary>
    private ImageCache _cache;

    /// <summary>The rasterised vector layers, keyed by document identity, capped at eight.</summary>
    private List<(SvgDocument Document, DisplayList List, float Width, float Height)> _svgLists;

    // One slot per distinct URL rather than one per layer. A background of the same image four times over should decode once.
    private readonly List<(string Url, ImageEntry Entry)> _entries = new();

    private BackgroundImageSet(Element owner) => _owner = owner;

    /// <summary>
    /// The number of distinct URLs held, not the number of layers.
    /// </summary>
    internal int Count => _entries.Count;

    /// <summary>
    /// Re-binds <paramref name="owner"/>'s <see cref="Element.BackgroundImages"/> to <paramref name="images"/>,
    /// reusing every layer that is still present and releasing the ones that are gone.
    /// </summary>
    /// <returns>The set now attached, or <c>null</c> when nothing wants decoding.</returns>
    public static BackgroundImageSet Update(Element owner, ImageList images, ImageCache cache) =>
        Update(owner, images, ImageList.None, ImageList.None, cache);

    public static BackgroundImageSet Update(Element owner, ImageList images, ImageList border, ImageList mask, ImageCache cache)
    {
        var set = owner.BackgroundImages;
        if (set == null)
        {
            // A set is created only when there is a cache and at least one URL. An existing set is
            // always reconciled, so it can let go of layers that disappeared.
            if (cache == null || (!HasUrl(images) && !HasUrl(border) && !HasUrl(mask)))
            {
                return null;
            }
            set = new BackgroundImageSet(owner);
            owner.BackgroundImages = set;
        }
        set.Reconcile(images, border, mask, cache);
        return set;
    }

    /// <summary>Whether anything in <paramref name="images"/> is a picture, so that a layer could ever come back ready.</summary>
    internal static bool HasUrl(ImageList images)
    {
        var layers = images.Layers;
        for (var i = 0; i < layers.Count; i++)
        {
            if (UrlOf(layers[i]) != null)
            {
                return true;
            }
        }
        return false;
    }

    private void Reconcile(ImageList images, ImageList border, ImageList mask, ImageCache cache)
    {
        // Unchanged lists still need work if the cache dropped an entry behind our back. That URL
        // must be acquired again.
        if (ReferenceEquals(images, _images) && ReferenceEquals(border, _border) && ReferenceEquals(mask, _mask) &&
            ReferenceEquals(cache, _cache) && !AnyReleased())
        {
            return;
        }

        if (!ReferenceEquals(cache, _cache))
        {
            // The held entries belong to a different cache: release them before acquiring from the new one.
            Release();
        }
        _images = images;
        _border = border;
        _mask = mask;
        _cache = cache;
        if (cache == null)
        {
            return;
        }

        var layers = images.Layers;
        var borderLayers = border.Layers;
        var maskLayers = mask.Layers;
        // Iterating backwards keeps the indexes valid while entries are removed. Entries the cache
        // has already released are dropped without being released again.
        for (var i = _entries.Count - 1; i >= 0; i--)
        {
            var (url, entry) = _entries[i];
            if (entry.Released || (!Uses(layers, url) && !Uses(borderLayers, url) && !Uses(maskLayers, url)))
            {
                if (!entry.Released)
                {
                    entry.Cache.Release(entry, this);
                }
                _entries.RemoveAt(i);
            }
        }
        // Acquiring after pruning gives evicted URLs a fresh entry. Find deduplicates across
        // background, border and mask alike.
        Acquire(layers, cache);
        Acquire(borderLayers, cache);
        Acquire(maskLayers, cache);
    }

    private void Acquire(IReadOnlyList<CssImage> layers, ImageCache cache)
    {
        for (var i = 0; i < layers.Count; i++)
        {
            if (UrlOf(layers[i]) is not { } image || Find(image.Url) != null)
            {
                continue;
            }
            ImageSource source;
            try
            {
                // ImageSource.FromUri throws ArgumentException for a URL it cannot turn into an
                // image source.
                source = ImageSource.FromUri(image.Url);
            }
            catch (ArgumentException)
            {
                // A URL that is not a valid image source is skipped.
                continue;
            }
            _entries.Add((image.Url, cache.Acquire(source, this)));
        }
    }

    private bool AnyReleased()
    {
        foreach (var (_, entry) in _entries)
        {
            if (entry.Released)
            {
                return true;
            }
        }
        return false;
    }

    private static bool Uses(IReadOnlyList<CssImage> layers, string url)
    {
        for (var i = 0; i < layers.Count; i++)
        {
            if (UrlOf(layers[i]) is { } image && image.Url == url)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>The URL image a layer names, looking through an image set to its selected candidate.</summary>
    internal static UrlImage UrlOf(CssImage layer) => (layer is ImageSet set ? set.Selected : layer) as UrlImage;

    private ImageEntry Find(string url)
    {
        foreach (var (entryUrl, entry) in _entries)
        {
            if (entryUrl == url)
            {
                return entry;
            }
        }
        return null;
    }

    /// <summary>The decoded picture for <paramref name="url"/>, while it is still resident and decoded.</summary>
    public ImageContent GetContent(string url)
    {
        var entry = Find(url);
        return entry is { Released: false } ? entry.Content : null;
    }

    /// <inheritdoc />
    public bool NotePainted()
    {
        // Returns true when any resident layer is animated. Each resident entry is also reported
        // to its cache as painted this frame.
        var animated = false;
        foreach (var (_, entry) in _entries)
        {
            if (entry.Released)
            {
                continue;
            }
            animated |= entry.Content?.Animation != null;
            entry.Cache.NotePainted(entry);
        }
        return animated;
    }

    /// <summary>
    /// The rasterisation of a document at the given user-space size, cached on this element because tiles and pieces
    /// ask for the same size every frame.
    /// </summary>
    public DisplayList GetSvgList(SvgDocument doc, float width, float height)
    {
        _svgLists ??= new List<(SvgDocument, DisplayList, float, float)>();
        for (var i = 0; i < _svgLists.Count; i++)
        {
            var (document, list, cachedWidth, cachedHeight) = _svgLists[i];
            if (ReferenceEquals(document, doc))
            {
                // The size is compared exactly. Any size change replaces the document's one cached
                // list.
                if (cachedWidth == width && cachedHeight == height)
                {
                    return list;
                }
                _svgLists.RemoveAt(i);
                break;
            }
        }
        var result = doc.ToDisplayList(new Rect(0, 0, width, height), new SvgRenderOptions { CurrentColor = Color.Black });
        // At the cap of eight, the oldest inserted list is evicted.
        if (_svgLists.Count >= 8)
        {
            _svgLists.RemoveAt(0);
        }
        _svgLists.Add((doc, result, width, height));
        return result;
    }

    /// <summary>
    /// Drops every held reference, so a pipeline's teardown leaves no animation decoding and no element pinned.
    /// </summary>
    public void Release()
    {
        foreach (var (_, entry) in _entries)
        {
            if (!entry.Released)
            {
                entry.Cache.Release(entry, this);
            }
        }
        _entries.Clear();
        // A layer set re-bound after this point re-acquires its entries from scratch.
        _svgLists = null;
        // The lists are cleared so the next Reconcile cannot take the unchanged-lists shortcut,
        // and it acquires every layer again.
        _images = _border = _mask = null;
        _cache = null;
    }

    /// <summary>
    /// Any content change marks layout dirty, whatever the flag says.
    /// </summary>
    void IImageUser.OnContentChanged(bool layout) => _owner.MarkDirty(ElementDirtyFlags.Layout);
}
