/*
 * Holds a non-negative major.minor protocol version, parses it from strict "digits.digits" text
 * and formats it back with the invariant culture. Equality and ordering compare Major first and
 * Minor second, both as integers, and TryNegotiate reduces two versions to the one both sides can
 * use.
 */
using System.Globalization;

namespace JalleDor.Diagnostics.Protocol;

/// <summary>The DevTools protocol's own <c>major.minor</c> version, negotiated by <c>Browser.getVersion</c>.</summary>
public readonly struct ProtocolVersion : IEquatable<ProtocolVersion>, IComparable<ProtocolVersion>
{
    public ProtocolVersion(int major, int minor)
    {
        // Negative parts are rejected here; default(ProtocolVersion) skips the constructor but is
        // 0.0, which still meets this rule.
        if (major < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(major));
        }
        if (minor < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(minor));
        }
        Major = major;
        Minor = minor;
    }

    public int Major { get; }

    public int Minor { get; }

    /// <summary>
    /// The same major negotiates, and the lower minor of the two is used.
    /// A different major is not compatible and negotiates nothing.
    /// </summary>
    /// <returns>Whether the versions are compatible.</returns>
    public bool TryNegotiate(ProtocolVersion peer, out ProtocolVersion negotiated)
    {
        if (peer.Major != Major)
        {
            negotiated = default;
            return false;
        }
        // Example: 1.4 against 1.2 gives 1.2; 2.0 against 1.9 returns false with negotiated set to
        // 0.0.
        negotiated = new ProtocolVersion(Major, Math.Min(Minor, peer.Minor));
        return true;
    }

    public static bool TryParse(string? text, out ProtocolVersion version)
    {
        version = default;
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }
        var dot = text.IndexOf('.');
        // Rejects text with no dot ("1"), a leading dot (".5"), a trailing dot ("1.") or a second
        // dot ("1.2.3"); past this check both sides of the dot are non-empty.
        if (dot <= 0 || dot == text.Length - 1 || text.IndexOf('.', dot + 1) is >= 0)
        {
            return false;
        }
        // Plain digits only; no sign, no whitespace, no culture-dependent grouping.
        if (!TryParsePart(text.Substring(0, dot), out var major)
            || !TryParsePart(text.Substring(dot + 1), out var minor))
        {
            return false;
        }
        version = new ProtocolVersion(major, minor);
        return true;
    }

    private static bool TryParsePart(string s, out int value)
    {
        value = 0;
        foreach (var c in s)
        {
            // The character loop rejects "+1", " 1" and any non-ASCII digit before int.TryParse
            // sees the text.
            if (c is < '0' or > '9')
            {
                return false;
            }
        }
        // Digits that overflow int, such as "1.99999999999", still fail here; leading zeros pass,
        // so "01.002" parses as 1.2.
        return int.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out value);
    }

    public static ProtocolVersion Parse(string text) =>
        TryParse(text, out var version) ? version : throw new FormatException($"Invalid protocol version '{text}'.");

    /// <summary>
    /// Output such as "1.2" parses back to the same value with TryParse.
    /// </summary>
    public override string ToString() => Major.ToString(CultureInfo.InvariantCulture) + "." +
                                         Minor.ToString(CultureInfo.InvariantCulture);

    public bool Equals(ProtocolVersion other) => Major == other.Major && Minor == other.Minor;

    public override bool Equals(object? obj) => obj is ProtocolVersion version && Equals(version);

    public override int GetHashCode() => HashCodeCompat.Combine(Major, Minor);

    public int CompareTo(ProtocolVersion other)
    {
        // Parts are compared as integers, so 1.10 sorts after 1.9.
        var major = Major.CompareTo(other.Major);
        return major != 0 ? major : Minor.CompareTo(other.Minor);
    }

    public static bool operator ==(ProtocolVersion a, ProtocolVersion b) => a.Equals(b);

    public static bool operator !=(ProtocolVersion a, ProtocolVersion b) => !a.Equals(b);
}
