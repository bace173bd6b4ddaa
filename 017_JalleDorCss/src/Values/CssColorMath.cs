/*
 * Converts colour components between CSS colour spaces, maps out-of-gamut colours into sRGB and
 * interpolates colours for mixing. Conversions that cross families go through CIE XYZ with a D65
 * white: ToXyzD65 decodes the source space and FromXyzD65 encodes the target. Convert takes a
 * shorter path for identical spaces and for pairs inside one family (sRGB/HSL/HWB, Lab/Lch,
 * Oklab/Oklch). Gamut mapping and deltaEOK are built from repeated Convert calls through Oklch and
 * Oklab. The WideColor methods track missing channels: ConvertWide carries them across spaces,
 * MarkPowerless flags hues that carry no information, and Interpolate blends two colours with
 * premultiplied alpha along a chosen hue path. The class holds only read-only tables, so its
 * methods share no mutable state.
 */
namespace JalleDor.Css.Values
{
    using System;

    public static class CssColorMath
    {
        /// <summary>
        /// Each array is a row-major 3×3 matrix read by Mul: elements 0–2 form the row for the
        /// first output, 3–5 the second and 6–8 the third. The arrays come in forward and inverse
        /// pairs, one used by ToXyzD65 and the other by FromXyzD65.
        /// </summary>
        private static readonly double[] LinSrgbToXyz = { 0.4123907992659595, 0.35758433938387796, 0.1804807884018343, 0.21263900587151036, 0.7151686787677559, 0.07219231536073371, 0.01933081871559185, 0.11919477979462599, 0.9505321522496606 };
        private static readonly double[] XyzToLinSrgb = { 3.2409699419045213, -1.5373831775700935, -0.4986107602930033, -0.9692436362808798, 1.8759675015077206, 0.04155505740717561, 0.05563007969699361, -0.20397695888897657, 1.0569715142428786 };
        private static readonly double[] LinP3ToXyz = { 0.48657094864821626, 0.26566769316909294, 0.1982172852343625, 0.22897456406974884, 0.6917385218365062, 0.079286914093745, 0, 0.045113381858902575, 1.0439443689009757 };
        private static readonly double[] XyzToLinP3 = { 2.4934969119414245, -0.9313836179191236, -0.40271078445071684, -0.829488969561575, 1.7626640603183468, 0.02362468584194359, 0.035845830243784335, -0.07617238926804171, 0.9568845240076873 };
        /// <summary>
        /// The ProPhoto pair works against a D50 white, so both conversion paths wrap it with the
        /// D50/D65 adaptation matrices below.
        /// </summary>
        private static readonly double[] LinProphotoToXyzD50 = { 0.7977666449006423, 0.13518129740053308, 0.0313477341283922, 0.2880748288194013, 0.711835234241873, 0.00008993693872564, 0, 0, 0.8251046025104602 };
        private static readonly double[] XyzD50ToLinProphoto = { 1.3457868816471583, -0.25557208737979464, -0.05110186497554526, -0.5446307051249019, 1.5082477428451468, 0.02052744743642139, 0, 0, 1.2119675456389452 };
        private static readonly double[] LinA98ToXyz = { 0.5766690429101308, 0.18555823790654627, 0.18822864623499472, 0.29734497525053616, 0.627363566255466, 0.07529145849399789, 0.027031361386412378, 0.07068885253582714, 0.9913375368376389 };
        private static readonly double[] XyzToLinA98 = { 2.041587903810746, -0.5650069742788596, -0.3447313507783295, -0.9692436362808798, 1.8759675015077206, 0.04155505740717561, 0.013444280632031024, -0.11836239223101824, 1.0151749943912054 };
        private static readonly double[] Lin2020ToXyz = { 0.6369580483012913, 0.14461690358620838, 0.16888097516417205, 0.26270021201126703, 0.677998071518871, 0.059301716469861945, 0, 0.028072693049087508, 1.0609850577107909 };
        private static readonly double[] XyzToLin2020 = { 1.7166511879712676, -0.3556707837763924, -0.2533662813736598, -0.666684351832489, 1.616481236634939, 0.01576854581391113, 0.017639857445310915, -0.042770613257808655, 0.942103121235474 };
        /// <summary>
        /// These adaptation matrices are used for ProPhoto, XyzD50, Lab and Lch, since those spaces
        /// work against a D50 white while the shared hub is D65.
        /// </summary>
        private static readonly double[] D65ToD50 = { 1.0479297925449969, 0.022946870601609652, -0.05019226628920524, 0.02962780877005599, 0.9904344267538799, -0.017073799063418826, -0.009243040646204504, 0.015055191490298152, 0.7518742814281371 };
        private static readonly double[] D50ToD65 = { 0.955473421488075, -0.02309845494876471, 0.06325924320057072, -0.0283697093338637, 1.0099953980813041, 0.021041441191917323, 0.012314014864481998, -0.020507649298898964, 1.330365926242124 };
        private static readonly double[] XyzToLms = { 0.819022437996703, 0.3619062600528904, -0.1288737815209879, 0.0329836539323885, 0.9292868615863434, 0.0361446663506424, 0.0481771893596242, 0.2642395317527308, 0.6335478284694309 };
        private static readonly double[] LmsToOklab = { 0.210454268309314, 0.7936177747023054, -0.0040720430116193, 1.9779985324311684, -2.42859224204858, 0.450593709617411, 0.0259040424655478, 0.7827717124575296, -0.8086757549230774 };
        private static readonly double[] LmsToXyz = { 1.2268798758459243, -0.5578149944602171, 0.2813910456659647, -0.0405757452148008, 1.112286803280317, -0.0717110580655164, -0.0763729366746601, -0.4214933324022432, 1.5869240198367816 };
        private static readonly double[] OklabToLms = { 1, 0.3963377773761749, 0.2158037573099136, 1, -0.1055613458156586, -0.0638541728258133, 1, -0.0894841775298119, -1.2914855480194092 };
        /// <summary>
        /// These are the D50 white point's X and Z, used to normalise Lab. Its Y is 1, so the Lab
        /// code never divides Y.
        /// </summary>
        private static readonly double D50X = 0.9642956764295677;
        private static readonly double D50Z = 0.8251046025104602;
        /// <summary>
        /// These are the Lab threshold and slope constants. Their product is exactly 8 (216/27),
        /// which is why LabToXyzD50 tests L against 8 instead of computing fy cubed.
        /// </summary>
        private const double LabEpsilon = 216.0 / 24389.0;
        private const double LabKappa = 24389.0 / 27.0;
        /// <summary>
        /// These two constants are used only by the Rec2020 transfer pair below, as the curve's
        /// scale and as the linear-side breakpoint.
        /// </summary>
        private const double Rec2020Alpha = 1.09929682680944;
        private const double Rec2020Beta = 0.018053968510807;

