/*
 * Keeps an LRU cache of parsed SvgDocument objects keyed by the exact SVG source text. s_entries
 * maps the text to a node of s_lru, whose head is the most recently used entry and whose tail is
 * evicted first; both structures change together under s_gate. GetOrParse checks the cache, parses
 * outside the lock on a miss and then inserts the result, while Capacity changes and inserts trim
 * the tail.
 */
using System;
using System.Collections.Generic;
using JalleDor.Svg;

namespace JalleDor.UI.HotReload
{
    /// <summary>
    /// 按 SVG 源文档驻留解析后的矢量图 AST，减少开发期热重载反复解析。<br/>
    /// 通过 <see cref="JalleDorMetadataUpdateHandler"/> 在 Hot Reload METADATA_UPDATE 时清空。
    /// </summary>
    public static class SvgDocumentCache
    {
        public const int DefaultCapacity = 128;

        private static readonly object s_gate = new();
        /// <summary>
        /// Ordinal keys, so two sources that differ in any character, even whitespace, are separate
        /// entries.
        /// </summary>
        private static readonly Dictionary<string, LinkedListNode<Entry>> s_entries = new(StringComparer.Ordinal);
        private static readonly LinkedList<Entry> s_lru = new();

        private static readonly Func<string, SvgDocument> s_defaultFactory = static xml => SvgDocument.Parse(xml, null);

        private static int s_capacity = DefaultCapacity;

        /// <summary>LRU 上限（条目数），最小为 1。</summary>
        public static int Capacity
        {
            get
            {
                lock (s_gate)
                {
                    return s_capacity;
                }
            }
            set
            {
                lock (s_gate)
                {
                    // Values below 1 clamp to 1, and shrinking evicts at once; for example,
                    // setting 0 keeps only the most recently used document.
                    s_capacity = value < 1 ? 1 : value;
                    TrimLocked();
                }
            }
        }

        /// <summary>当前缓存条目数。</summary>
        public static int Count
        {
            get
            {
                lock (s_gate)
                {
                    return s_entries.Count;
                }
            }
        }

        /// <summary>尝试从缓存取出已解析文档，并进行 LRU 激活。</summary>
        public static bool TryGet(string xml, out SvgDocument? document)
        {
            if (xml is null)
            {
                throw new ArgumentNullException(nameof(xml));
            }

            lock (s_gate)
            {
                if (!s_entries.TryGetValue(xml, out LinkedListNode<Entry>? node))
                {
                    document = null;
                    return false;
                }

                // 命中即激活（LRU）
                s_lru.Remove(node);
                // Moving the node to the head protects it from eviction until more recent entries
                // push it back to the tail.
                s_lru.AddFirst(node);
                document = node.Value.Document;
                return true;
            }
        }

        /// <summary>
        /// 取出或（在缓存未命中时）使用 <paramref name="factory"/> 解析并驻留文档。
        /// </summary>
        public static SvgDocument GetOrParse(string xml, Func<string, SvgDocument>? factory = null)
        {
            if (xml is null)
            {
                throw new ArgumentNullException(nameof(xml));
            }

            if (TryGet(xml, out SvgDocument? cached))
            {
                return cached!;
            }

            // With no factory given, the shared default delegate parses with SvgDocument.Parse.
            Func<string, SvgDocument> parse = factory ?? s_defaultFactory;

            // 在锁外解析，避免大 SVG 阻塞其它线程；竞态下保留先驻留的副本。
            SvgDocument document = parse(xml);

            lock (s_gate)
            {
                // Another thread may have inserted the same text while this one was parsing; the
                // entry inserted first is returned and this thread's parse is discarded, so
                // callers racing on the same text share one instance.
                if (s_entries.TryGetValue(xml, out LinkedListNode<Entry>? existing))
                {
                    s_lru.Remove(existing);
                    s_lru.AddFirst(existing);
                    return existing.Value.Document;
                }

                var node = s_lru.AddFirst(new Entry(xml, document));
                s_entries[xml] = node;
                TrimLocked();
            }

            return document;
        }

        /// <summary>清空缓存（测试或内存回收）。</summary>
        public static void Clear()
        {
            lock (s_gate)
            {
                s_entries.Clear();
                s_lru.Clear();
            }
        }

        /// <summary>
        /// Evicts from the tail until the count fits; with capacity 2 holding A (newest) and B,
        /// inserting C puts C at the head and evicts B.
        /// </summary>
        private static void TrimLocked()
        {
            while (s_entries.Count > s_capacity)
            {
                LinkedListNode<Entry>? lru = s_lru.Last;
                if (lru is null)
                {
                    return;
                }

                s_lru.RemoveLast();
                s_entries.Remove(lru.Value.Xml);
            }
        }

        /// <summary>
        /// Stores the key text as well, so that eviction from the list can remove the matching
        /// dictionary entry.
        /// </summary>
        private sealed class Entry
        {
            public Entry(string xml, SvgDocument document)
            {
                Xml = xml;
                Document = document;
            }

            public string Xml { get; }

            public SvgDocument Document { get; }
        }
    }
}
