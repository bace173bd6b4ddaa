/*
 * Keeps registered custom properties keyed by exact, case-sensitive name. Register replaces any
 * entry with the same name and sets HasNonInherited when a non-inheriting property arrives. Seal
 * snapshots the current initial values into InitialMap, so registrations made after Seal are not
 * reflected until Seal runs again.
 */
using System;
using System.Collections.Generic;

namespace JalleDor.Css.Values
{
	public sealed class RegisteredCustomProperty
	{
		internal RegisteredCustomProperty(
			string name, CssPropertySyntax syntax, bool inherits, CustomPropertyValue? initialValue)
		{
			Name         = name;
			Syntax       = syntax;
			Inherits     = inherits;
			InitialValue = initialValue;
		}

		public string Name { get; }
		public CssPropertySyntax Syntax { get; }
		public bool Inherits { get; }
		public CustomPropertyValue? InitialValue { get; }
	}

	public sealed class CustomPropertyRegistry
	{
		public static readonly CustomPropertyRegistry Empty = new CustomPropertyRegistry();

		private readonly Dictionary<string, RegisteredCustomProperty> _map
			= new Dictionary<string, RegisteredCustomProperty>(StringComparer.Ordinal);

		internal bool HasNonInherited { get; private set; }

		public int Count => _map.Count;

		/// <summary>
		/// A null name reaches the dictionary lookup, which throws ArgumentNullException.
		/// </summary>
		public bool TryGet(string? name, out RegisteredCustomProperty? property)
			=> _map.TryGetValue(name!, out property);

		public IEnumerable<RegisteredCustomProperty> Properties => _map.Values;

		internal void Register(RegisteredCustomProperty p)
		{
			_map[p.Name] = p;

			// The flag is never cleared, even when a later registration replaces the property with
			// an inheriting one.
			if (!p.Inherits)
				HasNonInherited = true;
		}

		internal Cascade.CustomPropertyMap InitialMap { get; private set; } = Cascade.CustomPropertyMap.Empty;

		internal void Seal()
		{
			var initial = new Dictionary<string, CustomPropertyValue>(StringComparer.Ordinal);

			foreach (RegisteredCustomProperty p in _map.Values)
			{
				// Properties without an initial value are left out of the map.
				if (p.InitialValue != null)
					initial[p.Name] = p.InitialValue;
			}
			
			InitialMap = Cascade.CustomPropertyMap.CreateFlat(initial);
		}
	}
}
