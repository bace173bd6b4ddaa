/*
 * Turns a JPEG byte array into a 32-bit opaque bitmap, or with ReadInfo only into a description of
 * the image. Both entry points walk the marker stream from SOI: header markers fill the frame,
 * table and metadata fields, and in Decode each SOS runs ProcessScan. ProcessScan binds the scan's
 * components to Huffman tables, clones and pins quantization tables, allocates planes on a
 * component's first scan, and then DecodeScan walks blocks or MCUs through the shared bit reader
 * (_bitBuf, _bitCount, _padBits, _hitMarker). After EOI, progressive coefficients are transformed,
 * untouched components are set to gray, and Output produces the result. Every pointer field is
 * valid only inside Decode, whose finally block frees all pins. An instance parses its data once,
 * because a second pass through ReadInfo or Decode meets the frame header again and throws.
 */
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using JalleDor.Graphics;

namespace JalleDor.Imaging.Jpeg;

/// <summary>
/// A baseline and progressive, Huffman-coded JPEG decoder (ITU-T T.81)
/// producing 32-bit bitmaps. Sequential scans are inverse-transformed block by
/// block as they are decoded; progressive scans accumulate coefficients that
/// are transformed once all scans have been read. Every buffer the entropy
/// decoder writes through a pointer is pinned for the duration of
/// <see cref="Decode"/>.
/// </summary>
[SkipLocalsInit]
internal sealed partial class JpegDecoder
{
    /// <summary>One color component of the frame, with its per-scan
    /// decoding state.</summary>
    private sealed class Component
    {
        /// <summary>
        /// Component identifier from the frame header; scan headers find their components by this
        /// value, and ReadFrame rejects duplicates.
        /// </summary>
        public int Id;
        /// <summary>
        /// Horizontal and vertical sampling factors, each checked to lie in 1..4.
        /// </summary>
        public int H;
        public int V;
        /// <summary>
        /// Quantization table slot, checked to be 0..3; the table is looked up in _quant only when
        /// the component's first scan arrives.
        /// </summary>
        public int QuantIndex;

        /// <summary>
        /// Rounded up from the image size, for example width 101 with _hMax 2 and H 1 gives (101 *
        /// 1 + 1) / 2 = 51.
        /// </summary>
        public int Width; // component size in samples
        public int Height;
        /// <summary>
        /// Blocks holding real samples, that is Width and Height rounded up to multiples of 8.
        /// </summary>
        public int BlocksPerLine;
        public int BlocksPerColumn;
        /// <summary>
        /// Blocks actually allocated: in an interleaved frame whole MCUs, so these can exceed
        /// BlocksPerLine and BlocksPerColumn by up to H - 1 and V - 1 padding blocks.
        /// </summary>
        public int BlocksPerLineAlloc;
        public int BlocksPerColumnAlloc;

        /// <summary>
        /// Rows are BlocksPerColumnAlloc * 8 tall, so blocks at the padded edge are written into
        /// real memory.
        /// </summary>
        public byte[]? Pixels; // decoded samples, Stride bytes per row
        /// <summary>
        /// Always BlocksPerLineAlloc * 8, so each 8x8 block starts at row * 8 * Stride + col * 8.
        /// </summary>
        public int Stride;
        /// <summary>
        /// Allocated only for progressive frames; blocks are stored row by row with
        /// BlocksPerLineAlloc blocks per row.
        /// </summary>
        public short[]? Coefs; // progressive coefficients, 64 per block
        public int[]? CoefBits; // per coefficient position (0..63): successive-
                                // approximation bit position applied so far
                                // (-1 = never decoded)

        public int[]? Quant; // copy of the quantization table, natural order

        // Per-scan state.
        public JpegHuffmanTable? DcTable;
        /// <summary>
        /// Set by each scan that includes the component, from the image's table slot or from the
        /// standard table for that slot.
        /// </summary>
        public JpegHuffmanTable? AcTable;
        /// <summary>
        /// Running DC predictor; reset to zero at the start of every scan and at every restart
        /// marker.
        /// </summary>
        public int DcPred;

        // Pinned addresses of Pixels, Coefs and Quant.
        public unsafe byte* PixelsPtr;
        /// <summary>
        /// These addresses come from Pin and are released when Decode returns, so they must not be
        /// used after it.
        /// </summary>
        public unsafe short* CoefsPtr;
        public unsafe int* QuantPtr;
    }

    /// <summary>Pointers to the shared color conversion tables.</summary>
    private unsafe struct ColorTables
    {
        /// <summary>
        /// CrR and CbB hold finished offsets, while CrG and CbG hold unshifted fixed-point terms
        /// that the caller adds and shifts once.
        /// </summary>
        public int* CrR;
        public int* CbB;
        public int* CrG;
        public int* CbG;
        /// <summary>
        /// Indexed with luma plus a signed offset that can fall below 0 or above 255, so it must
        /// address a point inside a larger clamp table.
        /// </summary>
        public byte* Limit;
    }

    /// <summary>Natural-order index of each zigzag position.</summary>
    internal static readonly byte[] ZigZag =
    [
        0, 1, 8, 16, 9, 2, 3, 10, 17, 24, 32, 25, 18, 11, 4, 5,
        12, 19, 26, 33, 40, 48, 41, 34, 27, 20, 13, 6, 7, 14, 21, 28,
        35, 42, 49, 56, 57, 50, 43, 36, 29, 22, 15, 23, 30, 37, 44, 51,
        58, 59, 52, 45, 38, 31, 39, 46, 53, 60, 61, 54, 47, 55, 62, 63,
    ];

    // Fixed-point YCbCr -> RGB conversion.
    private const int ScaleBits = 16;
    /// <summary>
    /// Half of one unit in 16.16 fixed point, added before a right shift so the result rounds to
    /// nearest.
    /// </summary>
    private const int OneHalf = 1 << (ScaleBits - 1);
    private const int RangeOffset = 384;
    /// <summary>
    /// Indexed by the raw chroma byte 0..255, which stands for the signed value byte - 128.
    /// </summary>
    private static readonly int[] CrToR = new int[256];
    private static readonly int[] CbToB = new int[256];
    private static readonly int[] CrToG = new int[256];
    private static readonly int[] CbToG = new int[256];
    /// <summary>
    /// Entry i holds Clamp(i - 384), so a pointer 384 entries in clamps any value from -384 to 639;
    /// index 0 gives 0, index 639 gives 255, index 1023 gives 255.
    /// </summary>
    private static readonly byte[] RangeLimit = new byte[1024];

    /// <summary>
    /// The image's Huffman tables by slot, null where no DHT segment defined
    /// one; scans fall back to the standard tables for such slots.
    /// </summary>
    private readonly JpegHuffmanTable?[] _dcTables = new JpegHuffmanTable?[4];
    private readonly JpegHuffmanTable?[] _acTables = new JpegHuffmanTable?[4];

    /// <summary>
    /// Filled by ReadInfo, or by DecodeCore once all scans have been read.
    /// </summary>
    public JpegInfo Info { get; private set; }

    private readonly byte[] _data;
    private int _pos;
    /// <summary>
    /// Empty until the frame header is read, so ResolveColorSpace reports Unknown before that.
    /// </summary>
    private Component[] _components = [];
    /// <summary>
    /// Indexed by table id 0..3 and left null until a DQT defines the slot; a later DQT replaces
    /// the slot, but a component keeps the copy it cloned on its first scan.
    /// </summary>
    private readonly int[][] _quant = new int[4][];
    /// <summary>
    /// 1 means no transform; replaced only when an Exif APP1 segment is present.
    /// </summary>
    private int _orientation = 1;
    /// <summary>
    /// Every handle created by Pin is held here until Decode frees it.
    /// </summary>
    private readonly List<GCHandle> _pins = new();
    /// <summary>
    /// Only the first _scanCompCount entries belong to the current scan, in the order of its
    /// header; stale entries beyond that are ignored.
    /// </summary>
    private readonly Component[] _scanComps = new Component[4];

