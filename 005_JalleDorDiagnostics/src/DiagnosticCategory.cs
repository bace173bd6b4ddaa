/*
 * Declares the diagnostic categories, the log levels and a handler delegate that takes its event
 * struct by readonly reference.
 */
namespace JalleDor.Diagnostics
{
    public enum DiagnosticCategory
    {
        Tree = 0,
        Css = 1,
        Components = 2,
        Layout = 3,
        Paint = 4,
        Compositor = 5,
        Frame = 6,
        Input = 7,
        Backend = 8,
        Text = 9,
        State = 10,
        Accessibility = 11,
        Resources = 12,
        Log = 13,
        /// <summary>
        /// Custom is 32, leaving the values between Log and Custom unused.
        /// </summary>
        Custom = 32,
    }

    public delegate void DiagnosticHandler<TEvent>(in TEvent e) where TEvent : struct;

    public enum LogLevel
    {
        Debug,
        Info,
        Warning,
        Error,
    }
}
