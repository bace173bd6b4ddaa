/*
 * Holds a set of box-model style values (display, sizing, margins, padding, overflow, counters,
 * containment and similar) as a mutable group. Its setters are internal, so only this assembly can
 * fill or change it. Clone and CopyFrom duplicate a group, and Equals plus GetHashCode compare the
 * same properties, so groups are compared and keyed by content rather than by reference. A new
 * property has to be added to CopyFrom, Equals and GetHashCode together, or copies will lose it
 * and equal-looking groups will compare or hash differently.
 */
using System;
using System.Runtime.CompilerServices;
using JalleDor.Css.Values;

namespace JalleDor.Css;

/// <summary>
/// The hash is computed from properties that stay settable, so a group must not be changed while it
/// is a key in a dictionary or set, or later lookups will miss it.
/// </summary>
public sealed class BoxStyleGroup : IEquatable<BoxStyleGroup>
{
    public CssDisplay Display { get; internal set; }
    public CssBoxSizing BoxSizing { get; internal set; }
    public SizeValue Width { get; internal set; }
    public SizeValue Height { get; internal set; }
    public SizeValue MinWidth { get; internal set; }
    public SizeValue MinHeight { get; internal set; }
    public SizeValue MaxWidth { get; internal set; }
    public SizeValue MaxHeight { get; internal set; }
    public SizeValue MarginTop { get; internal set; }
    public SizeValue MarginRight { get; internal set; }
    public SizeValue MarginBottom { get; internal set; }
    public SizeValue MarginLeft { get; internal set; }
    public LengthPercentage PaddingTop { get; internal set; }
    public LengthPercentage PaddingRight { get; internal set; }
    public LengthPercentage PaddingBottom { get; internal set; }
    public LengthPercentage PaddingLeft { get; internal set; }
    public CssOverflow OverflowX { get; internal set; }
    public CssOverflow OverflowY { get; internal set; }
    public AspectRatioValue AspectRatio { get; internal set; }
    public CssVerticalAlign VerticalAlign { get; internal set; }
    public CssFieldSizing FieldSizing { get; internal set; }
    public CssContainerType ContainerType { get; internal set; }
    public CssList<string> ContainerName { get; internal set; }
    public int WebkitLineClamp { get; internal set; }
    public CssBoxOrient WebkitBoxOrient { get; internal set; }
    public CssContent Content { get; internal set; }
    public CssCounterList CounterReset { get; internal set; }
    public CssCounterList CounterIncrement { get; internal set; }
    public CssCounterList CounterSet { get; internal set; }
    public CssTableLayout TableLayout { get; internal set; }
    public CssAppearance Appearance { get; internal set; }
    public CssResize Resize { get; internal set; }
    public CssContain Contain { get; internal set; }

    /// <summary>
    /// MemberwiseClone makes a shallow copy: the clone points at the same ContainerName, Content
    /// and counter-list instances as the source.
    /// </summary>
    internal BoxStyleGroup Clone() => (BoxStyleGroup)MemberwiseClone();

    /// <summary>
    /// Overwrites every property with the value from other while keeping this instance, so existing
    /// references to it see the new values; like Clone, it copies references, not the objects
    /// behind them. A null other throws on the first property read.
    /// </summary>
    internal void CopyFrom(BoxStyleGroup other)
    {
        Display = other.Display; BoxSizing = other.BoxSizing;
        Width = other.Width; Height = other.Height; MinWidth = other.MinWidth; MinHeight = other.MinHeight; MaxWidth = other.MaxWidth; MaxHeight = other.MaxHeight;
        MarginTop = other.MarginTop; MarginRight = other.MarginRight; MarginBottom = other.MarginBottom; MarginLeft = other.MarginLeft;
        PaddingTop = other.PaddingTop; PaddingRight = other.PaddingRight; PaddingBottom = other.PaddingBottom; PaddingLeft = other.PaddingLeft;
        OverflowX = other.OverflowX; OverflowY = other.OverflowY; AspectRatio = other.AspectRatio; VerticalAlign = other.VerticalAlign; FieldSizing = other.FieldSizing;
        ContainerType = other.ContainerType; ContainerName = other.ContainerName;
        WebkitLineClamp = other.WebkitLineClamp; WebkitBoxOrient = other.WebkitBoxOrient;
        Content = other.Content; CounterReset = other.CounterReset; CounterIncrement = other.CounterIncrement; CounterSet = other.CounterSet;
        TableLayout = other.TableLayout; Appearance = other.Appearance; Resize = other.Resize; Contain = other.Contain;
    }

