namespace JalleDor.VisualStudio.Designer
{
    /// <summary>
    /// One editable prop of the previewed component as the worker reports it. Values travel as
    /// strings; TypeName is the CLR type's short name (e.g. "Boolean", "String").
    /// </summary>
    public sealed class JalleDorLivePropItem
    {
        public string Name { get; set; }
        public string TypeName { get; set; }
        public string CurrentValue { get; set; }
    }
}