    private bool _frameSeen;
    private bool _progressive;
    private bool _arithmetic;
    private bool _lossless;
    /// <summary>
    /// Null when the frame can be decoded; otherwise the reason, which ReadInfo reports through
    /// Info and Decode throws.
    /// </summary>
    private string? _unsupported;
    private int _precision;
    private int _width, _height;
    /// <summary>
    /// Largest sampling factors among the components, never below 1; they set the MCU size of 8 *
    /// _hMax by 8 * _vMax pixels.
    /// </summary>
    private int _hMax, _vMax;
    private int _mcusPerLine, _mcusPerColumn;
    /// <summary>
    /// Number of decode units between restart markers; 0 means the stream has no restart markers.
    /// </summary>
    private int _restartInterval;
    private bool _sawJfif;
    private bool _sawAdobe;
    private int _adobeTransform;
    private bool _sawEoi;

    // Scan and entropy decoder state.
    private int _scanCount;
    /// <summary>
    /// Holds bits left-aligned, so the next unread bit is bit 63; _bitCount says how many leading
    /// bits are filled.
    /// </summary>
    private ulong _bitBuf;
    private int _bitCount;
    /// <summary>
    /// Count of zero bits appended after a marker or the end of the data; Consume throws once any
    /// of them would be consumed.
    /// </summary>
    private int _padBits;
    /// <summary>
    /// Set when FillBits stops at a marker or at the end of the data; it stays set until ResetBits.
    /// </summary>
    private bool _hitMarker;
    private int _scanCompCount;
    /// <summary>
    /// Spectral band of the current scan in zigzag positions, from _ss to _se inclusive.
    /// </summary>
    private int _ss, _se;
    /// <summary>
    /// Successive-approximation bit positions: _ah is the position refined by earlier scans, _al
    /// the one this scan produces.
    /// </summary>
    private int _ah, _al;
    /// <summary>
    /// In a progressive AC scan, the number of further blocks that the current end-of-band run
    /// still covers.
    /// </summary>
    private int _eobrun;

    static JpegDecoder()
    {
        // Converts a real factor to 16.16 fixed point, rounded; for example Fix(1.402) is 91881.
        static int Fix(double x) => (int)(x * (1 << ScaleBits) + 0.5);

        // x is the chroma value centered on zero, -128 for byte 0 and 127 for byte 255.
        for (int i = 0, x = -128; i < 256; i++, x++)
        {
            // The red and blue offsets are rounded here; for byte 255, (91881 * 127 + 32768) >> 16
            // gives 178, about 1.402 * 127.
            CrToR[i] = (Fix(1.402) * x + OneHalf) >> ScaleBits;
            CbToB[i] = (Fix(1.772) * x + OneHalf) >> ScaleBits;
            // The green terms stay unshifted, and only CbToG carries the rounding half, so their
            // sum is rounded once when the converter shifts it.
            CrToG[i] = -Fix(0.71414) * x;
            CbToG[i] = -Fix(0.34414) * x + OneHalf;
        }
        for (int i = 0; i < RangeLimit.Length; i++)
        {
            RangeLimit[i] = Clamp(i - RangeOffset);
        }
    }

    /// <summary>
    /// Only the array reference is kept; the bytes are read in place and not copied.
    /// </summary>
    public JpegDecoder(byte[] data) => _data = data;

    /// <summary>
    /// Reads only the headers (up to StartOfScan) and returns the image
    /// characteristics. The entropy-coded data is never touched.
    /// </summary>
    public JpegInfo ReadInfo()
    {
        ExpectSoi();
        while (true)
        {
            int marker = NextMarker();
            // Stops at the first SOS, so data in later segments never reaches Info; an EOI before
            // any SOS stops the walk as well.
            if (marker == 0xDA || marker == 0xD9)
            {
                break; // SOS or EOI
            }
            // With infoOnly, DHT and DQT payloads are skipped while frame, DRI and APP segments
            // are still parsed.
            ProcessHeaderMarker(marker, infoOnly: true);
        }

        if (!_frameSeen)
        {
            throw new InvalidDataException("JPEG has no frame header (SOF).");
        }
        // The result also records the reason for unsupported frames, so callers can test it before
        // calling Decode.
        return Info = BuildInfo();
    }

    /// <summary>Decodes the full image.</summary>
    public Bitmap Decode()
    {
        try
        {
            // All work happens in DecodeCore so that the finally block below runs even when
            // decoding throws.
            return DecodeCore();
        }
        finally
        {
            // Runs on success and on failure alike; afterwards every pointer field in the
            // components is dangling.
            foreach (GCHandle handle in _pins)
            {
                handle.Free();
            }
            _pins.Clear();
        }
    }

    private Bitmap DecodeCore()
    {
        ExpectSoi();
        // Bytes after EOI are never examined.
        while (!_sawEoi)
        {
            int marker = NextMarker();
            if (marker == 0xD9)
            {
                _sawEoi = true;
            }
            else if (marker == 0xDA)
            {
                // A scan needs the component list and plane sizes, which only the frame header
                // provides.
                if (!_frameSeen)
                {
                    throw new InvalidDataException("JPEG scan (SOS) before frame header (SOF).");
                }
                ProcessScan();
            }
            else
            {
                ProcessHeaderMarker(marker, infoOnly: false);
            }
        }

        if (!_frameSeen)
            throw new InvalidDataException("JPEG has no frame header (SOF).");
        if (_scanCount == 0)
            throw new InvalidDataException("JPEG has no image data (SOS).");

        Info = BuildInfo();
        // Progressive coefficients are complete only after the last scan, so the inverse transform
        // waits until here.
        if (_progressive)
        {
            foreach (Component c in _components)
            {
                FinishProgressive(c);
            }
        }
        // Components no scan touched are filled with mid-gray.
        foreach (Component c in _components)
        {
            // Pixels is still null for a component that no scan listed: sequential components
            // allocate Pixels in their first scan, and progressive ones in FinishProgressive.
            if (c.Pixels == null)
            {
                AllocatePixels(c);
                c.Pixels.AsSpan().Fill((byte)128);
            }
        }
        return Output();
    }

    /// <summary>
    /// Pins the array so the garbage collector cannot move it; the returned address stays valid
    /// until Decode frees the handle.
    /// </summary>
    private unsafe void* Pin(Array array)
    {
        GCHandle handle = GCHandle.Alloc(array, GCHandleType.Pinned);
        _pins.Add(handle);
        return (void*)handle.AddrOfPinnedObject();
    }

    /// <summary>
    /// The last argument is true exactly when _unsupported is null.
    /// </summary>
    private JpegInfo BuildInfo() =>
        new JpegInfo(_width, _height, _components.Length, _precision, _progressive, _arithmetic, _lossless,
            ResolveColorSpace(), _orientation, _unsupported == null);

    // --- Marker stream -----------------------------------------------------

    private void ExpectSoi()
    {
        // Requires at least four bytes starting with FF D8; _pos then points just past the SOI
        // marker.
        if (_data.Length < 4 || _data[0] != 0xFF || _data[1] != 0xD8)
        {
            throw new InvalidDataException("Not a JPEG file.");
        }
        _pos = 2;
    }

    /// <summary>Skips to and returns the next marker code, resynchronizing on
    /// fill bytes inside the markers' own padding (spec B.1.1.2).</summary>
    private int NextMarker()
    {
        // Skips any non-FF bytes, then the run of FF fill bytes, and returns the byte after them;
        // for example 12 FF FF D9 returns 0xD9 with _pos past it.
        int marker;
        do
        {
            while (_pos < _data.Length && _data[_pos] != 0xFF)
            {
                _pos++;
            }
            while (_pos < _data.Length && _data[_pos] == 0xFF)
            {
                _pos++;
            }
            // Running off the end before a marker code appears means the file ended without EOI.
            if (_pos >= _data.Length)
            {
                throw new InvalidDataException("JPEG data is truncated (missing EOI).");
            }
            marker = _data[_pos++];
        }
        while (marker == 0x00); // stuffed byte outside scan data
        return marker;
    }

