/*
 * Reads variable-font axis data and remaps coordinates. FvarTable.Parse builds the axes and the
 * named instances, taking names from a `name` table when one is given. If none is given, or a
 * lookup returns null, axes fall back to their tag text and subfamilies to an empty string.
 * AvarTable.Parse needs the axis count from fvar and reads one piecewise-linear segment map per
 * axis. Map then applies a map to a normalized coordinate. NamedVariationInstance holds a preset
 * of axis settings and converts it to a FontVariation.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using JalleDor.Graphics;
using JalleDor.Graphics.Text;

namespace JalleDor.Text.OpenType
{
    /// <summary>A bundled named instance: a default position along each variation axis.</summary>
    public sealed class NamedVariationInstance
    {
        public NamedVariationInstance(string subfamilyName, string? postScriptName, VariationSetting[] coordinates)
        {
            // The subfamily name and coordinates must not be null; the PostScript name may be.
            SubfamilyName = subfamilyName ?? throw new ArgumentNullException(nameof(subfamilyName));
            PostScriptName = postScriptName;
            Coordinates = coordinates ?? throw new ArgumentNullException(nameof(coordinates));
        }

        public string SubfamilyName { get; }

        /// <summary>Optional PostScript name of the instance; <c>null</c> when not bundled.</summary>
        public string? PostScriptName { get; }

        /// <summary>
        /// Exposes the array passed to the constructor without copying it, so changes made through
        /// that array are visible here.
        /// </summary>
        public IReadOnlyList<VariationSetting> Coordinates { get; }

        /// <summary>Converts the instance coordinates into a <see cref="FontVariation"/>.</summary>
        public FontVariation ToFontVariation()
        {
            // Copies into a new array so the FontVariation does not share storage with this
            // instance.
            var settings = new VariationSetting[Coordinates.Count];
            for (int i = 0; i < settings.Length; i++) settings[i] = Coordinates[i];
            return new FontVariation(settings);
        }
    }

    /// <summary>
    /// <c>fvar</c> table: the font's variation axes and bundled named instances.
    /// </summary>
    internal sealed partial class FvarTable
    {
        public VariationAxis[] Axes { get; }
        public NamedVariationInstance[] Instances { get; }

        private FvarTable(VariationAxis[] axes, NamedVariationInstance[] instances)
        {
            Axes = axes;
            Instances = instances;
        }

        /// <summary>
        /// Parses the <c>fvar</c> table, resolving axis and instance names through the <c>name</c>
        /// table when one is supplied.
        /// </summary>
        public static FvarTable Parse(ReadOnlyMemory<byte> data, ReadOnlySpan<byte> nameTable)
        {
            var span = data.Span;
            // The 16-byte header holds the version, the axes array offset, a reserved field and
            // four 16-bit counts and sizes.
            if (span.Length < 16) throw new InvalidFontException("'fvar' table is too short.");

            int major = Be.U16(span, 0);
            if (major != 1) throw new InvalidFontException($"Unsupported 'fvar' major version {major}.");
            int axesArrayOffset = Be.U16(span, 4);
            int axisCount = Be.U16(span, 8);
            int axisSize = Be.U16(span, 10);
            int instanceCount = Be.U16(span, 12);
            int instanceSize = Be.U16(span, 14);
            // An axis record needs at least 20 bytes: a 4-byte tag, three 4-byte Fixed values,
            // then 2-byte flags and a 2-byte name id.
            if (axisSize < 20) throw new InvalidFontException("'fvar' axisSize is too small.");
            long axesEnd = axesArrayOffset + (long)axisCount * axisSize;
            // An offset below 16 would overlap the header; records larger than 20 bytes are
            // stepped over by axisSize.
            if (axesArrayOffset < 16 || axesEnd > span.Length)
                throw new InvalidFontException("'fvar' axes array is out of range.");

            var axes = new VariationAxis[axisCount];
            for (int i = 0; i < axisCount; i++)
            {
                int r = axesArrayOffset + i * axisSize;
                uint tag = Be.U32(span, r);
                float min = Be.Fixed(span, r + 4);
                float def = Be.Fixed(span, r + 8);
                float max = Be.Fixed(span, r + 12);
                ushort flags = Be.U16(span, r + 16);
                ushort nameId = Be.U16(span, r + 18);

                // Falls back to the axis tag as text when no name table was supplied or the name
                // id is not found.
                string name = nameTable.IsEmpty ? OpenTypeTag.ToString(tag)
                    : NameTable.Get(nameTable, nameId) ?? OpenTypeTag.ToString(tag);
                // Bit 0 of the axis flags is the fvar hidden-axis flag.
                axes[i] = new VariationAxis(tag, name, min, def, max, (flags & 0x0001) != 0);
            }

            // Instance records: subfamilyNameID, flags, one coordinate per axis, and an optional
            // postScriptNameID tail. Skipped defensively when the records are malformed.
            int coordsOffset = 4 + axisCount * 4;
            // Instance records start right after the axes array. If any condition below fails, the
            // table still parses, just with no instances.
            var instances = Array.Empty<NamedVariationInstance>();
            if (instanceCount > 0 && instanceSize >= coordsOffset
                && axesEnd + (long)instanceCount * instanceSize <= span.Length)
            {
                // A record of size coordsOffset + 2 or more carries a postScriptNameID. With 2
                // axes, coordsOffset is 12 and a 14-byte record includes it.
                bool hasPostscript = instanceSize >= coordsOffset + 2;
                instances = new NamedVariationInstance[instanceCount];
                for (int i = 0; i < instanceCount; i++)
                {
                    int r = (int)axesEnd + i * instanceSize;
                    ushort subfamilyId = Be.U16(span, r);
                    string sub = nameTable.IsEmpty ? string.Empty
                        : NameTable.Get(nameTable, subfamilyId) ?? string.Empty;

                    var coords = new VariationSetting[axisCount];
                    for (int j = 0; j < axisCount; j++)
                    {
                        // Instance coordinates are user-space Fixed values, not normalized ones.
                        float user = Be.Fixed(span, r + 4 + j * 4);
                        coords[j] = new VariationSetting(axes[j].Tag, user);
                    }

                    string? postscript = null;
                    if (hasPostscript)
                    {
                        ushort psId = Be.U16(span, r + coordsOffset);
                        // 0xFFFF means the instance has no PostScript name, which is left null.
                        if (psId != 0xFFFF && !nameTable.IsEmpty)
                            postscript = NameTable.Get(nameTable, psId);
                    }
                    instances[i] = new NamedVariationInstance(sub, postscript, coords);
                }
            }
            return new FvarTable(axes, instances);
        }
    }

    /// <summary>
    /// <c>avar</c> table: per-axis normalized-coordinate remapping. Axes without a map are left linear.
    /// </summary>
    internal sealed class AvarTable
    {
        /// <summary>
        /// One array of (from, to) pairs per axis, in table order; an empty array leaves that axis
        /// unchanged.
        /// </summary>
        private readonly (float from, float to)[][] _maps;

        private AvarTable((float from, float to)[][] maps) => _maps = maps;

        /// <summary>Number of axes the segment maps cover.</summary>
        public int AxisCount => _maps.Length;

        /// <summary>
        /// Parses the <c>avar</c> table, cross-validating its axis count against <c>fvar</c>.
        /// </summary>
        public static AvarTable Parse(ReadOnlyMemory<byte> data, int expectedAxisCount)
        {
            var span = data.Span;
            if (span.Length < 8) throw new InvalidFontException("'avar' table is too short.");

            int major = Be.U16(span, 0);
            if (major != 1) throw new InvalidFontException($"Unsupported 'avar' major version {major}.");
            // The axis count is at offset 6, after the version and a reserved field; it must equal
            // the fvar axis count.
            int axisCount = Be.U16(span, 6);
            if (axisCount != expectedAxisCount)
                throw new InvalidFontException("'avar' axisCount does not match 'fvar'.");

            var maps = new (float from, float to)[axisCount][];
            int pos = 8;
            for (int i = 0; i < axisCount; i++)
            {
                int pairs = Be.U16(span, pos);
                pos += 2;
                // pairs is at most 65535, so pos + pairs * 4 stays within int range.
                if (pos + pairs * 4 > span.Length)
                    throw new InvalidFontException("'avar' segment map is truncated.");

                var map = new (float from, float to)[pairs];
                for (int j = 0; j < pairs; j++)
                {
                    float from = Be.F2Dot14(span, pos);
                    float to = Be.F2Dot14(span, pos + 2);
                    pos += 4;
                    map[j] = (from, to);
                }
                maps[i] = map;
            }
            return new AvarTable(maps);
        }

        /// <summary>
        /// Maps a normalized coordinate through the axis segment map, clamping the result to [-1, 1].
        /// Axis indices outside the table pass through unchanged.
        /// </summary>
        public float Map(int axisIndex, float normalized)
        {
            // Axis indices outside the maps return the input unchanged.
            if ((uint)axisIndex >= (uint)_maps.Length) return normalized;
            var map = _maps[axisIndex];
            if (map.Length == 0) return normalized;

            // Inputs at or beyond the first or last from value take that pair's to value, clamped
            // to [-1, 1].
            if (normalized <= map[0].from) return Clamp(map[0].to);
            if (normalized >= map[^1].from) return Clamp(map[^1].to);
            // Linear interpolation within the first segment whose upper from is at least the
            // input, assuming from values ascend. With pairs (-1,-1), (0,0), (0.5,0.8), (1,1), the
            // input 0.25 gives t = 0.5 and returns 0.4.
            for (int i = 0; i < map.Length - 1; i++)
            {
                var (fromA, toA) = map[i];
                var (fromB, toB) = map[i + 1];
                if (normalized <= fromB)
                {
                    float span = fromB - fromA;
                    // A segment of zero or negative width cannot be interpolated, so its upper to
                    // value is used.
                    if (span <= 0f) return Clamp(toB);
                    float t = (normalized - fromA) / span;
                    return Clamp(toA + t * (toB - toA));
                }
            }
            return normalized;
        }

        private static float Clamp(float v) => v < -1f ? -1f : v > 1f ? 1f : v;
    }
}
