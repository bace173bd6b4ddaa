/*
 * Tests TailwindCompiler turning class candidates into CSS, both from the default setup and from
 * input style sheets with @theme, @utility, @custom-variant, prefix, @apply and @reference. Other
 * tests cover adding candidates to a compiler that has already built, the TailwindRuntime wrapper
 * and its Changed event, introspection for completion and explanation, and the CandidateScanner.
 * The last group covers the class-string helpers TailwindMerge.Cn and Cva, and the CSS emitted for
 * arbitrary values, filters and nested at-rules.
 */
using JalleDor.Tailwind;
using JalleDor.Tailwind.Runtime;
using Xunit;

namespace JalleDor.Tailwind.Tests;

public class TailwindTests
{
    [Fact]
    public void Build_compiles_padding_hover_and_breakpoint_rules_with_their_theme_variables()
    {
        // Only theme variables that the built utilities use are emitted, so the red-500 and
        // spacing variables appear while blue-500 does not.
        string css = TailwindCompiler.CreateDefault().Build(["p-4", "hover:bg-red-500", "md:flex"]);

        Assert.Contains(".p-4 {", css);
        Assert.Contains("padding: calc(var(--spacing) * 4);", css);
        // The hover variant is wrapped in a hover media query, and the colon in the class name is
        // escaped in the selector.
        Assert.Contains("@media (hover: hover) {\n    .hover\\:bg-red-500:hover {", css);
        Assert.Contains("background-color: var(--color-red-500);", css);
        // The md breakpoint becomes a range media query at 48rem.
        Assert.Contains("@media (width >= 48rem)", css);
        Assert.Contains("display: flex;", css);
        Assert.Contains("--color-red-500: oklch(63.7% 0.237 25.331);", css);
        Assert.Contains("--spacing: 0.25rem;", css);
        Assert.DoesNotContain("--color-blue-500", css);
    }

    [Fact]
    public void Input_stylesheet_theme_utility_and_custom_variant_are_honoured()
    {
        // @theme adds a brand colour usable by bg-, @utility defines a fixed class, and
        // @custom-variant wraps its classes in the given media query.
        var compiler = TailwindCompiler.Create("""
            @import "tailwindcss";
            @theme { --color-brand: #123456; }
            @utility tab-4 { tab-size: 4; }
            @custom-variant pointer-coarse (@media (pointer: coarse));
            """);

        string css = compiler.Build(["bg-brand", "tab-4", "pointer-coarse:flex"]);

        Assert.Contains("background-color: var(--color-brand);", css);
        Assert.Contains("--color-brand: #123456;", css);
        Assert.Contains("tab-size: 4;", css);
        Assert.Contains("@media (pointer: coarse)", css);
    }

    [Fact]
    public void Theme_namespace_reset_and_inline_values_are_applied()
    {
        // --color-*: initial clears every default colour, so bg-red-500 is no longer valid; @theme
        // inline makes utilities use the spacing value itself rather than var(--spacing).
        var compiler = TailwindCompiler.Create("""
            @import "tailwindcss";
            @theme { --color-*: initial; --color-brand: #123456; }
            @theme inline { --spacing: 4px; }
            """);

        Assert.False(compiler.IsValidCandidate("bg-red-500"));
        Assert.True(compiler.IsValidCandidate("bg-brand"));
        // With inline spacing of 4px, p-2 becomes calc(4px * 2).
        Assert.Contains("padding: calc(4px * 2);", compiler.CandidateToCss("p-2"));
    }

    [Fact]
    public void AddCandidates_returns_only_the_new_rules()
    {
        var compiler = TailwindCompiler.CreateDefault();
        // The first Build records p-4, so a later AddCandidates should treat it as already known.
        compiler.Build(["p-4"]);

        // p-4 is already built and not-a-class is invalid, so only the m-2 rule comes back as new.
        TailwindDelta delta = compiler.AddCandidates(["p-4", "m-2", "not-a-class"]);

        Assert.Single(delta.Rules);
        Assert.Contains("margin: calc(var(--spacing) * 2);", delta.Rules[0].Css);
        Assert.False(compiler.IsValidCandidate("not-a-class"));
    }

