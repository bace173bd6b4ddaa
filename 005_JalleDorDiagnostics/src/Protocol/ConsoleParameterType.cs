/*
 * Enumerates the value types a console parameter may declare.
 */
namespace JalleDor.Diagnostics.Protocol
{
    public enum ConsoleParameterType
    {
        String,
        Integer,
        Number,
        Boolean,
        /// <summary>任意の JSON 値。</summary>
        Json,
    }
}
