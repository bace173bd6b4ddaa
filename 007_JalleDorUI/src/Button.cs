using System;

namespace JalleDor.UI;

/// <summary>A normal HTML button element.</summary>
public sealed class Button : ElementNode
{
    /// <summary>Creates a normal button.</summary>
    public Button()
    {
    }

    /// <summary>Creates a text-only button. The retained tree owns the label text node.</summary>
    public Button(string? label)
    {
        if (label is not null)
        {
            Children.Add(label);
        }
    }

    /// <summary>Indicates whether the button is disabled.</summary>
    public bool Disabled { get; set; }

    /// <summary>Merges disabled and unhandled common attributes.</summary>
    protected override bool MergeAttribute(string name, object? value)
    {
        // The attribute name matches without regard to case. Returning true marks it consumed, so
        // the base merge never sees it.
        if (string.Equals(name, "disabled", StringComparison.OrdinalIgnoreCase))
        {
            // The attribute can only raise the flag. A Disabled already set to true through the
            // property is kept.
            if (!Disabled)
            {
                Disabled = AttributeFlag(value);
            }

            return true;
        }

        return base.MergeAttribute(name, value);
    }

    /// <summary>Creates the native button element.</summary>
    protected internal override Element CreateElement()
    {
        return new ButtonElement();
    }

    /// <summary>Updates only disabled-state.</summary>
    protected internal override void Diff(ElementNode? oldNode, Element element)
    {
        base.Diff(oldNode, element);
        Button? old = (Button?)oldNode;
        // The first render always pushes the state, so the native element never keeps its own
        // default.
        if (old is null || old.Disabled != Disabled)
        {
            ((ButtonElement)element).SetDisabled(Disabled);
        }
    }
}
