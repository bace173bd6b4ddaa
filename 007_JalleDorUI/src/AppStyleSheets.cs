using System;
using System.Collections.Generic;
using System.Threading;
using JalleDor.Css;

namespace JalleDor.UI;

/// <summary>
/// Global registry of application-level stylesheets: a process-wide collection mutated under
/// a lock and read lock-free at document-build time.
/// </summary>
public static class AppStyleSheets
{
    private static readonly object s_gate = new();
    /// <summary>
    /// Copy-on-write: a published array is never mutated, so Registered hands out a stable snapshot
    /// without locking.
    /// </summary>
    private static AppStyleSheet[] s_sheets = Array.Empty<AppStyleSheet>();
    private static long s_revision;

    /// <summary>Snapshot of the registered style sheets, in registration order.</summary>
    public static IReadOnlyList<AppStyleSheet> Registered => Volatile.Read(ref s_sheets);

    /// <summary>Number of registered style sheets.</summary>
    public static int Count => Volatile.Read(ref s_sheets).Length;

    /// <summary>
    /// Monotonically increasing change counter: consumers snapshot
    /// <see cref="Revision"/> into their own revision stamp, then rebuild only
    /// when the global revision moves past it (lock-free read path).
    /// </summary>
    public static long Revision => Interlocked.Read(ref s_revision);

    /// <summary>
    /// Registers a style sheet from its <paramref name="css"/> source under the
    /// identifying name <paramref name="sourceName"/>. Identical
    /// <paramref name="sourceName"/>s are de-duplicated; the existing entry wins.
    /// No parsing happens here: the sheet is parsed lazily on first access.
    /// </summary>
    public static AppStyleSheet Register(string css, string sourceName)
    {
        if (css is null) throw new ArgumentNullException(nameof(css));
        if (sourceName is null) throw new ArgumentNullException(nameof(sourceName));

        // Lookup and append happen under one lock, so two concurrent registrations of one name
        // cannot both append.
        lock (s_gate)
        {
            // Ordinal match, so names differing only in case are separate sheets. The existing
            // entry is returned with its old text, even if css differs.
            foreach (var existing in s_sheets)
                if (string.Equals(existing.SourceName, sourceName, StringComparison.Ordinal))
                    return existing;
            var sheet = new AppStyleSheet(css, sourceName);
            var grown = new AppStyleSheet[s_sheets.Length + 1];
            Array.Copy(s_sheets, grown, s_sheets.Length);
            grown[^1] = sheet;
            // Published only after the copy is complete, so lock-free readers never see a partly
            // filled array.
            Volatile.Write(ref s_sheets, grown);
            // Bumped after publishing, so a consumer that sees the new revision also sees the
            // grown array.
            BumpRevision();
            return sheet;
        }
    }

    /// <summary>
    /// Registers a style sheet from its <paramref name="css"/> source under the
    /// identifying name <paramref name="sourceName"/>, or updates the matching
    /// registered sheet when one already exists.
    /// </summary>
    public static AppStyleSheet RegisterOrUpdate(string css, string sourceName)
    {
        if (css is null) throw new ArgumentNullException(nameof(css));
        if (sourceName is null) throw new ArgumentNullException(nameof(sourceName));

        lock (s_gate)
        {
            foreach (var existing in s_sheets)
            {
                if (string.Equals(existing.SourceName, sourceName, StringComparison.Ordinal))
                {
                    // Identical text skips Update, so version, revision and the cached parse stay
                    // untouched. Update bumps the revision itself.
                    if (!string.Equals(existing.Text, css, StringComparison.Ordinal))
                        existing.Update(css);
                    return existing;
                }
            }

            var sheet = new AppStyleSheet(css, sourceName);
            var grown = new AppStyleSheet[s_sheets.Length + 1];
            Array.Copy(s_sheets, grown, s_sheets.Length);
            grown[^1] = sheet;
            Volatile.Write(ref s_sheets, grown);
            BumpRevision();
            return sheet;
        }
    }

    internal static void BumpRevision() => Interlocked.Increment(ref s_revision);
}