    /// <summary>Reads the big-endian segment length (exact header fit check
    /// included) and returns the data range past it. <c>_pos</c> ends past
    /// the segment.</summary>
    private (int Start, int End) ReadSegment()
    {
        // The length counts its own two bytes; for example bytes 00 05 followed by three payload
        // bytes give a start of _pos + 2 and an end of _pos + 5.
        if (_pos + 2 > _data.Length)
        {
            throw new InvalidDataException("JPEG segment is truncated.");
        }
        int length = BinaryPrimitives.ReadUInt16BigEndian(_data.AsSpan(_pos, 2));
        // A length below 2 could not cover the length field itself, and one running past the data
        // means truncation.
        if (length < 2 || _pos + length > _data.Length)
        {
            throw new InvalidDataException("JPEG segment is truncated.");
        }
        int start = _pos + 2;
        int end = _pos + length;
        // Advances _pos to the segment's end before the caller parses the payload, so callers read
        // through the returned range and not through _pos.
        _pos = end;
        return (start, end);
    }

    private void ProcessHeaderMarker(int marker, bool infoOnly)
    {
        switch (marker)
        {
            // All SOF markers, which excludes C4 (DHT), C8 and CC; those two reach the default
            // branch.
            case 0xC0 or 0xC1 or 0xC2 or 0xC3 or 0xC5 or 0xC6 or 0xC7 or 0xC9 or 0xCA or 0xCB or 0xCD or 0xCE or 0xCF:
                ReadFrame(marker, infoOnly);
                break;
            case 0xC4:
                // ReadInfo needs no tables, so DHT and DQT are only length-skipped in that mode.
                if (infoOnly) ReadSegment();
                else ReadHuffmanTables();
                break;
            case 0xDB:
                if (infoOnly) ReadSegment();
                else ReadQuantTables();
                break;
            case 0xDD:
                ReadRestartInterval();
                break;
            // Only APP0, APP1 and APP14 are examined; other APP segments are skipped by default.
            case 0xE0 or 0xE1 or 0xEE:
                ReadApp(marker);
                break;
            case 0xDC:
                // DNL (height defined after the scan) is out of scope.
                throw new NotSupportedException("JPEG DNL marker (height defined after the scan) is not supported.");
            case 0xD8:
                throw new InvalidDataException("Unexpected SOI marker inside JPEG.");
            // These markers stand alone with no length field, so reading one would consume the
            // following bytes.
            case 0x01 or >= 0xD0 and <= 0xD7:
                break; // TEM and RSTn carry no segment
            default:
                // Covers COM, the other APP segments and reserved codes, each skipped by its
                // length.
                ReadSegment(); // skip unknown / reserved segments
                break;
        }
    }

    private void ReadFrame(int marker, bool infoOnly)
    {
        (int start, int end) = ReadSegment();
        // The segment has already been consumed at this point, so _pos is past it when this
        // throws.
        if (_frameSeen)
        {
            throw new InvalidDataException("JPEG has more than one frame header.");
        }
        // The fixed part is six bytes: precision, height (2), width (2) and component count.
        if (end - start < 6)
        {
            throw new InvalidDataException("JPEG frame header is truncated.");
        }
        _frameSeen = true;
        // Arithmetic-coded, lossless and hierarchical frames are recognized
        // but unsupported: ReadInfo reports them, Decode throws.
        _progressive = marker is 0xC2 or 0xC6 or 0xCA or 0xCE;
        _lossless = marker is 0xC3 or 0xC7 or 0xCB or 0xCF;
        _arithmetic = marker >= 0xC9;
        bool hierarchical = marker is 0xC5 or 0xC6 or 0xC7 or 0xCD or 0xCE or 0xCF;

        _precision = _data[start];
        _height = BinaryPrimitives.ReadUInt16BigEndian(_data.AsSpan(start + 1, 2));
        _width = BinaryPrimitives.ReadUInt16BigEndian(_data.AsSpan(start + 3, 2));
        int componentCount = _data[start + 5];
        // Each component entry takes three bytes: id, packed sampling factors, and quantization
        // slot.
        if (componentCount == 0 || end - start < 6 + componentCount * 3)
        {
            throw new InvalidDataException("JPEG frame header is truncated.");
        }

        var components = new Component[componentCount];
        for (int i = 0; i < componentCount; i++)
        {
            int s = start + 6 + i * 3;
            // The middle byte packs H in its high nibble and V in its low nibble; for example 0x21
            // gives H 2 and V 1.
            var c = new Component
            {
                Id = _data[s],
                H = _data[s + 1] >> 4,
                V = _data[s + 1] & 0x0F,
                QuantIndex = _data[s + 2],
            };
            if (c.H is < 1 or > 4 || c.V is < 1 or > 4)
            {
                throw new InvalidDataException("Bad JPEG sampling factor.");
            }
            if (c.QuantIndex > 3)
            {
                throw new InvalidDataException("Bad JPEG quantization table index.");
            }
            for (int k = 0; k < i; k++)
            {
                if (components[k].Id == c.Id)
                {
                    throw new InvalidDataException("Duplicate JPEG component id.");
                }
            }
            components[i] = c;
        }

        _components = components;

        // A zero width is rejected at once, while a zero height is only recorded as unsupported
        // (height given by DNL).
        if (_width == 0)
        {
            throw new InvalidDataException("JPEG width is zero.");
        }

        _hMax = _vMax = 1;
        foreach (Component c in components)
        {
            _hMax = Math.Max(_hMax, c.H);
            _vMax = Math.Max(_vMax, c.V);
        }
        // A factor that does not divide the maximum would need non-integer scaling; for example
        // factors 3 and 2 give _hMax 3, and 3 % 2 is not zero.
        bool fractional = false;
        foreach (Component c in components)
        {
            if (_hMax % c.H != 0 || _vMax % c.V != 0)
            {
                fractional = true;
            }
        }

        // The first matching condition decides the message, so an arithmetic 12-bit frame is
        // reported as arithmetic.
        if (_arithmetic)
            _unsupported = "Arithmetic-coded JPEG is not supported.";
        else if (_lossless)
            _unsupported = "Lossless JPEG is not supported.";
        else if (hierarchical)
            _unsupported = "Hierarchical JPEG is not supported.";
        else if (_precision != 8)
            _unsupported = $"{_precision}-bit JPEG is not supported.";
        else if (_height == 0)
            _unsupported = "JPEG DNL marker (height defined after the scan) is not supported.";
        else if (componentCount is 2 or > 4)
            _unsupported = $"JPEG with {componentCount} components is not supported.";
        else if ((long)_width * _height > (long)int.MaxValue / 4)
            _unsupported = "JPEG image is too large.";
        else if (fractional)
            _unsupported = "JPEG with fractional sampling factors is not supported.";
        else
            _unsupported = null;

        // ReadInfo stops here, before the dimension limits and before component sizes are
        // computed.
        if (infoOnly)
        {
            return;
        }
        if (_unsupported != null)
        {
            throw new NotSupportedException(_unsupported);
        }

        DecodeLimits.CheckDimensions(_width, _height, "JPEG");
        // Runs only for decodable frames, and after the limit check.
        SetupComponents();
    }

