using JalleDor.Unicode;

namespace JalleDor.Text.Shaping;

/// <summary>
/// Arabic join classes and the joining state machine (after HarfBuzz arabic.cc), plus
/// presentation-form and lam+alef ligature fallbacks.
/// </summary>
internal static class ArabicShaping
{
    /// <summary>
    /// Actions double as indexes into the caller's masks array. None (7) means no feature and adds
    /// no mask bit.
    /// </summary>
    public const byte Isol = 0, Fina = 1, Fin2 = 2, Fin3 = 3, Medi = 4, Med2 = 5, Init = 6, None = 7;
    public const int ActionCount = 8;

    /// <summary>
    /// Transparent code points take no column; the state machine steps over them.
    /// </summary>
    private const int ColT = -1;
    public const int ContextLength = 5;

    // One row per state; each row holds six (previous action, current action, next state) triples,
    // one per join column.
    private static ReadOnlySpan<byte> StateTable => new byte[]
    {
        7,7,0,  7,0,2,  7,0,1,  7,0,2,  7,0,1,  7,0,6,
        7,7,0,  7,0,2,  7,0,1,  7,0,2,  7,2,5,  7,0,6,
        7,7,0,  7,0,2,  6,1,1,  6,1,3,  6,1,4,  6,1,6,
        7,7,0,  7,0,2,  4,1,1,  4,1,3,  4,1,4,  4,1,6,
        7,7,0,  7,0,2,  5,0,1,  5,0,2,  5,2,5,  5,0,6,
        7,7,0,  7,0,2,  0,0,1,  0,0,2,  0,2,5,  0,0,6,
        7,7,0,  7,0,2,  7,0,1,  7,0,2,  7,3,5,  7,0,6,
    };

    public static int ActionForFeatureIndex(int i) => i; // isol,fina,fin2,fin3,medi,med2,init

    /// <summary>
    /// Each state has six columns of three bytes. Example: state 2, column 3 starts at (2 * 6 + 3)
    /// * 3 = 45.
    /// </summary>
    private static int TableIndex(int state, int col) => (state * 6 + col) * 3;

    /// <summary>Join column for a code point, or -1 for "skip assigning and just bridge".</summary>
    private static int Column(int cp) => UnicodeData.GetJoiningType(cp) switch
    {
        JoiningType.T => ColT,
        JoiningType.L => 1,
        JoiningType.R => UnicodeData.GetJoiningGroup(cp) is JoiningGroup.Alaph ? 4
            : UnicodeData.GetJoiningGroup(cp) is JoiningGroup.DalathRish ? 5 : 2,
        JoiningType.C or JoiningType.D => 3,
        _ => 0, // U
    };

    /// <summary>Assigns a joining action to every glyph as its mask bit. Marks get no action and are
    /// skipped over, so the letters around them join.</summary>
    public static void SetupMasks(GlyphBuffer buffer, uint[] masks, ReadOnlySpan<char> before, ReadOnlySpan<char> after)
    {
        ReadOnlySpan<byte> table = StateTable;
        GlyphInfo[] info = buffer.Info;
        int length = buffer.Len;

        // Last non-transparent glyph seen, or -1. With -1, a backward action from the first letter
        // has no glyph to land on.
        int prevSlot = ColT;
        int state = 0;

        // Context: the nearest letter-bearing (non-T) code point within five on each side.
        int i = before.Length;
        // Looks at most five code points back, a surrogate pair counting once. The first
        // non-transparent one only sets the start state; its own action falls outside the buffer.
        for (int count = 0; i > 0 && count < 5; count++)
        {
            int cp = CodePoint.DecodeBefore(before, i, out int width);
            i -= width;
            int c = Column(cp);
            if (c != ColT) { state = table[TableIndex(state, c) + 2]; break; }
        }
        // Per letter the triple gives an action that rewrites the previous letter (unless None),
        // the letter's own action, and the next state.
        for (int j = 0; j < length; j++)
        {
            int c = Column(info[j].CodePoint);
            // Marks leave prevSlot and state untouched, so the letters on either side join across
            // them.
            if (c == ColT) { info[j].JoiningAction = None; continue; }

            int at = TableIndex(state, c);
            byte act = table[at];
            if (act != None && prevSlot >= 0)
                info[prevSlot].JoiningAction = act;
            info[j].JoiningAction = table[at + 1];
            prevSlot = j;
            state = table[at + 2];
        }
        // Trailing context can only change the last letter's action; it assigns nothing new.
        for (int i2 = 0, count = 0; i2 < after.Length && count < 5; count++)
        {
            int cp = CodePoint.Decode(after, i2, out int width);
            i2 += width;
            int c = Column(cp);
            if (c != ColT)
            {
                byte act = table[TableIndex(state, c)];
                if (act != None && prevSlot >= 0)
                    info[prevSlot].JoiningAction = act;
                break;
            }
        }

        // The action indexes masks. None, or any action past the end of masks, adds no bit.
        for (int j = 0; j < length; j++)
        {
            byte action = info[j].JoiningAction;
            if (action < masks.Length)
                info[j].Mask |= masks[action];
        }
    }

