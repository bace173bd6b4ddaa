/*
 * Defines the abstract resource inspector that a host implements to list images and fonts, return
 * atlas pages as PNG and report memory use, together with the records those calls return. Image
 * ids and font families are required and checked for null. The remaining properties are settable
 * and default to empty collections rather than null.
 */
using System;
using System.Collections.Generic;

namespace JalleDor.Diagnostics.Inspection
{
    public sealed class ResourceImageInfo
    {
        public ResourceImageInfo(string id) => Id = id ?? throw new ArgumentNullException(nameof(id));

        public string Id { get; }
        public string Source { get; set; }
        public Size Size { get; set; }
        public long DecodedBytes { get; set; }
        /// <summary>これを描いているノードの NodeId。</summary>
        public IReadOnlyList<long> UsedBy { get; set; } = Array.Empty<long>();
    }

    public sealed class ResourceFontInfo
    {
        public ResourceFontInfo(string family) => Family = family ?? throw new ArgumentNullException(nameof(family));

        public string Family { get; }
        public string Face { get; set; }
        public string Source { get; set; }
        public IReadOnlyList<string> LoadedTables { get; set; } = Array.Empty<string>();
    }

    public sealed class ResourceAtlasInfo
    {
        /// <summary>
        /// The memory is stored as given, so the caller's buffer backs Png; Usage is stored without
        /// any range check.
        /// </summary>
        public ResourceAtlasInfo(ReadOnlyMemory<byte> png, double usage)
        {
            Png = png;
            Usage = usage;
        }

        public ReadOnlyMemory<byte> Png { get; }
        public double Usage { get; }
    }

    public sealed class ResourceMemoryInfo
    {
        public long ManagedBytes { get; set; }
        /// <summary>算出できないとき <c>null</c>。</summary>
        public long? TextureBytes { get; set; }
        public long DisplayListBytes { get; set; }
        /// <summary>名前付き内訳。</summary>
        public IReadOnlyDictionary<string, long> Breakdown { get; set; } = new Dictionary<string, long>();
    }

    public abstract class ResourceInspector
    {
        /// <summary>
        /// Internal back-reference assigned inside the assembly; Target is its read-only view.
        /// </summary>
        internal Protocol.DevToolsTarget Owner;
        public Protocol.DevToolsTarget Target => Owner;

        /// <summary>画像の一覧。</summary>
        public abstract IReadOnlyList<ResourceImageInfo> GetImages();

        /// <summary>フォントの一覧。</summary>
        public abstract IReadOnlyList<ResourceFontInfo> GetFonts();

        /// <summary>アトラスページの PNG。</summary>
        public abstract ResourceAtlasInfo GetAtlas(string kind, int page);

        /// <summary>メモリ内訳。</summary>
        public abstract ResourceMemoryInfo GetMemory();
    }
}