    private void SetupComponents()
    {
        // One MCU spans 8 * _hMax by 8 * _vMax pixels; for example width 100 with _hMax 2 gives
        // (100 + 15) / 16 = 7 MCUs per line.
        _mcusPerLine = (_width + 8 * _hMax - 1) / (8 * _hMax);
        _mcusPerColumn = (_height + 8 * _vMax - 1) / (8 * _vMax);

        long totalBlocks = 0;
        foreach (Component c in _components)
        {
            c.Width = (int)(((long)_width * c.H + _hMax - 1) / _hMax);
            c.Height = (int)(((long)_height * c.V + _vMax - 1) / _vMax);
            c.BlocksPerLine = (c.Width + 7) / 8;
            c.BlocksPerColumn = (c.Height + 7) / 8;
            // A single-component scan is not MCU-padded, so it gets exact block counts. With width
            // 100 and _hMax 2, luma (H 2) has BlocksPerLine 13 but allocates 7 * 2 = 14, while
            // chroma (H 1) has Width 50 and 7 blocks, matching 7 * 1.
            c.BlocksPerLineAlloc = _components.Length == 1
                ? c.BlocksPerLine
                : _mcusPerLine * c.H;
            c.BlocksPerColumnAlloc = _components.Length == 1
                ? c.BlocksPerColumn
                : _mcusPerColumn * c.V;
            c.Stride = c.BlocksPerLineAlloc * 8;
            // Counts only blocks that hold real samples, not the padding blocks.
            totalBlocks += (long)c.BlocksPerLine * c.BlocksPerColumn;
        }

        // Every decoded block needs at least one bit of entropy-coded data
        // (two in a sequential scan) and the data can't carry more than 8 per
        // byte, so a header claiming more blocks than the file could contain
        // is corrupt -- rejected before any per-block allocation.
        long entropyBits = (_data.Length - _pos) * 8L;
        long minBitsPerBlock = _progressive ? 1 : 2;
        if (totalBlocks * minBitsPerBlock > entropyBits)
        {
            throw new InvalidDataException("JPEG dimensions are inconsistent with the file size.");
        }
    }

    private unsafe void AllocateComponent(Component c)
    {
        // Uses the allocated counts, so the padding blocks of interleaved MCUs get storage too.
        long blocks = (long)c.BlocksPerLineAlloc * c.BlocksPerColumnAlloc;
        if (_progressive)
        {
            // Progressive scans accumulate coefficients; the transform runs
            // once all scans have been read.
            c.Coefs = new short[blocks * 64];
            c.CoefsPtr = (short*)Pin(c.Coefs);
            // -1 in every position means no scan has decoded that position yet; ProcessScan uses
            // this to check the order of scans.
            c.CoefBits = new int[64];
            for (int k = 0; k < 64; k++)
            {
                c.CoefBits[k] = -1;
            }
            return;
        }
        AllocatePixels(c);
    }

    private unsafe void AllocatePixels(Component c)
    {
        // Covers every allocated block, 8 rows each, with Stride bytes per row.
        c.Pixels = new byte[(long)c.Stride * c.BlocksPerColumnAlloc * 8];
        c.PixelsPtr = (byte*)Pin(c.Pixels);
    }

    // --- Table segments ----------------------------------------------------

    private void ReadHuffmanTables()
    {
        (int pos, int end) = ReadSegment();
        // One DHT segment can hold several tables one after another.
        while (pos < end)
        {
            // Each table starts with one class/id byte and sixteen code-length counts.
            if (pos + 17 > end) throw new InvalidDataException("JPEG Huffman table is truncated.");
            // Class 0 is a DC table and class 1 an AC table.
            int tc = _data[pos] >> 4;
            int id = _data[pos] & 0x0F;
            if (tc > 1 || id > 3) throw new InvalidDataException("Bad JPEG Huffman table class or index.");
            // bits[n] is the number of codes of length n for n from 1 to 16; bits[0] is unused.
            byte[] bits = new byte[17];
            int count = 0;
            for (int n = 1; n <= 16; n++)
            {
                bits[n] = _data[pos + n];
                count += bits[n];
            }
            pos += 17;
            // The symbol count is the sum of the sixteen counts and must fit in the segment.
            if (count > 256 || pos + count > end) throw new InvalidDataException("JPEG Huffman table is truncated.");
            byte[] values = new byte[count];
            Array.Copy(_data, pos, values, 0, count);
            pos += count;
            var table = new JpegHuffmanTable(bits, values);
            // A later DHT for the same slot replaces the table, and only scans that start after it
            // see the new one.
            if (tc == 0)
            {
                _dcTables[id] = table;
            }
            else
            {
                _acTables[id] = table;
            }
        }
    }

    private void ReadQuantTables()
    {
        (int pos, int end) = ReadSegment();
        while (pos < end)
        {
            // 0 means 8-bit entries (64 bytes) and 1 means 16-bit big-endian entries (128 bytes).
            int precisionBits = _data[pos] >> 4; // Pq (spec B.2.4.1)
            int id = _data[pos] & 0x0F;
            if (precisionBits > 1 || id > 3) throw new InvalidDataException("Bad JPEG quantization table.");
            pos++;
            int tableBytes = precisionBits == 0 ? 64 : 128;
            if (pos + tableBytes > end)
            {
                throw new InvalidDataException("JPEG quantization table is truncated.");
            }
            int[] table = new int[64];
            for (int i = 0; i < 64; i++)
            {
                // Entries arrive in zigzag order and are stored at natural positions; for example
                // entry 2 lands at index 8, row 1 column 0.
                table[ZigZag[i]] = precisionBits == 0
                    ? _data[pos + i]
                    : BinaryPrimitives.ReadUInt16BigEndian(_data.AsSpan(pos + 2 * i, 2));
            }
            pos += tableBytes;
            _quant[id] = table;
        }
    }

    private void ReadRestartInterval()
    {
        (int pos, int end) = ReadSegment();
        if (end - pos < 2)
        {
            throw new InvalidDataException("JPEG DRI segment is truncated.");
        }
        // A value of 0 turns restart processing off for the scans that follow.
        _restartInterval = BinaryPrimitives.ReadUInt16BigEndian(_data.AsSpan(pos, 2));
    }

    private void ReadApp(int marker)
    {
        (int pos, int end) = ReadSegment();
        int length = end - pos;
        // APP0 whose payload starts with the five bytes JFIF and a zero.
        if (marker == 0xE0 && length >= 5 && _data[pos] == 'J' && _data[pos + 1] == 'F' && _data[pos + 2] == 'I' && _data[pos + 3] == 'F' && _data[pos + 4] == 0)
        {
            _sawJfif = true;
            return;
        }
        // APP14 whose payload starts with Adobe and is at least 12 bytes long; byte 11 is kept as
        // the transform flag that ResolveColorSpace reads.
        if (marker == 0xEE && length >= 12 && _data[pos] == 'A' && _data[pos + 1] == 'd' && _data[pos + 2] == 'o' && _data[pos + 3] == 'b' && _data[pos + 4] == 'e')
        {
            _sawAdobe = true;
            _adobeTransform = _data[pos + 11];
            return;
        }
        // Exif (APP1): only the orientation is used.
        if (marker == 0xE1 && length >= 6 && _data[pos] == 'E' && _data[pos + 1] == 'x' && _data[pos + 2] == 'i' && _data[pos + 3] == 'f' && _data[pos + 4] == 0 && _data[pos + 5] == 0)
        {
            // The six-byte Exif header is skipped and the rest is passed on; length is at least 6
            // here, so the slice is never negative.
            _orientation = ExifReader.ReadOrientation(_data.AsSpan(pos + 6, length - 6));
        }
    }

    // --- Colorspace resolution --------------------------------------------

    private JpegColorSpace ResolveColorSpace()
    {
        switch (_components.Length)
        {
            case 1:
                return JpegColorSpace.Grayscale;
            case 3:
                // A JFIF marker takes precedence over an Adobe marker and over the component ids.
                if (_sawJfif)
                {
                    return JpegColorSpace.YCbCr;
                }
                if (_sawAdobe)
                {
                    // Adobe transform 0 means the three channels are stored as RGB, anything else
                    // means YCbCr.
                    return _adobeTransform != 0 ? JpegColorSpace.YCbCr : JpegColorSpace.Rgb;
                }
                // No marker: components literally named R/G/B mean direct RGB.
                if (_components[0].Id == 'R' && _components[1].Id == 'G' && _components[2].Id == 'B')
                {
                    return JpegColorSpace.Rgb;
                }
                return JpegColorSpace.YCbCr;
            case 4:
                // Four components are CMYK unless an Adobe marker with a nonzero transform marks
                // them as YCCK.
                return _sawAdobe
                    ? (_adobeTransform != 0 ? JpegColorSpace.Ycck : JpegColorSpace.Cmyk)
                    : JpegColorSpace.Cmyk;
            // Covers two or more than four components, counts that ReadFrame already marks
            // unsupported.
            default:
                return JpegColorSpace.Unknown;
        }
    }

