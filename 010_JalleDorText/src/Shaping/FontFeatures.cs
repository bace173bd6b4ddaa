using JalleDor.Text.Shaping;

namespace JalleDor.Text.Shaping;

/// <summary>One shaping glyph: font glyph index, cluster, the code point behind it, the mask.</summary>
internal struct GlyphInfo
{
    public ushort Glyph;
    public ushort Props; // GlyphProps
    public int Cluster;  // character index in the shaped text
    public int CodePoint;
    public uint Mask;

    // Packed ligature id (top 3 bits), ligature-base flag (0x10) and component (low 4 bits).
    public byte LigProps;
    public UFlags Flags;
    public byte JoiningAction; // Arabic joining form bit index
    public byte Ccc;
    public byte ComplexCat;
    public byte ComplexPos;
    public ushort Syllable;

    /// <summary>
    /// This bit separates a ligature glyph, whose low bits count components, from a mark or
    /// component, whose low bits give its index.
    /// </summary>
    private const byte IsLigBase = 0x10;

    /// <summary>
    /// Props bits: 2 base, 4 ligature, 8 mark, 0x20 ligated, 0x40 multiplied.
    /// </summary>
    public readonly bool IsMark => (Props & 8) != 0;
    public readonly bool IsLigature => (Props & 4) != 0;
    public readonly bool IsBaseGlyph => (Props & 2) != 0;
    public readonly bool IsMultiplied => (Props & 0x40) != 0;

    /// <summary>Glyph has already ligated with a neighbour.</summary>
    public readonly bool IsLigated => (Props & 0x20) != 0;

    /// <summary>
    /// ligId must fit 3 bits and the count 4 bits; higher bits are lost. Example: ligId 3 with 2
    /// components gives 0x72.
    /// </summary>
    public void SetLigPropsForLigature(int ligId, int numComps)
        => LigProps = (byte)((ligId << 5) | IsLigBase | (numComps & 0x0F));

    public void SetLigPropsForMark(int ligId, int comp)
        => LigProps = (byte)((ligId << 5) | (comp & 0x0F));

    /// <summary>
    /// Components carry ligature id 0 and only their component index.
    /// </summary>
    public void SetLigPropsForComponent(int comp) => SetLigPropsForMark(0, comp);

    public readonly int LigId => LigProps >> 5;
    /// <summary>
    /// A ligature base reports component 0. LigNumComps is 1 unless the base bit and IsLigature are
    /// both set.
    /// </summary>
    public readonly int LigComp => (LigProps & IsLigBase) != 0 ? 0 : LigProps & 0x0F;
    public readonly int LigNumComps => (LigProps & IsLigBase) == 0 || !IsLigature ? 1 : LigProps & 0x0F;

    public readonly bool IsDefaultIgnorable => (Flags & UFlags.DefaultIgnorable) != 0;
    public readonly bool IsZwj => (Flags & UFlags.Zwj) != 0;
    public readonly bool IsZwnj => (Flags & UFlags.Zwnj) != 0;
}

/// <summary>The shaping glyph buffer (hb_buffer_t parity for the substitution engine).</summary>
internal sealed class GlyphBuffer
{
    /// <summary>
    /// Info is the input and _out the output built during substitution; Sync swaps them.
    /// </summary>
    public GlyphInfo[] Info = new GlyphInfo[16];
    private GlyphInfo[] _out = new GlyphInfo[16];
    public int Len, Idx, OutLen;
    public bool HaveOutput;
    public GlyphPos[] Pos = Array.Empty<GlyphPos>();
    public bool RightToLeft;
    public int MaxLength;
    public int MaxOps;
    private int _serial;

    /// <summary>
    /// Arrays are kept when big enough and their old contents are not cleared. Pos, MaxLength,
    /// MaxOps and RightToLeft are left as they were.
    /// </summary>
    public void Reset(int capacity)
    {
        if (Info.Length < capacity) Info = new GlyphInfo[capacity];
        if (_out.Length < capacity) _out = new GlyphInfo[capacity];
        Len = Idx = OutLen = 0;
        HaveOutput = false;
        _serial = 0;
    }

