/*
 * Ties one control to an optional FormContext. Attach registers the field, with the owner
 * defaulting to this behavior, records context, name and owner, and returns Detach for cleanup. A
 * change of context or name first unregisters the old field, provided it is still owned.
 * NotifyValueChanged forwards edits without write back. IsInvalid and ValidationMessage merge the
 * control's local state with the form error. ApplyContract writes name, required and ARIA
 * attributes that point at the node BuildMessage creates. The static FirstFocusable helpers look
 * for a focus target.
 */
using System.Collections;
using JalleDor.UI;
using JalleDor.Platform;

namespace JalleDor.Controls.Primitives;

/// <summary>Coordinates native form controls with an optional Form: stable names, validation ids, and submitted gating.</summary>
public sealed class FormControlBehavior
{
    /// <summary>
    /// One id per instance, so the ARIA references and the message node always match.
    /// </summary>
    private readonly string _messageId = PrimitiveIds.Next("validation-message");
    private FormContext? _context;
    private string? _name;
    private object? _owner;

    public FormFieldState? Field { get; private set; }
    public string ValidationMessageId => _messageId;
    public FormContext? Context => _context;

    /// <summary>Registers an already-configured field. Returns null when there is no context or a native name.</summary>
    public Action? Attach(FormContext? context, FormFieldRegistration registration)
    {
        if (registration == null)
        {
            throw new ArgumentNullException(nameof(registration));
        }
        // With no context or name, any earlier registration is dropped.
        if (context == null || string.IsNullOrEmpty(registration.Name))
        {
            Detach();
            return null;
        }

        // Fills in the caller's registration object itself; an owner the caller supplied is kept.
        if (registration.Owner == null)
        {
            registration.Owner = this;
        }
        // Re-attaching under the same context and name only re-registers, which keeps the field's
        // value and error.
        if (_context != null && _name != null && (_context != context || !string.Equals(_name, registration.Name, StringComparison.Ordinal)))
        {
            _context.Unregister(_name, _owner);
        }
        Field = context.Register(registration);
        _context = context;
        _name = registration.Name;
        _owner = registration.Owner;
        return Detach;
    }

    public void UpdateRegistration(FormFieldRegistration registration)
    {
        if (registration == null)
        {
            throw new ArgumentNullException(nameof(registration));
        }
        // Ignored when not attached or when the name differs; a rename needs Attach.
        if (_context == null || _name == null || !string.Equals(registration.Name, _name, StringComparison.Ordinal))
        {
            return;
        }

        // Forces the owner recorded at attach time so later owner-checked unregistering still
        // matches.
        registration.Owner = _owner;
        Field = _context.Register(registration);
    }

    public void Detach()
    {
        // Owner-checked, so a name re-registered by someone else survives.
        if (_context != null && _name != null)
        {
            _context.Unregister(_name, _owner);
        }
        _context = null;
        _name = null;
        _owner = null;
        Field = null;
    }

    public void NotifyValueChanged(object? value)
    {
        if (_context != null && _name != null)
        {
            _context.NotifyValueChanged(_name, value);
        }
    }

    /// <summary>
    /// A form error marks the control invalid even when local checks pass.
    /// </summary>
    public bool IsInvalid(bool localInvalid) => localInvalid || Field?.Error != null;

    /// <summary>
    /// The form error wins: with Error "Too short" and a local "Bad", the result is "Too short".
    /// The local message is used only when locally invalid.
    /// </summary>
    public string? ValidationMessage(bool localInvalid, string? localMessage) => Field?.Error ?? (localInvalid ? localMessage : null);

    public void ApplyContract(ElementNode target, string? name, bool required, bool invalid, string? validationMessage)
    {
        if (target == null)
        {
            throw new ArgumentNullException(nameof(target));
        }
        target.Attributes["name"] = string.IsNullOrEmpty(name) ? null : name;
        // required is a boolean attribute, written as an empty string when set.
        target.Attributes["required"] = required ? "" : null;
        target.Attributes["aria-required"] = required ? "true" : null;
        target.Attributes["aria-invalid"] = invalid ? "true" : null;
        // Without a message, existing aria-errormessage and aria-describedby values are left
        // untouched.
        if (!invalid || validationMessage == null)
        {
            return;
        }
        target.Attributes["aria-errormessage"] = _messageId;
        var describedBy = target.Attributes["aria-describedby"];
        target.Attributes["aria-describedby"] = AppendId(describedBy, _messageId);
    }

    /// <summary>
    /// Produced under the same condition that ApplyContract uses to point aria-errormessage at
    /// _messageId.
    /// </summary>
    public Node? BuildMessage(bool invalid, string? validationMessage) => invalid && validationMessage != null ? new Div
    {
        Id = _messageId,
        Class = "aw-validation-message",
        Children = new NodeList { validationMessage },
        Attributes = { ["part"] = "error" },
    } : null;

    /// <summary>Returns the first enabled focusable native element in document order.</summary>
    public static Element? FirstFocusable(IReadOnlyList<Element>? roots)
    {
        if (roots == null)
        {
            return null;
        }
        // Roots are searched in order and the first match wins.
        for (int i = 0; i < roots.Count; i++)
        {
            var found = FirstFocusable(roots[i]);
            if (found != null)
            {
                return found;
            }
        }
        return null;
    }

    public static Element? FirstFocusable(Element? root, bool includeRoot = true)
    {
        if (root == null)
        {
            return null;
        }
        // Depth-first preorder with an explicit stack. Children are pushed in reverse so the first
        // child is popped first, which gives document order. With includeRoot false the root
        // itself is skipped but its descendants are searched.
        var pending = new Stack<(Element Element, bool IncludeRoot)>();
        pending.Push((root, includeRoot));
        while (pending.Count > 0)
        {
            var item = pending.Pop();
            var element = item.Element;
            if (item.IncludeRoot && element.IsFocusable && element.IsVisible)
            {
                return element;
            }
            var children = element.ElementChildren;
            for (int i = children.Count - 1; i >= 0; i--)
            {
                pending.Push((children[i], true));
            }
        }
        return null;
    }

    /// <summary>
    /// Treats the value as space-separated tokens: "hint" becomes "hint id", and a value that
    /// already contains id is returned unchanged.
    /// </summary>
    private static string AppendId(string? describedBy, string id)
    {
        if (string.IsNullOrEmpty(describedBy))
        {
            return id;
        }
        foreach (var token in describedBy.Split([' '], StringSplitOptions.RemoveEmptyEntries))
        {
            if (string.Equals(token, id, StringComparison.Ordinal))
            {
                return describedBy;
            }
        }
        return describedBy + " " + id;
    }
}
