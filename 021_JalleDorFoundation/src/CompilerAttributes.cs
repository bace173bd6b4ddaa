// The attributes and interface that the C# preview features (closed classes, union structs)
// need and that .NET 10's library does not yet declare.
namespace System.Runtime.CompilerServices;

/// <summary>Marks a struct or class as a union whose cases are its single-argument constructors.</summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, AllowMultiple = false, Inherited = false)]
public sealed class UnionAttribute : Attribute
{
}

/// <summary>A union's current case, boxed.</summary>
public interface IUnion
{
    object? Value { get; }
}

/// <summary>Emitted by the compiler on a <c>closed</c> class.</summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
public sealed class IsClosedTypeAttribute : Attribute
{
}