    // --- Orientation -------------------------------------------------------

    /// <summary>Returns the bitmap turned upright according to the Exif
    /// orientation, disposing the original when a copy was made.</summary>
    private Bitmap ApplyOrientation(Bitmap bitmap)
    {
        if (_orientation == 1)
        {
            return bitmap;
        }
        // Orientations 5 to 8 swap the axes, so the output is _height wide and _width tall.
        bool transposed = _orientation >= 5;
        int outWidth = transposed ? _height : _width;
        int outHeight = transposed ? _width : _height;
        var result = new Bitmap(new PixelSize(outWidth, outHeight), bitmap.Format);
        for (int y = 0; y < outHeight; y++)
        {
            Span<byte> dstRow = result.GetRow(y);
            for (int x = 0; x < outWidth; x++)
            {
                (int srcX, int srcY) = _orientation switch
                {
                    2 => (_width - 1 - x, y),
                    3 => (_width - 1 - x, _height - 1 - y),
                    4 => (x, _height - 1 - y),
                    5 => (y, x),
                    6 => (y, _height - 1 - x),
                    7 => (_width - 1 - y, _height - 1 - x),
                    8 => (_width - 1 - y, x),
                    _ => (x, y),
                };
                Span<byte> srcRow = bitmap.GetRow(srcY);
                // Copies all four bytes of a pixel, so the alpha byte moves along with the color.
                srcRow.Slice(srcX * 4, 4).CopyTo(dstRow.Slice(x * 4, 4));
            }
        }
        result.Invalidate();
        // The input bitmap is disposed here, so callers must use only the returned one.
        bitmap.Dispose();
        return result;
    }

    // --- Upsampling --------------------------------------------------------

    /// <summary>Returns full-resolution row <paramref name="y"/> of a
    /// component: a pointer into the plane when it is not subsampled,
    /// otherwise <paramref name="outp"/> filled with the upsampled row
    /// (fancy upsampling for 2x1, 1x2 and 2x2, replication otherwise).</summary>
    private unsafe byte* UpsampleRow(Component c, byte* plane, byte* outp, int y)
    {
        // These divide exactly, because fractional factors are rejected in ReadFrame.
        int hScale = _hMax / c.H;
        int vScale = _vMax / c.V;
        int stride = c.Stride;
        int width = c.Width;
        if (hScale == 1 && vScale == 1)
        {
            // A full-resolution component is returned in place, and outp is left untouched.
            return plane + (long)y * stride;
        }
        // Rows of 2 samples or fewer fall through to plain replication instead of the filters.
        if (vScale == 1 && hScale == 2 && width > 2)
        {
            H2V1(plane + (long)y * stride, outp, width);
        }
        else if (vScale == 2 && (hScale == 1 || (hScale == 2 && width > 2)))
        {
            // Output row y lies between input rows: an even y is the upper half of input row y / 2
            // and leans toward the row above, an odd y leans toward the row below; for example y 5
            // uses row 2 with row 3 as the far row.
            int row = y >> 1;
            bool upper = (y & 1) == 0;
            // The neighbor row is clamped at the top and bottom edges, so the edge row pairs with
            // itself.
            int farRow = upper ? Math.Max(row - 1, 0) : Math.Min(row + 1, c.Height - 1);
            byte* near = plane + (long)row * stride;
            byte* far = plane + (long)farRow * stride;
            if (hScale == 1)
            {
                // The rounding bias alternates between 1 and 2 for the two output rows so that
                // rounding does not drift in one direction.
                H1V2(near, far, outp, width, upper ? 1 : 2);
            }
            else
            {
                H2V2(near, far, outp, width);
            }
        }
        else
        {
            // Other ratios, such as 4x1 or 1x3, repeat each sample hScale times and reuse row y /
            // vScale.
            byte* src = plane + (long)(y / vScale) * stride;
            byte* dst = outp;
            for (int x = 0; x < width; x++)
            {
                byte sample = src[x];
                for (int k = 0; k < hScale; k++)
                {
                    *dst++ = sample;
                }
            }
        }
        return outp;
    }

    private static unsafe void H2V1(byte* inp, byte* o, int w)
    {
        // Each output sample weighs the nearer input 3/4 and the other neighbor 1/4; the two edge
        // samples copy the input. For example inputs 100 and 200 give o[1] = (300 + 200 + 2) >> 2
        // = 125.
        int sample = inp[0];
        o[0] = (byte)sample;
        o[1] = (byte)((sample * 3 + inp[1] + 2) >> 2);
        for (int x = 1; x < w - 1; x++)
        {
            int center = inp[x] * 3;
            o[2 * x] = (byte)((center + inp[x - 1] + 1) >> 2);
            o[2 * x + 1] = (byte)((center + inp[x + 1] + 2) >> 2);
        }
        sample = inp[w - 1];
        o[2 * w - 2] = (byte)((sample * 3 + inp[w - 2] + 1) >> 2);
        o[2 * w - 1] = (byte)sample;
    }

    private static unsafe void H1V2(byte* near, byte* far, byte* o, int w, int bias)
    {
        for (int x = 0; x < w; x++)
        {
            // Vertical triangle filter: 3/4 from the nearer row and 1/4 from the far row.
            o[x] = (byte)((near[x] * 3 + far[x] + bias) >> 2);
        }
    }

    private static unsafe void H2V2(byte* near, byte* far, byte* o, int w)
    {
        // Each column sum is 3 * near + far (weight 4), and the horizontal pass weighs sums 3:1
        // again, for a total of 16; for example a flat value of 100 gives sums of 400 and (1600 +
        // 8) >> 4 = 100.
        int thisSum = near[0] * 3 + far[0];
        int nextSum = near[1] * 3 + far[1];
        o[0] = (byte)((thisSum * 4 + 8) >> 4);
        o[1] = (byte)((thisSum * 3 + nextSum + 7) >> 4);
        int lastSum = thisSum;
        thisSum = nextSum;
        for (int x = 1; x < w - 1; x++)
        {
            nextSum = near[x + 1] * 3 + far[x + 1];
            o[2 * x] = (byte)((thisSum * 3 + lastSum + 8) >> 4);
            o[2 * x + 1] = (byte)((thisSum * 3 + nextSum + 7) >> 4);
            lastSum = thisSum;
            thisSum = nextSum;
        }
        o[2 * w - 2] = (byte)((thisSum * 3 + lastSum + 8) >> 4);
        // The edge samples weigh their own column sum by 4, which equals the sum of the 3 and 1
        // weights.
        o[2 * w - 1] = (byte)((thisSum * 4 + 7) >> 4);
    }

    // --- Color conversion --------------------------------------------------

    private static byte Clamp(int v)
    {
        if (v < 0)
        {
            return 0;
        }
        return v > 255 ? (byte)255 : (byte)v;
    }

    /// <summary>Writes one opaque pixel, bytes in r, g, b, a order.</summary>
    private static unsafe void Store(byte* d, int r, int g, int b)
    {
        // On little-endian hosts one 32-bit write puts r at the lowest address and alpha 255 at
        // the highest, the same layout as the four byte writes below.
        if (BitConverter.IsLittleEndian)
        {
            *(int*)d = r | (g << 8) | (b << 16) | unchecked((int)0xFF000000);
            return;
        }
        d[0] = (byte)r;
        d[1] = (byte)g;
        d[2] = (byte)b;
        d[3] = 255;
    }

    private static unsafe void ConvertGray(byte* g, byte* d, int w)
    {
        for (int x = 0; x < w; x++, d += 4)
        {
            int gray = g[x];
            Store(d, gray, gray, gray);
        }
    }

