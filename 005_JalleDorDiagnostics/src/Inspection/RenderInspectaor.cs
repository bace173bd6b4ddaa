/*
 * Defines the abstract render inspector that a host implements to list compositor layers, return
 * display lists, produce replayed or captured PNG images, toggle debug options and report frame
 * statistics, together with the statistics record it returns. Owner is an internal field assigned
 * inside the assembly and exposed read-only as Target. In RenderStatsInfo, nullable members use
 * null for values the backend cannot compute, while Layers defaults to 1 and Degradations to an
 * empty array.
 */
using System;
using System.Collections.Generic;

namespace JalleDor.Diagnostics.Inspection
{
    /// <summary>
    /// Selects the form of output that GetDisplayList returns.
    /// </summary>
    public enum DisplayListFormat
    {
        Summary,
        Commands,
        Binary,
    }

    public sealed class RenderStatsInfo
    {
        /// <summary>テクスチャメモリの合計。 <c>null</c> = 算出できない。</summary>
        public long? TextureBytes { get; set; }

        /// <summary>アトラスページ数。 <c>null</c> = アトラスを持たない/算出できない。</summary>
        public int? AtlasPages { get; set; }

        /// <summary>1 フレームの描画呼び出しの回数。</summary>
        public long DrawCalls { get; set; }

        /// <summary>1 フレームのバッチ回数。 <c>null</c> = 算出できない。</summary>
        public int? Batches { get; set; }

        /// <summary>レイヤーの本数。既定は 1。</summary>
        public int Layers { get; set; } = 1;

        /// <summary>性能劣化の短文。</summary>
        public IReadOnlyList<string> Degradations { get; set; } = Array.Empty<string>();
    }

    public abstract class RenderInspector
    {
        internal Protocol.DevToolsTarget Owner;

        public Protocol.DevToolsTarget Target => Owner;

        /// <summary>合成器が現在持っているレイヤーを列挙する。</summary>
        public abstract RenderLayerInfo GetLayerTree();

        /// <summary>ノードの表示コマンド列。</summary>
        public abstract RenderDisplayListInfo GetDisplayList(long nodeId, string layerId, DisplayListFormat format);

        /// <summary>指定レイヤーを <c>toCommand</c> でクリップして再生し、PNG で返す。</summary>
        public abstract byte[] Replay(string layerId, int toCommand, float scale);

        /// <summary>ノード (省略時は画面全体) を PNG で返す。</summary>
        public abstract byte[] CaptureScreenshot(long nodeId, float scale);

        /// <summary><c>DebugOptions</c> を 1 個切り替える。未知の名前・変更不可なら <c>false</c>。</summary>
        public abstract bool TrySetDebugOption(string name, bool value);

        /// <summary>
        /// Returns the statistics the backend can currently compute.
        /// </summary>
        public abstract RenderStatsInfo GetStats();
    }
}
