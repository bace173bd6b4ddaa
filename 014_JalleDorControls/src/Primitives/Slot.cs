using System;

namespace JalleDor.Controls.Primitives;

/// <summary>base for components that a <see cref="Slot"/> can merge slot props into.
/// implementing <see cref="MergeSlotProps"/> lets the component return its own merged
/// output in place of being wrapped by the slot.</summary>
public abstract class SlottableComponent : JalleDor.UI.Component
{
    /// <summary>folds <paramref name="slotProps"/> into this component's output and returns
    /// the result. called by <see cref="Slot.Merge(JalleDor.UI.ElementNode, JalleDor.UI.Node)"/> when
    /// this component is the slot's child.</summary>
    public abstract JalleDor.UI.Node MergeSlotProps(JalleDor.UI.ElementNode slotProps);

    /// <summary>
    /// Any two slottable components compare equal, and AdoptProps copies nothing, so fields carried
    /// by a subclass are neither compared nor adopted here.
    /// </summary>
    protected override bool PropsEqual(JalleDor.UI.Component other)
    {
        return other is SlottableComponent;
    }

    protected override void AdoptProps(JalleDor.UI.Component other)
    {
    }
}

/// <summary>slot outlet component. renders its single child (unwrapped through single-child
/// fragments) as is when there are no <see cref="Props"/>; otherwise merges
/// <see cref="Props"/> into that child: into a known element, into a
/// <see cref="SlottableComponent"/> via its own merge, or by wrapping the child.</summary>
public sealed class Slot : JalleDor.UI.Component
{
    /// <summary>
    /// This caps the walk through nested single-child fragments, so a fragment chain that leads
    /// back to itself cannot loop forever. At the cap, the fragment reached is used as is.
    /// </summary>
    private const int MaxSlotUnwrap = 64;

    public JalleDor.UI.ElementNode Props { get; set; } = null!;

    public JalleDor.UI.NodeList Children { get; set; } = null!;

    protected override JalleDor.UI.Node Build()
    {
        var child = SingleChild(Children);
        // With no props the child renders unchanged, and no child becomes an empty fragment, so
        // Build never returns null.
        if (Props is null)
        {
            return child ?? new JalleDor.UI.Fragment();
        }

        return Merge(Props, child);
    }

    /// <summary>the first node of <paramref name="children"/>, unwrapped through fragments
    /// that hold exactly one child (up to a fixed depth). null for no children.</summary>
    public static JalleDor.UI.Node? SingleChild(JalleDor.UI.NodeList children)
    {
        if (children is null || children.Count == 0)
        {
            return null;
        }

        JalleDor.UI.Node current = children[0];
        int depth = 0;
        while (current is JalleDor.UI.Fragment fragment && fragment.Children.Count == 1)
        {
            // depth is tested before it is incremented, so at most 64 fragments are unwrapped.
            if (depth++ >= MaxSlotUnwrap) break;
            current = fragment.Children[0];
        }

        return current;
    }

    /// <summary>unwraps <paramref name="child"/> through single-child fragments, then merges
    /// <paramref name="slotProps"/> into it: a known element is cloned and
    /// <paramref name="slotProps"/> folded on top of the clone; a <see cref="SlottableComponent"/>
    /// merges via its own <see cref="SlottableComponent.MergeSlotProps"/>; anything else is
    /// wrapped in a copy of <paramref name="slotProps"/> (a div when its type is unknown).
    /// a null child yields an empty fragment.</summary>
    public static JalleDor.UI.Node Merge(JalleDor.UI.ElementNode slotProps, JalleDor.UI.Node child)
    {
        if (slotProps is null)
        {
            throw new System.ArgumentNullException(nameof(slotProps));
        }

        int depth = 0;
        // The child is unwrapped again because callers can pass one that did not go through
        // SingleChild.
        while (child is JalleDor.UI.Fragment fragment && fragment.Children.Count == 1)
        {
            if (depth++ >= MaxSlotUnwrap) break;
            child = fragment.Children[0];
        }

        switch (child)
        {
            case null:
                return new JalleDor.UI.Fragment();
            case JalleDor.UI.ElementNode element:
                // Element types that CloneKnown does not list fall through to the wrapping path
                // below.
                JalleDor.UI.ElementNode? clone = CloneKnown(element);
                if (clone is not null)
                {
                    // The child's own values are copied first so that MergeInto, which only fills
                    // gaps for most fields, lets the child win over the slot.
                    CopyCommon(element, clone);
                    MergeInto(slotProps, clone);
                    return clone;
                }

                break;
            case SlottableComponent slottable:
                return slottable.MergeSlotProps(slotProps);
        }

        // CopyCommon also copies the slot's own children, so the child list has to be replaced
        // after it, not before.
        var wrapper = CloneKnown(slotProps) ?? new JalleDor.UI.Div();
        CopyCommon(slotProps, wrapper);
        wrapper.Children = new JalleDor.UI.NodeList { child };
        return wrapper;
    }

    private static JalleDor.UI.ElementNode? CloneKnown(JalleDor.UI.ElementNode n) => n switch
    {
        JalleDor.UI.Div => new JalleDor.UI.Div(),
        JalleDor.UI.Span => new JalleDor.UI.Span(),
        JalleDor.UI.Text t => new JalleDor.UI.Text { Content = t.Content },
        JalleDor.UI.Button b => new JalleDor.UI.Button { Disabled = b.Disabled },
        JalleDor.UI.Input i => new JalleDor.UI.Input
        {
            Value = i.Value,
            Placeholder = i.Placeholder,
            InputType = i.InputType,
            Disabled = i.Disabled,
            ReadOnly = i.ReadOnly,
            OnInput = i.OnInput,
            OnChange = i.OnChange,
            OnSubmit = i.OnSubmit,
        },
        JalleDor.UI.Image img => new JalleDor.UI.Image
        {
            Source = img.Source,
            Alt = img.Alt,
            Width = img.Width,
            Height = img.Height,
        },
        _ => null,
    };