    [Fact]
    public void Runtime_adds_candidates_and_reports_the_change()
    {
        // Enabled is static, so setting it here affects every other runtime in the process.
        TailwindRuntime.Enabled = true;
        // The runtime starts with p-4; adding m-2 must return true, raise Changed once, and leave
        // both rules in Css.
        var runtime = new TailwindRuntime("@import \"tailwindcss\";", ["p-4"]);
        int changes = 0;
        runtime.Changed += _ => changes++;

        Assert.True(runtime.AddCandidates(["m-2"]));

        Assert.Equal(1, changes);
        Assert.Contains(".p-4", runtime.Css);
        Assert.Contains(".m-2", runtime.Css);
    }

    [Fact]
    public void Prefix_apply_and_reference_imports_are_resolved()
    {
        // prefix(tw) makes classes need the tw: prefix and renames theme variables to --tw-*;
        // @apply inlines utilities into .btn, and theme() is replaced by the variable's literal
        // value.
        var compiler = TailwindCompiler.Create("""
            @import "tailwindcss" prefix(tw);
            .btn { @apply tw:px-4 tw:hover:underline; color: theme(--color-red-500); }
            """);
        // @reference brings in the theme without emitting it, so the output is exactly the one
        // utility rule.
        var reference = TailwindCompiler.Create("@reference \"tailwindcss\";\n@tailwind utilities;");

        string css = compiler.Build(["tw:p-2"]);

        Assert.Contains("padding: calc(var(--tw-spacing) * 2);", css);
        Assert.Contains("padding-inline: calc(var(--tw-spacing) * 4);", css);
        Assert.Contains("color: oklch(63.7% 0.237 25.331);", css);
        Assert.Equal(".flex {\n  display: flex;\n}\n", reference.Build(["flex"]));
    }

    [Fact]
    public void Introspection_completes_and_explains_candidates()
    {
        var introspection = TailwindCompiler.CreateDefault().Introspection;

        // Completion for the bg- prefix must offer bg-red-500, and the scanner must pull class
        // tokens out of markup.
        Assert.Contains(introspection.CompleteCandidate("bg-"), c => c.Text == "bg-red-500");
        Assert.Contains("p-4", CandidateScanner.Extract("<div class=\"p-4 flex\">"));
        Assert.Equal("background-color", introspection.ExplainCandidate("bg-red-500").Declarations[0].Property);
    }

    [Fact]
    public void Cn_keeps_the_last_of_conflicting_classes()
    {
        // p-3 overrides both px-2 and py-1; a variant-prefixed class conflicts only with the same
        // variant, so hover:bg-red-500 stays while bg-red-500 loses to bg-blue-500.
        Assert.Equal("p-3", TailwindMerge.Cn("px-2 py-1 p-3"));
        Assert.Equal("hover:bg-red-500 bg-blue-500", TailwindMerge.Cn("hover:bg-red-500 bg-red-500 bg-blue-500"));
        // Font size and text colour share the text- prefix but do not conflict, and a false When
        // adds nothing.
        Assert.Equal("text-lg text-red-500", TailwindMerge.Cn("text-lg", "text-red-500"));
        Assert.Equal("px-4", TailwindMerge.Cn("px-2", ClassValue.When(false, "hidden"), "px-4"));
    }