    private static unsafe void ConvertYCbCr(byte* yp, byte* cbp, byte* crp, byte* d, int w, in ColorTables t)
    {
        int* crR = t.CrR;
        int* cbB = t.CbB;
        int* crG = t.CrG;
        int* cbG = t.CbG;
        byte* limit = t.Limit;
        for (int x = 0; x < w; x++, d += 4)
        {
            int luma = yp[x];
            int cb = cbp[x];
            int cr = crp[x];
            // Green adds the two unshifted terms and shifts once; for Y, Cb and Cr all 128 every
            // table entry is zero and the pixel is gray 128.
            Store(d, limit[luma + crR[cr]], limit[luma + ((cbG[cb] + crG[cr]) >> ScaleBits)], limit[luma + cbB[cb]]);
        }
    }

    private static unsafe void ConvertRgb(byte* r, byte* g, byte* b, byte* d, int w)
    {
        for (int x = 0; x < w; x++, d += 4)
        {
            Store(d, r[x], g[x], b[x]);
        }
    }

    private static unsafe void ConvertCmyk(byte* c, byte* m, byte* yy, byte* k, byte* d, int w)
    {
        for (int x = 0; x < w; x++, d += 4)
        {
            int black = k[x];
            // Each channel is scaled by k / 255 with rounding; for example c 200 and k 128 give
            // (25600 + 127) / 255 = 100.
            Store(d, (c[x] * black + 127) / 255, (m[x] * black + 127) / 255, (yy[x] * black + 127) / 255);
        }
    }

    private static unsafe void ConvertYcck(byte* yp, byte* cbp, byte* crp, byte* k, byte* d, int w, in ColorTables t)
    {
        int* crR = t.CrR;
        int* cbB = t.CbB;
        int* crG = t.CrG;
        int* cbG = t.CbG;
        byte* limit = t.Limit;
        for (int x = 0; x < w; x++, d += 4)
        {
            int luma = yp[x];
            int cb = cbp[x];
            int cr = crp[x];
            int black = k[x];
            // YCC is first converted like YCbCr and then complemented to CMY before the same k
            // scaling as ConvertCmyk.
            int cyan = 255 - limit[luma + crR[cr]];
            int magenta = 255 - limit[luma + ((cbG[cb] + crG[cr]) >> ScaleBits)];
            int yellow = 255 - limit[luma + cbB[cb]];
            Store(d, (cyan * black + 127) / 255, (magenta * black + 127) / 255, (yellow * black + 127) / 255);
        }
    }

    // --- Scan decoding -----------------------------------------------------

    /// <summary>Parses one scan header and decodes the scan's entropy-coded
    /// data. JPEG files are one or more scans, so this runs once per SOS
    /// marker until the EOI marker has been reached.</summary>
    private unsafe void ProcessScan()
    {
        (int start, int end) = ReadSegment();
        // A scan header needs at least its component-count byte.
        if (end - start < 1)
        {
            throw new InvalidDataException("JPEG scan header is truncated.");
        }
        int count = _data[start];
        // The header holds the count byte, two bytes per component and three trailing bytes: Ss,
        // Se, and Ah/Al packed in one byte.
        if (count < 1 || count > 4 || end - start < 1 + 2 * count + 3)
        {
            throw new InvalidDataException("Bad JPEG scan header.");
        }

        int blocksPerMcu = 0;
        for (int i = 0; i < count; i++)
        {
            int id = _data[start + 1 + 2 * i];
            int selectors = _data[start + 2 + 2 * i];
            Component? component = null;
            // Ids are unique after ReadFrame, so at most one component matches.
            foreach (Component c in _components)
            {
                if (c.Id == id)
                {
                    component = c;
                }
            }
            if (component == null)
            {
                throw new InvalidDataException("JPEG scan references an unknown component.");
            }
            // Only the components already placed for this scan are compared, so listing the same
            // component twice is caught.
            for (int k = 0; k < i; k++)
            {
                if (_scanComps[k] == component)
                {
                    throw new InvalidDataException("JPEG scan lists a component twice.");
                }
            }
            int dc = selectors >> 4;
            int ac = selectors & 0x0F;
            if (dc > 3 || ac > 3)
            {
                throw new InvalidDataException("Bad JPEG Huffman table selector.");
            }
            component.DcTable = _dcTables[dc] ?? JpegHuffmanTable.Standard(true, dc);
            component.AcTable = _acTables[ac] ?? JpegHuffmanTable.Standard(false, ac);
            _scanComps[i] = component;
            // Sums H * V of the listed components, the number of blocks in one interleaved MCU.
            blocksPerMcu += component.H * component.V;
        }
        _scanCompCount = count;

        int p = start + 1 + 2 * count;
        _ss = _data[p];
        _se = _data[p + 1];
        _ah = _data[p + 2] >> 4;
        _al = _data[p + 2] & 0x0F;
        // The 10-block limit applies only to interleaved scans; a single-component scan decodes
        // one block per unit.
        if (count > 1 && blocksPerMcu > 10)
        {
            throw new InvalidDataException("JPEG scan has too many blocks per MCU.");
        }
        if (_progressive)
        {
            bool dcScan = _ss == 0;
            // A DC scan must have Ss and Se both 0, an AC scan must cover one component, Al may be
            // at most 13, and a refinement must lower the bit position by exactly one.
            if (_se > 63 || _ss > _se || (dcScan && _se != 0) || (!dcScan && count != 1)
                || _al > 13 || (_ah != 0 && _al != _ah - 1))
            {
                throw new InvalidDataException("Bad JPEG progressive scan parameters.");
            }
        }
        else
        {
            // Sequential scans always cover the full band at full precision, whatever the header
            // says.
            _ss = 0;
            _se = 63;
            _ah = _al = 0;
        }

        for (int i = 0; i < count; i++)
        {
            Component c = _scanComps[i];
            // The component's first scan clones its quantization table and allocates its storage,
            // so later DQT segments do not change the table it decodes with.
            if (c.Quant == null)
            {
                int[] table = _quant[c.QuantIndex] ?? throw new InvalidDataException("JPEG quantization table is missing.");
                c.Quant = (int[])table.Clone();
                c.QuantPtr = (int*)Pin(c.Quant);
                AllocateComponent(c);
            }
            if (_progressive)
            {
                int[] coefBits = c.CoefBits!;
                for (int k = _ss; k <= _se; k++)
                {
                    // Checks the order of scans per coefficient. After a first scan with Al 2, the
                    // next scan must have Ah 2 (then Al 1), and the one after that Ah 1; a second
                    // first scan (Ah 0) for a position already decoded is rejected.
                    int previous = coefBits[k] < 0 ? 0 : coefBits[k];
                    if (_ah != previous || (_ah == 0 && coefBits[k] >= 0))
                    {
                        throw new InvalidDataException("JPEG progressive scan does not follow the previous scans.");
                    }
                    coefBits[k] = _al;
                }
            }
            // DC tables are needed only by sequential scans and first DC scans, since DC
            // refinement reads raw bits; AC tables only by sequential and AC scans.
            bool needsDc = !_progressive || (_ss == 0 && _ah == 0);
            bool needsAc = !_progressive || _ss > 0;
            if (needsDc && c.DcTable == null)
            {
                throw new InvalidDataException("JPEG DC Huffman table is missing.");
            }
            if (needsAc && c.AcTable == null)
            {
                throw new InvalidDataException("JPEG AC Huffman table is missing.");
            }
            c.DcPred = 0;
        }

        _scanCount++;
        // Each scan starts with no pending end-of-band run and an empty bit buffer positioned just
        // past the SOS header.
        _eobrun = 0;
        ResetBits();
        DecodeScan();
    }

