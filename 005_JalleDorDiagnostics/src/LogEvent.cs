/*
 * Immutable record of one log entry: level, message, and an optional exception and source location
 * that default to null and zero.
 */
using System;

namespace JalleDor.Diagnostics;

public readonly struct LogEvent
{
    public LogEvent(LogLevel level, string message, Exception exception = null,
        string sourceFile = null, int sourceLine = 0)
    {
        Level = level;
        Message = message;
        Exception = exception;
        SourceFile = sourceFile;
        SourceLine = sourceLine;
    }

    public LogLevel Level { get; }
    public string Message { get; }
    public Exception Exception { get; }
    public string SourceFile { get; }
    public int SourceLine { get; }
}
