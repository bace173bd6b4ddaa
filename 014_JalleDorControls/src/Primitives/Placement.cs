/*
 * Describes how a floating element attaches to its anchor, as an immutable pair of a side and an
 * alignment along that side. Twelve predefined values cover every physical side with center, start
 * and end alignment, and `All` lists them for automatic placement. `Opposite` and
 * `OppositeAlignment` flip one component and keep the other. `TryParse` reads CSS-style text such
 * as "top" or "bottom-end", and `ToString` writes the same form for the four physical sides.
 */
namespace JalleDor.Controls.Primitives;

/// <summary>
/// 浮层「怎么贴锚点」——方位（基准侧 × 对齐）。
/// 基准侧是上/右/下/左，或者按读取方向（<see cref="PopperState.Rtl"/>）解析成左/右的 inline-start / inline-end；
/// 对齐是 start / center / end。
/// </summary>
public readonly struct Placement : IEquatable<Placement>
{
    /// <summary>
    /// Align defaults to Center, which is exactly what `IsBase` tests, so `new(side)` always yields
    /// a base placement.
    /// </summary>
    public Placement(Side side, PopperAlign align = PopperAlign.Center)
    {
        Side = side;
        Align = align;
    }

    public Side Side { get; }

    public PopperAlign Align { get; }

    /// <summary>是否是「不带对齐」的基准方位（top / right / bottom / left）。</summary>
    public bool IsBase => Align == PopperAlign.Center;

    #region Factories
    /// <summary>
    /// Each side gets a base, a start and an end value; these twelve, in this order, are what `All`
    /// is built from.
    /// </summary>
    public static Placement Top { get; } = new(Side.Top);
    public static Placement TopStart { get; } = new(Side.Top, PopperAlign.Start);
    public static Placement TopEnd { get; } = new(Side.Top, PopperAlign.End);
    public static Placement Right { get; } = new(Side.Right);
    public static Placement RightStart { get; } = new(Side.Right, PopperAlign.Start);
    public static Placement RightEnd { get; } = new(Side.Right, PopperAlign.End);
    public static Placement Bottom { get; } = new(Side.Bottom);
    public static Placement BottomStart { get; } = new(Side.Bottom, PopperAlign.Start);
    public static Placement BottomEnd { get; } = new(Side.Bottom, PopperAlign.End);
    public static Placement Left { get; } = new(Side.Left);
    public static Placement LeftStart { get; } = new(Side.Left, PopperAlign.Start);
    public static Placement LeftEnd { get; } = new(Side.Left, PopperAlign.End);

    /// <summary>
    /// 全部 12 种方位（按侧依次排列，每侧是基准、start、end），
    /// 自动方位的备选列表默认取它。
    /// </summary>
    public static IReadOnlyList<Placement> All { get; } =
    [
        Top, TopStart, TopEnd, Right, RightStart, RightEnd, Bottom, BottomStart, BottomEnd, Left, LeftStart, LeftEnd
    ];
    #endregion

    #region 基本运算
    /// <summary>主轴方向的对面方位（top↔bottom、left↔right，对齐保持不变）。</summary>
    public Placement Opposite => new(OppositeSide(Side), Align);

    /// <summary>对齐翻转到另一端的方位（start↔end，基准侧保持不变；center 保持不变）。</summary>
    public Placement OppositeAlignment =>
        new(Side, Align switch
        {
            PopperAlign.Start => PopperAlign.End,
            PopperAlign.End => PopperAlign.Start,
            _ => PopperAlign.Center
        });

    /// <summary>基准侧是否垂直方向（top、bottom）。</summary>
    public bool IsVertical => Side is Side.Top or Side.Bottom;
    #endregion

    #region 静态帮助
    /// <summary>
    /// 把 <paramref name="side"/> 解析到具体的物理侧：上/下/左/右原样返回，
    /// inline-start / inline-end 按读取方向翻译成左/右。
    /// </summary>
    public static Side ResolveSide(Side side, bool rtl) => side switch
    {
        Side.InlineStart => rtl ? Side.Right : Side.Left,
        Side.InlineEnd => rtl ? Side.Left : Side.Right,
        _ => side
    };

    /// <summary>
    /// Any value not matched above falls through to InlineStart, which covers InlineEnd, so inline
    /// sides swap with each other without being resolved against reading direction.
    /// </summary>
    public static Side OppositeSide(Side side) => side switch
    {
        Side.Top => Side.Bottom,
        Side.Bottom => Side.Top,
        Side.Left => Side.Right,
        Side.Right => Side.Left,
        Side.InlineStart => Side.InlineEnd,
        _ => Side.InlineStart
    };

    /// <summary>
    /// The names match what `TryParse` accepts for a base placement, so `ToString` of Top gives
    /// "top" and of InlineStart gives "inline-start".
    /// </summary>
    public static string SideName(Side side) => side switch
    {
        Side.Top => "top",
        Side.Right => "right",
        Side.Bottom => "bottom",
        Side.Left => "left",
        Side.InlineStart => "inline-start",
        _ => "inline-end"
    };

    /// <summary>
    /// Anything other than Start or End prints as "center", though `ToString` never asks for it
    /// because base placements print only the side.
    /// </summary>
    public static string AlignName(PopperAlign align) => align switch
    {
        PopperAlign.Start => "start",
        PopperAlign.End => "end",
        _ => "center"
    };

    /// <summary>解析 CSS 风格写法的方位：top、top-start、top-end … 对齐不写时是 center（基准方位）。</summary>
    public static bool TryParse(string? text, out Placement placement)
    {
        // The out value is set before any early return, so a failed parse always leaves it as the
        // default placement.
        placement = default;
        if (text is null)
        {
            return false;
        }

        Side side;
        // The inline names contain a dash, so they are matched as whole strings first; the generic
        // split below would cut them to "inline" and reject them. The only accepted inline forms
        // are therefore "inline-start" and "inline-end", always with center alignment.
        if (text == "inline-start")
        {
            side = Side.InlineStart;
            text = "inline";
        }
        else if (text == "inline-end")
        {
            side = Side.InlineEnd;
            text = "inline";
        }
        else
        {
            // The side is the text up to the first dash, for example "bottom-end" gives "bottom".
            // Text with no dash is used whole, so "" or "Top" reach the default branch and fail,
            // because matching is case-sensitive.
            int dash = text.IndexOf('-');
            string prefix = dash < 0 ? text : text[..dash];
            switch (prefix)
            {
                case "top": side = Side.Top; break;
                case "right": side = Side.Right; break;
                case "bottom": side = Side.Bottom; break;
                case "left": side = Side.Left; break;
                default: return false;
            }
        }

        var align = PopperAlign.Center;
        if (side != Side.InlineStart && side != Side.InlineEnd)
        {
            // Everything after the first dash must be exactly "start" or "end". "top-center",
            // "top-" and "top-start-x" all return false, and no dash means center.
            int dash = text.IndexOf('-');
            if (dash >= 0)
            {
                switch (text[(dash + 1)..])
                {
                    case "start": align = PopperAlign.Start; break;
                    case "end": align = PopperAlign.End; break;
                    default: return false;
                }
            }
        }

        placement = new Placement(side, align);
        return true;
    }

    /// <summary>
    /// Wraps `TryParse` and throws a FormatException that quotes the rejected text, including when
    /// the text is null.
    /// </summary>
    public static Placement Parse(string? text) =>
        TryParse(text, out var placement) ? placement : throw new FormatException("无效的方位：" + text);
    #endregion

    #region 相等判断与其他
    /// <summary>
    /// Both components must match, so TopStart and TopEnd are different placements even though they
    /// share a side.
    /// </summary>
    public bool Equals(Placement other) => Side == other.Side && Align == other.Align;

    public override bool Equals(object? obj) => obj is Placement o && this.Equals(o);

    /// <summary>
    /// Hashes from the same two fields that `Equals` compares, so equal placements always hash
    /// equally.
    /// </summary>
    public override int GetHashCode() => ((byte)Side) * 3 + (byte)Align;

    public static bool operator ==(Placement a, Placement b) => a.Equals(b);

    public static bool operator !=(Placement a, Placement b) => !a.Equals(b);

    /// <summary>
    /// A base placement prints only its side, for example Top gives "top" and TopEnd gives
    /// "top-end".
    /// </summary>
    public override string ToString() =>
        IsBase ? SideName(Side) : SideName(Side) + "-" + AlignName(Align);
    #endregion

    #region 内部应用
    /// <summary>基准侧所在的轴：上/下为 Y，左/右为 X。</summary>
    internal Axis SideAxis => IsVertical ? Axis.Y : Axis.X;

    /// <summary>对齐所沿的轴：上/下为 X，左/右为 Y。</summary>
    internal Axis AlignmentAxis => IsVertical ? Axis.X : Axis.Y;
    #endregion
}
