/*
 * Describes image filters as immutable records: a Gaussian blur, a drop shadow, or a 4x5 color
 * matrix to which brightness, contrast, invert, opacity, grayscale, sepia, saturate and hue
 * rotation are all reduced. Numeric inputs are sanitized at construction, so NaN, infinite or
 * negative values become finite, bounded numbers before a renderer sees them. GetOutset reports
 * how far each operation can spread pixels beyond the source bounds. ToString and the element-wise
 * matrix equality let records print and compare by value.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using JalleDor.Foundation;

namespace JalleDor.Graphics;

/// <summary>A closed set of filter operations.</summary>
public closed record FilterOperation {
    /// <summary>
    /// Retrieves the sanitize sigma.
    /// </summary>
    [SuppressMessage("Style", "IDE0046:Convert to conditional expression", Justification = "Multi-line conditional is more readable here.")]
    internal static float SanitizeSigma(float v) {
        // A NaN or negative sigma means no blur; positive infinity becomes float.MaxValue, which
        // Reach later caps at 1e7.
        if (float.IsNaN(v) || v < 0) {
            return 0;
        }
        if (float.IsPositiveInfinity(v)) {
            return float.MaxValue;
        }
        return v;
    }

    /// <summary>
    /// Retrieves the sanitize offset.
    /// </summary>
    internal static float SanitizeOffset(float v)
        => float.IsNaN(v) || float.IsInfinity(v) ? 0 : v;

    /// <summary>Creates a value.</summary>
    public static BlurFilterOperation Blur(float stdDeviation)
        => new(stdDeviation, stdDeviation);

    /// <summary>Creates a value.</summary>
    public static BlurFilterOperation Blur(float stdDeviationX, float stdDeviationY)
        => new(stdDeviationX, stdDeviationY);

    /// <summary>Creates a value.</summary>
    public static DropShadowFilterOperation DropShadow(float offsetX, float offsetY,
        float stdDeviation, Color color)
        => new(offsetX, offsetY, stdDeviation, stdDeviation, color);

    /// <summary>Creates a value.</summary>
    public static ColorMatrixFilterOperation ColorMatrix(IReadOnlyList<float> matrix) {
        ArgumentNullException.ThrowIfNull(matrix);
        // Exactly 20 values are required: four output rows, each with four channel weights plus an
        // offset.
        if (matrix.Count != 20) {
            throw new ArgumentException("A color matrix has exactly 20 coefficients.", nameof(matrix));
        }
        var coefficients = new float[20];
        for (int i = 0; i < 20; i++) {
            float c = matrix[i];
            // Non-finite coefficients become 0, and the values are copied, so later changes to the
            // caller's list cannot alter the record.
            coefficients[i] = float.IsNaN(c) || float.IsInfinity(c) ? 0 : c;
        }
        return new ColorMatrixFilterOperation(coefficients);
    }

    /// <summary>Creates a brightness operation.</summary>
    public static ColorMatrixFilterOperation Brightness(float amount)
        => Linear(NonNegative(amount), 0);

    /// <summary>Creates a contrast operation.</summary>
    public static ColorMatrixFilterOperation Contrast(float amount) {
        float v = NonNegative(amount);
        // Slope v with intercept 0.5 - 0.5v pivots around mid-gray; amount 2 gives slope 2 and
        // intercept -0.5, so 0.5 stays 0.5 while 0.75 becomes 1.
        return Linear(v, 0.5f - 0.5f * v);
    }

    /// <summary>Creates an invert operation.</summary>
    public static ColorMatrixFilterOperation Invert(float amount) {
        float v = Clamp01(amount);
        // Maps x to (1 - 2v)x + v: amount 1 gives 1 - x, amount 0.5 gives a constant 0.5, and
        // amount 0 leaves x unchanged.
        return Linear(1 - 2 * v, v);
    }

    /// <summary>Creates an opacity operation.</summary>
    public static ColorMatrixFilterOperation Opacity(float amount) {
        var m = Identity();
        // Index 18 is the alpha-to-alpha weight, so alpha is scaled by the clamped amount.
        m[18] = Clamp01(amount);
        return new ColorMatrixFilterOperation(m);
    }

    /// <summary>Creates a grayscale operation.</summary>
    public static ColorMatrixFilterOperation Grayscale(float amount) {
        // v is the share of the original color that remains: amount 1 gives v = 0, which leaves
        // the pure luminance weights 0.2126, 0.7152 and 0.0722 in every row; amount 0 gives v = 1
        // and the identity.
        float v = 1 - Clamp01(amount);
        return Rgb(
            0.2126f + 0.7874f * v, 0.7152f - 0.7152f * v, 0.0722f - 0.0722f * v,
            0.2126f - 0.2126f * v, 0.7152f + 0.2848f * v, 0.0722f - 0.0722f * v,
            0.2126f - 0.2126f * v, 0.7152f - 0.7152f * v, 0.0722f + 0.9278f * v);
    }

    /// <summary>Creates a sepia operation.</summary>
    public static ColorMatrixFilterOperation Sepia(float amount) {
        // As in Grayscale, amount 0 yields the identity and amount 1 the full sepia weights.
        float v = 1 - Clamp01(amount);
        return Rgb(
            0.393f + 0.607f * v, 0.769f - 0.769f * v, 0.189f - 0.189f * v,
            0.349f - 0.349f * v, 0.686f + 0.314f * v, 0.168f - 0.168f * v,
            0.272f - 0.272f * v, 0.534f - 0.534f * v, 0.131f + 0.869f * v);
    }

    /// <summary>Creates a saturation operation.</summary>
    public static ColorMatrixFilterOperation Saturate(float amount) {
        // Unlike Grayscale, v is the amount itself and may exceed 1, which boosts saturation; 1 is
        // the identity and 0 is full desaturation.
        float v = NonNegative(amount);
        return Rgb(
            0.213f + 0.787f * v, 0.715f - 0.715f * v, 0.072f - 0.072f * v,
            0.213f - 0.213f * v, 0.715f + 0.285f * v, 0.072f - 0.072f * v,
            0.213f - 0.213f * v, 0.715f - 0.715f * v, 0.072f + 0.928f * v);
    }

    /// <summary>Creates a hue-rotation operation.</summary>
    public static ColorMatrixFilterOperation HueRotate(float degrees) {
        if (float.IsNaN(degrees) || float.IsInfinity(degrees)) {
            degrees = 0;
        }
        // The modulo keeps the angle within (-360, 360) before conversion; 0 degrees gives c = 1
        // and s = 0, which produce the identity matrix.
        double radians = (degrees % 360) * Math.PI / 180;
        float c = (float)Math.Cos(radians), s = (float)Math.Sin(radians);
        return Rgb(
            0.213f + c * 0.787f - s * 0.213f, 0.715f - c * 0.715f - s * 0.715f, 0.072f - c * 0.072f + s * 0.928f,
            0.213f - c * 0.213f + s * 0.143f, 0.715f + c * 0.285f + s * 0.140f, 0.072f - c * 0.072f - s * 0.283f,
            0.213f - c * 0.213f - s * 0.787f, 0.715f - c * 0.715f + s * 0.715f, 0.072f + c * 0.928f + s * 0.072f);
    }

    /// <summary>
    /// NaN and negatives become 0, and infinity becomes the finite 1e6, so matrix coefficients stay
    /// finite.
    /// </summary>
    private static float NonNegative(float v)
        => float.IsNaN(v) || v < 0 ? 0 : float.IsInfinity(v) ? 1e6f : v;

    /// <summary>
    /// NaN counts as 0; other values are clamped into 0..1.
    /// </summary>
    private static float Clamp01(float v)
        => float.IsNaN(v) ? 0 : v < 0 ? 0 : v > 1 ? 1 : v;

    private static float[] Identity() {
        // Row-major 4x5: row n is [coefficients | offset] for output channel n.
        var m = new float[20];
        // Indices 0, 6, 12 and 18 form the diagonal of the 4x5 layout, so each channel maps to
        // itself with zero offset.
        m[0] = m[6] = m[12] = m[18] = 1;
        return m;
    }

    private static ColorMatrixFilterOperation Linear(float slope, float intercept) {
        var m = new float[20];
        m[0] = m[6] = m[12] = slope;
        // Red, green and blue offsets sit in column 4; the alpha row keeps weight 1 at index 18
        // and a zero offset, so alpha passes through unchanged.
        m[4] = m[9] = m[14] = intercept;
        m[18] = 1;
        return new ColorMatrixFilterOperation(m);
    }

    // Alpha is preserved throughout; only the color channels are recombined.
    private static ColorMatrixFilterOperation Rgb(
            float a00, float a01, float a02,
            float a10, float a11, float a12,
            float a20, float a21, float a22)
        => new(new[] {
            a00, a01, a02, 0, 0,
            a10, a11, a12, 0, 0,
            a20, a21, a22, 0, 0,
            0, 0, 0, 1, 0 });

    /// <summary>
    /// Computes the outset.
    /// </summary>
    public void GetOutset(out float left, out float top, out float right, out float bottom) {
        (left, top, right, bottom) = this switch {
            BlurFilterOperation blur => (Reach(blur.StdDeviationX), Reach(blur.StdDeviationY),
                Reach(blur.StdDeviationX), Reach(blur.StdDeviationY)),
            DropShadowFilterOperation shadow => (
                Math.Max(0, Reach(shadow.StdDeviationX) - shadow.OffsetX),
                Math.Max(0, Reach(shadow.StdDeviationY) - shadow.OffsetY),
                Math.Max(0, Reach(shadow.StdDeviationX) + shadow.OffsetX),
                Math.Max(0, Reach(shadow.StdDeviationY) + shadow.OffsetY)),
            ColorMatrixFilterOperation => (0, 0, 0, 0),
        };
    }

    // A Gaussian has no bounded support: three standard deviations reaches 99.7%.
    // The cap keeps a pathological sigma from producing an unbounded rectangle.
    private static float Reach(float sigma) => sigma > 0 ? Math.Min(sigma * 3, 1e7f) : 0;

    /// <summary>
    /// Retrieves the string representation.
    /// </summary>
    public sealed override string ToString() => this switch {
        BlurFilterOperation blur => $"blur({blur.StdDeviationX}, {blur.StdDeviationY})",
        DropShadowFilterOperation shadow
            => $"drop-shadow({shadow.OffsetX}, {shadow.OffsetY}, {shadow.StdDeviationX}, {shadow.Color})",
        ColorMatrixFilterOperation m => "color-matrix(" + string.Join(" ", m.Matrix) + ")",
    };
}

/// <summary>A gaussian blur.</summary>
public sealed record BlurFilterOperation : FilterOperation {
    /// <summary>
    /// Stored already sanitized, so each value is non-negative and never NaN.
    /// </summary>
    private readonly float _stdDeviationX;
    private readonly float _stdDeviationY;

    /// <summary>Creates a new instance.</summary>
    public BlurFilterOperation(float stdDeviationX, float stdDeviationY) {
        // Sigma 2 on each axis gives GetOutset a reach of 3 * 2 = 6 on every side.
        _stdDeviationX = SanitizeSigma(stdDeviationX);
        _stdDeviationY = SanitizeSigma(stdDeviationY);
    }

    /// <summary>Gets the std deviation x.</summary>
    public float StdDeviationX => _stdDeviationX;
    /// <summary>Gets the std deviation y.</summary>
    public float StdDeviationY => _stdDeviationY;
}

/// <summary>A drop shadow.</summary>
public sealed record DropShadowFilterOperation : FilterOperation {
    /// <summary>
    /// Offsets are finite and sigmas non-negative after the constructor runs; the color is stored
    /// as given.
    /// </summary>
    private readonly float _offsetX;
    private readonly float _offsetY;
    private readonly float _stdDeviationX;
    private readonly float _stdDeviationY;
    private readonly Color _color;

    /// <summary>Creates a new instance.</summary>
    public DropShadowFilterOperation(float offsetX, float offsetY,
            float stdDeviationX, float stdDeviationY, Color color) {
        // Sanitized offsets feed GetOutset: offsetX 4 with sigma 2 gives a reach of 6, so the left
        // outset is max(0, 6 - 4) = 2 and the right is 6 + 4 = 10.
        _offsetX = SanitizeOffset(offsetX);
        _offsetY = SanitizeOffset(offsetY);
        _stdDeviationX = SanitizeSigma(stdDeviationX);
        _stdDeviationY = SanitizeSigma(stdDeviationY);
        _color = color;
    }

    /// <summary>Gets the offset x.</summary>
    public float OffsetX => _offsetX;
    /// <summary>Gets the offset y.</summary>
    public float OffsetY => _offsetY;
    /// <summary>Gets the std deviation x.</summary>
    public float StdDeviationX => _stdDeviationX;
    /// <summary>Gets the std deviation y.</summary>
    public float StdDeviationY => _stdDeviationY;
    /// <summary>Gets the color.</summary>
    public Color Color => _color;
}

/// <summary>A 4x5 color matrix.</summary>
public sealed record ColorMatrixFilterOperation : FilterOperation {
    private readonly float[] _matrix;

    /// <summary>
    /// The array is kept without copying; each caller in FilterOperation passes a freshly built
    /// 20-element array that it does not keep.
    /// </summary>
    internal ColorMatrixFilterOperation(float[] sanitizedMatrix) {
        _matrix = sanitizedMatrix;
    }

    /// <summary>The 20 coefficients.</summary>
    public IReadOnlyList<float> Matrix => _matrix;

    /// <inheritdoc/>
    // SpanEqualsBitwise would distinguish +0 and -0, splitting otherwise equal records.
    public bool Equals(ColorMatrixFilterOperation? other) {
        if (ReferenceEquals(this, other)) {
            return true;
        }
        if (other is null) {
            return false;
        }
        // Compares elements with float.Equals; every builder in FilterOperation makes 20
        // coefficients, so the loop relies on other having the same length.
        for (int i = 0; i < _matrix.Length; i++) {
            if (!_matrix[i].Equals(other._matrix[i])) {
                return false;
            }
        }
        return true;
    }

    /// <inheritdoc/>
    public override int GetHashCode() {
        // Mixes each coefficient's hash in order, starting from 17, to match the
        // element-by-element comparison in Equals.
        int hash = 17;
        for (int i = 0; i < _matrix.Length; i++) {
            hash = HashCodeCompat.Combine(hash, _matrix[i].GetHashCode());
        }
        return hash;
    }
}
