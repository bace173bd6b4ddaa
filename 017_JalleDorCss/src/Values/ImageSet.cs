/*
 * Models image-set(): candidate images with optional resolution and type() modifiers, and the
 * choice of one of them for the current device resolution. SpecifiedImageSet.Parse reads the
 * arguments into three parallel arrays. Compute computes each image against the LengthContext and
 * calls ImageSet.Select with the media resolution, producing an ImageSet that keeps every option
 * plus the chosen index. ImageSetOption and ImageSet compare by value, including that index, and
 * serialize back to image-set() text.
 */
using System;
using System.Collections.Generic;
using System.Text;
using JalleDor.Css.Media;
using JalleDor.Css.Syntax;

namespace JalleDor.Css.Values
{
    public readonly struct ImageSetOption : IEquatable<ImageSetOption>
    {
        public ImageSetOption(CssImage image, double resolution, string? type)
        {
            // An option must have an image. The type may be null, which means no type() was given.
            Image = image ?? throw new ArgumentNullException(nameof(image));
            Resolution = resolution;
            Type = type;
        }

        public CssImage Image { get; }

        public double Resolution { get; }

        public string? Type { get; }

        public bool Equals(ImageSetOption o)
        {
            // Type is compared with string ==, so type strings that differ only in case are
            // unequal.
            return Image.Equals(o.Image) && Resolution.Equals(o.Resolution) && Type == o.Type;
        }

        public override bool Equals(object? obj)
        {
            return obj is ImageSetOption isv && Equals(isv);
        }

        public override int GetHashCode()
        {
            return HashCodeCompat.Combine(Image.GetHashCode(), Resolution.GetHashCode(), Type?.GetHashCode() ?? 0);
        }

        public override string ToString()
        {
            string s = Image + " " + CssSerializer.FormatNumber(Resolution) + "x";
            // The type(...) part is written only when a type is present.
            return Type is null ? s : s + " type(" + CssSerializer.SerializeString(Type) + ")";
        }
    }

    public sealed class ImageSet : CssImage
    {
        public ImageSet(IReadOnlyList<ImageSetOption> options, int selectedIndex)
        {
            Options = options ?? throw new ArgumentNullException(nameof(options));
            // -1 is allowed and means nothing is selected; any other index must point into
            // options.
            if (selectedIndex < -1 || selectedIndex >= options.Count)
                throw new ArgumentOutOfRangeException(nameof(selectedIndex));
            SelectedIndex = selectedIndex;
        }

        public IReadOnlyList<ImageSetOption> Options { get; }

        public int SelectedIndex { get; }

        /// <summary>
        /// With no selection there is no image, and SelectedResolution below reads as 1.
        /// </summary>
        public CssImage? Selected => SelectedIndex < 0 ? null : Options[SelectedIndex].Image;

        public double SelectedResolution => SelectedIndex < 0 ? 1d : Options[SelectedIndex].Resolution;

        /// <summary>
        /// CSS Images 4 §process_an_image_set basic selection: among supported options pick the
        /// highest-resolution one if none reaches the viewport resolution, otherwise the
        /// lowest-resolution one that does. -1 when nothing is selectable or displayable.
        /// </summary>
        public static int Select(
            IReadOnlyList<ImageSetOption> options, double devicePixelRatio,
            Func<string, bool>? isTypeSupported = null)
        {
            // NaN, zero, negative or infinite ratios fall back to 1. The negated comparison is
            // what catches NaN.
            if (!(devicePixelRatio > 0) || double.IsInfinity(devicePixelRatio)) devicePixelRatio = 1d;
            isTypeSupported ??= IsSupportedType;

            int best = -1, fallback = -1;
            for (int i = 0; i < options.Count; i++)
            {
                var o = options[i];
                // Options whose type is not supported are skipped. Options without type() are
                // always candidates.
                if (o.Type is not null && !isTypeSupported(o.Type)) continue;
                // fallback tracks the highest-resolution candidate and keeps the earlier one on
                // ties.
                if (fallback < 0 || o.Resolution > options[fallback].Resolution) fallback = i;
                if (!(o.Resolution >= devicePixelRatio)) continue;
                // best tracks the lowest resolution that still reaches the ratio, again keeping
                // the earlier one on ties. Example: with 1x, 2x, 3x, a ratio of 1.5 picks index 1;
                // a ratio of 4 is reached by none, so the 3x fallback at index 2 is returned.
                if (best < 0 || o.Resolution < options[best].Resolution) best = i;
            }
            // This is -1 only when no option passed the type filter, which includes an empty list.
            return best >= 0 ? best : fallback;
        }

        public static bool IsSupportedType(string type)
        {
            if (type is null) return false;
            int semi = type.IndexOf(';');
            // Anything after ';' is dropped, and the rest is trimmed and ASCII-lowercased, so
            // "IMAGE/PNG; q=1" matches image/png.
            string media = CssSerializer.ToAsciiLower((semi < 0 ? type : type.Substring(0, semi)).Trim());
            return media is "image/png" or "image/jpg" or "image/gif" or "image/bmp" or "image/apng"
                or "image/jpeg" or "image/webp" or "image/pjpeg" or "image/x-bmp" or "image/x-icon"
                or "image/vnd.microsoft.icon" or "image/svg+xml";
        }