    [Fact]
    public void Cva_applies_default_and_chosen_variants()
    {
        // Base classes come first and the chosen variant's classes follow; size defaults to sm.
        var button = new Cva("rounded px-2",
            new Dictionary<string, IReadOnlyDictionary<string, string>>
            {
                ["size"] = new Dictionary<string, string> { ["sm"] = "px-1", ["lg"] = "px-4" },
            },
            defaultVariants: new Dictionary<string, string> { ["size"] = "sm" });

        // The variant's px-1 replaces the base px-2 instead of being appended after it.
        Assert.Equal("rounded px-1", button.Invoke());
        Assert.Equal("rounded px-4", button.Invoke(new Dictionary<string, string> { ["size"] = "lg" }));
    }

    [Fact]
    public void Arbitrary_math_values_get_spaced_operators()
    {
        var compiler = TailwindCompiler.CreateDefault();

        // Inside an arbitrary calc, the minus in 100%-1rem gets spaces; a leading minus on m-2
        // multiplies spacing by -2.
        Assert.Contains("width: calc(100% - 1rem);", compiler.CandidateToCss("w-[calc(100%-1rem)]"));
        Assert.Contains("margin: calc(var(--spacing) * -2);", compiler.CandidateToCss("-m-2"));
    }

    [Fact]
    public void Plain_filter_utilities_set_the_variables_the_filter_composes()
    {
        string css = TailwindCompiler.CreateDefault().Build(["brightness-50", "grayscale"]);

        // Filter utilities set their --tw- variable; brightness-50 becomes 50% and plain grayscale
        // becomes 100%.
        Assert.Contains("--tw-brightness: brightness(50%);", css);
        Assert.Contains("--tw-grayscale: grayscale(100%);", css);
    }

    [Fact]
    public void Unclosed_custom_variant_selector_is_a_tailwind_error()
    {
        // An unclosed parenthesis in a custom variant's selector must surface as
        // TailwindException, not some other exception type.
        Assert.Throws<TailwindException>(() => TailwindCompiler.Create("@custom-variant hocus (").Build(["p-4"]));
    }

    [Fact]
    public void Legacy_comma_rgba_and_hsla_keep_their_alpha()
    {
        var introspection = TailwindCompiler.CreateDefault().Introspection;

        // Alpha written as 0.5 or as 50% both become 128 on a 0 to 255 scale (0.5*255=127.5,
        // rounded up).
        Assert.Equal(128, introspection.ExplainCandidate("bg-[rgba(255,0,0,0.5)]").Colors[0].A);
        Assert.Equal(128, introspection.ExplainCandidate("bg-[hsla(0,100%,50%,50%)]").Colors[0].A);
    }

    [Fact]
    public void Outline_shadow_contain_and_duration_utilities_emit_valid_composable_values()
    {
        var compiler = TailwindCompiler.CreateDefault();

        Assert.Contains("outline-width: 2px;", compiler.CandidateToCss("outline-2"));
        // Underscores in the arbitrary shadow value become spaces in the emitted CSS.
        Assert.Contains("0 0 2px rgba(0,0,0,0.5);", compiler.CandidateToCss("shadow-[0_0_2px_rgba(0,0,0,0.5)]"));
        Assert.Contains("--tw-shadow: 0 0 #0000;", compiler.CandidateToCss("shadow-none"));
        // contain-paint composes with the size and layout variables through empty fallbacks, so
        // unset parts drop out.
        Assert.Contains("contain: var(--tw-contain-size,) var(--tw-contain-layout,) var(--tw-contain-paint,)",
            compiler.CandidateToCss("contain-paint"));
        Assert.DoesNotContain("transition-duration: initial", compiler.CandidateToCss("duration-initial"));
    }

    [Fact]
    public void Bare_declarations_joining_an_equal_at_rule_are_all_kept()
    {
        // The two @supports blocks have the same condition; when the second, which holds only bare
        // declarations, is joined with the first, both of its declarations must survive.
        string css = TailwindCompiler.Create("""
            @supports (display: grid) { .a { color: red; } }
            @supports (display: grid) { --p: 1; --q: 2; }
            """).Build(["flex"]);

        Assert.Contains("--p: 1;", css);
        Assert.Contains("--q: 2;", css);
    }
}
