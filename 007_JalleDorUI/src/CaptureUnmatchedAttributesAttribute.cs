using System;

namespace JalleDor.UI;

/// <summary>Marks a property that receives the attributes none of the component's other parameters absorb.</summary>
[AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
public sealed class CaptureUnmatchedAttributesAttribute : Attribute
{
}
