/*
 * Build is sealed. A set Template is called with the control itself. If there is no template, or
 * it returns null, the subclass's BuildTemplate is used instead.
 */
using JalleDor.UI;

namespace JalleDor.Controls;

public abstract class TemplatedControl : Control
{
    public Func<TemplatedControl, Node>? Template { get; set; }

    protected abstract Node BuildTemplate();

    protected sealed override Node Build()
    {
        return Template?.Invoke(this) ?? BuildTemplate();
    }

    protected override bool PropsEqual(Component other) => other is TemplatedControl typed
        && base.PropsEqual(other)
        && EqualityComparer<Func<TemplatedControl, Node>?>.Default.Equals(Template, typed.Template);
    protected override void AdoptProps(Component other)
    {
        base.AdoptProps(other);
        var existing = (TemplatedControl)other;
        Template = existing.Template;
    }
}
