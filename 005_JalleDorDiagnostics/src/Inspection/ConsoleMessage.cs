/*
 * Declares the inspection modes and the two kinds of inspectable node, element and text.
 */
namespace JalleDor.Diagnostics.Inspection
{
    public enum InspectMode
    {
        None,
        Pick,
        Measure,
    }

    public enum InspectableNodeKind
    {
        Element,
        Text,
    }
}
