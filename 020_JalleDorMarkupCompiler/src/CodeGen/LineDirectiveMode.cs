namespace JalleDor.Markup.Compiler.CodeGen;

/// <summary>Which <c>#line</c> directives the emitter writes back to the .jalledor source.</summary>
public enum LineDirectiveMode
{
    Off,
    None,
    Classic,
    Hidden,
    Generated,
    Enhanced,
    JalledorMap,
}
