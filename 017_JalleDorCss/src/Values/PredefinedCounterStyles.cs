/*
 * Builds a fresh dictionary of the predefined counter styles, keyed by exact name. Three local
 * helpers fill it. Add makes numeric, cyclic and alphabetic styles from a symbol string, Additive
 * makes weight-symbol styles limited to a range starting at 1, and Cjk makes styles whose text
 * comes from ComplexAlgorithm.Cjk. Aliases are made by cloning a style already in the dictionary
 * under a new name, so each source must be added before its alias.
 */
using System;
using System.Collections.Generic;

namespace JalleDor.Css.Values;

/// <summary>
/// The css-counter-styles-3 §6–7 predefined counter styles (the names css-lists-3 lists), built
/// once for CssCounterStyleRegistry.Predefined.
/// </summary>
internal static class PredefinedCounterStyles
{
    public static Dictionary<string, CssCounterStyle> Create()
    {
        // The ordinal comparer makes lookups case-sensitive and exact.
        var d = new Dictionary<string, CssCounterStyle>(StringComparer.Ordinal);

        // The default suffix is ". " and there is no padding. Assigning through the indexer means
        // a repeated name replaces the earlier style.
        void Add(string name, CssCounterSystem system, string symbols, string suffix = ". ", int pad = 0)
        {
            // Symbols are space-separated; a single run without spaces is one symbol per character.
            string[] list = symbols.Contains(' ')
                ? symbols.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                : Array.ConvertAll(symbols.ToCharArray(), c => c.ToString());
            // When padding is requested, the pad symbol is the first symbol. Example:
            // decimal-leading-zero pads with its first digit to a length of 2.
            d[name] = new CssCounterStyle(name)
            {
                System = system,
                SymbolArray = list,
                Suffix = suffix,
                PadLength = pad,
                PadSymbol = pad > 0 ? list[0] : string.Empty,
            };
        }

        // Tokens are read in weight-symbol pairs. A trailing odd token is dropped by the division
        // by 2, and a weight that is not an integer makes int.Parse throw. The range is 1 to
        // upper; for example, "1000 m 900 cm" gives (1000, "m") and then (900, "cm").
        void Additive(string name, int upper, string pairs)
        {
            // "weight symbol weight symbol …", largest weight first.
            string[] parts = pairs.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var symbols = new CssAdditiveSymbol[parts.Length / 2];
            for (int i = 0; i < symbols.Length; i++)
                symbols[i] = new CssAdditiveSymbol(int.Parse(parts[2 * i], System.Globalization.CultureInfo.InvariantCulture), parts[2 * i + 1]);
            d[name] = new CssCounterStyle(name)
            {
                System = CssCounterSystem.Additive,
                AdditiveArray = symbols,
                RangeArray = new[] { new CssCounterRange(1, upper) },
            };
        }

        // Every CJK style gets the same fallback name and has its own negative prefix and suffix.
        void Cjk(string name, string digits, string markers, bool informal, bool chinese, string negative, string suffix)
        {
            d[name] = new CssCounterStyle(name)
            {
                System = CssCounterSystem.Additive,
                Complex = ComplexAlgorithm.Cjk(digits, markers, informal, chinese),
                NegativePrefix = negative,
                Suffix = suffix,
                Fallback = "cjk-decimal",
            };
        }

        // These symbol strings contain no spaces, so each UTF-16 character becomes one digit
        // symbol. A symbol outside that range could not be written in this form.
        Add("decimal", CssCounterSystem.Numeric, "0123456789");
        Add("decimal-leading-zero", CssCounterSystem.Numeric, "0123456789", pad: 2);
        Add("arabic-indic", CssCounterSystem.Numeric, "٠١٢٣٤٥٦٧٨٩");
        Add("bengali", CssCounterSystem.Numeric, "০১২৩৪৫৬৭৮৯");
        Add("devanagari", CssCounterSystem.Numeric, "०१२३४५६७८९");
        Add("persian", CssCounterSystem.Numeric, "۰۱۲۳۴۵۶۷۸۹");
        Add("thai", CssCounterSystem.Numeric, "๐๑๒๓๔๕๖๗๘๙");
        Add("tamil", CssCounterSystem.Numeric, "௦௧௨௩௪௫௬௭௮௯");
        Add("cjk-decimal", CssCounterSystem.Numeric, "〇一二三四五六七八九", "、");

        // A single symbol with a space suffix gives the same marker at every position.
        Add("disc", CssCounterSystem.Cyclic, "•", " ");
        Add("circle", CssCounterSystem.Cyclic, "◦", " ");
        Add("square", CssCounterSystem.Cyclic, "▪", " ");
        Add("disclosure-open", CssCounterSystem.Cyclic, "▾", " ");
        Add("disclosure-closed", CssCounterSystem.Cyclic, "▸", " ");

        Add("lower-alpha", CssCounterSystem.Alphabetic, "abcdefghijklmnopqrstuvwxyz");
        // lower-latin and upper-latin are built as separate objects rather than clones, so they
        // share no state with the alpha styles.
        Add("lower-latin", CssCounterSystem.Alphabetic, "abcdefghijklmnopqrstuvwxyz");
        Add("upper-alpha", CssCounterSystem.Alphabetic, "ABCDEFGHIJKLMNOPQRSTUVWXYZ");
        Add("upper-latin", CssCounterSystem.Alphabetic, "ABCDEFGHIJKLMNOPQRSTUVWXYZ");
        Add("lower-greek", CssCounterSystem.Alphabetic, "αβγδεζηθικλμνξοπρστυφχψω");
        Add("hiragana", CssCounterSystem.Alphabetic, "あいうえおかきくけこさしすせそたちつてとなにぬねのはひふへほまみむめもやゆよらりるれろわゐゑをん", "、");
        Add("hiragana-iroha", CssCounterSystem.Alphabetic, "いろはにほへとちりぬるをわかよたれそつねならむうゐのおくやまけふこえてあさきゆめみしゑひもせす", "、");
        Add("katakana", CssCounterSystem.Alphabetic, "アイウエオカキクケコサシスセソタチツテトナニヌネノハヒフヘホマミムメモヤユヨラリルレロワヰヱヲン", "、");
        Add("katakana-iroha", CssCounterSystem.Alphabetic, "イロハニホヘトチリヌルヲワカヨタレソツネナラムウヰノオクヤマケフコエテアサキユメミシヱヒモセス", "、");

        // Roman numerals are limited to the range 1 to 3999.
        Additive("lower-roman", 3999, "1000 m 900 cm 500 d 400 cd 100 c 90 xc 50 l 40 xl 10 x 9 ix 5 v 4 iv 1 i");
        Additive("upper-roman", 3999, "1000 M 900 CM 500 D 400 CD 100 C 90 XC 50 L 40 XL 10 X 9 IX 5 V 4 IV 1 I");
        Additive("upper-armenian", 9999, "9000 Ք 8000 Փ 7000 Ւ 6000 Ց 5000 Ր 4000 Տ 3000 Վ 2000 Ս 1000 Ռ 900 Ջ 800 Պ 700 Չ 600 Ո 500 Շ 400 Ն 300 Յ 200 Մ 100 Ճ 90 Ղ 80 Ձ 70 Հ 60 Կ 50 Ծ 40 Խ 30 Լ 20 Ի 10 Ժ 9 Թ 8 Ը 7 Է 6 Զ 5 Ե 4 Դ 3 Գ 2 Բ 1 Ա");
        // armenian clones upper-armenian, so it must come after that style is added.
        d["armenian"] = d["upper-armenian"].CloneAs("armenian");
        Additive("lower-armenian", 9999, "9000 ք 8000 փ 7000 ւ 6000 ց 5000 ր 4000 տ 3000 վ 2000 ս 1000 ռ 900 ջ 800 պ 700 չ 600 ո 500 շ 400 ն 300 յ 200 մ 100 ճ 90 ղ 80 ձ 70 հ 60 կ 50 ծ 40 խ 30 լ 20 ի 10 ժ 9 թ 8 ը 7 է 6 զ 5 ե 4 դ 3 գ 2 բ 1 ա");
        Additive("georgian", 19999, "10000 ჵ 9000 ჰ 8000 ჯ 7000 ჴ 6000 ხ 5000 ჭ 4000 წ 3000 ძ 2000 ც 1000 ჩ 900 შ 800 ყ 700 ღ 600 ქ 500 ფ 400 ჳ 300 ტ 200 ს 100 რ 90 ჟ 80 პ 70 ო 60 ჲ 50 ნ 40 მ 30 ლ 20 კ 10 ი 9 თ 8 ჱ 7 ზ 6 ვ 5 ე 4 დ 3 გ 2 ბ 1 ა");
        // Some symbols here are two characters long. They rely on the space-separated pair format,
        // so no symbol may itself contain a space.
        Additive("hebrew", 10999, "10000 י׳ 9000 ט׳ 8000 ח׳ 7000 ז׳ 6000 ו׳ 5000 ה׳ 4000 ד׳ 3000 ג׳ 2000 ב׳ 1000 א׳ 400 ת 300 ש 200 ר 100 ק 90 צ 80 פ 70 ע 60 ס 50 נ 40 מ 30 ל 20 כ 19 יט 18 יח 17 יז 16 טז 15 טו 10 י 9 ט 8 ח 7 ז 6 ו 5 ה 4 ד 3 ג 2 ב 1 א");

        Cjk("japanese-informal", "〇一二三四五六七八九", "十百千", true, false, "マイナス", "、");
        Cjk("japanese-formal", "零壱弐参四伍六七八九", "拾百阡", false, false, "マイナス", "、");
        // The Korean negative prefix ends in a space and the suffix is ", ", unlike the other CJK
        // styles.
        Cjk("korean-hangul-formal", "영일이삼사오육칠팔구", "십백천", false, false, "마이너스 ", ", ");
        Cjk("simp-chinese-informal", "零一二三四五六七八九", "十百千", true, true, "负", "、");
        Cjk("simp-chinese-formal", "零壹贰叁肆伍陆柒捌玖", "拾佰仟", false, true, "负", "、");
        Cjk("trad-chinese-informal", "零一二三四五六七八九", "十百千", true, true, "負", "、");
        Cjk("trad-chinese-formal", "零壹貳參肆伍陸柒捌玖", "拾佰仟", false, true, "負", "、");
        // cjk-ideographic clones trad-chinese-informal, so the order of these lines matters.
        d["cjk-ideographic"] = d["trad-chinese-informal"].CloneAs("cjk-ideographic");

        // This style is built directly with no range, and ComplexAlgorithm.Ethiopic supplies its
        // text.
        d["ethiopic-numeric"] = new CssCounterStyle("ethiopic-numeric")
        {
            System = CssCounterSystem.Additive,
            Complex = ComplexAlgorithm.Ethiopic,
            Suffix = "/ ",
        };

        return d;
    }
}