        public override bool Equals(CssImage? other)
        {
            // Both the selected index and the option order count, so the same options with a
            // different chosen index are unequal.
            if (other is not ImageSet o || o.SelectedIndex != SelectedIndex || o.Options.Count != Options.Count) return false;
            for (int i = 0; i < Options.Count; i++)
                if (!Options[i].Equals(o.Options[i])) return false;
            return true;
        }

        public override int GetHashCode()
        {
            // Seeded with the selected index so the hash covers the same parts Equals compares.
            int h = SelectedIndex;
            foreach (var o in Options) h = HashCodeCompat.Combine(h, o.GetHashCode());
            return h;
        }

        public override string ToString()
        {
            // The selected index is not written; only the options appear.
            var sb = new StringBuilder("image-set(");
            for (int i = 0; i < Options.Count; i++)
            {
                if (i > 0) sb.Append(", ");
                sb.Append(Options[i].ToString());
            }
            return sb.Append(')').ToString();
        }
    }

    internal sealed class SpecifiedImageSet : SpecifiedImage
    {
        /// <summary>
        /// Parallel arrays indexed by option. Parse fills all three to the same length.
        /// </summary>
        private readonly SpecifiedImage[] _images;
        private readonly double[] _resolutions;
        private readonly string?[] _types;

        private SpecifiedImageSet(SpecifiedImage[] images, double[] resolutions, string?[] types)
        {
            _images = images;
            _resolutions = resolutions;
            _types = types;
        }

        // Options are processed at use time against the current resolution (§4 process an image set).
        public override bool IsContextDependent => true;

        public override CssImage Compute(in LengthContext context)
        {
            // Images are computed again on every call. Selection then uses the media resolution as
            // the device pixel ratio, with the default type check.
            var options = new ImageSetOption[_images.Length];
            for (int i = 0; i < options.Length; i++)
                options[i] = new ImageSetOption(_images[i].Compute(context), _resolutions[i], _types[i]);
            return new ImageSet(options, ImageSet.Select(options, context.Environment.Media.Resolution));
        }

        public static SpecifiedImageSet? Parse(IReadOnlyList<CssComponentValue> args)
        {
            var reader = new ValueReader(args);
            var images = new List<SpecifiedImage>();
            var resolutions = new List<double>();
            var types = new List<string?>();

            // [<resolution>? && type(<string>)?]! — in either order.
            while (true)
            {
                // More than 1024 options rejects the whole value.
                if (images.Count >= 1024) return null;
                var primary = reader.Next();
                // A bare string is read as a URL image and a nested image-set() or
                // -webkit-image-set() is rejected. Anything else goes to the general image parser,
                // and a null result fails the parse.
                var image = primary is CssToken { Type: CssTokenType.String } s ? new SpecifiedUrlImage(s.Value)
                    : primary is CssFunction f && IsImageSet(f.Name) ? null
                    : ValueParsers.Image(primary);
                if (image is null) return null;

                double? resolution = null;
                string? type = null;
                bool hasType = false;
                // Modifiers are read up to the next comma or the end.
                while (!reader.AtEnd && !(reader.Peek() is CssToken c && c.Type == CssTokenType.Comma))
                {
                    var arg = reader.Next();
                    if (resolution is null && arg is CssToken tok && tok.Type == CssTokenType.Dimension)
                    {
                        // The first dimension token is the resolution. Its lowercased unit is
                        // converted by ResolutionFactor, and an unknown unit (NaN factor) or a
                        // negative number rejects the value.
                        double factor = MediaFeature.ResolutionFactor(CssSerializer.ToAsciiLower(tok.Unit));
                        if (double.IsNaN(factor) || tok.Number < 0) return null;
                        resolution = tok.Number * factor;
                    }
                    else if (!hasType && arg is CssFunction fn && CssSerializer.EqualsIgnoreAsciiCase(fn.Name, "type"))
                    {
                        var inner = new ValueReader(fn.Arguments);
                        // type() must hold exactly one string token. A second resolution, a second
                        // type() or any other token ends the parse with null.
                        if (inner.Next() is not CssToken { Type: CssTokenType.String } t || !inner.AtEnd) return null;
                        type = t.Value;
                        hasType = true;
                    }
                    else return null;
                }

                images.Add(image);
                // A missing resolution is stored as 1, that is 1x.
                resolutions.Add(resolution ?? 1d);
                types.Add(type);

                if (reader.AtEnd) break;
                // After an option the list either ends or goes on with a comma and another option.
                // A trailing comma returns null.
                if (!reader.TryComma() || reader.AtEnd) return null;
            }

            return new SpecifiedImageSet(images.ToArray(), resolutions.ToArray(), types.ToArray());
        }

        public static bool IsImageSet(string name)
        {
            // The name match is ASCII case-insensitive and also accepts the -webkit- prefixed
            // name.
            string n = CssSerializer.ToAsciiLower(name);
            return n == "image-set" || n == "-webkit-image-set";
        }
    }
}
