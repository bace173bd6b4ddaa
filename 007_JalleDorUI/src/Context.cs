using System;

namespace JalleDor.UI;

/// <summary>Static access to provided context.</summary>
public static class Context
{
    /// <summary>
    /// Provides the value of type <typeparamref name="T"/> to the subtree rooted at <paramref name="child"/>.
    /// The value is held in a <see cref="State{T}"/>, so changing it is observed reactively.
    /// </summary>
    public static Node Provide<T>(T value, Node child)
    {
        // The child is passed through to the provider, which renders it unchanged as its build
        // output.
        return new ContextProvider<T>(value, child);
    }
}

/// <summary>The node <see cref="Context.Provide{T}"/> builds: a reactive cell holding the provided value, rendering the child subtree.</summary>
internal sealed class ContextProvider<T> : Component
{
    public ContextProvider(T value, Node child)
    {
        _value = value;
        _child = child ?? throw new ArgumentNullException(nameof(child));
        // The cell is created once. Later values arrive through AdoptProps, so readers of Read
        // keep the same cell across rebuilds.
        _cell = new State<T>(value);
    }

    private readonly State<T> _cell;
    private T _value;
    private Node _child;

    internal T Read() => _cell.Value;

    protected override Node Build() => _child;

    protected override bool PropsEqual(Component other)
    {
        var o = (ContextProvider<T>)other;
        // The value is compared by default equality, but the child only by reference. An equal but
        // newly built child node therefore counts as changed.
        return System.Collections.Generic.EqualityComparer<T>.Default.Equals(_value, o._value)
            && ReferenceEquals(_child, o._child);
    }

    protected override void AdoptProps(Component other)
    {
        var o = (ContextProvider<T>)other;
        _value = o._value;
        _child = o._child;
        // Pushing the value into the existing cell is what subtree readers observe; the cell's
        // identity never changes.
        _cell.Value = _value;
    }
}
