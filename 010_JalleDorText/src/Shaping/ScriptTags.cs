using JalleDor.Text.OpenType;
using JalleDor.Unicode;

namespace JalleDor.Text.Shaping
{
    /// <summary>
    /// Mapping of <see cref="Script"/> onto the OpenType script tags the shaper requests.
    /// Bengali, Devanagari, Gujarati, Gurmukhi, Kannada, Malayalam, Oriya, Tamil, Telugu and
    /// Myanmar are requested under their version 2 tags; all other scripts use the lower-cased
    /// tag from <see cref="UnicodeData.GetScriptTag"/>.
    /// </summary>
    internal static class ScriptTags
    {
        public static uint ToOpenType(Script script)
        {
            switch (script)
            {
                case Script.Common:
                case Script.Inherited:
                case Script.Unknown:
                    // 0 means no script tag is requested for these scripts.
                    return 0u;
                // These tags are shared or space-padded, so lower-casing cannot derive them.
                case Script.Katakana:
                case Script.Hiragana:
                    return OpenTypeTag.Make("kana");
                case Script.Lao:
                    return OpenTypeTag.Make("lao ");
                case Script.Yi:
                    return OpenTypeTag.Make("yi  ");
                case Script.Nko:
                    return OpenTypeTag.Make("nko ");
                case Script.Vai:
                    return OpenTypeTag.Make("vai ");
                // Version 2 tags of the Indic scripts and Myanmar. Fallback supplies the older
                // tag.
                case Script.Devanagari:
                    return OpenTypeTag.Make("dev2");
                case Script.Bengali:
                    return OpenTypeTag.Make("bng2");
                case Script.Gujarati:
                    return OpenTypeTag.Make("gjr2");
                case Script.Gurmukhi:
                    return OpenTypeTag.Make("gur2");
                case Script.Kannada:
                    return OpenTypeTag.Make("knd2");
                case Script.Malayalam:
                    return OpenTypeTag.Make("mlm2");
                case Script.Oriya:
                    return OpenTypeTag.Make("ory2");
                case Script.Tamil:
                    return OpenTypeTag.Make("tml2");
                case Script.Telugu:
                    return OpenTypeTag.Make("tel2");
                case Script.Myanmar:
                    return OpenTypeTag.Make("mym2");
                default:
                    // ORing 0x20 into the top byte lower-cases the first letter when that byte
                    // holds an upper-case ASCII letter, e.g. 'Latn' to 'latn'.
                    return UnicodeData.GetScriptTag(script) | 0x2000_0000u;
            }
        }

        /// <summary>The script tag to synthesize when the font has nothing for this script directly.</summary>
        public static uint Fallback(Script script)
        {
            // Only the scripts requested under a version 2 tag have a fallback; all others return
            // 0.
            return script switch
            {
                Script.Bengali or Script.Devanagari or Script.Gujarati or Script.Gurmukhi or Script.Kannada
                    or Script.Malayalam or Script.Myanmar or Script.Oriya or Script.Tamil or Script.Telugu
                    => UnicodeData.GetScriptTag(script) | 0x2000_0000,
                _ => 0u,
            };
        }
    }
}
