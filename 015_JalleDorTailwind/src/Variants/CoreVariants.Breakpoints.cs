/*
 * Registers the screen-width and container-width variants on a VariantRegistry. Two resolvers turn
 * a variant into a width, using an arbitrary value verbatim or looking it up in the theme under
 * --breakpoint or --container. Two factories then wrap a rule's nodes in an @media or @container
 * at-rule that tests that width. Each v.Group call pairs its registrations with a comparer built
 * from CompareResolved over the same resolver.
 */
using JalleDor.Tailwind.Ast;
using JalleDor.Tailwind.Candidates;
using JalleDor.Tailwind.Theming;

namespace JalleDor.Tailwind.Variants;

static partial class CoreVariants
{
	/// <summary>
	/// Registers the responsive variants: <c>max-*</c> (descending), the theme's
	/// <c>--breakpoint-*</c> names and <c>min-*</c> (ascending), then the container queries
	/// <c>@max-*</c>, <c>@*</c> and <c>@min-*</c> against <c>--container-*</c>.
	/// </summary>
	static void RegisterBreakpoints(VariantRegistry v, Theme theme)
	{
		// Static variants resolve their root under --breakpoint. Functional ones need a value and
		// no modifier, and any other shape yields null, which makes Media reject the variant.
		string? Breakpoint(Variant variant) => variant.Kind switch
		{
			VariantKind.Static => theme.ResolveValue(variant.Root, ["--breakpoint"]),
			VariantKind.Functional when variant.Value is not null && variant.Modifier is null =>
				variant.Value.IsArbitrary ? variant.Value.Value : theme.ResolveValue(variant.Value.Value, ["--breakpoint"]),
			_ => null,
		};

		string? ContainerWidth(Variant variant) => variant.Kind == VariantKind.Functional && variant.Value is not null
			? (variant.Value.IsArbitrary ? variant.Value.Value : theme.ResolveValue(variant.Value.Value, ["--container"]))
			: null;

		Func<AstNode, Variant, bool> Media(string op) => (r, d) =>
		{
			if (d.Modifier is not null) return false;
			string? value = Breakpoint(d);
			if (value is null) return false;
			r.Nodes = [AstNode.AtRule("@media", "(width " + op + " " + value + ")", r.Nodes)];
			return true;
		};

		Func<AstNode, Variant, bool> Container(string op) => (r, d) =>
		{
			string? value = ContainerWidth(d);
			if (value is null) return false;
			string query = "(width " + op + " " + value + ")";
			// A modifier names the container: the value 40rem with the modifier sidebar gives
			// @container sidebar (width >= 40rem).
			r.Nodes = [AstNode.AtRule("@container", d.Modifier is not null ? d.Modifier.Value + " " + query : query, r.Nodes)];
			return true;
		};

		v.Group(() => v.Functional("max", Media("<"), Compounds.AtRules),
			(a, z) => CompareResolved(a, z, false, Breakpoint));

		v.Group(() =>
		{
			foreach (var (key, _) in theme.Namespace("--breakpoint"))
			{
				if (key is null) continue;
				v.Static(key, Media(">="), Compounds.AtRules);
			}
			v.Functional("min", Media(">="), Compounds.AtRules);
		}, (a, z) => CompareResolved(a, z, true, Breakpoint));

		v.Group(() => v.Functional("@max", Container("<"), Compounds.AtRules),
			(a, z) => CompareResolved(a, z, false, ContainerWidth));

		v.Group(() =>
		{
			v.Functional("@", Container(">="), Compounds.AtRules);
			v.Functional("@min", Container(">="), Compounds.AtRules);
		}, (a, z) => CompareResolved(a, z, true, ContainerWidth));
	}
}