    /// <summary>Bounded key for the shaping context above: the join column of the nearest
    /// letter-bearing neighbour in each direction (left * 8 + right, 0 when there is none).</summary>
    public static int ContextKey(ReadOnlySpan<char> before, ReadOnlySpan<char> after)
    {
        // Columns run 0 to 5, so keys run 0 to 45. Example: left column 2, right column 1 gives
        // 17. A U neighbour also gives 0.
        int left = 0, right = 0;
        int i = before.Length;
        for (int count = 0; i > 0 && count < 5; count++)
        {
            int cp = CodePoint.DecodeBefore(before, i, out int width);
            i -= width;
            int c = Column(cp);
            if (c != ColT) { left = c; break; }
        }
        for (int i2 = 0, count = 0; i2 < after.Length && count < 5; count++)
        {
            int cp = CodePoint.Decode(after, i2, out int width);
            i2 += width;
            int c = Column(cp);
            if (c != ColT) { right = c; break; }
        }
        return left * 8 + right;
    }

    // Rows of base, isol, fina, init, medi. Sorted by base.
    private static ReadOnlySpan<ushort> Forms => new ushort[]
    {
        0x0621, 0xFE80,      0,      0,      0, 0x0622, 0xFE81, 0xFE82,      0,      0,
        0x0623, 0xFE83, 0xFE84,      0,      0, 0x0624, 0xFE85, 0xFE86,      0,      0,
        0x0625, 0xFE87, 0xFE88,      0,      0, 0x0626, 0xFE89, 0xFE8A, 0xFE8B, 0xFE8C,
        0x0627, 0xFE8D, 0xFE8E,      0,      0, 0x0628, 0xFE8F, 0xFE90, 0xFE91, 0xFE92,
        0x0629, 0xFE93, 0xFE94,      0,      0, 0x062A, 0xFE95, 0xFE96, 0xFE97, 0xFE98,
        0x062B, 0xFE99, 0xFE9A, 0xFE9B, 0xFE9C, 0x062C, 0xFE9D, 0xFE9E, 0xFE9F, 0xFEA0,
        0x062D, 0xFEA1, 0xFEA2, 0xFEA3, 0xFEA4, 0x062E, 0xFEA5, 0xFEA6, 0xFEA7, 0xFEA8,
        0x062F, 0xFEA9, 0xFEAA,      0,      0, 0x0630, 0xFEAB, 0xFEAC,      0,      0,
        0x0631, 0xFEAD, 0xFEAE,      0,      0, 0x0632, 0xFEAF, 0xFEB0,      0,      0,
        0x0633, 0xFEB1, 0xFEB2, 0xFEB3, 0xFEB4, 0x0634, 0xFEB5, 0xFEB6, 0xFEB7, 0xFEB8,
        0x0635, 0xFEB9, 0xFEBA, 0xFEBB, 0xFEBC, 0x0636, 0xFEBD, 0xFEBE, 0xFEBF, 0xFEC0,
        0x0637, 0xFEC1, 0xFEC2, 0xFEC3, 0xFEC4, 0x0638, 0xFEC5, 0xFEC6, 0xFEC7, 0xFEC8,
        0x0639, 0xFEC9, 0xFECA, 0xFECB, 0xFECC, 0x063A, 0xFECD, 0xFECE, 0xFECF, 0xFED0,
        0x0641, 0xFED1, 0xFED2, 0xFED3, 0xFED4, 0x0642, 0xFED5, 0xFED6, 0xFED7, 0xFED8,
        0x0643, 0xFED9, 0xFEDA, 0xFEDB, 0xFEDC, 0x0644, 0xFEDD, 0xFEDE, 0xFEDF, 0xFEE0,
        0x0645, 0xFEE1, 0xFEE2, 0xFEE3, 0xFEE4, 0x0646, 0xFEE5, 0xFEE6, 0xFEE7, 0xFEE8,
        0x0647, 0xFEE9, 0xFEEA, 0xFEEB, 0xFEEC, 0x0648, 0xFEED, 0xFEEE,      0,      0,
        0x0649, 0xFEEF, 0xFEF0, 0xFBE8, 0xFBE9, 0x064A, 0xFEF1, 0xFEF2, 0xFEF3, 0xFEF4,
        0x0671, 0xFB50, 0xFB51,      0,      0, 0x0677, 0xFBDD,      0,      0,      0,
        0x0679, 0xFB66, 0xFB67, 0xFB68, 0xFB69, 0x067A, 0xFB5E, 0xFB5F, 0xFB60, 0xFB61,
        0x067B, 0xFB52, 0xFB53, 0xFB54, 0xFB55, 0x067E, 0xFB56, 0xFB57, 0xFB58, 0xFB59,
        0x067F, 0xFB62, 0xFB63, 0xFB64, 0xFB65, 0x0680, 0xFB5A, 0xFB5B, 0xFB5C, 0xFB5D,
        0x0683, 0xFB76, 0xFB77, 0xFB78, 0xFB79, 0x0684, 0xFB72, 0xFB73, 0xFB74, 0xFB75,
        0x0686, 0xFB7A, 0xFB7B, 0xFB7C, 0xFB7D, 0x0687, 0xFB7E, 0xFB7F, 0xFB80, 0xFB81,
        0x0688, 0xFB88, 0xFB89,      0,      0, 0x068C, 0xFB84, 0xFB85,      0,      0,
        0x068D, 0xFB82, 0xFB83,      0,      0, 0x068E, 0xFB86, 0xFB87,      0,      0,
        0x0691, 0xFB8C, 0xFB8D,      0,      0, 0x0698, 0xFB8A, 0xFB8B,      0,      0,
        0x06A4, 0xFB6A, 0xFB6B, 0xFB6C, 0xFB6D, 0x06A6, 0xFB6E, 0xFB6F, 0xFB70, 0xFB71,
        0x06A9, 0xFB8E, 0xFB8F, 0xFB90, 0xFB91, 0x06AD, 0xFBD3, 0xFBD4, 0xFBD5, 0xFBD6,
        0x06AF, 0xFB92, 0xFB93, 0xFB94, 0xFB95, 0x06B1, 0xFB9A, 0xFB9B, 0xFB9C, 0xFB9D,
        0x06B3, 0xFB96, 0xFB97, 0xFB98, 0xFB99, 0x06BA, 0xFB9E, 0xFB9F,      0,      0,
        0x06BB, 0xFBA0, 0xFBA1, 0xFBA2, 0xFBA3, 0x06BE, 0xFBAA, 0xFBAB, 0xFBAC, 0xFBAD,
        0x06C0, 0xFBA4, 0xFBA5,      0,      0, 0x06C1, 0xFBA6, 0xFBA7, 0xFBA8, 0xFBA9,
        0x06C5, 0xFBE0, 0xFBE1,      0,      0, 0x06C6, 0xFBD9, 0xFBDA,      0,      0,
        0x06C7, 0xFBD7, 0xFBD8,      0,      0, 0x06C8, 0xFBDB, 0xFBDC,      0,      0,
        0x06C9, 0xFBE2, 0xFBE3,      0,      0, 0x06CB, 0xFBDE, 0xFBDF,      0,      0,
        0x06CC, 0xFBFC, 0xFBFD, 0xFBFE, 0xFBFF, 0x06D0, 0xFBE4, 0xFBE5, 0xFBE6, 0xFBE7,
        0x06D2, 0xFBAE, 0xFBAF,      0,      0, 0x06D3, 0xFBB0, 0xFBB1,      0,      0,
    };

