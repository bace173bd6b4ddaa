/*
 * Holds one fiber's payload in an object-typed Value, set only through five constructors, one for
 * each node kind: element, text, fragment, portal or component.
 */
namespace JalleDor.UI;

/// Fiber 负载：元素、文本、片段、传送门或组件之一
[System.Runtime.CompilerServices.Union]
internal struct FiberPayload : System.Runtime.CompilerServices.IUnion
{
    public object Value { get; }
    public FiberPayload(ElementNode value) => Value = value;
    public FiberPayload(TextNode value) => Value = value;
    public FiberPayload(Fragment value) => Value = value;
    public FiberPayload(Portal value) => Value = value;
    public FiberPayload(Component value) => Value = value;
}
