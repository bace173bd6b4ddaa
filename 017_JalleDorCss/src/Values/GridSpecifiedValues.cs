using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using JalleDor.Css.Syntax;

namespace JalleDor.Css.Values;

#if DUPLICATE_DECLARATION // Left out: these four enums are built from CssGrid.cs.
/// <summary>CSS-Grid-1 grid-template-columns/-rows computed model, flat component-value sequence.</summary>
public enum CssGridComponentKind : byte
{
	LineNames,
	Track,
	Repeat
}

/// <summary>Computed kind of one &lt;track-breadth&gt; (css-grid-1 §7.1.1).</summary>
public enum CssGridBreadthKind : byte
{
	Length,
	Flex,
	MinContent,
	MaxContent,
	Auto
}

/// <summary>Computed kind of one &lt;track-size&gt; (css-grid-1 §7.2 computed value of fit-content()).</summary>
public enum CssGridTrackForm : byte
{
	/// <summary>&lt;track-breadth&gt;.</summary>
	Breadth,
	/// <summary>minmax(&lt;inflexible-breadth&gt;, &lt;track-breadth&gt;).</summary>
	MinMax,
	/// <summary>fit-content(&lt;length&gt;) — computed max is a length, min is 0.</summary>
	FitContent
}

/// <summary>repeat() kind; &lt;integer&gt; preserved (css-grid-1 §7.2.3.1).</summary>
public enum CssGridRepeatKind : byte
{
	AutoFill,
	AutoFit,
	Count
}
#endif

/// <summary>One &lt;track-breadth&gt; or inflexible breadth; length is length-percentage (numeric leaves form).</summary>
public readonly struct CssGridBreadth : IEquatable<CssGridBreadth>
{
	internal CssGridBreadth(CssGridBreadthKind kind, LengthPercentage length, float flex)
	{
		Kind = kind;
		Length = length;
		Flex = flex;
	}

	public CssGridBreadthKind Kind { get; }
	public LengthPercentage Length { get; }
	public float Flex { get; }

	public static CssGridBreadth Auto => default;

	public bool Equals(CssGridBreadth o) => Kind == o.Kind && Length.Equals(o.Length) && Flex.Equals(o.Flex);
	public override bool Equals(object? obj) => obj is CssGridBreadth o && Equals(o);
	public override int GetHashCode() => HashCodeCompat.Combine((int)Kind, Length.GetHashCode(), Flex.GetHashCode());

	public override string ToString() => Kind switch
	{
		CssGridBreadthKind.Length => Length.ToString(),
		CssGridBreadthKind.Flex => ValueText.Number(Flex) + "fr",
		CssGridBreadthKind.MinContent => "min-content",
		CssGridBreadthKind.MaxContent => "max-content",
		_ => "auto",
	};
}

/// <summary>One &lt;track-size&gt;.</summary>
public readonly struct CssGridTrackSize : IEquatable<CssGridTrackSize>
{
	internal CssGridTrackSize(CssGridTrackForm form, CssGridBreadth min, CssGridBreadth max)
	{
		Form = form;
		Min = min;
		Max = max;
	}

	public CssGridTrackForm Form { get; }

	/// <summary>Min breadth when <see cref="Form"/> is <see cref="CssGridTrackForm.Breadth"/> or <see cref="CssGridTrackForm.MinMax"/>.</summary>
	public CssGridBreadth Min { get; }

	/// <summary>
	/// Max breadth when <see cref="Form"/> is Breadth or MinMax; the length constraint
	/// (fit-content) when FitContent (min is 0).
	/// </summary>
	public CssGridBreadth Max { get; }

	public static CssGridTrackSize Auto => default;

	public bool Equals(CssGridTrackSize o) => Form == o.Form && Min.Equals(o.Min) && Max.Equals(o.Max);
	public override bool Equals(object? obj) => obj is CssGridTrackSize o && Equals(o);
	public override int GetHashCode() => HashCodeCompat.Combine((int)Form, Min.GetHashCode(), Max.GetHashCode());

	public override string ToString() => Form switch
	{
		CssGridTrackForm.MinMax => "minmax(" + Min + ", " + Max + ")",
		CssGridTrackForm.FitContent => "fit-content(" + Max.Length + ")",
		_ => Min.ToString(),
	};
}

