/*
 * Turns file-system events for CSS files into debounced style reloads for HotReloadManager. The
 * private constructor wires up a FileSystemWatcher. WatchCssFile watches one file under a fixed
 * style key, while WatchDirectory watches *.css files and keys each one by its full path. Change
 * and create events go through ScheduleReload, which keeps one one-shot timer per full path in
 * _timers; when a timer fires, OnDebounceElapsed reads the file with short retries, applies the
 * text and raises StyleReloaded. Deletions and renames remove styles directly, and _gate guards
 * _timers and _disposed across watcher callbacks, timer callbacks and Dispose.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.IO;

namespace JalleDor.UI.HotReload
{
    /// <summary>
    /// 监视 CSS 文件并进行热应用。
    /// No timer is created until a file event requires debounce.
    /// </summary>
    public sealed class CssFileWatcher : IDisposable
    {
        private readonly FileSystemWatcher _watcher;
        /// <summary>
        /// When set, every reload and delete of this watcher uses this one key instead of the
        /// file's path; WatchCssFile sets it to the caller's key or the file's full path,
        /// WatchDirectory leaves it null, and the rename handler tests it for null to tell the two
        /// modes apart.
        /// </summary>
        private readonly string? _fixedStyleKey;
        private readonly int _debounceMs;
        private bool _disposed;
        private readonly object _gate = new object();
        /// <summary>
        /// One pending timer per full path, compared case-insensitively, so repeated events for the
        /// same file restart one timer instead of stacking several reloads.
        /// </summary>
        private readonly Dictionary<string, Timer> _timers = new(StringComparer.OrdinalIgnoreCase);

        public event Action<string>? StyleReloaded;

        /// <summary>
        /// A debounceMs of 0 is allowed and fires the timer at once, while negative values throw.
        /// Raising events is switched on only after all four handlers are attached.
        /// </summary>
        private CssFileWatcher(string directoryPath, string filter, bool includeSubdirectories, string? fixedStyleKey, int debounceMs)
        {
            if (string.IsNullOrEmpty(directoryPath))
            {
                throw new ArgumentException("Directory path must not be null or empty.", nameof(directoryPath));
            }

            if (debounceMs < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(debounceMs));
            }

            _fixedStyleKey = fixedStyleKey;
            _debounceMs = debounceMs;
            _watcher = new FileSystemWatcher(directoryPath, filter)
            {
                IncludeSubdirectories = includeSubdirectories,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.CreationTime | NotifyFilters.Size
            };

            _watcher.Changed += OnFileEvent;
            _watcher.Created += OnFileEvent;
            _watcher.Renamed += OnRenamed;
            _watcher.Deleted += OnDeleted;
            _watcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// The path is made absolute so the watched directory and the filter, which is the bare
        /// file name, are exact; for example "theme.css" resolves against the current directory,
        /// only that name is watched there, and the key defaults to the absolute path.
        /// </summary>
        public static CssFileWatcher WatchCssFile(string filePath, string? styleKey = null, int debounceMs = 100)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                throw new ArgumentException("File path must not be null or empty.", nameof(filePath));
            }

            string fullPath = Path.GetFullPath(filePath);
            string? directory = Path.GetDirectoryName(fullPath);
            if (directory is null)
            {
                throw new ArgumentException("Cannot determine parent directory for file path.", nameof(filePath));
            }

            string fileName = Path.GetFileName(fullPath);
            return new CssFileWatcher(directory, fileName, includeSubdirectories: false, styleKey ?? fullPath, debounceMs);
        }

        public static CssFileWatcher WatchDirectory(string directoryPath, bool includeSubdirectories = true, int debounceMs = 100)
        {
            string fullDirectory = Path.GetFullPath(directoryPath);
            return new CssFileWatcher(fullDirectory, "*.css", includeSubdirectories, fixedStyleKey: null, debounceMs);
        }

        private void OnFileEvent(object sender, FileSystemEventArgs e)
        {
            if (_disposed)
            {
                return;
            }

            ScheduleReload(e.FullPath);
        }

        /// <summary>
        /// In directory mode, a rename from a.css to b.css removes the style under the old full
        /// path and schedules b.css, and a rename to a non-CSS name only removes the old style.
        /// With a fixed key nothing is removed here, and a rename to a .css name just schedules a
        /// reload.
        /// </summary>
        private void OnRenamed(object sender, RenamedEventArgs e)
        {
            if (_disposed)
            {
                return;
            }

            if (e.FullPath.EndsWith(".css", StringComparison.OrdinalIgnoreCase))
            {
                if (_fixedStyleKey is null && e.OldFullPath.EndsWith(".css", StringComparison.OrdinalIgnoreCase))
                {
                    HotReloadManager.RemoveStyle(Path.GetFullPath(e.OldFullPath));
                }
                ScheduleReload(e.FullPath);
            }
            else if (_fixedStyleKey is null && e.OldFullPath.EndsWith(".css", StringComparison.OrdinalIgnoreCase))
            {
                HotReloadManager.RemoveStyle(Path.GetFullPath(e.OldFullPath));
            }
        }

        /// <summary>
        /// A timer still waiting for this path is dropped first so it does not reload the file
        /// after the style is removed; the removal key follows the same fixed-key-or-path rule as
        /// reloads.
        /// </summary>
        private void OnDeleted(object sender, FileSystemEventArgs e)
        {
            if (_disposed)
            {
                return;
            }

            string fullPath = Path.GetFullPath(e.FullPath);
            CancelTimer(fullPath);
            HotReloadManager.RemoveStyle(_fixedStyleKey ?? fullPath);
        }

        /// <summary>
        /// Trailing-edge debounce: an existing timer is pushed back by the full delay, so with 100
        /// ms and events at 0, 40 and 90 ms, one reload runs near 190 ms. The _disposed check under
        /// the lock stops a late event from creating a timer after Dispose has cleared the map.
        /// </summary>
        private void ScheduleReload(string rawPath)
        {
            string fullPath = Path.GetFullPath(rawPath);

            lock (_gate)
            {
                if (_disposed)
                {
                    return;
                }

                if (_timers.TryGetValue(fullPath, out Timer? existing))
                {
                    existing.Change(_debounceMs, Timeout.Infinite);
                    return;
                }

                var timer = new Timer(OnDebounceElapsed, fullPath, _debounceMs, Timeout.Infinite);
                _timers[fullPath] = timer;
            }
        }

        private void CancelTimer(string fullPath)
        {
            lock (_gate)
            {
                if (_timers.TryGetValue(fullPath, out Timer? timer))
                {
                    _timers.Remove(fullPath);
                    timer.Dispose();
                }
            }
        }

        /// <summary>
        /// The timer entry is removed and disposed under the lock before reading, so an event
        /// arriving during the read starts a fresh timer and a second reload. Reading and applying
        /// run outside the lock, so slow file access does not block watcher callbacks or Dispose.
        /// </summary>
        private void OnDebounceElapsed(object? state)
        {
            if (state is not string fullPath)
            {
                return;
            }

            lock (_gate)
            {
                if (_disposed)
                {
                    return;
                }

                if (_timers.TryGetValue(fullPath, out Timer? timer))
                {
                    _timers.Remove(fullPath);
                    timer.Dispose();
                }
            }

            string? cssText = TryReadAllText(fullPath);
            // A missing file, or one still failing after the retries, skips this reload and leaves
            // the currently applied style in place.
            if (cssText is null)
            {
                return;
            }

            string styleKey = _fixedStyleKey ?? fullPath;
            HotReloadManager.ApplyStyleUpdate(styleKey, cssText);
            StyleReloaded?.Invoke(styleKey);
        }

        /// <summary>
        /// Up to four attempts: the first three that hit IOException or UnauthorizedAccessException
        /// sleep 15 ms and retry, and the fourth returns null, so about 45 ms is spent waiting at
        /// most. A file that does not exist returns null at once.
        /// </summary>
        private static string? TryReadAllText(string path)
        {
            for (int attempt = 0; attempt < 4; attempt++)
            {
                try
                {
                    return File.Exists(path) ? File.ReadAllText(path) : null;
                }
                catch (IOException) when (attempt < 3)
                {
                    Thread.Sleep(15);
                }
                catch (UnauthorizedAccessException) when (attempt < 3)
                {
                    Thread.Sleep(15);
                }
                catch (IOException)
                {
                    return null;
                }
                catch (UnauthorizedAccessException)
                {
                    return null;
                }
            }

            return null;
        }

        /// <summary>
        /// Repeated calls do nothing. The first call sets _disposed and disposes every pending
        /// timer under the lock, so callbacks that check the flag afterwards return early; the
        /// watcher itself is disposed after the lock is released.
        /// </summary>
        public void Dispose()
        {
            lock (_gate)
            {
                if (_disposed)
                {
                    return;
                }

                _disposed = true;
                _watcher.EnableRaisingEvents = false;
                foreach (Timer timer in _timers.Values)
                {
                    timer.Dispose();
                }
                _timers.Clear();
            }

            _watcher.Dispose();
        }
    }
}
