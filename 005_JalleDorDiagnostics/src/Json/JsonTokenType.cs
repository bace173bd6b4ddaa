/*
 * Enumerates JSON token kinds in a single byte; None is the zero default.
 */
namespace JalleDor.Diagnostics.Json
{
    public enum JsonTokenType : byte
    {
        None,
        StartObject,
        EndObject,
        StartArray,
        EndArray,
        PropertyName,
        String,
        Number,
        True,
        False,
        Null,
    }
}