    /// <summary>
    /// Returns the offset of the row's base entry, or -1. The search relies on Forms staying sorted
    /// by base; a row out of order breaks lookups.
    /// </summary>
    private static int FindForms(int cp)
    {
        // Binary search over the stride-5 table. Base values are unique, so an exact hit is the row.
        ReadOnlySpan<ushort> forms = Forms;
        int low = 0, high = (forms.Length / 5) - 1;
        while (low <= high)
        {
            int mid = (low + high) >> 1;
            int value = forms[mid * 5];
            if (value < cp) low = mid + 1;
            else if (value > cp) high = mid - 1;
            else return mid * 5;
        }
        return -1;
    }

    /// <summary>Presentation form for a glyph under a joining action, or 0 to leave it alone.</summary>
    public static int PresentationForm(int cp, byte action)
    {
        // A zero in the table means the letter has no such form, so the result is 0 as for an
        // unknown letter.
        int row = FindForms(cp);
        if (row < 0) return 0;

        ReadOnlySpan<ushort> f = Forms;
        // Fin2 and Fin3 share the final column, and Med2 shares the medial one.
        return action switch
        {
            Isol => f[row + 1],
            Fina or Fin2 or Fin3 => f[row + 2],
            Init => f[row + 3],
            Medi or Med2 => f[row + 4],
            _ => 0,
        };
    }

    /// <summary>Lam+alef ligature, or 0 when there is none to emit unconditionally.</summary>
    public static int LamAlef(int alef, bool final) => alef switch
    {
        0x0622 => final ? 0xFEF6 : 0xFEF5, // alef madda
        0x0623 => final ? 0xFEF8 : 0xFEF7, // alef hamza above
        0x0625 => final ? 0xFEFA : 0xFEF9, // alef hamza below
        0x0627 => final ? 0xFEFC : 0xFEFB, // alef
        _ => 0,
    };
}
