using System;
using System.Threading.Tasks;
using JalleDor.Graphics;

namespace JalleDor.Platform
{
    /// Title + message + actions shown to the user. Distinct platforms map this to
    /// their notification APIs — darwin's UNUserNotificationCenter, AOSP's
    /// NotificationManagerCompat, Win32's Shell_NotifyIcon balloons or toast XML —
    /// so the request is intentionally minimal and any platform-specific fields
    /// stay optional.
    public sealed class NotificationRequest
    {
        /// Optional caller-chosen identifier. The platform may return its own id
        /// (for example Android notification tags) when this is null.
        public string? Id { get; set; }
        /// <summary>
        /// Title and Body start empty, so a request built without them still carries non-null
        /// strings.
        /// </summary>
        public string Title { get; set; } = string.Empty;
        public string Body { get; set; } = string.Empty;
        /// Optional small icon. Platforms with structured notification icons require
        /// a device-appropriate bitmap, for example a monochrome icon on AOSP.
        public Bitmap? Icon { get; set; }
        public string? Subtitle { get; set; } // AOSP / darwin natively show this; other platforms concat
        public NotificationUrgency Urgency { get; set; } = NotificationUrgency.Normal;
        /// <summary>
        /// Notification channel id (AOSP 8+). Null = platform default. Pre-register
        /// channels with <see cref="NotificationService.RegisterChannelAsync"/>.
        /// </summary>
        public string? ChannelId { get; set; }
        /// Suppresses the notification sound and vibration.
        public bool Silent { get; set; }
        /// Auto-removes the notification after this duration (null = persist).
        public TimeSpan? Expiration { get; set; }
        /// <summary>
        /// The list is get-only and starts empty. Callers add actions to it but cannot replace it.
        /// </summary>
        public System.Collections.Generic.IList<NotificationAction> Actions { get; } = new System.Collections.Generic.List<NotificationAction>();
        /// <summary>
        /// Opaque caller-supplied payload that is round-tripped back through
        /// <see cref="NotificationActivatedEventArgs.Payload"/>. Useful when the
        /// notification carries a deep link (<c>developer://reload</c>) or a
        /// route to navigate to.
        /// </summary>
        public string? Payload { get; set; }
    }

    /// An action button rendered with a notification. Backends without notification-action support ignore this list.
    public sealed class NotificationAction
    {
        public NotificationAction(string id, string title)
        {
            // Null, empty and whitespace-only ids are rejected. A null title becomes an empty
            // string instead.
            if (string.IsNullOrWhiteSpace(id)) throw new ArgumentException("Action id must not be null or empty.", nameof(id));
            Id = id;
            Title = title ?? string.Empty;
        }

        /// Stable identifier surfaced through <see cref="NotificationService.Activated"/>.
        public string Id { get; }
        /// Human-readable button title rendered by the platform.
        public string Title { get; }
        /// Where the platform supports it, hint that this action is destructive
        /// (rendered red / emphasised in Android's full-width buttons).
        public bool IsDestructive { get; set; }
    }

    /// Grouping + presentation parameters that AOSP 8+ requires for posting.
    /// Pre-register at app start with <see cref="NotificationService.RegisterChannelAsync"/>.
    public sealed class NotificationChannel
    {
        public NotificationChannel(string id, string name)
        {
            // Same id rule as NotificationAction. A null name becomes an empty string.
            if (string.IsNullOrWhiteSpace(id)) throw new ArgumentException("Channel id must not be null or empty.", nameof(id));
            Id = id;
            Name = name ?? string.Empty;
        }

        public string Id { get; }
        public string Name { get; }
        public string? Description { get; set; }
        public NotificationUrgency DefaultUrgency { get; set; } = NotificationUrgency.Normal;
        public bool SoundEnabled { get; set; } = true;
    }

    /// <summary>
    /// A null notificationId is stored as an empty string, so handlers never see null there.
    /// </summary>
    public sealed class NotificationActivatedEventArgs
    {
        public NotificationActivatedEventArgs(string notificationId, string? actionId = null, string? payload = null)
        {
            NotificationId = notificationId ?? string.Empty;
            ActionId = actionId;
            Payload = payload;
        }

        /// The identifier returned by <see cref="NotificationService.ShowAsync"/>.
        public string NotificationId { get; }
        /// Backend identifier of the activated action, or null for default activation.
        public string? ActionId { get; }
        /// Opaque payload supplied on the original request.
        public string? Payload { get; }
    }

    /// <summary>
    /// Same null-to-empty rule for the id as in the activation args.
    /// </summary>
    public sealed class NotificationDismissedEventArgs
    {
        public NotificationDismissedEventArgs(string notificationId, NotificationDismissReason reason)
        {
            NotificationId = notificationId ?? string.Empty;
            Reason = reason;
        }

        public string NotificationId { get; }
        public NotificationDismissReason Reason { get; }
    }

    /// <summary>
    /// Base for backend notification services. Apart from ShowAsync, every member has a default
    /// that lets a backend with minimal support still work.
    /// </summary>
    public abstract class NotificationService
    {
        protected NotificationService() { }

        /// <summary>
        /// None by default, so callers must not expect actions, expiration or similar features
        /// unless a backend reports them.
        /// </summary>
        public virtual NotificationCapabilities Capabilities => NotificationCapabilities.None;

        /// <summary>
        /// Reports Granted by default, so backends without a permission model never block ShowAsync
        /// callers.
        /// </summary>
        public virtual Task<NotificationPermission> GetPermissionAsync() => Task.FromResult(NotificationPermission.Granted);

        /// <summary>
        /// By default no prompt is shown. It only returns the current permission.
        /// </summary>
        public virtual Task<NotificationPermission> RequestPermissionAsync() => GetPermissionAsync();

        /// Registers a notification channel. On AOSP 8+ this MUST be called
        /// before <see cref="ShowAsync"/> with <see cref="NotificationRequest.ChannelId"/>
        /// referring to it; unknown channels are silently dropped by Android.
        /// Other backends accept the call and ignore it.
        public virtual Task RegisterChannelAsync(NotificationChannel channel) => Task.CompletedTask;

        /// <summary>
        /// Posts a notification. Returns the platform-assigned identifier the
        /// caller can later use with <see cref="CloseAsync"/> or to correlate
        /// the next <see cref="Activated"/> event back to the originating request.
        /// </summary>
        public abstract Task<string> ShowAsync(NotificationRequest request, System.Threading.CancellationToken cancellationToken = default);

        /// <summary>
        /// Default no-op. Backends that cannot remove posted notifications keep it.
        /// </summary>
        public virtual Task CloseAsync(string notificationId) => Task.CompletedTask;

        public virtual Task ClearAllAsync() => Task.CompletedTask;

        /// <summary>
        /// Both events are raised only through OnActivated and OnDismissed, synchronously on the
        /// thread the backend calls from. With no subscribers, raising them does nothing.
        /// </summary>
        public event Action<NotificationActivatedEventArgs>? Activated;
        public event Action<NotificationDismissedEventArgs>? Dismissed;

        /// Backends invoke this when the user activates the notification body or an action button.
        protected void OnActivated(NotificationActivatedEventArgs args) => Activated?.Invoke(args);

        /// Backends invoke this when the user swipes the notification away.
        protected void OnDismissed(NotificationDismissedEventArgs args) => Dismissed?.Invoke(args);
    }
}
