/*
 * Collects the numeric error codes for protocol responses: the JSON-RPC reserved codes and
 * protocol-specific codes from -32001 to -32006.
 */
namespace JalleDor.Diagnostics.Protocol
{
    public static class DevToolsErrorCodes
    {
        // JSON-RPC の予約コード
        public const int ParseError = -32700;
        public const int InvalidRequest = -32600;
        public const int MethodNotFound = -32601;
        public const int InvalidParams = -32602;
        /// <summary>
        /// DevToolsClient substitutes this when a response's code is missing or out of int range.
        /// </summary>
        public const int InternalError = -32603;

        // 以下はこのプロトコルの規定コード
        public const int NodeNotFound = -32001;
        public const int TargetNotFound = -32002;
        public const int DomainNotEnabled = -32003;
        public const int NotSupported = -32004;
        public const int ValueParseError = -32005;
        public const int Unauthorized = -32006;
    }
}
