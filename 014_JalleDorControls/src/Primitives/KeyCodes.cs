namespace JalleDor.Controls.Primitives;

/// <summary>
/// Logical key values (KeyEvent.Key) the slider behaviour switches on; Platform's KeyValues holds
/// only Enter, Tab, Space and the editing keys.
/// </summary>
internal static class KeyCodes
{
    public const string Enter = "Enter";
    public const string Space = " ";
    public const string Home = "Home";
    public const string End = "End";
    public const string ArrowLeft = "ArrowLeft";
    public const string ArrowRight = "ArrowRight";
    public const string ArrowUp = "ArrowUp";
    public const string ArrowDown = "ArrowDown";
    public const string PageUp = "PageUp";
    public const string PageDown = "PageDown";
}