    private unsafe void DecodeScan()
    {
        Component first = _scanComps[0];
        // A single-component scan covers exactly the component's real blocks in raster order; an
        // interleaved scan covers whole MCUs, padding blocks included.
        int units = _scanCompCount == 1
            ? first.BlocksPerLine * first.BlocksPerColumn
            : _mcusPerLine * _mcusPerColumn;
        // A scratch block for sequential decoding; it starts uninitialized and
        // DecodeBlockSequential clears it before each use.
        short* block = stackalloc short[64];
        int restartsLeft = _restartInterval;
        int expectedRestart = 0;
        for (int unit = 0; unit < units; unit++)
        {
            // A restart is expected before a unit only once a full interval has been decoded. With
            // an interval of 2, units 0 and 1 come first, RST0 comes before unit 2, RST1 before
            // unit 4, and the numbers wrap after 7.
            if (_restartInterval > 0)
            {
                if (restartsLeft == 0)
                {
                    ProcessRestart(expectedRestart);
                    expectedRestart = (expectedRestart + 1) & 7;
                    restartsLeft = _restartInterval;
                }
                restartsLeft--;
            }
            if (_scanCompCount == 1)
            {
                // In a non-interleaved scan the unit is a single block, so its row and column come
                // straight from BlocksPerLine.
                int row = unit / first.BlocksPerLine;
                int col = unit - row * first.BlocksPerLine;
                DecodeBlock(first, row, col, block);
            }
            else
            {
                int mcuRow = unit / _mcusPerLine;
                int mcuCol = unit - mcuRow * _mcusPerLine;
                for (int i = 0; i < _scanCompCount; i++)
                {
                    Component c = _scanComps[i];
                    for (int v = 0; v < c.V; v++)
                    {
                        for (int h = 0; h < c.H; h++)
                        {
                            // Within an MCU a component's blocks go left to right, then top to
                            // bottom, in an H by V grid.
                            DecodeBlock(c, mcuRow * c.V + v, mcuCol * c.H + h, block);
                        }
                    }
                }
            }
        }
    }

    private unsafe void DecodeBlock(Component c, int row, int col, short* block)
    {
        if (!_progressive)
        {
            DecodeBlockSequential(c, block);
            // Sequential blocks are transformed at once into the plane, at pixel offset row * 8 *
            // Stride + col * 8.
            JpegIdct.Transform(block, c.QuantPtr, c.PixelsPtr + row * 8L * c.Stride + col * 8, c.Stride);
            return;
        }
        // Progressive blocks are located with the allocated width, matching the layout set up in
        // AllocateComponent.
        short* coefs = c.CoefsPtr + ((long)row * c.BlocksPerLineAlloc + col) * 64;
        // Four cases: first DC scan, DC refinement, first AC scan, and AC refinement.
        if (_ss == 0)
        {
            if (_ah == 0)
            {
                DecodeDcFirst(c, coefs);
            }
            else
            {
                DecodeDcRefine(coefs);
            }
        }
        else if (_ah == 0)
        {
            DecodeAcFirst(c, coefs);
        }
        else
        {
            DecodeAcRefine(c, coefs);
        }
    }

    private unsafe void DecodeBlockSequential(Component c, short* block)
    {
        new Span<short>(block, 64).Clear();
        int category = DecodeDcCategory(c);
        // Category 0 means a zero difference with no extra bits; otherwise category bits follow
        // and Extend turns them into a signed value.
        int diff = category == 0 ? 0 : Extend(ReceiveBits(category), category);
        c.DcPred += diff;
        block[0] = (short)c.DcPred;

        JpegHuffmanTable table = c.AcTable!;
        fixed (int* fastAc = table.FastAc)
        fixed (byte* zigZag = ZigZag)
        {
            for (int k = 1; k < 64; k++)
            {
                if (_bitCount < 16)
                {
                    FillBits();
                }
                // The top 9 bits index the fast table. An entry, as used here, has the total bits
                // to consume in bits 0-3, the zero run in bits 4-7 and the coefficient value from
                // bit 8 up; 0 means the slow path.
                int fast = fastAc[(int)(_bitBuf >> 55)];
                if (fast != 0)
                {
                    k += (fast >> 4) & 15;
                    Consume(fast & 15);
                    if (k > 63)
                    {
                        throw new InvalidDataException("JPEG AC coefficient index out of range.");
                    }
                    block[zigZag[k]] = (short)(fast >> 8);
                }
                else
                {
                    int rs = DecodeHuffman(table);
                    int run = rs >> 4;
                    int size = rs & 15;
                    if (size == 0)
                    {
                        // Symbol 0x00 ends the block, and 0xF0 skips 16 zeros: 15 here plus the
                        // loop's own step.
                        if (run != 15)
                        {
                            break;
                        }
                        k += 15;
                    }
                    else
                    {
                        k += run;
                        if (k > 63)
                        {
                            throw new InvalidDataException("JPEG AC coefficient index out of range.");
                        }
                        // The run places the coefficient after run zeros, then size raw bits give
                        // its value.
                        block[zigZag[k]] = (short)Extend(ReceiveBits(size), size);
                    }
                }
            }
        }
    }

    private int DecodeDcCategory(Component c)
    {
        int category = DecodeHuffman(c.DcTable!);
        // Categories above 16 cannot be produced, and the check keeps ReceiveBits within 16 bits.
        if (category > 16)
        {
            throw new InvalidDataException("Bad JPEG DC difference category.");
        }
        return category;
    }

    private unsafe void DecodeDcFirst(Component c, short* block)
    {
        int category = DecodeDcCategory(c);
        int diff = category == 0 ? 0 : Extend(ReceiveBits(category), category);
        c.DcPred += diff;
        // The DC value is stored already shifted by Al; for example a predictor of 5 with Al 1
        // stores 10.
        block[0] = (short)(c.DcPred << _al);
    }

    private unsafe void DecodeDcRefine(short* block)
    {
        // DC refinement carries one raw bit per block, which sets bit Al when it is 1.
        if (ReceiveBits(1) != 0)
        {
            block[0] |= (short)(1 << _al);
        }
    }

    private unsafe void DecodeAcFirst(Component c, short* block)
    {
        // A block inside a pending end-of-band run has no coded data in this band and keeps its
        // zeros.
        if (_eobrun > 0)
        {
            _eobrun--;
            return;
        }
        JpegHuffmanTable table = c.AcTable!;
        int shift = _al;
        int end = _se;
        fixed (int* fastAc = table.FastAc)
        {
            for (int k = _ss; k <= end; k++)
            {
                if (_bitCount < 16)
                {
                    FillBits();
                }
                int fast = fastAc[(int)(_bitBuf >> 55)];
                if (fast != 0)
                {
                    k += (fast >> 4) & 15;
                    Consume(fast & 15);
                    if (k > end)
                    {
                        throw new InvalidDataException("JPEG AC coefficient index out of range.");
                    }
                    // Multiplying by 1 << Al applies the point transform and also works for
                    // negative values.
                    block[ZigZag[k]] = (short)((fast >> 8) * (1 << shift));
                }
                else
                {
                    int rs = DecodeHuffman(table);
                    int run = rs >> 4;
                    int size = rs & 15;
                    if (size == 0)
                    {
                        if (run < 15)
                        {
                            // An end-of-band symbol with run r covers 2^r blocks plus r extra
                            // bits, counting this one. For example r 2 with bits 01 covers 5
                            // blocks, which leaves 4 in _eobrun.
                            _eobrun = (1 << run) - 1;
                            if (run != 0)
                            {
                                _eobrun += ReceiveBits(run);
                            }
                            break;
                        }
                        k += 15;
                    }
                    else
                    {
                        k += run;
                        if (k > end)
                        {
                            throw new InvalidDataException("JPEG AC coefficient index out of range.");
                        }
                        block[ZigZag[k]] = (short)(Extend(ReceiveBits(size), size) * (1 << shift));
                    }
                }
            }
        }
    }