        /// <summary>
        /// Multiplies the column (a, b, c) by m in place. All three results go into temporaries
        /// first because each row still needs the original a, b and c; assigning a before computing
        /// y would corrupt the second and third rows.
        /// </summary>
        private static void Mul(double[] m, ref double a, ref double b, ref double c)
        {
            double x = (m[0] * a) + (m[1] * b) + (m[2] * c);
            double y = (m[3] * a) + (m[4] * b) + (m[5] * c);
            double z = (m[6] * a) + (m[7] * b) + (m[8] * c);
            a = x;
            b = y;
            c = z;
        }

        /// <summary>
        /// Applies the sRGB decoding curve, mirrored through zero so negative, out-of-gamut values
        /// round-trip instead of becoming NaN. DisplayP3 uses this curve too. For example, 0.5
        /// decodes to about 0.214, and 0.02 stays on the linear segment as 0.02/12.92.
        /// </summary>
        private static double SrgbToLinear(double v)
        {
            double av = Math.Abs(v);
            return av <= 0.04045 ? v / 12.92 : Math.Sign(v) * Math.Pow((av + 0.055) / 1.055, 2.4);
        }

        /// <summary>
        /// This is the inverse of SrgbToLinear, with the same sign mirroring. Values at or below
        /// the linear breakpoint are simply scaled by 12.92.
        /// </summary>
        private static double LinearToSrgb(double v)
        {
            double av = Math.Abs(v);
            return av > 0.0031308 ? Math.Sign(v) * (1.055 * Math.Pow(av, 1.0 / 2.4) - 0.055) : 12.92 * v;
        }

        /// <summary>
        /// This is a pure power curve with no linear segment. It is odd-extended, so Sign times the
        /// power of the magnitude keeps negative inputs defined.
        /// </summary>
        private static double A98ToLinear(double v)
        {
            return Math.Sign(v) * Math.Pow(Math.Abs(v), 563.0 / 256.0);
        }

        private static double LinearToA98(double v)
        {
            return Math.Sign(v) * Math.Pow(Math.Abs(v), 256.0 / 563.0);
        }

        /// <summary>
        /// This is ProPhoto's 1.8-power curve with a linear toe. The encoded breakpoint of 1/32
        /// divided by 16 gives the linear breakpoint of 1/512 used in LinearToProphoto, so the two
        /// pieces meet.
        /// </summary>
        private static double ProphotoToLinear(double v)
        {
            double av = Math.Abs(v);
            return av <= 1.0 / 32.0 ? v / 16.0 : Math.Sign(v) * Math.Pow(av, 1.8);
        }

        private static double LinearToProphoto(double v)
        {
            double av = Math.Abs(v);
            return av >= 1.0 / 512.0 ? Math.Sign(v) * Math.Pow(av, 1.0 / 1.8) : 16.0 * v;
        }

        /// <summary>
        /// Decodes the Rec2020 curve: encoded values below the breakpoint are divided by 4.5, the
        /// rest invert the power segment. Sign mirroring matches the other transfer functions.
        /// </summary>
        private static double Rec2020ToLinear(double v)
        {
            double av = Math.Abs(v);
            return av < 0.08124285829863151 ? v / 4.5 : Math.Sign(v) * Math.Pow((av + Rec2020Alpha - 1) / Rec2020Alpha, 1.0 / 0.45);
        }

