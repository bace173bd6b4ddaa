/*
 * Declares synchronous and task-returning delegate shapes for protocol methods, both receiving a
 * call context.
 */
using System.Threading.Tasks;
using JalleDor.Diagnostics.Json;

namespace JalleDor.Diagnostics.Protocol
{
    /// <summary>メソッドの実体。</summary>
    public delegate JsonValue DevToolsMethodHandler(DevToolsCallContext context);

    public delegate Task<JsonValue> DevToolsAsyncMethodHandler(DevToolsCallContext context);
}
