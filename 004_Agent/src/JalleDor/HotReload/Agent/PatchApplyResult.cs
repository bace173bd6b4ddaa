/*
 * Outcome of one patch attempt: success, elapsed milliseconds, optional error.
 */
namespace JalleDor.HotReload.Agent;

public sealed record PatchApplyResult(bool Ok, long ElapsedMs, string? Error = null);