        private static double LinearToRec2020(double v)
        {
            double av = Math.Abs(v);
            return av > Rec2020Beta ? Math.Sign(v) * (Rec2020Alpha * Math.Pow(av, 0.45) - (Rec2020Alpha - 1)) : 4.5 * v;
        }

        /// <summary>
        /// Math.Pow returns NaN for a negative base with a fractional exponent, so the cube root is
        /// taken on the magnitude and the sign is restored. Oklab and Lab both need negative inputs
        /// handled this way.
        /// </summary>
        private static double Cbrt(double v)
        {
            return v < 0 ? -Math.Pow(-v, 1.0 / 3.0) : Math.Pow(v, 1.0 / 3.0);
        }

        /// <summary>
        /// Decodes three components in the given space to linear XYZ with a D65 white. Polar and
        /// cylindrical forms are first turned into their rectangular base (HSL/HWB into sRGB, Lch
        /// into Lab, Oklch into Oklab). Any space without a case, such as XyzD65, passes through
        /// unchanged.
        /// </summary>
        internal static void ToXyzD65(CssColorSpace space, double c0, double c1, double c2, out double x, out double y, out double z)
        {
            switch (space)
            {
                case CssColorSpace.Srgb: case CssColorSpace.Hsl: case CssColorSpace.Hwb:
                    if (space == CssColorSpace.Hsl) { HslToSrgb(c0, c1, c2, out c0, out c1, out c2); }
                    else if (space == CssColorSpace.Hwb) { HwbToSrgb(c0, c1, c2, out c0, out c1, out c2); }
                    // HSL and HWB fall into this branch after conversion, so they share sRGB's
                    // decoding and matrix.
                    c0 = SrgbToLinear(c0); c1 = SrgbToLinear(c1); c2 = SrgbToLinear(c2);
                    Mul(LinSrgbToXyz, ref c0, ref c1, ref c2); break;
                case CssColorSpace.SrgbLinear:
                    Mul(LinSrgbToXyz, ref c0, ref c1, ref c2); break;
                case CssColorSpace.DisplayP3:
                    c0 = SrgbToLinear(c0); c1 = SrgbToLinear(c1); c2 = SrgbToLinear(c2);
                    Mul(LinP3ToXyz, ref c0, ref c1, ref c2); break;
                case CssColorSpace.A98Rgb:
                    c0 = A98ToLinear(c0); c1 = A98ToLinear(c1); c2 = A98ToLinear(c2);
                    Mul(LinA98ToXyz, ref c0, ref c1, ref c2); break;
                case CssColorSpace.ProphotoRgb:
                    c0 = ProphotoToLinear(c0); c1 = ProphotoToLinear(c1); c2 = ProphotoToLinear(c2);
                    // ProPhoto's matrix produces D50 XYZ, so a second multiply adapts it to D65.
                    Mul(LinProphotoToXyzD50, ref c0, ref c1, ref c2); Mul(D50ToD65, ref c0, ref c1, ref c2); break;
                case CssColorSpace.Rec2020:
                    c0 = Rec2020ToLinear(c0); c1 = Rec2020ToLinear(c1); c2 = Rec2020ToLinear(c2);
                    Mul(Lin2020ToXyz, ref c0, ref c1, ref c2); break;
                case CssColorSpace.XyzD50:
                    Mul(D50ToD65, ref c0, ref c1, ref c2); break;
                case CssColorSpace.Lab: case CssColorSpace.Lch:
                    if (space == CssColorSpace.Lch) { PolarToRect(c0, c1, c2, out c0, out c1, out c2); }
                    // Lab is defined against D50, so its XYZ is adapted to D65 after decoding.
                    LabToXyzD50(c0, c1, c2, out c0, out c1, out c2); Mul(D50ToD65, ref c0, ref c1, ref c2); break;
                case CssColorSpace.Oklab: case CssColorSpace.Oklch:
                    if (space == CssColorSpace.Oklch) { PolarToRect(c0, c1, c2, out c0, out c1, out c2); }
                    // OklabToLms yields the cube-rooted LMS values. Cubing each one undoes that
                    // root before the LMS-to-XYZ matrix.
                    Mul(OklabToLms, ref c0, ref c1, ref c2); c0 = c0 * c0 * c0; c1 = c1 * c1 * c1; c2 = c2 * c2 * c2;
                    Mul(LmsToXyz, ref c0, ref c1, ref c2); break;
            }
            x = c0; y = c1; z = c2;
        }

