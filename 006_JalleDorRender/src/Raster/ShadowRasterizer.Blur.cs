using System;

namespace JalleDor.Render.Raster;

internal sealed partial class ShadowRasterizer
{
    internal readonly partial struct CacheKey
    {
        public bool Equals(CacheKey other) =>
            _shape.Equals(other._shape) && _offsetX.Equals(other._offsetX) && _offsetY.Equals(other._offsetY)
            && _blur.Equals(other._blur) && _spread.Equals(other._spread) && _inset == other._inset
            && _ctm.Equals(other._ctm) && _window.Equals(other._window) && _workPixels == other._workPixels;

        public override int GetHashCode() =>
            HashCode.Combine(_shape, _offsetX, _offsetY, _blur, _spread, _inset, _ctm, HashCode.Combine(_window, _workPixels));
    }

    /// <summary>
    /// The separable blurs of the shadow masks. Edges repeat their outermost value, so a field
    /// that is 0 (outset) or 1 (inset) at its border blurs as if it went on that way.
    /// </summary>
    internal static class Blur
    {
        /// <summary>Largest kernel radius convolved exactly; wider blurs take three box passes.</summary>
        private const int MaxExactRadius = 32;

        /// <summary>
        /// The resolution divisor the low-resolution path may use for σ: 1 below σ = 16, then
        /// σ/8, so the blur at the reduced resolution keeps a σ of about 8 pixels.
        /// </summary>
        public static int DownsampleFactor(float sigma) => sigma < 16f ? 1 : (int)(sigma / 8f);

        /// <summary>How far the blur reaches, in device pixels: 3σ, plus one low-resolution pixel.</summary>
        public static int Support(float sigma, int factor) => (int)MathF.Ceiling(sigma * 3f) + factor;

        /// <summary>
        /// Gaussian blur of a width x height field in place. The field's device origin does not
        /// change the kernel; it is named for callers that place the field.
        /// </summary>
        public static void Gaussian(float[] field, int width, int height, float sigma, int originX, int originY)
        {
            int radius = (int)MathF.Ceiling(sigma * 3f);
            if (!(sigma > 0f) || radius <= 0 || width <= 0 || height <= 0) { return; }
            if (radius > MaxExactRadius)
            {
                BoxBlurLow(field, width, height, sigma);
                return;
            }
            var kernel = new float[2 * radius + 1];
            float sum = 0f;
            for (int i = -radius; i <= radius; i++) { sum += kernel[i + radius] = MathF.Exp(-(i * i) / (2f * sigma * sigma)); }
            for (int i = 0; i < kernel.Length; i++) { kernel[i] /= sum; }
            var tmp = new float[Math.Max(width, height)];
            for (int y = 0; y < height; y++) { Convolve(field, y * width, width, 1, kernel, radius, tmp); }
            for (int x = 0; x < width; x++) { Convolve(field, x, height, width, kernel, radius, tmp); }
        }

        /// <summary>
        /// Approximates a Gaussian of σ <paramref name="sigma"/> with three box blurs per axis, whose
        /// widths are chosen so their combined variance matches σ².
        /// </summary>
        public static void BoxBlurLow(float[] field, int width, int height, float sigma)
        {
            if (!(sigma > 0f) || width <= 0 || height <= 0) { return; }
            double ideal = Math.Sqrt(12.0 * sigma * sigma / 3 + 1);
            int wl = (int)Math.Floor(ideal);
            if (wl % 2 == 0) { wl--; }
            int m = (int)Math.Round((12.0 * sigma * sigma - 3 * wl * wl - 12 * wl - 9) / (-4.0 * wl - 4));
            var tmp = new float[Math.Max(width, height)];
            for (int pass = 0; pass < 3; pass++)
            {
                int r = ((pass < m ? wl : wl + 2) - 1) / 2;
                if (r <= 0) { continue; }
                for (int y = 0; y < height; y++) { Box(field, y * width, width, 1, r, tmp); }
                for (int x = 0; x < width; x++) { Box(field, x, height, width, r, tmp); }
            }
        }

        /// <summary>
        /// Bilinearly upsamples a low-resolution field, whose pixel (0, 0) covers device pixels
        /// [lowX·k, lowX·k + k) x [lowY·k, lowY·k + k), into a device field at (outX, outY).
        /// </summary>
        public static void UpsampleInto(float[] low, int lowW, int lowH, int k, int lowX, int lowY,
            int outX, int outY, float[] output, int outW, int outH)
        {
            if (lowW <= 0 || lowH <= 0) { return; }
            float inv = 1f / k;
            for (int y = 0; y < outH; y++)
            {
                float fy = (outY + y + 0.5f) * inv - lowY - 0.5f;
                int y0 = (int)MathF.Floor(fy);
                float ty = fy - y0;
                int r0 = Math.Clamp(y0, 0, lowH - 1) * lowW, r1 = Math.Clamp(y0 + 1, 0, lowH - 1) * lowW;
                for (int x = 0; x < outW; x++)
                {
                    float fx = (outX + x + 0.5f) * inv - lowX - 0.5f;
                    int x0 = (int)MathF.Floor(fx);
                    float tx = fx - x0;
                    int c0 = Math.Clamp(x0, 0, lowW - 1), c1 = Math.Clamp(x0 + 1, 0, lowW - 1);
                    float top = low[r0 + c0] + (low[r0 + c1] - low[r0 + c0]) * tx;
                    float bottom = low[r1 + c0] + (low[r1 + c1] - low[r1 + c0]) * tx;
                    output[y * outW + x] = top + (bottom - top) * ty;
                }
            }
        }

        private static void Convolve(float[] data, int offset, int count, int stride, float[] kernel, int radius, float[] tmp)
        {
            for (int i = 0; i < count; i++) { tmp[i] = data[offset + i * stride]; }
            int last = count - 1;
            for (int i = 0; i < count; i++)
            {
                float sum = 0f;
                for (int k = -radius; k <= radius; k++) { sum += kernel[k + radius] * tmp[Math.Clamp(i + k, 0, last)]; }
                data[offset + i * stride] = sum;
            }
        }

        // One running-sum box pass of radius r along a line.
        private static void Box(float[] data, int offset, int count, int stride, int r, float[] tmp)
        {
            for (int i = 0; i < count; i++) { tmp[i] = data[offset + i * stride]; }
            int last = count - 1;
            float inv = 1f / (2 * r + 1);
            float sum = 0f;
            for (int k = -r; k <= r; k++) { sum += tmp[Math.Clamp(k, 0, last)]; }
            for (int i = 0; i < count; i++)
            {
                data[offset + i * stride] = sum * inv;
                sum += tmp[Math.Clamp(i + r + 1, 0, last)] - tmp[Math.Clamp(i - r, 0, last)];
            }
        }
    }
}
