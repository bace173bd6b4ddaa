/*
 * Stores a used length-percentage as a compact tagged struct. A plain px value or plain percentage
 * lives in _val, a mixed px-plus-percent term is boxed as a LinearLengthPayload, and a calc
 * expression is boxed as a CalcExpression. Constructors and factories choose the tag, while the
 * accessors, Resolve and ToString switch on it. Equals takes a fast path when neither side is
 * boxed.
 */
using System;
using System.Runtime.CompilerServices;
using JalleDor.Css.Syntax;

namespace JalleDor.Css.Values
{
    // Sealed value: the linear term length + percentage% (calc()/`%` in any combination).
    internal sealed record LinearLengthPayload(float Length, float Percentage)
    {
        /// <summary>
        /// Example: Length 10, Percentage 50 and basis 200 give 10 + 50 / 100 * 200 = 110.
        /// </summary>
        public float Resolve(float basis) => Length + Percentage / 100f * basis;
    }

    /// <summary>A used-value <length-percentage>: an optional linear term (px + percentage%,
    /// calc() and `%` in any combination) or a math function &lt;calc-sum>. Representation-tagged.</summary>
    public readonly struct LengthPercentage : IEquatable<LengthPercentage>
    {
        /// <summary>
        /// The default struct has tag 0 and value 0, which is why Zero is just default and reads as
        /// 0px.
        /// </summary>
        internal const byte TagPx = 0;
        internal const byte TagPercent = 1;
        internal const byte TagLinear = 2;
        internal const byte TagCalc = 3;

        internal readonly object? _obj;
        internal readonly float _val;
        internal readonly byte _tag;

        public LengthPercentage(float length, float percentage)
        {
            // Picks the narrowest form: (5, 0) is px, (0, 50) is percent, (5, 50) is boxed, and
            // (0, 0) becomes 0px.
            if (percentage == 0f) { _tag = TagPx; _val = length; _obj = null; }
            else if (length == 0f) { _tag = TagPercent; _val = percentage; _obj = null; }
            else { _tag = TagLinear; _val = 0f; _obj = new LinearLengthPayload(length, percentage); }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal LengthPercentage(object? obj, float val, byte tag)
        {
            _obj = obj;
            _val = val;
            _tag = tag;
        }

        public static LengthPercentage Zero => default;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static LengthPercentage FromPx(float px) => new LengthPercentage(null, px, TagPx);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static LengthPercentage FromPercentage(float percent) => new LengthPercentage(null, percent, TagPercent);

        internal static LengthPercentage Linear(float px, float percent, bool hasPercentage)
        {
            // Here the tag follows hasPercentage and not the percent value. Linear(0, 0, true)
            // gives a 0% that still reports HasPercentage, and Linear(5, 0, true) is boxed.
            if (!hasPercentage) return new LengthPercentage(null, px, TagPx);
            if (px == 0f) return new LengthPercentage(null, percent, TagPercent);
            return new LengthPercentage(new LinearLengthPayload(px, percent), 0f, TagLinear);
        }

        public static LengthPercentage FromCalc(CalcExpression calc)
            => new LengthPercentage(calc ?? throw new ArgumentNullException(nameof(calc)), 0f, TagCalc);

        /// <summary>
        /// Calc values report 0 here and from Percentage; their content is reachable only through
        /// Calc.
        /// </summary>
        public float Length => _tag switch
        {
            TagPx => _val,
            TagLinear => ((LinearLengthPayload)_obj!).Length,
            _ => 0f
        };

        public float Percentage => _tag switch
        {
            TagPercent => _val,
            TagLinear => ((LinearLengthPayload)_obj!).Percentage,
            _ => 0f
        };

        /// <summary>
        /// True for every tag except px, including calc whatever its expression contains.
        /// </summary>
        public bool HasPercentage => _tag != TagPx;

        public CalcExpression? Calc => _tag == TagCalc ? (CalcExpression)_obj! : null;

        public bool IsFixed => _tag == TagPx;

        /// <summary>
        /// Example: a 25% value with basis 400 resolves to 25 / 100 * 400 = 100. Calc values are
        /// evaluated by their CalcExpression with the same basis.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public float Resolve(float percentageBasis) => _tag switch
        {
            TagPx => _val,
            TagPercent => _val / 100f * percentageBasis,
            TagLinear => ((LinearLengthPayload)_obj!).Resolve(percentageBasis),
            _ => ((CalcExpression)_obj!).Evaluate(percentageBasis),
        };

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool Equals(LengthPercentage other)
        {
            // The masked value is 0 only when both tags are px or percent. Those compare by tag
            // and raw value, so 0px and 0% are unequal.
            if (((_tag | other._tag) & ~TagPercent) == 0)
                return _tag == other._tag && _val.Equals(other._val);
            return EqualsSlow(other);
        }

        /// <summary>
        /// Compares through the accessors, plus HasPercentage and the calc expression, matched by
        /// reference or by Equals.
        /// </summary>
        private bool EqualsSlow(in LengthPercentage other) =>
            Length.Equals(other.Length) && Percentage.Equals(other.Percentage)
            && HasPercentage == other.HasPercentage && (ReferenceEquals(Calc, other.Calc) || (Calc?.Equals(other.Calc) ?? false));

        public override bool Equals(object? obj) => obj is LengthPercentage lp && Equals(lp);

        public override int GetHashCode() =>
            HashCodeCompat.Combine(Length.GetHashCode(), Percentage.GetHashCode(), Calc?.GetHashCode() ?? 0);

        public static bool operator ==(LengthPercentage a, LengthPercentage b) => a.Equals(b);

        public static bool operator !=(LengthPercentage a, LengthPercentage b) => !a.Equals(b);

        public override string ToString()
        {
            if (_tag == TagCalc) return ((CalcExpression)_obj!).ToString();
            if (_tag == TagPx) return ValueText.Px(_val);
            if (_tag == TagPercent) return ValueText.Percent(_val);
            var l = (LinearLengthPayload)_obj!;
            if (l.Length == 0f) return ValueText.Percent(l.Percentage);
            // A negative length is written as a subtraction: 50% with -5px gives calc(50% - 5px).
            return l.Length < 0f
                ? "calc(" + ValueText.Percent(l.Percentage) + " - " + ValueText.Px(-l.Length) + ")"
                : "calc(" + ValueText.Percent(l.Percentage) + " + " + ValueText.Px(l.Length) + ")";
        }
    }
}