        /// <summary>
        /// This is the mirror of ToXyzD65: the same matrix is applied first, then the encoding,
        /// then the polar step, each in reverse order. The inputs x, y and z are reused as working
        /// storage.
        /// </summary>
        internal static void FromXyzD65(CssColorSpace space, double x, double y, double z, out double c0, out double c1, out double c2)
        {
            switch (space)
            {
                case CssColorSpace.Srgb: case CssColorSpace.Hsl: case CssColorSpace.Hwb:
                    Mul(XyzToLinSrgb, ref x, ref y, ref z);
                    x = LinearToSrgb(x); y = LinearToSrgb(y); z = LinearToSrgb(z);
                    // The sRGB encoding runs before the HSL or HWB conversion because both of
                    // those are defined on gamma-encoded sRGB.
                    if (space == CssColorSpace.Hsl) { SrgbToHsl(x, y, z, out x, out y, out z); }
                    else if (space == CssColorSpace.Hwb) { SrgbToHwb(x, y, z, out x, out y, out z); }
                    break;
                case CssColorSpace.SrgbLinear:
                    Mul(XyzToLinSrgb, ref x, ref y, ref z); break;
                case CssColorSpace.DisplayP3:
                    Mul(XyzToLinP3, ref x, ref y, ref z); x = LinearToSrgb(x); y = LinearToSrgb(y); z = LinearToSrgb(z); break;
                case CssColorSpace.A98Rgb:
                    Mul(XyzToLinA98, ref x, ref y, ref z); x = LinearToA98(x); y = LinearToA98(y); z = LinearToA98(z); break;
                case CssColorSpace.ProphotoRgb:
                    Mul(D65ToD50, ref x, ref y, ref z); Mul(XyzD50ToLinProphoto, ref x, ref y, ref z);
                    x = LinearToProphoto(x); y = LinearToProphoto(y); z = LinearToProphoto(z); break;
                case CssColorSpace.Rec2020:
                    Mul(XyzToLin2020, ref x, ref y, ref z); x = LinearToRec2020(x); y = LinearToRec2020(y); z = LinearToRec2020(z); break;
                case CssColorSpace.XyzD50:
                    Mul(D65ToD50, ref x, ref y, ref z); break;
                case CssColorSpace.Lab: case CssColorSpace.Lch:
                    // XYZ is adapted to D50 before the Lab formula, matching the D50 white used in
                    // XyzD50ToLab.
                    Mul(D65ToD50, ref x, ref y, ref z); XyzD50ToLab(x, y, z, out x, out y, out z);
                    if (space == CssColorSpace.Lch) { RectToPolar(x, y, z, out x, out y, out z); } break;
                case CssColorSpace.Oklab: case CssColorSpace.Oklch:
                    // Here the cube root is applied in LMS space before the final matrix; Cbrt
                    // keeps negative LMS values from out-of-gamut inputs defined.
                    Mul(XyzToLms, ref x, ref y, ref z); x = Cbrt(x); y = Cbrt(y); z = Cbrt(z);
                    Mul(LmsToOklab, ref x, ref y, ref z);
                    if (space == CssColorSpace.Oklch) { RectToPolar(x, y, z, out x, out y, out z); } break;
            }
            c0 = x; c1 = y; c2 = z;
        }

        /// <summary>
        /// Inverts the CIE Lab formula against the D50 white. For X and Z, the cubed f value is
        /// used when it is above epsilon and the linear segment otherwise. For Y, the test is on L
        /// against 8. For example, L=50 gives fy=66/116≈0.569, so Y≈0.184.
        /// </summary>
        private static void LabToXyzD50(double l, double a, double b, out double x, out double y, out double z)
        {
            double fy = (l + 16) / 116;
            double fx = a / 500 + fy;
            double fz = fy - b / 200;
            double fx3 = fx * fx * fx, fz3 = fz * fz * fz;
            x = (fx3 > LabEpsilon ? fx3 : (116 * fx - 16) / LabKappa) * D50X;
            y = l > 8 ? Math.Pow((l + 16) / 116, 3) : l / LabKappa;
            z = (fz3 > LabEpsilon ? fz3 : (116 * fz - 16) / LabKappa) * D50Z;
        }

        private static void XyzD50ToLab(double x, double y, double z, out double l, out double a, out double b)
        {
            // F uses the cube root above epsilon and the linear segment below it, so very dark
            // values avoid the steep cube-root slope near zero.
            double F(double v) { return v > LabEpsilon ? Cbrt(v) : (LabKappa * v + 16) / 116; }
            double fx = F(x / D50X), fy = F(y), fz = F(z / D50Z);
            l = 116 * fy - 16; a = 500 * (fx - fy); b = 200 * (fy - fz);
        }

        /// <summary>
        /// The hue is in degrees. For example, C=10 and h=90 gives a≈0 and b=10. Lightness is
        /// copied through.
        /// </summary>
        private static void PolarToRect(double l, double c, double h, out double l2, out double a, out double b)
        {
            double hr = h * Math.PI / 180.0;
            l2 = l; a = c * Math.Cos(hr); b = c * Math.Sin(hr);
        }

        /// <summary>
        /// Atan2 returns degrees in (-180, 180], and negatives are shifted into [0, 360). When
        /// a=b=0, Atan2 yields 0, so achromatic colours report hue 0.
        /// </summary>
        private static void RectToPolar(double l, double a, double b, out double l2, out double c, out double h)
        {
            l2 = l; c = Math.Sqrt(a * a + b * b);
            h = Math.Atan2(b, a) * 180.0 / Math.PI; if (h < 0) { h += 360; }
        }

