namespace JalleDor.UI;

/// <summary>
/// Byte-backed. default(BoxKind) is Container and default(FallbackKind) is None.
/// </summary>
internal enum BoxKind : byte { Container, Paragraph, AnonymousText, Inline, Replaced }
internal enum FallbackKind : byte { None, Broken, AltOnly }
