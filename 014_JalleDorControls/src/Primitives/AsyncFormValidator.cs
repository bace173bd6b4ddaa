/*
 * Asynchronous, cancellable validator that produces an optional message string for a value.
 */
namespace JalleDor.Controls.Primitives;

public delegate System.Threading.Tasks.Task<string?> AsyncFormValidator(object? value, System.Threading.CancellationToken cancellationToken);
