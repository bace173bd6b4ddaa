/*
 * Static geometry helpers for drawing replaced content. Place sizes and positions content inside a
 * box according to object-fit and object-position. Crop maps the part of that drawn rectangle left
 * visible by the box back to a source rectangle in bitmap pixels; Place's result is the dst that
 * Crop expects. SnapToDevice rounds a rectangle's edges to device pixels.
 */
using System;
using JalleDor.Css.Values;

namespace JalleDor.UI;

/// <summary>
/// 按 CSS object-fit / object-position 计算可替换内容的绘制矩形与源裁剪矩形；本类型无状态。
/// </summary>
internal static class ObjectFitting
{
    /// <summary>
    /// 依 fit/position 求绘制矩形：<paramref name="natural"/> 可用时按 fit 缩放，
    /// 否则有 <paramref name="naturalRatio"/> 时按比例装入（cover 时覆盖）包围盒。<paramref name="box"/> 的负尺寸按空处理。
    /// </summary>
    public static Rect Place(CssObjectFit fit, PositionValue position, Size natural, float? naturalRatio, Rect box)
    {
        float bw = MathF.Max(0, box.Width);
        float bh = MathF.Max(0, box.Height);
        float nw = natural.Width;
        float nh = natural.Height;

        float w = bw;
        float h = bh;

        // Fill leaves w and h at the box size, stretching the content.
        if (fit != CssObjectFit.Fill)
        {
            if (nw > 0 && nh > 0 && !float.IsInfinity(nw) && !float.IsInfinity(nh))
            {
                // Example: natural size 200×100 in a 100×100 box gives contain 0.5 (100×50) and
                // cover 1.0 (200×100). Scale-down also gives 0.5, and none keeps 200×100.
                float containScale = MathF.Min(bw / nw, bh / nh);
                float scale = fit switch
                {
                    CssObjectFit.Contain => containScale,
                    CssObjectFit.Cover => MathF.Max(bw / nw, bh / nh),
                    CssObjectFit.None => 1.0f,
                    // scale-down 取 none 与 contain 中较小者
                    _ => MathF.Min(1.0f, containScale),
                };
                // A NaN, zero, negative or infinite scale collapses the content to an empty 0×0
                // rectangle.
                if (!(scale > 0.0f) || float.IsInfinity(scale)) scale = 0.0f;
                w = nw * scale;
                h = nh * scale;
            }
            else if (naturalRatio is float r && r > 0 && !float.IsInfinity(r) && bw > 0 && bh > 0)
            {
                // 只有固有比例时按比例装入或覆盖包围盒
                bool fill = fit == CssObjectFit.Cover;
                // When the box is relatively narrower than the ratio (bw/bh < r), contain matches
                // the width and cover matches the height. Example: a 100×100 box with r = 2 gives
                // 100×50 for contain and 200×100 for cover.
                if ((bw / bh < r) != fill)
                {
                    w = bw;
                    h = bw / r;
                }
                else
                {
                    h = bh;
                    w = bh * r;
                }
            }
        }

        // If neither the natural size nor the ratio is usable, w and h are still the box size, so
        // any fit acts like fill. Finite then maps NaN to 0 and clamps to ±1e7.
        w = Finite(w);
        h = Finite(h);
        // The free space bw - w is negative when the content overflows (cover, none), and it is
        // handed to the position as is.
        float x = box.X + Finite(position.ResolveX(bw - w));
        float y = box.Y + Finite(position.ResolveY(bh - h));

        return new Rect(x, y, w, h);
    }

    /// <summary>
    /// 依绘制矩形 <paramref name="dst"/> 与包围盒 <paramref name="box"/> 求位图中的源矩形 <paramref name="source"/>
    /// 与可见的目标矩形 <paramref name="visible"/>（两者交集）。交集为空或源矩形为空时返回 <see langword="false"/>。
    /// </summary>
    public static bool Crop(Rect dst, Rect box, int bitmapWidth, int bitmapHeight, out Rect source, out Rect visible)
    {
        source = default;
        visible = default;
        if (!(dst.Width > 0) || !(dst.Height > 0) || bitmapWidth <= 0 || bitmapHeight <= 0) return false;

        Rect isect = dst.Intersect(box);
        if (!(isect.Width > 0) || !(isect.Height > 0)) return false;
        visible = isect;

        // A fully visible dst maps to the whole bitmap with no scaling arithmetic.
        if (isect == dst)
        {
            source = new Rect(0, 0, bitmapWidth, bitmapHeight);
            return true;
        }

        // Example: a 200 px wide bitmap drawn 400 wide gives sx 0.5, so a visible part starting
        // 100 px into dst starts at source x 50.
        double sx = (double)bitmapWidth / dst.Width;
        double sy = (double)bitmapHeight / dst.Height;
        double l = (isect.Left - (double)dst.Left) * sx;
        double t = (isect.Top - (double)dst.Top) * sy;
        double r = (isect.Right - (double)dst.Left) * sx;
        double b = (isect.Bottom - (double)dst.Top) * sy;

        // Clamping keeps the source inside the bitmap and guarantees r ≥ l and b ≥ t.
        l = Math.Max(0, Math.Min(bitmapWidth, l));
        r = Math.Max(l, Math.Min(bitmapWidth, r));
        t = Math.Max(0, Math.Min(bitmapHeight, t));
        b = Math.Max(t, Math.Min(bitmapHeight, b));

        source = Rect.FromLTRB((float)l, (float)t, (float)r, (float)b);
        return source.Width > 0 && source.Height > 0;
    }

    /// <summary>量化到设备像素；比例无效或量化后为空时返回原值。</summary>
    public static Rect SnapToDevice(Rect dst, float scale)
    {
        if (!(scale > 0.0f) || float.IsInfinity(scale)) return dst;
        double s = scale;
        // Rounds half up at device scale. Example: with scale 2, v = 10.3 gives floor(21.1) / 2 =
        // 10.5.
        static float P(float v, double s) => (float)(Math.Floor(v * s + 0.5) / s);

        float l = P(dst.Left, s), t = P(dst.Top, s);
        float r = P(dst.Right, s), b = P(dst.Bottom, s);
        return r > l && b > t ? Rect.FromLTRB(l, t, r, b) : dst;
    }

    private static float Finite(float v) => float.IsNaN(v) ? 0.0f : Math.Max(-1e7f, Math.Min(1e7f, v));
}
