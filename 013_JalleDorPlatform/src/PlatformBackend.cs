using JalleDor.Graphics;
using JalleDor.Threading;

namespace JalleDor.Platform
{
    /// <summary>
    /// Root type each OS backend derives from. The service properties below all route through
    /// GetService, so a backend that overrides only GetService also fills Clipboard, Screens,
    /// StorageProvider, Launcher and Notifications.
    /// </summary>
    public abstract class PlatformBackend
    {
        public abstract string Name { get; }
        public abstract IDispatcher Dispatcher { get; }
        /// Whether this backend multiplexes windows across their owning threads.
        /// False means every window must be created and used on the primary UI thread.
        public virtual bool SupportsMultipleUiThreads => false;

        /// When true (default), the backend exits automatically as soon as the
        /// last top-level window closes. Multi-window apps (an editor, a
        /// floating tool palette) leave this on; single-window apps that also
        /// drive a status tray icon or background service want to turn it off
        /// so closing the window doesn't tear the whole process down.
        public virtual bool ExitOnLastWindowClose { get; set; } = true;

        /// <summary>
        /// Each call yields a new window implementation. Backends whose SupportsMultipleUiThreads
        /// is false expect this on the primary UI thread.
        /// </summary>
        public abstract WindowImpl CreateWindow(WindowOptions options);
        /// <summary>
        /// Run drives the backend loop. Exit ends it, as does closing the last top-level window
        /// when ExitOnLastWindowClose is true.
        /// </summary>
        public abstract void Run();
        public abstract void Exit();

        /// Backend-specific service lookup; returns null when the service is unsupported.
        public virtual T? GetService<T>() where T : class => null;

        /// Backend-specific clipboard service, or null when unsupported.
        public virtual Clipboard? Clipboard => GetService<Clipboard>();

        /// Backend-specific screen enumeration, or null when unsupported.
        public virtual Screens? Screens => GetService<Screens>();

        /// Backend-specific file/folder dialog service, or null when unsupported.
        public virtual StorageProvider? StorageProvider => GetService<StorageProvider>();

        /// Backend-specific URI/file launcher, or null when unsupported.
        public virtual Launcher? Launcher => GetService<Launcher>();

        /// Backend-specific user notification service, or null when unsupported.
        public virtual NotificationService? Notifications => GetService<NotificationService>();
    }
}