    private unsafe void DecodeAcRefine(Component c, short* block)
    {
        // p1 and m1 are plus and minus one unit at bit position Al, used for new coefficients and
        // for corrections.
        int p1 = 1 << _al;
        int m1 = -1 << _al;
        int k = _ss;
        int end = _se;
        if (_eobrun == 0)
        {
            JpegHuffmanTable table = c.AcTable!;
            for (; k <= end; k++)
            {
                int rs = DecodeHuffman(table);
                int run = rs >> 4;
                int value = rs & 15;
                if (value == 1)
                {
                    // A new coefficient is always magnitude 1 at this bit position, and its sign
                    // bit follows the code at once.
                    value = ReceiveBits(1) != 0 ? p1 : m1;
                }
                else if (value == 0)
                {
                    if (run != 15)
                    {
                        // Here the count includes the current block, whose rest is refined below
                        // before the count is lowered.
                        _eobrun = 1 << run;
                        if (run != 0)
                        {
                            _eobrun += ReceiveBits(run);
                        }
                        break;
                    }
                }
                else
                {
                    throw new InvalidDataException("Bad JPEG AC refinement data.");
                }

                // Walks the band: each coefficient that is already nonzero takes one correction
                // bit and is not counted in the run, each zero coefficient counts down the run,
                // and the walk stops at the zero that receives the new value.
                do
                {
                    short* coef = block + ZigZag[k];
                    if (*coef != 0)
                    {
                        RefineNonZero(coef, p1, m1);
                    }
                    else if (--run < 0)
                    {
                        break;
                    }
                    k++;
                }
                while (k <= end);

                if (value != 0)
                {
                    if (k > end)
                    {
                        throw new InvalidDataException("JPEG AC coefficient index out of range.");
                    }
                    // The new coefficient goes at the zero position where the run ended.
                    block[ZigZag[k]] = (short)value;
                }
            }
        }
        // Blocks in an end-of-band run still get a correction bit for each nonzero coefficient in
        // the rest of the band.
        if (_eobrun > 0)
        {
            for (; k <= end; k++)
            {
                short* coef = block + ZigZag[k];
                if (*coef != 0)
                {
                    RefineNonZero(coef, p1, m1);
                }
            }
            _eobrun--;
        }
    }

    private unsafe void RefineNonZero(short* coef, int p1, int m1)
    {
        // The correction moves the magnitude away from zero, only if that bit is still clear; for
        // example with Al 1, a coefficient of 4 becomes 6 and -4 becomes -6.
        if (ReceiveBits(1) != 0 && (*coef & p1) == 0)
        {
            *coef = (short)(*coef >= 0 ? *coef + p1 : *coef + m1);
        }
    }

    /// <summary>Inverse-transforms a progressive component's accumulated
    /// coefficients into its pixel plane.</summary>
    private unsafe void FinishProgressive(Component c)
    {
        // A component without coefficients was never scanned; DecodeCore fills it with gray
        // afterwards.
        if (c.CoefsPtr == null)
        {
            return;
        }
        AllocatePixels(c);
        // Only blocks holding real samples are transformed; the padding blocks of interleaved MCUs
        // are skipped.
        for (int row = 0; row < c.BlocksPerColumn; row++)
        {
            for (int col = 0; col < c.BlocksPerLine; col++)
            {
                short* coefs = c.CoefsPtr + ((long)row * c.BlocksPerLineAlloc + col) * 64;
                JpegIdct.Transform(coefs, c.QuantPtr, c.PixelsPtr + row * 8L * c.Stride + col * 8, c.Stride);
            }
        }
    }

    // --- Entropy decoding --------------------------------------------------

    private void ProcessRestart(int expected)
    {
        // Bits left in the buffer belong to the finished interval and are dropped; FillBits stops
        // at a marker without consuming it, so _pos rests on the marker's FF.
        ResetBits();
        // Extra FF fill bytes before the marker code are skipped.
        while (_pos + 1 < _data.Length && _data[_pos] == 0xFF && _data[_pos + 1] == 0xFF)
        {
            _pos++;
        }
        if (_pos + 1 >= _data.Length)
        {
            throw new InvalidDataException("JPEG data is truncated (missing restart marker).");
        }
        // Restart markers must come in sequence RST0 to RST7; any other byte here means lost or
        // misplaced data.
        if (_data[_pos] != 0xFF || _data[_pos + 1] != 0xD0 + expected)
        {
            throw new InvalidDataException("JPEG restart marker is missing or out of sequence.");
        }
        _pos += 2;
        // Each interval decodes independently, so the DC predictors and the end-of-band run start
        // over.
        for (int i = 0; i < _scanCompCount; i++)
        {
            _scanComps[i].DcPred = 0;
        }
        _eobrun = 0;
    }

    private void ResetBits()
    {
        _bitBuf = 0;
        _bitCount = 0;
        _padBits = 0;
        _hitMarker = false;
    }

    /// <summary>Tops the bit buffer up to more than 56 bits, unstuffing
    /// 0xFF00 and padding with zero bits once a marker or the end of the
    /// data is reached.</summary>
    private void FillBits()
    {
        // Works on local copies and writes them back once. Each byte goes just below the valid
        // bits (shift 56 - count), so with count 0 it fills bits 56 to 63.
        ulong buffer = _bitBuf;
        int count = _bitCount;
        int pos = _pos;
        byte[] data = _data;
        while (count <= 56)
        {
            if (!_hitMarker)
            {
                if ((uint)pos < (uint)data.Length)
                {
                    int value = data[pos];
                    if (value != 0xFF)
                    {
                        pos++;
                        buffer |= (ulong)value << (56 - count);
                        count += 8;
                        continue;
                    }
                    // FF followed by 00 stands for one FF data byte; FF followed by anything else
                    // is a marker, which ends the entropy data.
                    if (pos + 1 < data.Length && data[pos + 1] == 0)
                    {
                        pos += 2;
                        buffer |= 0xFFUL << (56 - count);
                        count += 8;
                        continue;
                    }
                }
                // The end of the data is treated like a marker, and neither ever advances _pos.
                _hitMarker = true;
            }
            // After a marker only zero bits are added, and they are counted so that Consume can
            // detect reading them.
            _padBits += 8;
            count += 8;
        }
        _bitBuf = buffer;
        _bitCount = count;
        _pos = pos;
    }

    private void Consume(int n)
    {
        _bitBuf <<= n;
        _bitCount -= n;
        // The padding bits sit at the bottom of the valid bits, so fewer remaining bits than
        // padding bits means some padding was consumed.
        if (_bitCount < _padBits)
        {
            throw new InvalidDataException("JPEG entropy-coded data is truncated or corrupt.");
        }
    }

    private int ReceiveBits(int n)
    {
        // n is at most 16, and FillBits leaves more than 56 bits, so one refill is always enough;
        // callers never pass 0.
        if (_bitCount < n)
        {
            FillBits();
        }
        // Returns the top n bits as an unsigned value.
        int value = (int)(_bitBuf >> (64 - n));
        Consume(n);
        return value;
    }

    private static int Extend(int v, int t) =>
        v >= 1 << (t - 1) ? v : v - (1 << t) + 1;

    private int DecodeHuffman(JpegHuffmanTable table)
    {
        if (_bitCount < 16)
        {
            FillBits();
        }
        // A nonzero lookup entry holds the code length above bit 8 and the symbol in the low byte;
        // codes the 9-bit lookup cannot resolve are zero and fall through.
        int fast = table.Lookup[(int)(_bitBuf >> 55)];
        if (fast != 0)
        {
            Consume(fast >> 8);
            return fast & 255;
        }
        int peek = (int)(_bitBuf >> 48);
        // Checks canonical codes of 10 to 16 bits against each length's largest code, taking the
        // first length that fits, so shorter codes must be resolved by Lookup.
        for (int length = 10; length <= 16; length++)
        {
            int code = peek >> (16 - length);
            if (code <= table.MaxCode[length])
            {
                Consume(length);
                // ValOffset maps a code of this length to its index in the symbol list.
                return table.Values[table.ValOffset[length] + code];
            }
        }
        throw new InvalidDataException("Bad JPEG Huffman code.");
    }
}
