/*
 * Tests a Form submitted by Enter and by its submit button, the required rule of a CheckBox, and
 * FormContext on its own. They check that a pending async check is dropped by Reset and how
 * pattern and mask rules accept input. Submissions go through a shared FormContext whose
 * Submitted, OnValid and OnInvalid hooks are counted, while the last two tests use FormContext and
 * the rule helpers without any rendered form.
 */
using JalleDor.Controls.Primitives;
using JalleDor.Platform;
using JalleDor.Themes.Fluent;
using JalleDor.UI;

namespace JalleDor.Controls.Tests;

/// <summary>A Form submitted by the user, and the required rule of its CheckBox.</summary>
public class FormSubmissionTests
{
    [Fact]
    public void EnterInTheTextBoxAndAClickOnASubmitButtonSubmitTheForm()
    {
        var context = new FormContext();
        var submitted = 0;
        context.Submitted += _ => submitted++;
        using var h = new Harness(new Form
        {
            Context = context,
            Children = [new TextBox { Name = "name" }, new Button { Children = ["Send"] }, new JalleDor.UI.Button("Other") { Class = "plain" }.Set("type", "button")],
        });
        h.Host.UseFluentTheme();
        h.Frames(2);
        h.Pointer(h.ByPart("input"));
        h.Key(PhysicalKey.Enter);
        Assert.Equal(1, submitted);
        h.Pointer(h.ByClass("aw-button"));
        Assert.Equal(2, submitted);
        // The extra button has type "button", so clicking it must not submit and the count stays
        // 2.
        h.Pointer(h.ByClass("plain"));
        Assert.Equal(2, submitted);
    }

    [Fact]
    public void ARequiredCheckBoxLeftUncheckedFailsWithItsMessage()
    {
        var context = new FormContext();
        int valid = 0, invalid = 0;
        using var h = new Harness(new Form
        {
            Context = context, OnValid = _ => valid++, OnInvalid = _ => invalid++,
            Children = [new CheckBox { Name = "agree", Required = true, RequiredMessage = "Please agree", Children = ["agree"] }],
        });
        h.Host.UseFluentTheme();
        h.Frames(2);
        Assert.False(context.Submit());
        h.Frames();
        Assert.Equal(1, invalid);
        // The validation message shows the CheckBox's RequiredMessage text.
        Assert.Equal("Please agree", h.ByClass("aw-validation-message").TextContent);
        // Checking the box meets the rule, so the next Submit succeeds and raises OnValid once.
        h.Pointer(h.ByClass("aw-checkbox"));
        Assert.True(context.Submit());
        Assert.Equal(1, valid);
    }

    [Fact]
    public async Task ResetDropsTheErrorOfAValidationStillPending()
    {
        // Clears the current thread dispatcher before the context is built, since this test
        // creates no Harness and runs no frames.
        Reactive.CurrentThreadDispatcher = null;
        var pending = new TaskCompletionSource<string?>();
        var context = new FormContext();
        context.Register(new FormFieldRegistration { Name = "user", AsyncValidators = [(_, _) => pending.Task] });
        var run = context.ValidateFieldAsync("user");
        // Reset runs while the validator's task is still unfinished.
        context.Reset();
        // The validator finishes after the reset, and its "taken" must not come back as an error.
        pending.SetResult("taken");
        await run;
        Assert.Null(context.GetError("user"));
    }

    [Fact]
    public void PatternAndMaskRulesAcceptWhatTheyShould()
    {
        // "ab" matches the whole alternation and passes, while "abc" does not, so the pattern must
        // cover the whole value.
        Assert.Null(FormValidators.Pattern("a|ab")("ab"));
        Assert.NotNull(FormValidators.Pattern("a|ab")("abc"));
        var mask = new MaskedTextProvider("L0");
        Assert.True(mask.InsertAt('x', 0));
        // A second insert at the already filled first slot is refused, so the text stays "x_" with
        // the empty digit slot shown as underscore.
        Assert.False(mask.InsertAt('y', 0));
        Assert.Equal("x_", mask.Text);
    }
}
