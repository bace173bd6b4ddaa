/*
 * Synchronous validator that produces an optional message string for a value.
 */
namespace JalleDor.Controls.Primitives;

public delegate string? FormValidator(object? value);
