namespace JalleDor.UI;

/// <summary>
/// Byte-backed. default(BoxKind) is Container.
/// </summary>
internal enum BoxKind : byte { Container, Paragraph, AnonymousText, Inline, Replaced }
