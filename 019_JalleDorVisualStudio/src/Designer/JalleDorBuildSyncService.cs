/*
 * Keeps two process-wide registries behind one lock: weak references to design surfaces, and weak
 * references to editor text buffers keyed by normalized file path. Editors register their buffers
 * so other code can read unsaved text through TryGetOpenBufferText. On each edit, editors call
 * NotifyBufferChanged, which copies the live surfaces under the lock and then, outside it,
 * schedules a debounced live update on each surface that shows that path or is pinned. A
 * constructed instance also listens for DTE build completion and reloads every live surface;
 * Dispose removes that handler. Because the references are weak, entries for collected surfaces
 * are pruned lazily when a surface registers, when a change is notified and when a build finishes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EnvDTE;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;

namespace JalleDor.VisualStudio.Designer
{
    /// <summary>
    /// Tracks open design surfaces and editor buffers, forwards unsaved edits to the surfaces
    /// and reloads them after a build.
    /// </summary>
    public sealed class JalleDorBuildSyncService : IDisposable
    {
        private readonly JalleDorPackage _package;
        private readonly DTE _dte;
        /// <summary>
        /// Kept in a field so that Dispose unsubscribes from the same event object the constructor
        /// subscribed to.
        /// </summary>
        private readonly BuildEvents _buildEvents;

        public JalleDorBuildSyncService(JalleDorPackage package, DTE dte)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            _package = package;
            _dte = dte;

            // With no DTE or no Events object, no build handler is attached and _buildEvents stays
            // null, which Dispose checks.
            if (_dte?.Events != null)
            {
                _buildEvents = _dte.Events.BuildEvents;
                _buildEvents.OnBuildDone += OnBuildDone;
            }
        }

        public static void Register(JalleDorDesignSurface surface)
        {
            lock (s_lock)
            {
                // Pruning on each registration stops dead entries from collected surfaces from
                // piling up in the list.
                PruneLocked();
                s_surfaces.Add(new WeakReference<JalleDorDesignSurface>(surface));
            }
        }

        public static void Unregister(JalleDorDesignSurface surface)
        {
            lock (s_lock)
            {
                // Walks backwards so that RemoveAt does not shift entries not yet visited; it
                // drops every entry for this surface, including duplicate registrations, plus any
                // dead references.
                for (int i = s_surfaces.Count - 1; i >= 0; i--)
                {
                    if (!s_surfaces[i].TryGetTarget(out var target) || ReferenceEquals(target, surface))
                    {
                        s_surfaces.RemoveAt(i);
                    }
                }
            }
        }

        public static void RegisterBuffer(string filePath, ITextBuffer buffer)
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                return;
            }

            // Keys are full paths with trailing separators trimmed and are compared
            // case-insensitively, so "C:\p\a.css" and "c:\P\A.css\" land on the same entry.
            string key = NormalizePath(filePath);
            lock (s_lock)
            {
                // A later buffer registered for the same path replaces the earlier one.
                s_buffers[key] = new WeakReference<ITextBuffer>(buffer);
            }
        }

        public static void UnregisterBuffer(string filePath, ITextBuffer buffer)
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                return;
            }

            string key = NormalizePath(filePath);
            lock (s_lock)
            {
                // The entry is removed only if it still points at this buffer or its buffer was
                // collected, so a stale unregister cannot drop a newer buffer registered for the
                // same path.
                if (s_buffers.TryGetValue(key, out var weak) &&
                    (!weak.TryGetTarget(out var tracked) || ReferenceEquals(tracked, buffer)))
                {
                    s_buffers.Remove(key);
                }
            }
        }

        public static string TryGetOpenBufferText(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                return null;
            }

            string key = NormalizePath(filePath);
            ITextBuffer buffer = null;
            lock (s_lock)
            {
                if (s_buffers.TryGetValue(key, out var weak) && weak.TryGetTarget(out var tracked))
                {
                    buffer = tracked;
                }
            }

            // The buffer is looked up under the lock, but its snapshot is read after the lock is
            // released; a missing or collected buffer, or a throwing snapshot read, gives null.
            try
            {
                return buffer?.CurrentSnapshot?.GetText();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Schedules a live update on every design surface that shows the file or is pinned.
        /// </summary>
        public static void NotifyBufferChanged(string filePath, string unsavedText, JalleDorDesignSurface excludeSurface = null)
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                return;
            }

            // Only an explicit false stops the update; with no current package the comparison is
            // false and updates still go out.
            if (JalleDorPackage.Current?.Options.LiveUpdateWhileTyping == false)
            {
                return;
            }

            string normalized = NormalizePath(filePath);
            List<JalleDorDesignSurface> targets;
            lock (s_lock)
            {
                PruneLocked();
                // Surfaces are copied while locked and called after release, so no surface code
                // runs while s_lock is held.
                targets = new List<JalleDorDesignSurface>(s_surfaces.Count);
                foreach (WeakReference<JalleDorDesignSurface> weak in s_surfaces)
                {
                    if (weak.TryGetTarget(out var surface) && !ReferenceEquals(surface, excludeSurface))
                    {
                        targets.Add(surface);
                    }
                }
            }

            foreach (JalleDorDesignSurface surface in targets)
            {
                string surfacePath = surface.CurrentFilePath;
                if (string.IsNullOrWhiteSpace(surfacePath))
                {
                    continue;
                }

                // IsPinned is read only on the surface's own dispatcher thread; from any other
                // thread the surface counts as unpinned and must match the path.
                bool pinned = surface.Dispatcher.CheckAccess() && surface.IsPinned;
                if (!pinned && !string.Equals(NormalizePath(surfacePath), normalized, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Passes the caller's original path, not the normalized one, with a 150 ms
                // debounce.
                surface.ScheduleLiveUpdate(filePath, unsavedText, debounceMs: 150);
            }
        }

        public static string NormalizePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return string.Empty;
            }

            // Relative paths resolve against the current directory; if GetFullPath throws, the
            // input comes back unchanged and is not trimmed.
            try
            {
                return System.IO.Path.GetFullPath(path).TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);
            }
            catch
            {
                return path;
            }
        }

        public static void TriggerBuild(DTE dte)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(TriggerBuild));
            try
            {
                // Build(false) starts a solution build without waiting for it to finish; any
                // exception is swallowed.
                dte?.Solution?.SolutionBuild?.Build(false);
            }
            catch
            {
                // Ignore build errors.
            }
        }

        private void OnBuildDone(vsBuildScope scope, vsBuildAction action)
        {
            // Only Build and RebuildAll trigger reloads; other actions such as Clean are ignored.
            if (action != vsBuildAction.vsBuildActionBuild && action != vsBuildAction.vsBuildActionRebuildAll)
            {
                return;
            }

            List<JalleDorDesignSurface> targets;
            lock (s_lock)
            {
                PruneLocked();
                targets = new List<JalleDorDesignSurface>(s_surfaces.Count);
                foreach (WeakReference<JalleDorDesignSurface> weak in s_surfaces)
                {
                    if (weak.TryGetTarget(out var surface))
                    {
                        targets.Add(surface);
                    }
                }
            }

            foreach (JalleDorDesignSurface surface in targets)
            {
                // Each reload is started without being awaited, so this handler returns before any
                // reload finishes.
                surface.ReloadAsync();
            }
        }

        /// <summary>
        /// Callers must already hold s_lock.
        /// </summary>
        private static void PruneLocked()
        {
            for (int i = s_surfaces.Count - 1; i >= 0; i--)
            {
                if (!s_surfaces[i].TryGetTarget(out _))
                {
                    s_surfaces.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Only the build handler is removed; the static registries stay in place and are shared by
        /// every instance.
        /// </summary>
        public void Dispose()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(Dispose));
            if (_buildEvents != null)
            {
                _buildEvents.OnBuildDone -= OnBuildDone;
            }
        }

        /// <summary>
        /// Guards both s_surfaces and s_buffers.
        /// </summary>
        private static readonly object s_lock = new object();
        private static readonly List<WeakReference<JalleDorDesignSurface>> s_surfaces = new List<WeakReference<JalleDorDesignSurface>>();
        private static readonly Dictionary<string, WeakReference<ITextBuffer>> s_buffers =
            new Dictionary<string, WeakReference<ITextBuffer>>(StringComparer.OrdinalIgnoreCase);
    }
}
