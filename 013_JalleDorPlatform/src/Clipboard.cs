using System;
using System.Collections.Generic;
using System.Text;

using JalleDor.Graphics;

namespace JalleDor.Platform;

/// <summary>Asynchronous access to the native clipboard. Operations report unavailable clipboards or unavailable requested formats
/// as null or false.</summary>
public abstract class Clipboard
{
    /// <summary>Largest text value accepted from and written to the clipboard; larger values are truncated, never split, at a scalar
    /// boundary.</summary>
    public const int MaxTextLength = 16 * 1024 * 1024;

    public abstract System.Threading.Tasks.Task<string?> GetTextAsync();

    /// <summary>Replace clipboard text.</summary>
    public abstract System.Threading.Tasks.Task<bool> SetTextAsync(string text);

    public virtual System.Threading.Tasks.Task<string?> GetHtmlAsync() => System.Threading.Tasks.Task.FromResult<string?>(null);
    public virtual System.Threading.Tasks.Task<bool> SetHtmlAsync(string html) => System.Threading.Tasks.Task.FromResult(false);
    public virtual System.Threading.Tasks.Task<Bitmap?> GetImageAsync() => System.Threading.Tasks.Task.FromResult<Bitmap?>(null);

    /// <summary>Offer a bitmap to the clipboard.</summary>
    public virtual System.Threading.Tasks.Task<bool> SetImageAsync(Bitmap image) => System.Threading.Tasks.Task.FromResult(false);
    public virtual System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<StorageFile>> GetFilesAsync() =>
        System.Threading.Tasks.Task.FromResult<System.Collections.Generic.IReadOnlyList<StorageFile>>(System.Array.Empty<StorageFile>());

    /// <summary>Offer files to the native clipboard.</summary>
    public virtual System.Threading.Tasks.Task<bool> SetFilesAsync(System.Collections.Generic.IReadOnlyList<StorageFile> files) =>
        System.Threading.Tasks.Task.FromResult(false);

    /// <summary>
    /// By default, clears by writing empty text through SetTextAsync and returns that call's
    /// result.
    /// </summary>
    public virtual System.Threading.Tasks.Task<bool> ClearAsync() => SetTextAsync(string.Empty);

    /// <summary>Return the shared truncated form used for native clipboard text.</summary>
    public static string LimitLength(string text, int max = MaxTextLength)
    {
        if (text == null)
            throw new ArgumentNullException(nameof(text));
        // Returns the same instance when the text already fits.
        if (text.Length <= max)
            return text;

        // A negative max clamps to 0 and yields an empty string.
        var cut = Math.Max(0, max);
        // Backs off one unit rather than split a surrogate pair, so the result may be max - 1
        // long: "abc" plus a surrogate pair (5 units) with max 4 gives "abc".
        if (cut > 0 && char.IsHighSurrogate(text[cut - 1]))
            cut--;
        return text[..cut];
    }

    /// <summary>Normalize CR and CRLF line endings to LF.</summary>
    public static string NormalizeNewlines(string text)
    {
        if (text == null)
            throw new ArgumentNullException(nameof(text));
        // With no CR, returns the input instance without allocating.
        if (text.IndexOf('\r') < 0)
            return text;

        var builder = new StringBuilder(text.Length);
        for (var i = 0; i < text.Length; i++)
        {
            var ch = text[i];
            // CRLF becomes one LF and a lone CR becomes LF, so "a\r\r\nb" gives "a\n\nb"; an
            // existing LF is copied unchanged.
            if (ch == '\r')
            {
                builder.Append('\n');
                if (i + 1 < text.Length && text[i + 1] == '\n')
                    i++;
                continue;
            }
            builder.Append(ch);
        }
        return builder.ToString();
    }
}

/// <summary>Structured clipboard or drag payload.</summary>
public sealed class DataTransfer
{
    public string? Text { get; set; }
    public string? Html { get; set; }
    public IReadOnlyList<Uri> Uris { get; set; } = Array.Empty<Uri>();
    public IReadOnlyList<StorageFile> Files { get; set; } = Array.Empty<StorageFile>();

    /// <summary>Application-defined format identifiers mapped to opaque byte payloads.</summary>
    public IDictionary<string, byte[]> Custom { get; } = new Dictionary<string, byte[]>(StringComparer.Ordinal);
    /// <summary>
    /// Only null counts as absent for Text and Html; an empty string makes the payload non-empty.
    /// Custom keys compare ordinally, so case matters.
    /// </summary>
    public bool IsEmpty => Text == null && Html == null && Uris.Count == 0 && Files.Count == 0 && Custom.Count == 0;
}

/// <summary>Transfer data and window-coordinate position from an external drag source.</summary>
public sealed class RawDragEvent
{
    public RawDragEvent(DataTransfer data, Point position, DragDropEffects allowedEffects, KeyModifiers modifiers)
    {
        // Only data is null-checked; position, effects and modifiers are stored as given.
        Data = data ?? throw new ArgumentNullException(nameof(data));
        Position = position;
        AllowedEffects = allowedEffects;
        Modifiers = modifiers;
    }

    public DataTransfer Data { get; }

    /// <summary>Client-area position in device-independent JalleDor coordinates.</summary>
    public Point Position { get; }
    public DragDropEffects AllowedEffects { get; }
    public KeyModifiers Modifiers { get; }
}

/// <summary>Platform adapter that starts operating-system drag operations.</summary>
public abstract class DragSource
{
    /// <summary>Start an external drag operation initiated by the application.</summary>
    public abstract System.Threading.Tasks.Task<DragDropEffects> StartDragAsync(DataTransfer data, DragDropEffects allowedEffects);
}