        /// <summary>HSL→sRGB, components in their natural units (deg, %, %), 0–1 output.</summary>
        internal static void HslToSrgb(double h, double s, double l, out double r, out double g, out double b)
        {
            // In C#, % keeps the sign of the dividend, so -30 stays -30 before the +360 step turns
            // it into 330.
            h %= 360; if (h < 0) { h += 360; }
            s /= 100; l /= 100;
            double a = s * Math.Min(l, 1 - l);
            // This evaluates each channel from the hue offset. For example, h=120, s=100, l=50
            // gives a=0.5: F(0) has k=4 and returns 0, F(8) has k=0 and returns 1, F(4) has k=8
            // and returns 0, which is pure green.
            double F(double n) { double k = (n + h / 30) % 12; return l - a * Math.Max(-1, Math.Min(Math.Min(k - 3, 9 - k), 1)); }
            r = F(0); g = F(8); b = F(4);
        }

        /// <summary>
        /// Takes sRGB values in 0–1 and returns the hue in degrees with saturation and lightness in
        /// percent. For example, (1, 0, 0) gives d=1, l=0.5, s=1 and h=0, which becomes (0, 100,
        /// 50).
        /// </summary>
        private static void SrgbToHsl(double r, double g, double b, out double h, out double s, out double l)
        {
            double max = Math.Max(r, Math.Max(g, b)), min = Math.Min(r, Math.Min(g, b));
            h = 0; s = 0; l = (min + max) / 2;
            double d = max - min;
            if (d != 0)
            {
                // At l=0 or l=1 the divisor Min(l, 1-l) would be zero, so saturation is forced to
                // 0 instead.
                s = (l == 0 || l == 1) ? 0 : (max - l) / Math.Min(l, 1 - l);
                if (max == r) { h = (g - b) / d + (g < b ? 6 : 0); }
                else if (max == g) { h = (b - r) / d + 2; } else { h = (r - g) / d + 4; }
                h *= 60;
            }
            // Negative saturation only arises from out-of-range inputs. It is expressed as
            // positive saturation with the hue turned halfway round.
            if (s < 0) { h += 180; s = Math.Abs(s); }
            if (h >= 360) { h -= 360; }
            s *= 100; l *= 100;
        }

        /// <summary>
        /// Whiteness and blackness come in as percentages. When they sum to 100 or more, the result
        /// is a gray at their ratio; for example, 60 and 60 gives 0.6/1.2 = 0.5 on every channel.
        /// </summary>
        private static void HwbToSrgb(double h, double w, double bl, out double r, out double g, out double b)
        {
            w /= 100; bl /= 100;
            if (w + bl >= 1) { double gray = w / (w + bl); r = g = b = gray; return; }
            // The pure hue comes from HSL at full saturation and 50% lightness, is scaled by the
            // remaining share 1-w-b, and is then lifted by the whiteness.
            HslToSrgb(h, 100, 50, out r, out g, out b);
            double f = 1 - w - bl;
            r = r * f + w; g = g * f + w; b = b * f + w;
        }

        private static void SrgbToHwb(double r, double g, double b, out double h, out double w, out double bl)
        {
            double s, l;
            // Only the hue from SrgbToHsl is kept. Whiteness is the smallest channel and blackness
            // is one minus the largest, both in percent.
            SrgbToHsl(r, g, b, out h, out s, out l);
            w = Math.Min(r, Math.Min(g, b)) * 100;
            bl = (1 - Math.Max(r, Math.Max(g, b))) * 100;
        }

        /// <summary>
        /// Converts three components between two spaces without clamping. Equal spaces return the
        /// input unchanged. Two spaces in the same nonzero family convert directly, so Lab to Lch
        /// never touches XYZ. Everything else goes through XYZ D65.
        /// </summary>
        public static void Convert(CssColorSpace from, double c0, double c1, double c2, CssColorSpace to, out double r0, out double r1, out double r2)
        {
            if (from == to) { r0 = c0; r1 = c1; r2 = c2; return; }
            int ff = Family(from);
            // Family 0 groups unrelated spaces, so it is excluded here; otherwise, for example,
            // DisplayP3 to Rec2020 would be sent to ConvertWithinFamily and come back unchanged.
            if (ff != 0 && ff == Family(to)) { ConvertWithinFamily(from, c0, c1, c2, to, out r0, out r1, out r2); return; }
            double x, y, z;
            ToXyzD65(from, c0, c1, c2, out x, out y, out z);
            FromXyzD65(to, x, y, z, out r0, out r1, out r2);
        }

        /// <summary>0 = device-RGB, 1 = sRGB-family (incl. HSL/HWB), 2 = CIE-Lab, 3 = Oklab.</summary>
        private static int Family(CssColorSpace s)
        {
            switch (s)
            {
                case CssColorSpace.Srgb: case CssColorSpace.Hsl: case CssColorSpace.Hwb: return 1;
                case CssColorSpace.Lab: case CssColorSpace.Lch: return 2;
                case CssColorSpace.Oklab: case CssColorSpace.Oklch: return 3;
                default: return 0;
            }
        }

