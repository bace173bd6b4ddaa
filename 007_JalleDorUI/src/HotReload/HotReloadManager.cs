/*
 * Broadcasts hot reload changes to every live UIRoot: parsed CSS sheets keyed by a string, and
 * metadata updates that invalidate roots. Roots are held weakly in s_roots and swept whenever the
 * list is walked. s_styleSheets keeps the latest sheet per key so that roots attached later get
 * them replayed, and s_rootStates records which CascadeStyleSheet each key produced in each root's
 * pipeline. Each public operation updates shared state and snapshots roots under s_gate, then
 * releases the lock and passes the per-root work to DispatchToRoot, so pipeline changes run on
 * each root's dispatcher thread.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using JalleDor.Css;
using JalleDor.Css.Cascade;
using JalleDor.Threading;

namespace JalleDor.UI.HotReload
{
    public static class HotReloadManager
    {
        private static readonly object s_gate = new();
        private static readonly List<WeakReference<UIRoot>> s_roots = new();
        /// <summary>
        /// Weak-keyed, so a collected root's state goes with it; values map a style key to the
        /// sheet object the pipeline returned, which is needed later to replace or remove that
        /// sheet.
        /// </summary>
        private static readonly ConditionalWeakTable<UIRoot, RootStyleState> s_rootStates = new();

        // Live sheet snapshots for roots attached after an edit.
        private static readonly Dictionary<string, StyleSheet> s_styleSheets = new(StringComparer.Ordinal);

        /// <summary>
        /// Both values are written with Interlocked outside s_gate and read with Interlocked.Read,
        /// so 64-bit reads are atomic even on 32-bit platforms.
        /// </summary>
        private static long s_metadataUpdateCount;
        private static long s_lastMetadataUpdateUtcTicks;

        public static long MetadataUpdateCount => Interlocked.Read(ref s_metadataUpdateCount);

        public static DateTime? LastMetadataUpdateUtc
        {
            get
            {
                long ticks = Interlocked.Read(ref s_lastMetadataUpdateUtcTicks);
                // Zero ticks stands for no update yet and maps to null.
                return ticks == 0L ? null : new DateTime(ticks, DateTimeKind.Utc);
            }
        }

        public static int ActiveRootCount
        {
            get
            {
                lock (s_gate)
                {
                    return SnapshotLiveRootsLocked().Count;
                }
            }
        }

        public static void Attach(UIRoot root)
        {
            if (root == null)
            {
                throw new ArgumentNullException(nameof(root));
            }

            KeyValuePair<string, StyleSheet>[]? pendingSheets = null;

            lock (s_gate)
            {
                // Walks backwards so RemoveAt on collected entries does not skip the next item.
                for (int i = s_roots.Count - 1; i >= 0; i--)
                {
                    if (!s_roots[i].TryGetTarget(out UIRoot? existing))
                    {
                        s_roots.RemoveAt(i);
                    }
                    else if (ReferenceEquals(existing, root))
                    {
                        return; // Already attached — do not replay (would duplicate sheets).
                    }
                }

                s_roots.Add(new WeakReference<UIRoot>(root));

                // Sheets are copied into an array while locked, so the replay below runs without
                // s_gate and is not affected by later edits to s_styleSheets; roots whose pipeline
                // is not a RenderPipeline get nothing, matching ApplyStyleToRoot.
                if (s_styleSheets.Count > 0 && root.Pipeline is RenderPipeline)
                {
                    pendingSheets = new KeyValuePair<string, StyleSheet>[s_styleSheets.Count];
                    int j = 0;
                    foreach (KeyValuePair<string, StyleSheet> kv in s_styleSheets)
                    {
                        pendingSheets[j++] = kv;
                    }
                }
            }

            if (pendingSheets != null)
            {
                DispatchToRoot(root, () =>
                {
                    foreach (KeyValuePair<string, StyleSheet> kv in pendingSheets)
                    {
                        ApplyStyleToRoot(root, kv.Key, kv.Value);
                    }
                });
            }
        }

        /// <summary>
        /// Removes every entry for the root, sweeps collected ones and forgets the root's
        /// key-to-sheet map; it returns true only if the root was in the list. The pipeline itself
        /// is not touched here.
        /// </summary>
        public static bool Detach(UIRoot root)
        {
            if (root == null)
            {
                throw new ArgumentNullException(nameof(root));
            }

            lock (s_gate)
            {
                bool removed = false;
                for (int i = s_roots.Count - 1; i >= 0; i--)
                {
                    if (!s_roots[i].TryGetTarget(out UIRoot? existing))
                    {
                        s_roots.RemoveAt(i);
                    }
                    else if (ReferenceEquals(existing, root))
                    {
                        s_roots.RemoveAt(i);
                        removed = true;
                    }
                }

                s_rootStates.Remove(root);
                return removed;
            }
        }

        /// <summary>
        /// If StyleSheet.Parse throws, nothing is stored or dispatched. The sheet is stored before
        /// roots are snapshotted under the same lock, so a root attached concurrently either is in
        /// the snapshot or receives the sheet through its Attach replay.
        /// </summary>
        public static void ApplyStyleUpdate(string key, string cssText)
        {
            if (string.IsNullOrEmpty(key))
            {
                throw new ArgumentException("Style key must not be null or empty.", nameof(key));
            }

            if (cssText == null)
            {
                throw new ArgumentNullException(nameof(cssText));
            }

            // CssFileWatcher performs read + parse off the UI thread.
            StyleSheet sheet = StyleSheet.Parse(cssText, key);

            List<UIRoot> roots;
            lock (s_gate)
            {
                s_styleSheets[key] = sheet;
                roots = SnapshotLiveRootsLocked();
            }

            foreach (UIRoot root in roots)
            {
                UIRoot target = root;
                DispatchToRoot(target, () => ApplyStyleToRoot(target, key, sheet));
            }
        }

        /// <summary>
        /// Returns whether the key was stored for replay, but dispatches the removal to every live
        /// root either way; RemoveStyleFromRoot does nothing for a root that never received the
        /// key.
        /// </summary>
        public static bool RemoveStyle(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                throw new ArgumentException("Style key must not be null or empty.", nameof(key));
            }

            bool removed;
            List<UIRoot> roots;
            lock (s_gate)
            {
                removed = s_styleSheets.Remove(key);
                roots = SnapshotLiveRootsLocked();
            }

            foreach (UIRoot root in roots)
            {
                UIRoot target = root;
                DispatchToRoot(target, () => RemoveStyleFromRoot(target, key));
            }

            return removed;
        }

        /// <summary>
        /// The counters are bumped before dispatch; each live root then receives
        /// InvalidateForHotReload with the same updatedTypes array, which may be null.
        /// </summary>
        public static void NotifyMetadataUpdated(Type[]? updatedTypes = null)
        {
            Interlocked.Increment(ref s_metadataUpdateCount);
            Interlocked.Exchange(ref s_lastMetadataUpdateUtcTicks, DateTime.UtcNow.Ticks);

            List<UIRoot> roots;
            lock (s_gate)
            {
                roots = SnapshotLiveRootsLocked();
            }

            foreach (UIRoot root in roots)
            {
                UIRoot target = root;
                DispatchToRoot(target, () => target.InvalidateForHotReload(updatedTypes));
            }
        }

        /// <summary>
        /// The caller must hold s_gate. Collected references are pruned while copying, iterating
        /// backwards so removals are safe, and the returned list is in reverse attach order.
        /// </summary>
        private static List<UIRoot> SnapshotLiveRootsLocked()
        {
            var result = new List<UIRoot>(s_roots.Count);
            for (int i = s_roots.Count - 1; i >= 0; i--)
            {
                if (s_roots[i].TryGetTarget(out UIRoot? root))
                {
                    result.Add(root);
                }
                else
                {
                    s_roots.RemoveAt(i);
                }
            }

            return result;
        }

        /// <summary>
        /// With no dispatcher, or when already on the dispatcher's thread, the action runs
        /// synchronously before this returns; otherwise it is posted and runs later, after the
        /// caller has moved on.
        /// </summary>
        private static void DispatchToRoot(UIRoot root, System.Action action)
        {
            IDispatcher? dispatcher = root.Dispatcher;
            if (dispatcher != null && !dispatcher.CheckAccess())
            {
                dispatcher.Post(action);
                return;
            }

            action();
        }

        /// <summary>
        /// An existing key goes through ReplaceStyleSheet, and if that returns null the sheet is
        /// added as a new Author-origin sheet instead, so the key maps to whichever sheet the
        /// pipeline handed back. Marking the root element style-dirty and requesting a frame makes
        /// the change show.
        /// </summary>
        private static void ApplyStyleToRoot(UIRoot root, string key, StyleSheet sheet)
        {
            if (root.Pipeline is not RenderPipeline pipeline)
            {
                return;
            }

            RootStyleState state = s_rootStates.GetOrCreateValue(root);
            CascadeStyleSheet? previous;
            if (state.Sheets.TryGetValue(key, out previous))
            {
                CascadeStyleSheet? replaced = pipeline.ReplaceStyleSheet(previous!, sheet);
                state.Sheets[key] = replaced ?? pipeline.AddStyleSheet(sheet, CascadeOrigin.Author);
            }
            else
            {
                state.Sheets[key] = pipeline.AddStyleSheet(sheet, CascadeOrigin.Author);
            }

            root.RootElement.MarkDirty(ElementDirtyFlags.Style);
            root.RequestFrame();
        }

        /// <summary>
        /// Each missing piece (a pipeline that is not a RenderPipeline, no state for the root, an
        /// unknown key) ends quietly without touching the pipeline or requesting a frame.
        /// </summary>
        private static void RemoveStyleFromRoot(UIRoot root, string key)
        {
            if (root.Pipeline is not RenderPipeline pipeline)
            {
                return;
            }

            if (!s_rootStates.TryGetValue(root, out RootStyleState? state))
            {
                return;
            }

            if (!state.Sheets.TryGetValue(key, out CascadeStyleSheet? sheet))
            {
                return;
            }

            state.Sheets.Remove(key);
            pipeline.RemoveStyleSheet(sheet);
            root.RootElement.MarkDirty(ElementDirtyFlags.Style);
            root.RequestFrame();
        }

        private sealed class RootStyleState
        {
            public readonly Dictionary<string, CascadeStyleSheet> Sheets = new(StringComparer.Ordinal);
        }
    }
}
