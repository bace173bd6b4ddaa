using JalleDor.UI;

namespace JalleDor.Controls.Primitives;

/// <summary>
/// Controlled/uncontrolled value collaboration for a component prop. A
/// controlled value always wins, the uncontrolled mode keeps a framework
/// <see cref="State{T}"/>, and a transition between the two modes is
/// noticed so the component can warn about it once instead of silently
/// swapping.
/// </summary>
public sealed class ControllableState<T> {
    private readonly IEqualityComparer<T> _comparer;
    private State<T>? _state;
    private bool _initialized;
    private bool _controlled;
    private T _controlledValue = default!;
    private Action<T>? _onChange;

    public ControllableState() : this(null) {
    }

    public ControllableState(IEqualityComparer<T>? comparer) {
        _comparer = comparer ?? EqualityComparer<T>.Default;
    }

    /// <summary>Whether the passed value decided the read on the last sync.</summary>
    public bool IsControlled => _controlled;

    /// <summary>
    /// Whether a sync observed a mode transition between controlled and
    /// uncontrolled, so the host can warn about it once.
    /// </summary>
    public bool ModeSwitched { get; private set; }

    /// <summary>
    /// Syncs the prop-side controlled value and the uncontrolled default from
    /// the latest render, returning the value the component should build from.
    /// </summary>
    public T Sync(bool isControlled, T value, T defaultValue, Action<T>? onChange) {
        _onChange = onChange;
        // The first sync fixes the starting mode and creates the state once. Later values of
        // defaultValue are never read again.
        if (!_initialized) {
            _initialized = true;
            _controlled = isControlled;
            // The state exists even when the first sync is controlled, so a later switch to
            // uncontrolled has something to seed.
            _state = new State<T>(isControlled ? value : defaultValue, _comparer);
        } else if (_controlled != isControlled) {
            // This flag is never cleared; once a transition is seen it stays true for the life of
            // the instance.
            ModeSwitched = true;
            if (!isControlled) {
                // Re-entering uncontrolled seeds the last controlled value.
                T last = _controlledValue;
                // This uses the value-returning form of Untrack, so the lambda returns a throwaway 0.
                Reactive.Untrack(() => {
                    _state!.Value = last;
                    return 0;
                });
            }

            _controlled = isControlled;
        }

        if (isControlled) {
            _controlledValue = value;
            return value;
        }

        return _state!.Value;
    }

    /// <summary>
    /// The resolved value, last synced controlled value when controlled and the
    /// uncontrolled state otherwise.
    /// </summary>
    public T Value => _controlled ? _controlledValue : _state is not null ? _state.Peek() : default!;

    /// <summary>
    /// Applies a changed value. Uncontrolled mode writes the state then calls
    /// the change callback. Controlled mode only calls the change callback and
    /// leaves the displayed value to the parent's next sync.
    /// </summary>
    public void Set(T next) {
        // Controlled mode never writes the state. The callback fires only when next differs from
        // the last synced value. Value keeps showing that synced value until the parent syncs
        // again.
        if (_controlled) {
            if (!_comparer.Equals(next, _controlledValue)) {
                _onChange?.Invoke(next);
            }

            return;
        }

        // Calling Set before any Sync creates the state in uncontrolled mode. A controlled Sync
        // afterwards then counts as a mode switch.
        if (_state is null) {
            _initialized = true;
            _state = new State<T>(next, _comparer);
            _onChange?.Invoke(next);
            return;
        }

        if (_comparer.Equals(_state.Peek(), next)) {
            return;
        }

        // The state is written before the callback, so a callback that reads Value sees the new
        // value.
        _state.Value = next;
        _onChange?.Invoke(next);
    }

    /// <summary>
    /// Applies an updater function to the current resolved value.
    /// </summary>
    public void Update(Func<T, T> updater) {
        ArgumentNullException.ThrowIfNull(updater);
        // In controlled mode the updater sees the last synced value, so two updates before the
        // next sync both start from it.
        Set(updater(Value));
    }

    public override string ToString() =>
        (_controlled ? "controlled: " : "uncontrolled: ") + Value;
}

/// <summary>
/// Nullable-dispatching sync for the common prop shape: a prop with a
/// nullable controlled value and a non-null default. A null prop value means
/// uncontrolled.
/// </summary>
public static class ControllableStateExtensions {
    /// <summary>
    /// Syncs a controllable state whose controlled value is a nullable struct
    /// prop. The null state is the uncontrolled mode.
    /// </summary>
    public static T Sync<T>(this ControllableState<T> state, T? value, T defaultValue, Action<T>? onChange)
        where T : struct =>
        (state ?? throw new ArgumentNullException(nameof(state))).Sync(value.HasValue, value.GetValueOrDefault(), defaultValue, onChange);

    /// <summary>
    /// Syncs a controllable state whose controlled value is a nullable class
    /// prop. The null reference state is the uncontrolled mode.
    /// </summary>
    public static T Sync<T>(this ControllableState<T> state, T? value, T defaultValue, Action<T>? onChange)
        where T : class =>
        (state ?? throw new ArgumentNullException(nameof(state))).Sync(value is not null, value!, defaultValue, onChange);
}