        /// <summary>
        /// First reduces the source to its family's rectangular base (sRGB, Lab or Oklab), then
        /// builds the target from that base. A base space has no case in either switch and passes
        /// through.
        /// </summary>
        private static void ConvertWithinFamily(CssColorSpace from, double c0, double c1, double c2, CssColorSpace to, out double r0, out double r1, out double r2)
        {
            switch (from)
            {
                case CssColorSpace.Hsl: HslToSrgb(c0, c1, c2, out c0, out c1, out c2); break;
                case CssColorSpace.Hwb: HwbToSrgb(c0, c1, c2, out c0, out c1, out c2); break;
                case CssColorSpace.Lch: case CssColorSpace.Oklch: PolarToRect(c0, c1, c2, out c0, out c1, out c2); break;
            }
            switch (to)
            {
                case CssColorSpace.Hsl: SrgbToHsl(c0, c1, c2, out c0, out c1, out c2); break;
                case CssColorSpace.Hwb: SrgbToHwb(c0, c1, c2, out c0, out c1, out c2); break;
                case CssColorSpace.Lch: case CssColorSpace.Oklch: RectToPolar(c0, c1, c2, out c0, out c1, out c2); break;
            }
            r0 = c0; r1 = c1; r2 = c2;
        }

        /// <summary>
        /// Each channel and alpha is clamped to 0–1 separately, with NaN becoming 0, so hue and
        /// lightness can shift for out-of-gamut input.
        /// </summary>
        public static Color ToSrgbClipped(CssColorSpace space, double c0, double c1, double c2, double alpha)
        {
            double r, g, b; Convert(space, c0, c1, c2, CssColorSpace.Srgb, out r, out g, out b);
            return new Color(Clip01(r), Clip01(g), Clip01(b), Clip01(alpha));
        }

        private static float Clip01(double v) { return double.IsNaN(v) ? 0f : (float)(v < 0 ? 0 : v > 1 ? 1 : v); }

        /// <summary>
        /// A colour already in sRGB (within a 1e-9 tolerance) is returned unmapped. Otherwise its
        /// Oklch lightness is kept and chroma is searched, so the hue and lightness survive while
        /// saturation drops.
        /// </summary>
        public static Color GamutMapToSrgb(CssColorSpace space, double c0, double c1, double c2, double alpha)
        {
            static bool InUnit(double v) { return v >= -1e-9 && v <= 1 + 1e-9; }
            // Convert the source colour to Oklch and binary-search chroma until the sRGB rendition
            // fits in gamut, in the space of deltaEOK (CSS Color 4 §13.2.1).
            double sr, sg, sb;
            Convert(space, c0, c1, c2, CssColorSpace.Srgb, out sr, out sg, out sb);
            float a = Clip01(alpha);
            if (InUnit(sr) && InUnit(sg) && InUnit(sb)) { return new Color((float)sr, (float)sg, (float)sb, a); }

            double l, ch, hu;
            Convert(space, c0, c1, c2, CssColorSpace.Oklch, out l, out ch, out hu);
            // Lightness at or beyond either end maps straight to white or black, so the chroma
            // search never runs on a colour with no in-gamut chroma.
            if (l >= 1) { return new Color(1, 1, 1, a); }
            if (l <= 0) { return new Color(0, 0, 0, a); }

            const double JND = 0.02;
            var clipped = MapClip(l, ch, hu);
            // If clipping the full-chroma colour already moves it less than JND in deltaEOK, the
            // clipped colour is returned without searching.
            if (DeltaEOk(clipped, l, ch, hu) < JND) { return new Color((float)clipped.r, (float)clipped.g, (float)clipped.b, a); }

            // This bisects chroma between 0 and the source chroma, stopping when the interval is
            // narrower than 0.0001 or after 64 steps. Because current starts as the full-chroma
            // clip, that colour is returned if no step replaces it.
            double lo = 0, hi = ch;
            bool fastPath = true;
            var current = clipped;
            int iter = 0;
            while ((hi - lo) > 0.0001 && iter++ < 64)
            {
                double c = (lo + hi) / 2;
                Convert(CssColorSpace.Oklch, l, c, hu, CssColorSpace.Srgb, out sr, out sg, out sb);
                // While fastPath is set, an in-gamut midpoint just raises the lower bound without
                // clipping or measuring.
                if (fastPath && InUnit(sr) && InUnit(sg) && InUnit(sb)) { lo = c; continue; }
                current = MapClip(l, c, hu);
                double err = DeltaEOk(current, l, c, hu);
                if (err < JND)
                {
                    // A clipped candidate whose error is within 0.0001 below JND is close enough
                    // to return at once. A smaller error only raises the lower bound and turns off
                    // fastPath for later steps.
                    if (JND - err < 0.0001) { return new Color((float)current.r, (float)current.g, (float)current.b, a); }
                    fastPath = false;
                    lo = c;
                }
                else { hi = c; }
            }
            return new Color((float)current.r, (float)current.g, (float)current.b, a);
        }

        /// <summary>
        /// Converts an Oklch colour to sRGB and clamps each channel to 0–1.
        /// </summary>
        internal static (double r, double g, double b) MapClip(double l, double c, double h)
        {
            double r, g, b;
            Convert(CssColorSpace.Oklch, l, c, h, CssColorSpace.Srgb, out r, out g, out b);
            return (Math.Max(0, Math.Min(1, r)), Math.Max(0, Math.Min(1, g)), Math.Max(0, Math.Min(1, b)));
        }

