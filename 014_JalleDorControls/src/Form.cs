using System;
using System.Collections.Generic;
using JalleDor.Controls.Primitives;
using JalleDor.UI;

namespace JalleDor.Controls;

/// <summary>Focused form root with effective form context provided through the shared context system.</summary>
public sealed class Form : Control
{
	/// <summary>
	/// Created once per instance, so EffectiveContext stays the same object across builds while
	/// Context is null.
	/// </summary>
	private readonly FormContext _ownedContext = new();
	/// <summary>Explicit shared form context; null creates one local to this form.</summary>
	public FormContext? Context { get; set; }
	/// <summary>Submit action attempt callback; subscriptions move with submitter/effective context changes.</summary>
	public Action<FormContext>? OnSubmit { get; set; }
	/// <summary>Successful validation callback.</summary>
	public Action<FormContext>? OnValid { get; set; }
	/// <summary>Unsuccessful validation callback.</summary>
	public Action<FormContext>? OnInvalid { get; set; }
	/// <summary>Inner body; this control owns the declarative semantic form element boundary.</summary>
	public NodeList? Children { get; set; }
	/// <summary>Explicit context or the form-owned context consumed by descendants.</summary>
	public FormContext EffectiveContext => Context ?? _ownedContext;

	protected override Node Build()
	{
		// The context and handlers are captured into locals so cleanup detaches exactly the
		// delegates that were attached, even after props change.
		var context = EffectiveContext;
		var onSubmit = OnSubmit;
		var onValid = OnValid;
		var onInvalid = OnInvalid;
		// The effect re-runs whenever the context or any handler changes. Its cleanup first
		// removes the earlier subscriptions, so a handler is never attached twice. Null handlers
		// are skipped.
		UseEffect(() =>
		{
			if (onSubmit is not null) context.Submitted += onSubmit;
			if (onValid is not null) context.SubmitSucceeded += onValid;
			if (onInvalid is not null) context.SubmitFailed += onInvalid;
			return () =>
			{
				if (onSubmit is not null) context.Submitted -= onSubmit;
				if (onValid is not null) context.SubmitSucceeded -= onValid;
				if (onInvalid is not null) context.SubmitFailed -= onInvalid;
			};
		}, context, onSubmit, onValid, onInvalid);
		var form = Apply(new FormElementNode { Children = Children ?? new NodeList() }, "aw-form");
		// Enter in an input and a click on a button whose type is not "button" send a submit event
		// to this element (InputManager); one its target prevented leaves the form unsubmitted.
		form.MergeAttributes(new Dictionary<string, object?>
		{
			["onsubmit"] = new Action<SubmitEvent>(e =>
			{
				if (e.DefaultPrevented) return;
				if (context.HasAsyncValidators) _ = context.SubmitAsync();
				else context.Submit();
			}),
		});
		// Descendants read the effective context from this provider, not from the Context
		// property.
		return Component.Provide(context, form);
	}
	/// <inheritdoc />
	protected override bool PropsEqual(Component other) => other is Form typed && base.PropsEqual(other) && EqualityComparer<FormContext?>.Default.Equals(Context, typed.Context) && EqualityComparer<Action<FormContext>?>.Default.Equals(OnSubmit, typed.OnSubmit) && EqualityComparer<Action<FormContext>?>.Default.Equals(OnValid, typed.OnValid) && EqualityComparer<Action<FormContext>?>.Default.Equals(OnInvalid, typed.OnInvalid) && EqualityComparer<NodeList?>.Default.Equals(Children, typed.Children);
	/// <inheritdoc />
	protected override void AdoptProps(Component other) { base.AdoptProps(other); var typed = (Form)other; Context = typed.Context; OnSubmit = typed.OnSubmit; OnValid = typed.OnValid; OnInvalid = typed.OnInvalid; Children = typed.Children; }

	private sealed class FormElementNode : ElementNode
	{
		protected override Element CreateElement() => new("form");
	}
}