    /// <summary>
    /// After Reset the first serial handed out is 1.
    /// </summary>
    public int NextSerial() => ++_serial;

    /// <summary>
    /// This is a ref into the current Info array. Add, MoveTo or Sync can replace that array,
    /// leaving a held ref on the old one.
    /// </summary>
    public ref GlyphInfo Cur => ref Info[Idx];

    public void Add(in GlyphInfo info)
    {
        EnsureCapacity(ref Info, Len + 1);
        Info[Len++] = info;
    }

    private static void EnsureCapacity(ref GlyphInfo[] arr, int size)
    {
        if (arr.Length >= size) return;
        // Grows to at least double, so repeated Add calls stay amortised.
        var grown = new GlyphInfo[Math.Max(size, arr.Length * 2)];
        Array.Copy(arr, grown, arr.Length);
        arr = grown;
    }

    /// <summary>Output list (the input list while no substitution has run).</summary>
    public GlyphInfo[] OutInfo => HaveOutput ? _out : Info;

    /// <summary>Count of glyphs already emitted before the cursor.</summary>
    public int BacktrackLen => HaveOutput ? OutLen : Idx;

    /// <summary>Count of not-yet-emitted glyphs from the cursor onward.</summary>
    public int LookaheadLen => Len - Idx;

    /// <summary>Glyphs the output can still grow by before it overlaps the input.</summary>
    public int Room => MaxLength - (OutLen + (Len - Idx));

    /// <summary>
    /// Until this runs, NextGlyph only advances the cursor and OutInfo is the input list.
    /// </summary>
    public void ClearOutput()
    {
        HaveOutput = true;
        OutLen = 0;
    }

    /// <summary>Copies the remaining input after the cursor and adopts the new output (hb_buffer sync).</summary>
    public void Sync()
    {
        if (!HaveOutput) return;
        int remain = Len - Idx;
        EnsureCapacity(ref _out, OutLen + remain);
        Array.Copy(Info, Idx, _out, OutLen, remain);
        OutLen += remain;

        (Info, _out) = (_out, Info);
        Len = OutLen;
        HaveOutput = false;
        OutLen = 0;
        Idx = 0;
    }

    public void NextGlyph()
    {
        if (HaveOutput)
        {
            EnsureCapacity(ref _out, OutLen + 1);
            _out[OutLen++] = Info[Idx];
        }

        Idx++;
    }

    public void SkipGlyph() => Idx++;

    /// <summary>
    /// The glyph goes to the output list whether or not HaveOutput is set, so ClearOutput must have
    /// run first.
    /// </summary>
    public void ReplaceGlyph(ushort glyph)
    {
        GlyphInfo gi = Info[Idx];
        gi.Glyph = glyph;
        EnsureCapacity(ref _out, OutLen + 1);
        _out[OutLen++] = gi;
        Idx++;
    }

    /// <summary>
    /// The cursor stays put, so repeated calls emit several glyphs from the same source glyph,
    /// keeping its cluster and mask.
    /// </summary>
    public void OutputGlyph(ushort glyph)
    {
        GlyphInfo gi = Info[Idx];
        gi.Glyph = glyph;
        EnsureCapacity(ref _out, OutLen + 1);
        _out[OutLen++] = gi;
    }

