using System.Collections.Generic;
using JalleDor.Markup.Compiler.Analysis;

namespace JalleDor.Markup.Compiler.CodeGen;

/// <summary>
/// Options that control the C# emitted for one component.
/// </summary>
public sealed class CSharpEmitOptions
{
    /// <summary>Optional target namespace; defaults to <c>"JalleDor.Generated"</c>.</summary>
    public string Namespace { get; set; } = "JalleDor.Generated";

    public string? ClassName { get; set; }

    /// <summary>
    /// One backing field serves both LineDirectiveMode and EmitLineDirectives, so the last
    /// assignment through either one wins.
    /// </summary>
    private LineDirectiveMode _lineDirectiveMode = LineDirectiveMode.Classic;

    /// <summary>#line directive emission mode. Default <see cref="LineDirectiveMode.Classic"/>.</summary>
    public LineDirectiveMode LineDirectiveMode
    {
        get => _lineDirectiveMode;
        set => _lineDirectiveMode = value;
    }

    /// <summary>
    /// Back-compat wrapper: <c>true</c> ⇒ <see cref="LineDirectiveMode.Classic"/>;
    /// <c>false</c> ⇒ <see cref="LineDirectiveMode.Off"/>. The most-recently-assigned
    /// value wins when both setters are used.
    /// </summary>
    public bool EmitLineDirectives
    {
        // Any mode other than Off reads as true.
        get => _lineDirectiveMode != LineDirectiveMode.Off;
        // Assigning true always selects Classic, replacing any other non-Off mode chosen earlier.
        set => _lineDirectiveMode = value ? LineDirectiveMode.Classic : LineDirectiveMode.Off;
    }

    /// <summary>
    /// Path the <c>#line</c> directives name the source file as.
    /// </summary>
    public string? LineDirectivePath { get; set; }

    /// <summary>
    /// Whether source mappings are emitted.
    /// </summary>
    public bool EmitSourceMappings { get; set; } = true;

    /// <summary>The path of the component's source file.</summary>
    public string? ComponentSourcePath { get; set; }

    /// <summary>The compiler's catalog of known components, for user-component resolution.</summary>
    public ComponentCatalog? Catalog { get; set; }

    /// <summary>Class-body facts from the component's inlined script — prop declarations and the props glue state.</summary>
    public ComponentClassInfo? ClassInfo { get; set; }

    /// <summary>Extra namespaces imported by the generated file.</summary>
    public IReadOnlyList<string>? Imports { get; set; }

    /// <summary>Minify CSS text at build time.</summary>
    public bool MinifyCss { get; set; }

    /// <summary>
    /// The project's global stylesheet; null ⇒ none.
    /// </summary>
    public string? GlobalStyleSheet { get; set; }

    /// <summary>
    /// The component's scoped stylesheet; null ⇒ none.
    /// </summary>
    public string? ScopedStyleSheet { get; set; }

    /// <summary>
    /// Emit directly-addressable bindings.
    /// </summary>
    public bool DirectBindings { get; set; }

    /// <summary>
    /// Emit the hooks used by hot reload.
    /// </summary>
    public bool EmitHotReloadHooks { get; set; }

    /// <summary>Whether the props glue is emitted.</summary>
    public bool EmitPropsGlue { get; set; } = true;

    /// <summary>Whether a <c>#nullable restore</c> directive is emitted.</summary>
    public bool EmitNullableRestore { get; set; } = true;
}