    private static void CopyCommon(JalleDor.UI.ElementNode from, JalleDor.UI.ElementNode to)
    {
        to.Key = from.Key;
        to.Id = from.Id;
        to.Class = from.Class;
        to.Style = from.Style;
        to.Children = from.Children;
        to.Ref = from.Ref;
        to.Role = from.Role;
        to.AriaLabel = from.AriaLabel;
        to.TabIndex = from.TabIndex;
        to.__Scope = from.__Scope;
        to.ScrollController = from.ScrollController;
        foreach (var attr in from.Attributes)
        {
            to.Attributes[attr.Key] = attr.Value;
        }

        foreach (var slot in EventSlots.All)
        {
            slot.Copy(from, to);
        }
    }

    private static void MergeInto(JalleDor.UI.ElementNode slot, JalleDor.UI.ElementNode target)
    {
        if (!slot.Class.IsEmpty)
        {
            // Slot classes come first: slot "btn" on child "primary" gives "btn primary".
            target.Class = target.Class.IsEmpty ? slot.Class : new JalleDor.UI.ClassValue(slot.Class.Text + " " + target.Class.Text);
        }

        if (!slot.Style.IsEmpty)
        {
            // Trailing semicolons are trimmed so the join never yields ";;": slot "color: red;" on
            // child "margin: 0" gives "color: red; margin: 0". The child's declarations come later
            // and so take precedence on the same property.
            string slotStyle = slot.Style.Text.Trim().TrimEnd(';');
            target.Style = target.Style.IsEmpty ? new JalleDor.UI.StyleValue(slotStyle) : new JalleDor.UI.StyleValue(slotStyle + "; " + target.Style.Text);
        }

        // Scalar props keep the child's value and take the slot's only when the child's is unset;
        // Role.None counts as unset.
        target.Key ??= slot.Key;
        target.Id ??= slot.Id;
        target.Ref ??= slot.Ref;
        if (target.Role == JalleDor.UI.Role.None)
        {
            target.Role = slot.Role;
        }

        target.AriaLabel ??= slot.AriaLabel;
        target.TabIndex ??= slot.TabIndex;
        target.__Scope ??= slot.__Scope;
        target.ScrollController ??= slot.ScrollController;

        foreach (var attr in slot.Attributes)
        {
            // Attributes follow the same rule: the child's value wins for a shared key.
            if (!target.Attributes.Contains(attr.Key))
            {
                target.Attributes[attr.Key] = attr.Value;
            }
        }

        foreach (var evt in EventSlots.All)
        {
            evt.MergeSlot(slot, target);
        }

        switch (target)
        {
            case JalleDor.UI.Button button when slot is JalleDor.UI.Button slotButton:
                // Disabled and read-only are or-ed, so either side can turn them on but neither
                // can turn them off.
                button.Disabled |= slotButton.Disabled;
                break;
            case JalleDor.UI.Input input when slot is JalleDor.UI.Input slotInput:
                input.Disabled |= slotInput.Disabled;
                input.ReadOnly |= slotInput.ReadOnly;
                // Input handlers are chained, not composed: the child's handler runs, then the
                // slot's, with no check for a prevented default.
                input.OnInput = EventComposition.Chain(input.OnInput, slotInput.OnInput);
                input.OnChange = EventComposition.Chain(input.OnChange, slotInput.OnChange);
                input.OnSubmit = EventComposition.Chain(input.OnSubmit, slotInput.OnSubmit);
                break;
        }
    }

    protected override bool PropsEqual(JalleDor.UI.Component other)
    {
        return other is Slot o
            && System.Collections.Generic.EqualityComparer<JalleDor.UI.ElementNode?>.Default.Equals(Props, o.Props)
            && System.Collections.Generic.EqualityComparer<JalleDor.UI.NodeList>.Default.Equals(Children, o.Children);
    }

    protected override void AdoptProps(JalleDor.UI.Component other)
    {
        // The cast throws unless other is a Slot.
        var o = (Slot)other;
        Props = o.Props;
        Children = o.Children;
    }
}

/// <summary>event handler fold helpers used when merging slot props.</summary>
public static class EventComposition
{
    /// <summary>external-then-internal fold: the external handler runs first, the internal
    /// one only when the external handler did not prevent the default.</summary>
    public static Action<T>? Compose<T>(Action<T>? external, Action<T>? internalHandler) where T : JalleDor.UI.Event
    {
        // With one side null the other is returned unchanged; both null gives null.
        if (external is null) return internalHandler;
        if (internalHandler is null) return external;
        return e =>
        {
            external(e);
            // This is checked after the external handler runs, so that handler can cancel the
            // internal one for this event only.
            if (!e.DefaultPrevented)
            {
                internalHandler(e);
            }
        };
    }

    /// <summary>plain chain, both handlers always run, <paramref name="first"/> before
    /// <paramref name="second"/>.</summary>
    public static Action<T>? Chain<T>(Action<T>? first, Action<T>? second) where T : JalleDor.UI.Event
    {
        if (first is null) return second;
        if (second is null) return first;
        return e =>
        {
            first(e);
            second(e);
        };
    }
}
