namespace JalleDor.VisualStudio.Options
{
    /// <summary>
    /// Initial layout of a .jalledor editor. SplitPreview is the default (first) value, so a
    /// fresh options page opens files side by side with the live preview.
    /// </summary>
    public enum DefaultDesignerLayout
    {
        SplitPreview,
        CodeOnly,
    }
}
