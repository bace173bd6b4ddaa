namespace JalleDor.UI;

/// <summary>
/// Byte-backed. default(BoxKind) is Container and default(FallbackKind) is None.
/// </summary>
internal enum BoxKind : byte { Container, Paragraph, AnonymousText, Inline, Replaced }
#if DUPLICATE_DECLARATION // Left out: FallbackKind (AltText) is built from ImageFallback.cs.
internal enum FallbackKind : byte { None, Broken, AltOnly }
#endif
