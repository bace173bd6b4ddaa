using System;

namespace JalleDor.Text
{
    /// <summary>
    /// The exception that is thrown when a font cannot be loaded because its data is malformed or
    /// unsupported.
    /// </summary>
    public sealed class InvalidFontException : Exception
    {
        public InvalidFontException(string message) : base(message) { }
        /// <summary>
        /// Keeps the underlying failure as the inner exception, so the cause is not lost.
        /// </summary>
        public InvalidFontException(string message, Exception inner) : base(message, inner) { }
    }
}
