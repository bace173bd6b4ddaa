using JalleDor.Svg;

namespace JalleDor.UI;

/// <summary>
/// A vector icon: draws one <see cref="SvgDocument"/>, which may be shared between many icons.
/// </summary>
public sealed class Icon : Component
{
    /// <summary>An empty icon; set <see cref="Document"/> for it to draw anything.</summary>
    public Icon()
    {
    }

    /// <summary>An icon drawing <paramref name="document"/>.</summary>
    public Icon(SvgDocument document)
    {
        Document = document;
    }

    /// <summary>
    /// The drawn document. Null draws nothing.
    /// </summary>
    public SvgDocument Document { get; set; }

    /// <summary>
    /// Optional CSS length sizing the icon box (both width and height), e.g. "24dp".
    /// </summary>
    public string Size { get; set; }

    /// <summary>
    /// An accessible name: with a label the icon is drawn as a named image (<see cref="Role.Image"/>,
    /// <c>aria-label</c>); without one it is presentation only (<c>aria-hidden="true"</c>).
    /// </summary>
    public string Label { get; set; }

    /// <summary>
    /// Optional class value composed onto the element next to the base <c>aw-icon</c> class.
    /// </summary>
    public ClassValue Class { get; set; }

    protected override Node Build()
    {
        var element = new Svg(Document);

        // The base class always comes first, with any extra class appended after a single space.
        element.Class = Class.IsEmpty ? (ClassValue)"aw-icon" : (ClassValue)("aw-icon " + Class.ToString());
        element.Role = Label == null ? Role.None : Role.Image;
        element.AriaLabel = Label;

        Svg box = element;

        var size = Size;

        // An empty or unsafe size is dropped silently, and no inline width or height is set.
        if (size is { Length: > 0 } && IsSafeLength(size))
        {
            box.Style = (StyleValue)("width:" + size + ";height:" + size);
        }

        if (Label == null)
        {
            // An unlabeled icon gets Role.None above and is also hidden from assistive technology
            // here.
            box.Attributes["aria-hidden"] = "true";
        }

        return box;
    }

    // The Size operand lands in an inline style declaration, so reject anything that
    // could end the declaration or start another one.
    private static bool IsSafeLength(string s)
        => s.IndexOfAny(UnsafeStyleChars) < 0;

    /// <summary>
    /// The ':' character is included so that a size cannot introduce another property name.
    /// </summary>
    private static readonly char[] UnsafeStyleChars = { ';', '{', '}', '\n', '\r', '!', ':' };

    protected override bool PropsEqual(Component other)
    {
        var o = other as Icon;

        // The 'as' cast makes a non-Icon compare unequal instead of throwing. AdoptProps uses a
        // hard cast instead.
        return o != null
            && ReferenceEquals(o.Document, Document)
            && string.Equals(o.Size, Size, System.StringComparison.Ordinal)
            && string.Equals(o.Label, Label, System.StringComparison.Ordinal)
            && o.Class == Class;
    }

    protected override void AdoptProps(Component other)
    {
        var o = (Icon)other;

        Document = o.Document;
        Size = o.Size;
        Label = o.Label;
        Class = o.Class;
    }
}