        /// <summary>
        /// Measures Euclidean distance in Oklab between the clipped sRGB colour and the unclipped
        /// Oklch target. The locals r, g, b and l2, c2, h2 actually hold Oklab L, a and b.
        /// </summary>
        internal static double DeltaEOk((double r, double g, double b) rgb, double l, double c, double h)
        {
            double r, g, b;
            Convert(CssColorSpace.Srgb, rgb.r, rgb.g, rgb.b, CssColorSpace.Oklab, out r, out g, out b);
            double l2, c2, h2;
            Convert(CssColorSpace.Oklch, l, c, h, CssColorSpace.Oklab, out l2, out c2, out h2);
            double dl = r - l2, da = g - c2, db = b - h2;
            return Math.Sqrt((dl * dl) + (da * da) + (db * db));
        }

        /// <summary>
        /// Each channel is cast to float without clamping; MapClip's output is already within 0–1.
        /// </summary>
        internal static Color ToColor((double r, double g, double b) rgb, float a) { return new Color((float)rgb.r, (float)rgb.g, (float)rgb.b, a); }

        private static bool IsPolar(CssColorSpace s)
        {
            return s == CssColorSpace.Lch || s == CssColorSpace.Oklch || s == CssColorSpace.Hsl || s == CssColorSpace.Hwb;
        }

        /// <summary>
        /// Returns the position of the hue channel, or -1 for spaces without one. Interpolate and
        /// MarkPowerless rely on this index.
        /// </summary>
        private static int HueIndex(CssColorSpace s)
        {
            switch (s)
            {
                case CssColorSpace.Lch: case CssColorSpace.Oklch: return 2;
                case CssColorSpace.Hsl: case CssColorSpace.Hwb: return 0;
                default: return -1;
            }
        }

        /// <summary>
        /// Assigns component i a category number that is shared by analogous components across
        /// spaces, with 0 meaning no analogue. For example, HSL lightness and Lab L both get 4, and
        /// HSL hue (6) matches the Lch hue at index 2. In the default branch, which includes HWB,
        /// only the hue gets a category.
        /// </summary>
        private static int Category(CssColorSpace s, int i)
        {
            switch (s)
            {
                case CssColorSpace.Srgb: case CssColorSpace.SrgbLinear: case CssColorSpace.DisplayP3: case CssColorSpace.A98Rgb:
                case CssColorSpace.ProphotoRgb: case CssColorSpace.Rec2020: case CssColorSpace.XyzD50: case CssColorSpace.XyzD65:
                    return i == 0 ? 1 : i == 1 ? 2 : 3;
                case CssColorSpace.Lab: case CssColorSpace.Oklab:
                    return i == 0 ? 4 : i == 1 ? 7 : 8;
                case CssColorSpace.Lch: case CssColorSpace.Oklch:
                    return i == 0 ? 4 : i == 1 ? 5 : 6;
                case CssColorSpace.Hsl:
                    return i == 0 ? 6 : i == 1 ? 5 : 4;
                default:
                    return i == 0 ? 6 : 0;
            }
        }

        /// <summary>Converts in computed-value form: missing channels flow in as 0 carrying their bit,
        /// then any component in a category that has no counterpart in the destination space
        /// (CSS Color 4 §10.3 interpolation rule) becomes missing too.</summary>
        internal static WideColor ConvertWide(in WideColor c, CssColorSpace to)
        {
            if (c.Space == to) { return c; }
            double x, y, z;
            Convert(c.Space, c.IsMissing(0) ? 0 : c.C0, c.IsMissing(1) ? 0 : c.C1, c.IsMissing(2) ? 0 : c.C2, to, out x, out y, out z);
            // The mask 0b1000 keeps only the alpha-missing bit. The colour bits are rebuilt below,
            // because channel positions differ between spaces.
            byte m = (byte)(c.Missing & 0b1000);
            for (int i = 0; i < 3; i++)
            {
                if (!c.IsMissing(i)) { continue; }
                int cat = CssColorMath.Category(c.Space, i);
                if (cat == 0) { continue; }
                for (int j = 0; j < 3; j++)
                {
                    // A missing source component marks every destination component in the same
                    // category. For example, HSL with a missing hue (category 6) converted to
                    // Oklch marks index 2.
                    if (CssColorMath.Category(to, j) == cat) { m |= (byte)(1 << j); }
                }
            }
            WideColor d = new WideColor(to, x, y, z, c.Alpha, m);
            return MarkPowerless(in d);
        }

