// What the markup compiler's sources need from newer frameworks when built for netstandard2.0.
namespace System.Runtime.CompilerServices
{
    internal static class IsExternalInit
    {
    }
}
