/*
 * Holds the outcome of one hot-patch compile: a success flag, assembly and symbol bytes,
 * stylesheet text and an error message.
 */
namespace JalleDor.LanguageServer.HotReload;

/// <summary>
/// Record equality compares the byte arrays by reference, not by content.
/// </summary>
public sealed record HotPatchCompileResult(
    bool Ok,
    string? TargetTypeName,
    string PatchId,
    byte[]? DllBytes,
    byte[]? PdbBytes,
    string? ScopedCss,
    string? GlobalCss,
    bool OverrideStyles,
    string? TailwindCss,
    string? TailwindKey,
    string? Error,
    string? GeneratedPatchSource = null);
