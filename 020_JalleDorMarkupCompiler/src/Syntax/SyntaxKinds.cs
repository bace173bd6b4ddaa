namespace JalleDor.Markup.Compiler.Syntax;

/// <summary>Which <c>@directive</c> a directive line is.</summary>
public enum DirectiveKind
{
    Using,
    Namespace,
    Inherits,
    Implements,
    TypeParam,
    Attribute,
    Unknown,
}

/// <summary>An element is an intrinsic (lower-case runtime element) or a component (a C# type).</summary>
public enum ElementKind
{
    Intrinsic,
    Component,
}

/// <summary>Which branch of an <c>@if</c> chain.</summary>
public enum IfBranchKind
{
    If,
    ElseIf,
    Else,
}

/// <summary>Which loop statement.</summary>
public enum LoopKind
{
    Foreach,
    For,
    While,
}
