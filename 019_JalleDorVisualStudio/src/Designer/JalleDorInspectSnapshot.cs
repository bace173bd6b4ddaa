namespace JalleDor.VisualStudio.Designer
{
    /// <summary>
    /// One inspect or highlight result from the preview worker: the element under a point, its
    /// box in CSS px inside the artboard, and its computed margin and padding.
    /// </summary>
    public sealed class JalleDorInspectSnapshot
    {
        public bool Found { get; set; }
        public string Tag { get; set; }
        public string Id { get; set; }
        public string Classes { get; set; }
        public string ComponentName { get; set; }
        public string SourcePath { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public string Display { get; set; }
        public string Background { get; set; }
        public double MarginTop { get; set; }
        public double MarginRight { get; set; }
        public double MarginBottom { get; set; }
        public double MarginLeft { get; set; }
        public double PaddingTop { get; set; }
        public double PaddingRight { get; set; }
        public double PaddingBottom { get; set; }
        public double PaddingLeft { get; set; }
        public string TextPreview { get; set; }
    }
}