    /// <summary>Moves the cursor (and the output fill) to absolute index i.</summary>
    public bool MoveTo(int i)
    {
        if (!HaveOutput)
        {
            if (i < 0 || i > Len) return false;
            Idx = i;
            return true;
        }

        // i counts output positions; the limit is the emitted output plus all unread input.
        if (i < 0 || i > OutLen + (Len - Idx)) return false;

        // Moving forward copies unread input straight into the output.
        if (OutLen < i)
        {
            int count = i - OutLen;
            EnsureCapacity(ref _out, OutLen + count);
            Array.Copy(Info, Idx, _out, OutLen, count);
            Idx += count;
            OutLen += count;
        }
        else if (OutLen > i)
        {
            // Moving back returns output glyphs in front of the cursor. If fewer than back slots
            // lie before Idx, unread input is shifted right by the shortfall. Example: OutLen 5, i
            // 2, Idx 1 gives back 3 and fill 2, so Idx becomes 3 and then 0.
            int back = OutLen - i;

            if (Idx < back)
            {
                int fill = back - Idx;
                EnsureCapacity(ref Info, Len + fill);
                Array.Copy(Info, Idx, Info, Idx + fill, Len - Idx);
                Len += fill;
                Idx += fill;
            }

            Idx -= back;
            OutLen -= back;
            Array.Copy(_out, OutLen, Info, Idx, back);
        }

        return true;
    }

    /// <summary>Drops the current glyph, carrying its cluster to neighbours (hb_ot_layout_delete_glyph).</summary>
    public void DeleteGlyph()
    {
        int cluster = Info[Idx].Cluster;

        if (Idx + 1 < Len && cluster == Info[Idx + 1].Cluster)
        {
            // Merge forward: the next glyph takes this cluster.
        }
        else if (OutLen > 0 && cluster == _out[OutLen - 1].Cluster)
        {
            // Previous output glyphs already match.
        }
        else if (OutLen > 0)
        {
            // Only a smaller cluster is carried back: the trailing run of equal clusters in the
            // output takes it. A larger cluster is dropped.
            if (cluster < _out[OutLen - 1].Cluster)
            {
                int preCluster = _out[OutLen - 1].Cluster;
                for (int j = OutLen; j > 0 && _out[j - 1].Cluster == preCluster; j--)
                    _out[j - 1].Cluster = cluster;
            }
        }
        else if (Idx + 1 < Len)
        {
            // With no output yet, the deleted glyph is merged into the following one.
            MergeClusters(Idx, Idx + 2);
        }
        // The last glyph with no neighbour keeps its cluster; nothing left to merge with.

        SkipGlyph();
    }

    /// <summary>
    /// Sets Info[start, end) to the lowest cluster in it. It widens the span over neighbours
    /// sharing the edge clusters, and updates trailing output glyphs when start is the cursor.
    /// Example: clusters 3, 1 both become 1.
    /// </summary>
    public void MergeClusters(int start, int end)
    {
        // A span of fewer than two glyphs has nothing to merge.
        if (end - start < 2) return;

        int cluster = Info[start].Cluster;
        for (int i = start + 1; i < end; i++)
            cluster = Math.Min(cluster, Info[i].Cluster);

        if (cluster != Info[end - 1].Cluster)
            while (end < Len && Info[end - 1].Cluster == Info[end].Cluster) end++;
        if (cluster != Info[start].Cluster)
            while (Idx < start && Info[start - 1].Cluster == Info[start].Cluster) start--;

        if (Idx == start && Info[start].Cluster != cluster && HaveOutput)
            for (int i = OutLen; i > 0 && _out[i - 1].Cluster == Info[start].Cluster; i--)
                _out[i - 1].Cluster = cluster;

        for (int i = start; i < end; i++)
            Info[i].Cluster = cluster;
    }

    /// <summary>Ensures one zeroed position slot per input glyph.</summary>
    public void ClearPositions()
    {
        // A grown array starts zeroed at size at least 16; otherwise only the first Len slots are
        // cleared.
        if (Pos.Length < Len)
            Pos = new GlyphPos[Math.Max(Len, 16)];
        else
            Array.Clear(Pos, 0, Len);
    }

    /// <summary>
    /// Pos must hold at least Len slots, so ClearPositions has to run first.
    /// </summary>
    public void Reverse()
    {
        Array.Reverse(Info, 0, Len);
        Array.Reverse(Pos, 0, Len);
    }
}