/// <summary>One flattened track-list component: a line-name set, a track-size, or a repeat().</summary>
public readonly struct CssGridTrackComponent : IEquatable<CssGridTrackComponent>
{
	/// <summary>
	/// Names is never null, so Equals and GetHashCode can read Names.Count without a check.
	/// </summary>
	private static readonly string[] s_none = Array.Empty<string>();

	internal CssGridTrackComponent(CssGridComponentKind kind, string[]? names, CssGridTrackSize track, CssGridRepeat? repeat = null)
	{
		Kind = kind;
		Names = names ?? s_none;
		Track = track;
		Repeat = repeat;
	}

	public CssGridComponentKind Kind { get; }
	public IReadOnlyList<string> Names { get; }
	public CssGridTrackSize Track { get; }
	public CssGridRepeat? Repeat { get; }

	public bool Equals(CssGridTrackComponent o)
	{
		// The static object.Equals compares Repeat values where either side may be null. Names are
		// compared in order and with ordinal comparison.
		if (Kind != o.Kind || !Track.Equals(o.Track) || !Equals(Repeat, o.Repeat) || Names.Count != o.Names.Count)
		{
			return false;
		}
		for (var i = 0; i < Names.Count; i++)
		{
			if (!string.Equals(Names[i], o.Names[i], StringComparison.Ordinal))
			{
				return false;
			}
		}
		return true;
	}

	public override bool Equals(object? obj) => obj is CssGridTrackComponent o && Equals(o);
	/// <summary>
	/// Only the name count is hashed, not the names. Equal components still get equal hashes.
	/// </summary>
	public override int GetHashCode() => HashCodeCompat.Combine((int)Kind, Track.GetHashCode(), Names.Count);

	internal void Write(StringBuilder sb)
	{
		switch (Kind)
		{
			case CssGridComponentKind.LineNames:
				sb.Append('[').Append(string.Join(" ", Names)).Append(']');
				break;
			case CssGridComponentKind.Track:
				sb.Append(Track);
				break;
			default:
				sb.Append(Repeat);
				break;
		}
	}
}

/// <summary>Computed repeat(): kind plus count-or-auto-fill/auto-fit and its track list.</summary>
public sealed class CssGridRepeat : IEquatable<CssGridRepeat>
{
	internal CssGridRepeat(CssGridRepeatKind kind, int count, CssGridTrackComponent[] components)
	{
		Kind = kind;
		Count = count;
		Components = components;
	}

	public CssGridRepeatKind Kind { get; }
	public int Count { get; }
	public IReadOnlyList<CssGridTrackComponent> Components { get; }

	public bool Equals(CssGridRepeat? o)
		=> o is not null && (ReferenceEquals(this, o) || Kind == o.Kind && Count == o.Count && GridText.SequenceEqual(Components, o.Components));
	public override bool Equals(object? obj) => obj is CssGridRepeat o && Equals(o);
	/// <summary>
	/// Component contents are left out of the hash. Equal repeats share a count, so they hash
	/// alike.
	/// </summary>
	public override int GetHashCode() => HashCodeCompat.Combine((int)Kind, Count, Components.Count);

	public override string ToString()
	{
		var sb = new StringBuilder("repeat(");
		// The count is formatted with the invariant culture, so the output does not depend on the
		// current culture.
		var kind = Kind switch { CssGridRepeatKind.AutoFill => "auto-fill", CssGridRepeatKind.AutoFit => "auto-fit", _ => Count.ToString(CultureInfo.InvariantCulture) };
		sb.Append(kind).Append(", ");
		GridText.Write(sb, Components);
		return sb.Append(')').ToString();
	}
}
