/*
 * Base of every syntax node. Each node has a span and lists its direct children. On top of those,
 * the base class builds depth-first traversal, a kind name used by ToString, and a shared empty
 * child list for leaves.
 */
using System.Collections.Generic;

namespace JalleDor.Markup.Compiler.Syntax;

public abstract class SyntaxNode
{
    protected SyntaxNode(TextSpan span)
    {
        Span = span;
    }

    public TextSpan Span { get; }

    /// <summary>
    /// Walks the subtree in preorder without recursion. A stack holds one enumerator per open
    /// level; each node is yielded before its own children's enumerator is pushed, and an exhausted
    /// enumerator is popped. The node itself is not included, and the walk runs lazily as the
    /// result is enumerated.
    /// </summary>
    public IEnumerable<SyntaxNode> DescendantNodes()
    {
        Stack<IEnumerator<SyntaxNode>> stack = new Stack<IEnumerator<SyntaxNode>>();
        stack.Push(ChildNodes().GetEnumerator());
        while (stack.Count > 0)
        {
            IEnumerator<SyntaxNode> enumerator = stack.Peek();
            if (!enumerator.MoveNext())
            {
                stack.Pop();
                continue;
            }

            yield return enumerator.Current;
            stack.Push(enumerator.Current.ChildNodes().GetEnumerator());
        }
    }

    public abstract IEnumerable<SyntaxNode> ChildNodes();

    /// <summary>
    /// This switch expression has no default arm, so a node type not listed here throws at runtime;
    /// every new node type needs its own arm.
    /// </summary>
    internal string KindName => this switch
    {
        DocumentSyntax => "Document",
        DirectiveSyntax => "Directive",
        CodeBlockSyntax => "CodeBlock",
        StyleBlockSyntax => "StyleBlock",
        CommentSyntax => "Comment",
        TextSyntax => "Text",
        ExpressionSyntax => "Expression",
        ElementSyntax => "Element",
        FragmentSyntax => "Fragment",
        IncompleteElementSyntax => "IncompleteElement",
        AttributeSyntax => "Attribute",
        AttributeValueSyntax => "AttributeValue",
        AttributeLiteralSyntax => "AttributeLiteral",
        StatementBlockSyntax => "StatementBlock",
        CSharpCodeSyntax => "CSharpCode",
        CodeBodySyntax => "CodeBody",
        IfSyntax => "If",
        IfBranchSyntax => "IfBranch",
        LoopSyntax => "Loop",
        SwitchSyntax => "Switch",
        SwitchSectionSyntax => "SwitchSection",
        SwitchLabelSyntax => "SwitchLabel",
        LineTextSyntax => "LineText"
    };

    public override string ToString()
    {
        return KindName + " " + Span;
    }

    /// <summary>
    /// A shared empty array that leaf nodes return as their children.
    /// </summary>
    private protected static IEnumerable<SyntaxNode> None => System.Array.Empty<SyntaxNode>();
}