        /// <summary>
        /// Flags the hue as missing when the other channels make it meaningless: near-zero chroma
        /// or saturation for Lch, Oklch and HSL, or whiteness plus blackness reaching 100 for HWB.
        /// The default case can only be HWB, since HueIndex is negative for every space other than
        /// these four. A hue already missing, or a relevant channel that is missing, leaves the
        /// colour as it is.
        /// </summary>
        private static WideColor MarkPowerless(in WideColor c)
        {
            int hue = HueIndex(c.Space);
            if (hue < 0 || c.IsMissing(hue)) { return c; }
            bool powerless;
            switch (c.Space)
            {
                case CssColorSpace.Lch: powerless = !c.IsMissing(1) && Math.Abs(c.C1) < 0.0015; break;
                case CssColorSpace.Oklch: powerless = !c.IsMissing(1) && Math.Abs(c.C1) < 0.000004; break;
                case CssColorSpace.Hsl: powerless = !c.IsMissing(1) && Math.Abs(c.C1) < 0.00001; break;
                default: powerless = !c.IsMissing(1) && !c.IsMissing(2) && c.C1 + c.C2 >= 99.99999; break;
            }
            return powerless ? new WideColor(c.Space, c.C0, c.C1, c.C2, c.Alpha, (byte)(c.Missing | (1 << hue))) : c;
        }

        /// <summary>Renders a computed colour-mix input to the sRGB store (out-of-gamut clipped; missing
        /// channels as 0).</summary>
        internal static Color ToSrgb(in WideColor c)
        {
            // Missing channels become 0 before clipping, and a missing alpha also becomes 0.
            return ToSrgbClipped(c.Space, c.IsMissing(0) ? 0 : c.C0, c.IsMissing(1) ? 0 : c.C1, c.IsMissing(2) ? 0 : c.C2,
                c.IsMissing(3) ? 0 : c.Alpha);
        }

        /// <summary>
        /// CSS Color 4 §12: interpolates two colours in <paramref name="space"/> at
        /// <paramref name="t"/> (0 gives a, 1 gives b). A channel missing on one side takes the
        /// other side's value and stays missing only when missing on both; colour channels are
        /// premultiplied by alpha, and the hue follows <paramref name="hue"/>.
        /// </summary>
        internal static WideColor Interpolate(in WideColor a, in WideColor b, double t, CssColorSpace space, CssHueInterpolation hue)
        {
            WideColor x = ConvertWide(in a, space);
            WideColor y = ConvertWide(in b, space);
            int hueIndex = HueIndex(space);
            var xs = new double[4];
            var ys = new double[4];
            byte missing = 0;
            // Index 3 is alpha here. A missing value borrows the other side's value, and a channel
            // missing on both sides becomes 0 and keeps its bit in the result.
            for (int i = 0; i < 4; i++)
            {
                bool mx = x.IsMissing(i), my = y.IsMissing(i);
                xs[i] = mx ? y[i] : x[i];
                ys[i] = my ? x[i] : y[i];
                if (mx && my) { missing |= (byte)(1 << i); xs[i] = ys[i] = 0; }
            }
            double ax = xs[3], ay = ys[3];
            // Only non-hue colour channels are premultiplied by their own alpha; hue angles cannot
            // be scaled.
            for (int i = 0; i < 3; i++)
            {
                if (i == hueIndex) { continue; }
                xs[i] *= ax;
                ys[i] *= ay;
            }
            if (hueIndex >= 0)
            {
                double h1 = Normalize(xs[hueIndex]), h2 = Normalize(ys[hueIndex]);
                double d = h2 - h1;
                switch (hue)
                {
                    case CssHueInterpolation.Shorter:
                        // For the shorter path, h1=350 and h2=10 give d=-340, so h2 becomes 370.
                        // At t=0.5 the result is 360, which normalises to 0.
                        if (d > 180) { h1 += 360; } else if (d < -180) { h2 += 360; }
                        break;
                    case CssHueInterpolation.Longer:
                        // For the longer path, h1=10 and h2=20 give d=10, so h1 becomes 370 and
                        // the hue travels down 350 degrees to 20.
                        if (d > 0 && d < 180) { h1 += 360; } else if (d > -180 && d <= 0) { h2 += 360; }
                        break;
                    case CssHueInterpolation.Increasing:
                        if (d < 0) { h2 += 360; }
                        break;
                    default:
                        // The default case goes through decreasing hue: whenever h2 is above h1,
                        // h1 is raised by 360 so the result only falls.
                        if (d > 0) { h1 += 360; }
                        break;
                }
                xs[hueIndex] = h1;
                ys[hueIndex] = h2;
            }
            var r = new double[4];
            for (int i = 0; i < 4; i++) { r[i] = xs[i] + (ys[i] - xs[i]) * t; }
            double alpha = r[3];
            for (int i = 0; i < 3; i++)
            {
                if (i == hueIndex) { r[i] = Normalize(r[i]); continue; }
                // Dividing by the blended alpha undoes the premultiplication. When that alpha is
                // 0, the division is skipped and the channels keep their premultiplied values.
                if (alpha != 0) { r[i] /= alpha; }
            }
            return new WideColor(space, r[0], r[1], r[2], alpha, missing);
        }

        /// <summary>
        /// NaN and infinite hues become 0. Otherwise the hue is wrapped into [0, 360), with -30
        /// giving 330 and 720 giving 0.
        /// </summary>
        private static double Normalize(double h)
        {
            if (double.IsNaN(h) || double.IsInfinity(h)) { return 0; }
            h %= 360;
            return h < 0 ? h + 360 : h;
        }
    }
}
