/*
 * Splits CSS declarations into normal and !important arrays of ParsedDeclaration, and keeps failed
 * ones as RejectedDeclaration with status and reason. Regular properties go through
 * PropertyParsers.ParseDeclaration, which can expand one declaration into several longhands, each
 * linked back to its source declaration. Custom properties bypass that parser and keep their raw
 * tokens. The constructor also records whether either array holds an inline-axis logical longhand.
 */
using System;
using System.Collections.Generic;
using JalleDor.Css.Syntax;

namespace JalleDor.Css.Values
{
	public sealed class PropertyDeclarationBlock
	{
		/// <summary>
		/// Shared empty array, so blocks lacking a category do not allocate.
		/// </summary>
		private static readonly ParsedDeclaration[] NoDeclarations
			= Array.Empty<ParsedDeclaration>();

		internal static readonly PropertyDeclarationBlock Empty
			= new PropertyDeclarationBlock(
				NoDeclarations, NoDeclarations, Array.Empty<RejectedDeclaration>());

		private PropertyDeclarationBlock(
			ParsedDeclaration[] normal,
			ParsedDeclaration[] important,
			RejectedDeclaration[] rejected)
		{
			Normal    = normal;
			Important = important;
			Rejected  = rejected;

			// Computed once here so later readers need not scan the arrays.
			NormalHasLogicalInline    = ContainsLogicalInline(normal);
			ImportantHasLogicalInline = ContainsLogicalInline(important);
		}

		private static bool ContainsLogicalInline(ParsedDeclaration[] decls)
		{
			for (int i = 0; i < decls.Length; i++)
			{
				ref readonly ParsedDeclaration d = ref decls[i];
				// Custom entries are skipped, since Parse gives them Display as their Id.
				if (!d.IsCustom && IsLogicalInlineProperty(d.Id))
					return true;
			}

			return false;
		}

		/// <summary>
		/// Inline-axis logical longhands plus the four logical corner radii.
		/// </summary>
		internal static bool IsLogicalInlineProperty(CssPropertyId id) => id switch
		{
			CssPropertyId.MarginInlineStart or CssPropertyId.MarginInlineEnd or
			CssPropertyId.PaddingInlineStart or CssPropertyId.PaddingInlineEnd or
			CssPropertyId.InsetInlineStart or CssPropertyId.InsetInlineEnd or
			CssPropertyId.BorderInlineStartWidth or CssPropertyId.BorderInlineStartStyle or
			CssPropertyId.BorderInlineStartColor or CssPropertyId.BorderInlineEndWidth or
			CssPropertyId.BorderInlineEndStyle or CssPropertyId.BorderInlineEndColor or
			CssPropertyId.BorderStartStartRadius or CssPropertyId.BorderStartEndRadius or
			CssPropertyId.BorderEndStartRadius or CssPropertyId.BorderEndEndRadius or
			CssPropertyId.ScrollMarginInlineStart or CssPropertyId.ScrollMarginInlineEnd or
			CssPropertyId.ScrollPaddingInlineStart or CssPropertyId.ScrollPaddingInlineEnd
				=> true,
			_ => false,
		};

		public IReadOnlyList<ParsedDeclaration>         NormalDeclarations    => Normal;
		public IReadOnlyList<ParsedDeclaration>         ImportantDeclarations => Important;
		public IReadOnlyList<RejectedDeclaration>       RejectedDeclarations  => Rejected;
		internal ParsedDeclaration[]   Normal    { get; }
		internal ParsedDeclaration[]   Important { get; }
		internal RejectedDeclaration[] Rejected  { get; }
		internal bool NormalHasLogicalInline    { get; }
		internal bool ImportantHasLogicalInline { get; }

		/// <summary>
		/// Rejected declarations do not count toward emptiness.
		/// </summary>
		public bool IsEmpty => Normal.Length == 0 && Important.Length == 0;

		public static PropertyDeclarationBlock Parse(
			IReadOnlyList<CssDeclaration>? declarations,
			List<CssDiagnostic>?           diagnostics = null)
		{
			if (declarations == null)
				throw new ArgumentNullException(nameof(declarations));

			// Every empty input shares the same Empty instance.
			if (declarations.Count == 0)
				return Empty;

			List<ParsedDeclaration>?  normal    = null;
			List<ParsedDeclaration>?  important = null;
			List<RejectedDeclaration>? rejected = null;

			// Reused buffer, cleared before each declaration is parsed.
			var expanded = new List<PropertyValue>(12);

			foreach (CssDeclaration decl in declarations)
			{
				// Lists are created only when first needed, sized for the full input count.
				List<ParsedDeclaration> target = decl.Important
					? (important ??= new List<ParsedDeclaration>(declarations.Count))
					: (normal ??= new List<ParsedDeclaration>(declarations.Count));

				if (decl.IsCustomProperty)
				{
					CssValue value;
					// A custom property whose whole value is one CSS-wide keyword becomes that
					// keyword. Anything else keeps its tokens plus a flag saying whether they
					// contain references.
					if (decl.Value.Count == 1 &&
						decl.Value[0] is CssToken ident &&
						ident.Type == CssTokenType.Ident &&
						CssWideKeywordValue.TryParse(ident.Value, out CssWideKeyword kw))
					{
						value = CssWideKeywordValue.Of(kw);
					}
					else
					{
						value = new CustomPropertyValue(
							decl.Value,
							PropertyParsers.ContainsReferences(decl.Value, 0, includeAttr: true));
					}

					// Custom entries are told apart by their Name, because their Id is always
					// Display.
					target.Add(new ParsedDeclaration(
						CssPropertyId.Display, decl.Name, value, decl));
					continue;
				}

				expanded.Clear();

				DeclarationStatus status = PropertyParsers.ParseDeclaration(
					decl, expanded, diagnostics, out string? reason);

				// Any status other than Active records a rejection and adds nothing to either
				// array.
				if (status != DeclarationStatus.Active)
				{
					(rejected ??= new List<RejectedDeclaration>())
						.Add(new RejectedDeclaration(decl, status, reason));
					continue;
				}

				// Adds one entry per longhand, in the order the parser produced them.
				foreach (PropertyValue expandedValue in expanded)
					target.Add(new ParsedDeclaration(expandedValue.Id, null, expandedValue.Value, decl));
			}

			return new PropertyDeclarationBlock(
				normal?.ToArray()    ?? NoDeclarations,
				important?.ToArray() ?? NoDeclarations,
				rejected?.ToArray()  ?? Array.Empty<RejectedDeclaration>());
		}
	}
}