/// <summary>
/// One registered sheet: source text plus a lazily parsed <see cref="StyleSheet"/>,
/// parsed under the identifying name it was registered under.
/// </summary>
public sealed class AppStyleSheet
{
    private string _text;
    private StyleSheet? _sheet;
    private StyleSheet? _previous;
    private int _version;
    private readonly object _gate = new();

    // Start offset of the edit that introduced _previous (-1 when unknown/none);
    // drives the incremental re-parse.
    private int _pendingFrom = -1;

    internal AppStyleSheet(string text, string sourceName)
    {
        _text = text;
        SourceName = sourceName;
    }

    /// <summary>The sheet's CSS source text.</summary>
    public string Text => Volatile.Read(ref _text);

    /// <summary>The identifying name the sheet was registered under (e.g. an imported file path).</summary>
    public string SourceName { get; }

    /// <summary>Replaces the sheet source and invalidates its parsed form.</summary>
    public void Update(string css)
    {
        if (css is null) throw new ArgumentNullException(nameof(css));
        lock (_gate)
        {
            Volatile.Write(ref _text, css);
            Volatile.Write(ref _sheet, null);
            // A full replacement has no edit offset, so the remembered parse cannot be reused.
            _previous = null;
            _pendingFrom = -1;
            Volatile.Write(ref _version, _version + 1);
        }
        // Bumped after the lock is released. The new text is already written, so a consumer that
        // sees the new revision finds it.
        AppStyleSheets.BumpRevision();
    }

    /// <summary>
    /// Like <see cref="Update(string)"/> for a localized edit starting at UTF-16 offset
    /// <paramref name="changedAt"/>: the old parse is remembered so the next
    /// <see cref="StyleSheet"/> read re-lexes only the changed region instead of the whole
    /// sheet. A further edit arriving before any read drops the remembered parse, so the
    /// next read parses the whole sheet.
    /// </summary>
    public void Update(string css, int changedAt)
    {
        if (css is null) throw new ArgumentNullException(nameof(css));
        // changedAt may equal css.Length for an edit at the very end.
        if (changedAt < 0 || changedAt > css.Length) throw new ArgumentOutOfRangeException(nameof(changedAt));
        lock (_gate)
        {
            // If an edit is already pending, _sheet is null and the remembered parse predates both
            // edits. One offset cannot describe both, so the next read parses the whole sheet. If
            // the sheet was never parsed, _previous stays null and no offset is kept.
            _previous = _pendingFrom >= 0 ? null : _sheet;
            _pendingFrom = _previous is null ? -1 : changedAt;
            Volatile.Write(ref _text, css);
            Volatile.Write(ref _sheet, null);
            Volatile.Write(ref _version, _version + 1);
        }
        AppStyleSheets.BumpRevision();
    }

    /// <summary>Bumped on each update of this sheet, for live re-style detection.</summary>
    public int Version => Volatile.Read(ref _version);

    /// <summary>The parsed form, parsed on first access (not at registration).
    /// Parsing failures surface where the sheet is first read.</summary>
    public StyleSheet StyleSheet
    {
        get
        {
            // Lock-free fast path once a parse is cached.
            var sheet = Volatile.Read(ref _sheet);
            if (sheet is not null) return sheet;
            lock (_gate)
            {
                // Checked again under the lock, because another thread may have finished parsing
                // while this one waited.
                sheet = _sheet;
                if (sheet is null)
                {
                    var previous = _previous;
                    sheet = previous is not null && _pendingFrom >= 0
                        ? StyleSheet.ParseIncremental(Volatile.Read(ref _text), SourceName, previous, _pendingFrom)
                        : StyleSheet.Parse(Volatile.Read(ref _text), SourceName);
                    // If parsing throws, execution never gets here. _previous and _pendingFrom are
                    // kept, and the next read retries the same parse.
                    _previous = null;
                    _pendingFrom = -1;
                    // Published last, so a lock-free reader sees either null or a complete parse.
                    Volatile.Write(ref _sheet, sheet);
                }
                return sheet;
            }
        }
    }

    /// <inheritdoc />
    public override string ToString() => SourceName;
}
