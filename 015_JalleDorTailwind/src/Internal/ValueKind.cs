/*
 * Byte-backed tags for parsed value nodes: words, functions and separators.
 */
namespace JalleDor.Tailwind.Internal;

internal enum ValueKind : byte {
    Word,
    Function,
    Separator,
}