    /// <summary>
    /// Checks reference identity first as a shortcut, then null, then each property in declaration
    /// order, returning false at the first difference. Members that are hashed as int casts compare
    /// with !=, value members use their own Equals, and the reference-typed lists and content go
    /// through object.Equals so that two nulls count as equal.
    /// </summary>
    public bool Equals(BoxStyleGroup? other)
    {
        if (ReferenceEquals(this, other)) return true;
        if (other is null) return false;
        if (Display != other.Display) return false;
        if (BoxSizing != other.BoxSizing) return false;
        if (!Width.Equals(other.Width)) return false;
        if (!Height.Equals(other.Height)) return false;
        if (!MinWidth.Equals(other.MinWidth)) return false;
        if (!MinHeight.Equals(other.MinHeight)) return false;
        if (!MaxWidth.Equals(other.MaxWidth)) return false;
        if (!MaxHeight.Equals(other.MaxHeight)) return false;
        if (!MarginTop.Equals(other.MarginTop)) return false;
        if (!MarginRight.Equals(other.MarginRight)) return false;
        if (!MarginBottom.Equals(other.MarginBottom)) return false;
        if (!MarginLeft.Equals(other.MarginLeft)) return false;
        if (!PaddingTop.Equals(other.PaddingTop)) return false;
        if (!PaddingRight.Equals(other.PaddingRight)) return false;
        if (!PaddingBottom.Equals(other.PaddingBottom)) return false;
        if (!PaddingLeft.Equals(other.PaddingLeft)) return false;
        if (OverflowX != other.OverflowX) return false;
        if (OverflowY != other.OverflowY) return false;
        if (!AspectRatio.Equals(other.AspectRatio)) return false;
        if (!VerticalAlign.Equals(other.VerticalAlign)) return false;
        if (FieldSizing != other.FieldSizing) return false;
        if (ContainerType != other.ContainerType) return false;
        // object.Equals returns true when both sides are null and false when only one is;
        // otherwise it defers to ContainerName's own Equals.
        if (!object.Equals(ContainerName, other.ContainerName)) return false;
        if (WebkitLineClamp != other.WebkitLineClamp) return false;
        if (WebkitBoxOrient != other.WebkitBoxOrient) return false;
        if (!object.Equals(Content, other.Content)) return false;
        if (!object.Equals(CounterReset, other.CounterReset)) return false;
        if (!object.Equals(CounterIncrement, other.CounterIncrement)) return false;
        if (!object.Equals(CounterSet, other.CounterSet)) return false;
        if (TableLayout != other.TableLayout) return false;
        if (Appearance != other.Appearance) return false;
        if (Resize != other.Resize) return false;
        if (Contain != other.Contain) return false;
        return true;
    }

    /// <summary>
    /// Any object that is not a BoxStyleGroup, including null, yields false.
    /// </summary>
    public override bool Equals(object? obj) => obj is BoxStyleGroup other && Equals(other);

    /// <summary>
    /// Folds the properties into one value through nested HashCodeCompat.Combine calls seeded with
    /// 0, so the innermost call takes Display and the outermost takes Contain. Enums are cast to
    /// int and null reference members contribute 0, which keeps the hash consistent with Equals
    /// treating two nulls as equal.
    /// </summary>
    public override int GetHashCode() =>
        HashCodeCompat.Combine(HashCodeCompat.Combine(HashCodeCompat.Combine(HashCodeCompat.Combine(HashCodeCompat.Combine(HashCodeCompat.Combine(HashCodeCompat.Combine(HashCodeCompat.Combine(HashCodeCompat.Combine(HashCodeCompat.Combine(HashCodeCompat.Combine(HashCodeCompat.Combine(HashCodeCompat.Combine(HashCodeCompat.Combine(HashCodeCompat.Combine(HashCodeCompat.Combine(HashCodeCompat.Combine(HashCodeCompat.Combine(HashCodeCompat.Combine(HashCodeCompat.Combine(HashCodeCompat.Combine(HashCodeCompat.Combine(HashCodeCompat.Combine(HashCodeCompat.Combine(HashCodeCompat.Combine(HashCodeCompat.Combine(HashCodeCompat.Combine(HashCodeCompat.Combine(HashCodeCompat.Combine(HashCodeCompat.Combine(HashCodeCompat.Combine(HashCodeCompat.Combine(HashCodeCompat.Combine(0, (int)Display), (int)BoxSizing), Width.GetHashCode()), Height.GetHashCode()), MinWidth.GetHashCode()), MinHeight.GetHashCode()), MaxWidth.GetHashCode()), MaxHeight.GetHashCode()), MarginTop.GetHashCode()), MarginRight.GetHashCode()), MarginBottom.GetHashCode()), MarginLeft.GetHashCode()), PaddingTop.GetHashCode()), PaddingRight.GetHashCode()), PaddingBottom.GetHashCode()), PaddingLeft.GetHashCode()), (int)OverflowX), (int)OverflowY), AspectRatio.GetHashCode()), VerticalAlign.GetHashCode()), (int)FieldSizing),
              (int)ContainerType), ContainerName?.GetHashCode() ?? 0), WebkitLineClamp.GetHashCode()), (int)WebkitBoxOrient),
              Content?.GetHashCode() ?? 0), CounterReset?.GetHashCode() ?? 0), CounterIncrement?.GetHashCode() ?? 0), CounterSet?.GetHashCode() ?? 0),
              (int)TableLayout), (int)Appearance), (int)Resize), (int)Contain);
}
