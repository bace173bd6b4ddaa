/*
 * Supplies font files, a default family name and per-character fallback family chains. Files come
 * from host-given directories and, on Windows, from the system Fonts folder and the registry's
 * font list. FontFiles walks every directory once under a lock and caches the sorted,
 * de-duplicated list of font-extension files for the provider's lifetime. Fallback chains are
 * chosen by the code point's script; CJK punctuation is routed like Han, and the locale is parsed
 * into Chinese, Japanese and Korean flags that decide which CJK blocks are joined. The Windows
 * helpers find the Fonts folder among the configured directories, and the registry reader merges
 * the machine-wide hive before the per-user one into a case-insensitive family-to-paths map.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using JalleDor.Graphics.Text;
using JalleDor.Unicode;

namespace JalleDor.Text
{
    /// <summary>
    /// A <see cref="SystemFontProvider"/> that enumerates every font file found inside a set of
    /// directories supplied by the host, including their subdirectories. This is the provider
    /// useful on platforms where the default lookup cannot reach the system font store, such as
    /// Android, where the system fonts live under <c>/system/fonts</c>.
    /// </summary>
    /// <remarks>
    /// The file list is enumerated once, on first access, and memoised.
    /// An empty or unreadable directory is not an error: the provider simply contributes nothing.
    /// </remarks>
    public sealed class DirectorySystemFontProvider : SystemFontProvider
    {
        /// <summary>
        /// Prefix shared by the default family and by the Han entries, which append a space and "
        /// SC" or " TC" to it.
        /// </summary>
        private const string HarmonyOs = "HarmonyOS Sans";

        /// <summary>
        /// Stored by reference when the argument is already a read-only list, so changes the caller
        /// makes to that list are seen by the first enumeration and by the Windows lookups.
        /// </summary>
        private readonly IReadOnlyList<string> _directories;
        /// <summary>
        /// Null until the first FontFiles read. Once set it is never replaced, so files added to
        /// disk later are not picked up.
        /// </summary>
        private IReadOnlyList<string> _files;
        /// <summary>
        /// Guards the one-time fill of _files, so concurrent first readers run Enumerate only once.
        /// </summary>
        private readonly object _lock = new();

        /// <summary>
        /// Creates a provider over the given directories, examined in supplied order. Only
        /// directories that exist contribute files; a missing or empty one is skipped silently.
        /// </summary>
        public DirectorySystemFontProvider(IEnumerable<string> directories)
        {
            // A null sequence becomes an empty list, so every later loop over _directories simply
            // does nothing.
            _directories = directories is IReadOnlyList<string> list ? list : new List<string>(directories ?? Array.Empty<string>());
        }

        /// <inheritdoc />
        public override IReadOnlyList<string> FontFiles
        {
            get
            {
                // Enumerate returns a non-null list even when nothing is found, so an empty result
                // is cached too and the disk is not rescanned.
                lock (_lock)
                    return _files ??= Enumerate();
            }
        }

        /// <inheritdoc />
        public override string DefaultFamilyName => GetDefaultFamilyName(
            SystemFonts.IsAndroidPlatform(), SystemFonts.IsIosPlatform(), SystemFonts.IsMacOsPlatform(),
            RuntimeInformation.IsOSPlatform(OSPlatform.Windows), SystemFonts.IsHarmonyOsPlatform());

        /// <summary>
        /// Depends only on its flags; the property above feeds it live platform probes. The checks
        /// run in a fixed precedence, so when several flags are true the first one wins. For
        /// example, isAndroid and isHarmonyOs together give the HarmonyOS family, and isIos with
        /// isWindows gives the macOS/iOS family. With no flag set, control falls through to the
        /// last return.
        /// </summary>
        internal static string GetDefaultFamilyName(bool isAndroid, bool isIos, bool isMacOs, bool isWindows, bool isHarmonyOs = false)
        {
            if (isHarmonyOs)
                return HarmonyOs;
            if (isAndroid)
                return "Roboto";
            if (isIos || isMacOs)
                return "Helvetica";
            if (isWindows)
                return "Segoe UI";
            return "DejaVu Sans";
        }

        /// <inheritdoc />
        /// <remarks>
        /// The families are chosen by the code point's script; for Han characters and CJK
        /// punctuation the locale narrows the chain to the matching Chinese, Japanese or Korean faces.
        /// </remarks>
        public override IReadOnlyList<string> GetFallbackFamilies(int codePoint, string locale)
        {
            // Parsed before the punctuation test because the punctuation path and the Han case
            // both need the same four flags; every other script ignores them.
            var (simplified, traditional, japanese, korean) = ResolveCjkLocale(locale);
            // Checked ahead of the script lookup, so CJK symbols and width forms such as 0x3001 or
            // 0xFF0C get the locale-narrowed Han chain whatever script the Unicode data gives
            // them.
            if (IsCjkPunctuation(codePoint))
                return Han(simplified, traditional, japanese, korean);

            switch (UnicodeData.GetScript(codePoint))
            {
                case Script.Han:
                    return Han(simplified, traditional, japanese, korean);
                case Script.Bopomofo:
                case Script.Hiragana:
                case Script.Katakana:
                    // Bopomofo goes to the Japanese chain, not to a Chinese one, whatever the
                    // locale.
                    return Japanese();
                case Script.Hangul:
                    return KoreanFonts();
                case Script.Arabic:
                case Script.Mongolian:
                case Script.Nko:
                case Script.Syriac:
                case Script.Thaana:
                    return new[] { "Geeza Pro", "Noto Sans Arabic", "Segoe UI", "Tahoma", "DejaVu Sans" };
                case Script.Hebrew:
                    return new[] { "Arial Hebrew", "Noto Sans Hebrew", "Segoe UI", "DejaVu Sans" };
                case Script.Bengali:
                case Script.Devanagari:
                case Script.Gujarati:
                case Script.Gurmukhi:
                case Script.Kannada:
                case Script.Malayalam:
                case Script.Oriya:
                case Script.Sinhala:
                case Script.Tamil:
                case Script.Telugu:
                    return new[] { "Kohinoor Devanagari", "Nirmala UI", "Noto Sans Devanagari", "DejaVu Sans" };
                case Script.Khmer:
                case Script.Lao:
                case Script.Myanmar:
                case Script.Thai:
                    return new[] { "Thonburi", "Leelawadee UI", "Noto Sans Thai", "DejaVu Sans" };
                case Script.Armenian:
                    return new[] { "Mshtakan", "Segoe UI", "Noto Sans Armenian", "DejaVu Sans" };
                case Script.Georgian:
                    return new[] { "Sylfaen", "Noto Sans Georgian", "DejaVu Sans" };
                default:
                    // Unlisted scripts land here. Code points at or above 0x1F000, for example
                    // 0x1F600, get a fixed colour-emoji-first chain; anything lower gets an empty
                    // list, so no fallback is suggested.
                    return codePoint >= 0x1F000
                        ? new[] { "Apple Color Emoji", "Segoe UI Emoji", "Noto Color Emoji", "Noto Emoji" }
                        : Array.Empty<string>();
            }
        }

        /// <summary>
        /// Walks each configured directory recursively, in the order given, and collects the
        /// font-extension files it finds. When two directories overlap, a path is kept once, but
        /// only when both walks yield the identical string, because the set compares ordinally.
        /// </summary>
        private IReadOnlyList<string> Enumerate()
        {
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var files = new List<string>();
            foreach (var directory in _directories)
            {
                // Null, empty and missing entries are skipped before enumeration, so they never
                // reach EnumerateFiles.
                if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
                    continue;
                try
                {
                    // EnumerateFiles is lazy, so an IO or access error can surface partway through
                    // a tree. Files added before the error stay in the list, and the next
                    // directory is still tried.
                    foreach (var file in Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories))
                    {
                        // The extension test runs first, so the set only ever holds font files;
                        // seen.Add returns false for a repeat.
                        if (HasFontExtension(file) && seen.Add(file))
                            files.Add(file);
                    }
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    // A directory that cannot be read contributes nothing.
                }
            }
            // Deterministic order across runs.
            files.Sort(StringComparer.Ordinal);
            // After the sort, the order depends only on the path strings, not on the directory
            // order or on the order the file system returns entries.
            return files;
        }

        /// <summary>
        /// Case-insensitive suffix test against the four extensions, so "A.TTC" matches. It is also
        /// applied to registry values, which drops any registry entry that names another file type.
        /// </summary>
        private static bool HasFontExtension(string file)
        {
            foreach (var extension in s_extensions)
            {
                if (file.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Five inclusive ranges tested directly. Code points outside them go through the script
        /// switch instead.
        /// </summary>
        private static bool IsCjkPunctuation(int codePoint) =>
            (codePoint >= 0x2E80 && codePoint <= 0x2EFF)   // CJK radicals supplement
         || (codePoint >= 0x3000 && codePoint <= 0x303F)   // CJK symbols and punctuation
         || (codePoint >= 0xFE10 && codePoint <= 0xFE1F)   // vertical forms
         || (codePoint >= 0xFE30 && codePoint <= 0xFE4F)   // CJK compatibility forms
         || (codePoint >= 0xFF00 && codePoint <= 0xFFEF);  // halfwidth and fullwidth forms

        /// <summary>
        /// Returns all four flags for a null or empty locale, so Han text with no locale gets every
        /// CJK block. Otherwise underscores become hyphens and each subtag is matched ignoring
        /// case. "zh_TW" splits into zh and TW and sets only Traditional; "ja-JP" sets only
        /// Japanese; "en-US" or a bare "zh" matches nothing and defaults to Simplified.
        /// </summary>
        private static (bool Simplified, bool Traditional, bool Japanese, bool Korean) ResolveCjkLocale(string locale)
        {
            if (string.IsNullOrEmpty(locale))
                return (true, true, true, true);

            var parts = locale.Replace('_', '-').Split('-');
            bool simplified = false, traditional = false, japanese = false, korean = false;
            foreach (var part in parts)
            {
                // Within this else-if chain one subtag sets at most one flag, but several subtags
                // can set several: "zh-Hant-CN" sets both Traditional and Simplified.
                if (part.Equals("Hant", StringComparison.OrdinalIgnoreCase)
                    || part.Equals("TW", StringComparison.OrdinalIgnoreCase)
                    || part.Equals("HK", StringComparison.OrdinalIgnoreCase)
                    || part.Equals("MO", StringComparison.OrdinalIgnoreCase))
                    traditional = true;
                else if (part.Equals("Hans", StringComparison.OrdinalIgnoreCase)
                    || part.Equals("CN", StringComparison.OrdinalIgnoreCase)
                    || part.Equals("SG", StringComparison.OrdinalIgnoreCase))
                    simplified = true;
                else if (part.Equals("ja", StringComparison.OrdinalIgnoreCase)
                    || part.Equals("Jpan", StringComparison.OrdinalIgnoreCase))
                    japanese = true;
                else if (part.Equals("ko", StringComparison.OrdinalIgnoreCase)
                    || part.Equals("Kore", StringComparison.OrdinalIgnoreCase))
                    korean = true;
            }
            // Only a locale with no recognised subtag reaches this default; a locale that set any
            // flag keeps exactly what it set.
            if (!simplified && !traditional && !japanese && !korean)
                simplified = true;

            return (simplified, traditional, japanese, korean);
        }

        /// <summary>
        /// Joins the blocks in a fixed order: simplified, traditional, Japanese, Korean. With
        /// several flags set, the earlier script's faces are tried first. Within the Chinese blocks
        /// the platform sets the order: the macOS/iOS and Windows lists lead with platform-specific
        /// names, and the others start with the HarmonyOS-prefixed and Noto/Source Han faces. With
        /// all flags false the list would be empty, but ResolveCjkLocale always sets at least one
        /// flag.
        /// </summary>
        private static IReadOnlyList<string> Han(bool simplified, bool traditional, bool japanese, bool korean)
        {
            // The platform probes run on every call; the results are not cached.
            bool apple = SystemFonts.IsMacOsPlatform() || SystemFonts.IsIosPlatform();
            bool windows = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
            var list = new List<string>();
            if (simplified)
            {
                if (apple)
                    list.AddRange(new[] { "PingFang SC", "Hiragino Sans GB", HarmonyOs + " SC", "Noto Sans CJK SC", "Noto Sans SC", "Source Han Sans SC", "Heiti SC", "STHeiti" });
                else if (windows)
                    list.AddRange(new[] { "Microsoft YaHei", "SimSun", "SimHei", HarmonyOs + " SC", "Noto Sans CJK SC", "Noto Sans SC", "Source Han Sans SC" });
                else
                    list.AddRange(new[] { HarmonyOs + " SC", "Noto Sans CJK SC", "Noto Sans SC", "Source Han Sans SC", "WenQuanYi Micro Hei", "Droid Sans Fallback", "PingFang SC", "Microsoft YaHei", "SimHei", "SimSun" });
            }
            if (traditional)
            {
                if (apple)
                    list.AddRange(new[] { "PingFang TC", "Heiti TC", HarmonyOs + " TC", "Noto Sans CJK TC", "Noto Sans TC", "Source Han Sans TC" });
                else if (windows)
                    list.AddRange(new[] { "Microsoft JhengHei", HarmonyOs + " TC", "Noto Sans CJK TC", "Noto Sans TC", "Source Han Sans TC" });
                else
                    list.AddRange(new[] { HarmonyOs + " TC", "Noto Sans CJK TC", "Noto Sans TC", "Source Han Sans TC", "PingFang TC", "Microsoft JhengHei", "Heiti TC" });
            }
            if (japanese)
                list.AddRange(Japanese());
            if (korean)
                list.AddRange(KoreanFonts());
            return list;
        }

        /// <summary>
        /// Each call allocates a new array. Both lists serve the Han concatenation and also the
        /// direct kana and Hangul cases, so an edit here changes both paths.
        /// </summary>
        private static string[] Japanese() => new[] { "Hiragino Sans", "Hiragino Kaku Gothic ProN", "Noto Sans CJK JP", "Noto Sans JP", "Yu Gothic", "Meiryo", "MS Gothic" };
        private static string[] KoreanFonts() => new[] { "Apple SD Gothic Neo", "Noto Sans CJK KR", "Noto Sans KR", "Malgun Gothic", "NanumGothic" };

        // --- Windows-only: direct system-Fonts-dir faces and the registry name map ---

        // Direct-file candidates for common Windows faces inside the system Fonts directory,
        // keyed by normalized family, then by weight and italic.
        internal string TryFindDirectWindowsFontFile(string normalizedFamily, int weight, FontStyle style)
        {
            // Returns null off Windows, when no configured directory is a Fonts folder, for a
            // family key the switch does not list, or when the chosen file and any fallback are
            // missing. The key must already be in the form the arms use: lower case, with no
            // spaces.
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                return null;

            var fontsDir = FindWindowsFontsDirectory();
            if (fontsDir == null)
                return null;

            // Any style other than Normal, oblique included, selects the italic files.
            bool italic = style != FontStyle.Normal;
            // Weight thresholds choose among static files. In the first arm, upright weights map
            // as follows: 900 to black, 700 to bold, 600 to semibold, 300 to light, 350 to
            // semilight and 400 to regular, while italic splits only at 600. Arms with no italic
            // branch ignore style, and the single-file arms ignore both style and weight.
            string file = normalizedFamily switch
            {
                "segoeui" => italic
                    ? (weight >= 600 ? "segoeuiz.ttf" : "segoeuii.ttf")
                    : weight >= 850 ? "seguibl.ttf" : weight >= 650 ? "segoeuib.ttf" : weight >= 550 ? "seguisb.ttf" : weight <= 325 ? "segoeuil.ttf" : weight <= 375 ? "segoeuisl.ttf" : "segoeui.ttf",
                "consolas" => italic
                    ? (weight >= 600 ? "consolaz.ttf" : "consolai.ttf")
                    : weight >= 600 ? "consolab.ttf" : "consola.ttf",
                "arial" => italic
                    ? (weight >= 600 ? "arialbi.ttf" : "ariali.ttf")
                    : weight >= 600 ? "arialbd.ttf" : "arial.ttf",
                "tahoma" => weight >= 600 ? "tahomabd.ttf" : "tahoma.ttf",
                "microsoftyahei" => weight >= 600 ? "msyhbd.ttc" : weight <= 350 ? "msyhl.ttc" : "msyh.ttc",
                "segoeuiemoji" => "seguiemj.ttf",
                // Segoe UI Symbol carries the geometric and miscellaneous-symbol ranges Segoe UI lacks.
                "segoeuisymbol" => "seguisym.ttf",
                "cascadiamono" => "CascadiaMono.ttf",
                "cascadiacode" => "CascadiaCode.ttf",
                "timesnewroman" => italic
                    ? (weight >= 600 ? "timesbi.ttf" : "timesi.ttf")
                    : weight >= 600 ? "timesbd.ttf" : "times.ttf",
                "couriernew" => italic
                    ? (weight >= 600 ? "courbi.ttf" : "couri.ttf")
                    : weight >= 600 ? "courbd.ttf" : "cour.ttf",
                "verdana" => italic
                    ? (weight >= 600 ? "verdanaz.ttf" : "verdanai.ttf")
                    : weight >= 600 ? "verdanab.ttf" : "verdana.ttf",
                "calibri" => italic
                    ? (weight >= 600 ? "calibriz.ttf" : "calibrii.ttf")
                    : weight >= 600 ? "calibrib.ttf" : "calibri.ttf",
                _ => null,
            };
            if (file == null)
                return null;

            var path = Path.Combine(fontsDir, file);
            // Existence is checked on disk on every call; nothing here is cached.
            if (File.Exists(path))
                return path;

            // Fall back to the regular Segoe UI file when the exact static file is missing.
            if (normalizedFamily == "segoeui" && file != "segoeui.ttf")
            {
                var regular = Path.Combine(fontsDir, "segoeui.ttf");
                if (File.Exists(regular))
                    return regular;
            }
            return null;
        }

        // Returns the first configured directory that ends in a Fonts folder.
        private string FindWindowsFontsDirectory()
        {
            // Scans _directories in order and returns the first match, ignoring case, without
            // checking that it exists. A trailing separator after the folder name does not match.
            for (int d = 0; d < _directories.Count; d++)
            {
                var candidate = _directories[d];
                if (string.IsNullOrEmpty(candidate))
                    continue;
                if (candidate.EndsWith("\\Fonts", StringComparison.OrdinalIgnoreCase) ||
                    candidate.EndsWith("/Fonts", StringComparison.OrdinalIgnoreCase))
                    return candidate;
            }
            return null;
        }

        // Registry font value names -> absolute file paths, read from the machine-wide and the
        // per-user font lists into one map.
        internal Dictionary<string, List<string>> TryReadWindowsRegistryFontMap()
        {
            // Without a configured Fonts folder it returns null before touching the registry; with
            // one, relative registry values resolve against it.
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                return null;

            var fontsDir = FindWindowsFontsDirectory();
            if (fontsDir == null)
                return null;

            // Family keys compare ignoring case, so names that differ only in case share one path
            // list.
            var map = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            // The machine-wide hive is read first. For a family present in both hives, the machine
            // paths come before the per-user ones, and a path already listed is not added again.
            ReadRegistryFontsHive(Advapi32Fonts.HKEY_LOCAL_MACHINE, fontsDir, map);
            ReadRegistryFontsHive(Advapi32Fonts.HKEY_CURRENT_USER, fontsDir, map);

            // Empty registry set is not-found.
            return map.Count > 0 ? map : null;
        }

        // Walks `Software\Microsoft\Windows NT\CurrentVersion\Fonts` under the given hive with
        // RegOpenKeyExW / RegEnumValueW; a missing key contributes nothing. Relative value data is
        // resolved against the Fonts directory, absolute data is used as it stands.
        private static unsafe void ReadRegistryFontsHive(nint rootHive, string fontsDir, Dictionary<string, List<string>> map)
        {
            // hKey stays zero if the open fails. The early return then happens outside the try, so
            // the finally never sees an unopened key.
            nint hKey = IntPtr.Zero;
            // fixed pins the constant string so its characters can be passed as a NUL-terminated
            // wide-string pointer. A non-zero status or a zero handle means the key is absent or
            // unreadable.
            fixed (char* sub = Advapi32Fonts.WindowsNTCurrentVersionFonts)
                if (Advapi32Fonts.RegOpenKeyExW(rootHive, sub, 0, Advapi32Fonts.KEY_READ, out hKey) != 0 || hKey == IntPtr.Zero)
                    return;

            try
            {
                // Stack buffers reused for every value: up to 256 name characters and 1024 data
                // bytes.
                char* nameBuf = stackalloc char[256];
                byte* dataBuf = stackalloc byte[1024];
                uint index = 0;
                while (true)
                {
                    // The sizes are in/out. The call overwrites them with the lengths it wrote, so
                    // they are reset to the full buffer sizes before each value.
                    uint cchName = 256;
                    uint cbData = 1024;
                    uint type = 0;
                    // Any non-zero status ends the walk; the end-of-list status is one of them.
                    if (Advapi32Fonts.RegEnumValueW(hKey, index, nameBuf, ref cchName, IntPtr.Zero, ref type, dataBuf, ref cbData) != 0)
                        break;

                    // REG_SZ(1) / REG_EXPAND_SZ(2) only; skip REG_DWORD etc. Values are raw WCHAR, not NUL-terminated.
                    if ((type == 1 || type == 2) && cchName > 0 && cbData >= 2)
                    {
                        var name = new string(nameBuf, 0, (int)cchName);
                        // cbData counts bytes, so halving gives UTF-16 characters. For example, 18
                        // bytes holding eight characters and a terminator give 9, which the next
                        // loop trims to 8.
                        int chars = (int)(cbData / 2);
                        char* wd = (char*)dataBuf;
                        while (chars > 0 && wd[chars - 1] == '\0') chars--;   // defensive: some writers add a terminator
                        if (chars > 0)
                        {
                            // Trimmed so stray spaces around the file name do not defeat the
                            // extension test or the rooted-path check.
                            var value = new string(wd, 0, chars).Trim();
                            // Expandable strings get their environment references substituted
                            // before the path is judged rooted or relative.
                            if (type == 2)
                                value = Environment.ExpandEnvironmentVariables(value);
                            if (HasFontExtension(value))
                            {
                                // A rooted value keeps its own folder; a bare name such as "a.ttf"
                                // is joined onto the Fonts folder.
                                var fullPath = Path.IsPathRooted(value) ? value : Path.Combine(fontsDir, value);
                                AddRegistryFontNames(name, fullPath, map);
                            }
                        }
                    }
                    // Enumeration is by position, so the index also advances past skipped values.
                    index++;
                }
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
            {
                // No advapi32 on this host: contribute nothing.
            }
            finally
            {
                // Only reached with a successfully opened key, because a failed open returns
                // before the try.
                Advapi32Fonts.RegCloseKey(hKey);
            }
        }

        /// <summary>
        /// A value name like "Alpha &amp; Beta Bold (X)" loses everything from its last '(' and
        /// becomes "Alpha &amp; Beta Bold". The '&amp;' split then yields Alpha and Beta Bold, and
        /// Beta Bold is also indexed as Beta, all pointing at the same path. A '(' at index 0 is
        /// not treated as a suffix, so that name stays whole.
        /// </summary>
        private static void AddRegistryFontNames(string valueName, string fullPath, Dictionary<string, List<string>> map)
        {
            // Drop the " (TrueType)" type suffix; names may pack several families with '&'.
            int paren = valueName.LastIndexOf('(');
            string stripped = (paren > 0 ? valueName.Substring(0, paren) : valueName).Trim();
            if (stripped.Length == 0)
                return;

            int start = 0;
            while (start < stripped.Length)
            {
                int amp = stripped.IndexOf('&', start);
                string part = (amp >= 0 ? stripped.Substring(start, amp - start) : stripped.Substring(start)).Trim();
                // start moves past the '&', or to the end when none is left, so the loop always
                // advances and ends. Empty pieces from "&&" or a trailing '&' are skipped.
                start = amp >= 0 ? amp + 1 : stripped.Length;
                if (part.Length == 0)
                    continue;

                AddToMap(map, part, fullPath);
                // Also index the family with its style words stripped.
                var noStyle = StripStyleSuffix(part);
                // Skipped when stripping changed nothing, so a family is not added a second time
                // under the same key.
                if (noStyle.Length > 0 && !noStyle.Equals(part, StringComparison.OrdinalIgnoreCase))
                    AddToMap(map, noStyle, fullPath);
            }
        }

        /// <summary>
        /// Creates the family's list on first use. A path already present, compared ignoring case,
        /// is not added again, so repeated registry values or both hives naming one file leave a
        /// single entry.
        /// </summary>
        private static void AddToMap(Dictionary<string, List<string>> map, string family, string path)
        {
            if (!map.TryGetValue(family, out var paths))
                map[family] = paths = new List<string>(2);
            for (int i = 0; i < paths.Count; i++)
                if (paths[i].Equals(path, StringComparison.OrdinalIgnoreCase))
                    return;
            paths.Add(path);
        }

        // Strips trailing style words (repeatedly) from registry family names, e.g. "Segoe UI Black".
        private static string StripStyleSuffix(string name)
        {
            // Removes one matching suffix per pass and restarts from the first table entry until a
            // pass changes nothing. For example, "Beta Semibold Regular" loses " Regular" and then
            // " Semibold", giving "Beta".
            var result = name;
            bool changed;
            do
            {
                changed = false;
                for (int i = 0; i < s_styleSuffixes.Length; i++)
                {
                    var suffix = s_styleSuffixes[i];
                    // The strict length test leaves at least one character before the suffix.
                    if (result.Length > suffix.Length && result.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                    {
                        result = result.Substring(0, result.Length - suffix.Length).TrimEnd();
                        changed = true;
                        // Breaking restarts the scan at the first entry, so on every pass the
                        // combined forms are tried before their parts.
                        break;
                    }
                }
            }
            while (changed);
            return result;
        }

        // Trailing style words; combined forms come first so they match before their parts.
        private static readonly string[] s_styleSuffixes =
        {
            " Bold Italic", " Bold Oblique", " Semibold Italic", " Semilight Italic", " Light Italic",
            " Black Italic", " Medium Italic", " ExtraBold Italic", " ExtraLight Italic", " Thin Italic",
            " Regular", " Bold", " Italic", " Oblique", " Semibold", " SemiBold", " Semilight", " SemiLight",
            " Light", " Black", " Medium", " Heavy", " Thin", " ExtraBold", " ExtraLight", " Condensed",
        };

        // Font file extensions the provider recognises.
        private static readonly string[] s_extensions = { ".ttf", ".otf", ".ttc", ".otc" };

        // --- Native registry interop ---

        // RegOpenKeyExW, RegEnumValueW and RegCloseKey together with the constants the interop needs.
        private static class Advapi32Fonts
        {
            public const string WindowsNTCurrentVersionFonts = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Fonts";
            /// <summary>
            /// The predefined hive handles are negative ints sign-extended into nint, which is how
            /// the native API represents them in both 32- and 64-bit processes.
            /// </summary>
            public const nint HKEY_LOCAL_MACHINE = unchecked((int)0x80000002);
            public const nint HKEY_CURRENT_USER = unchecked((int)0x80000001);
            public const uint KEY_READ = 0x20019;

            /// <summary>
            /// ExactSpelling binds the wide-character entry points by the exact names given. Each
            /// of these calls returns zero on success.
            /// </summary>
            [DllImport("advapi32.dll", ExactSpelling = true)]
            public static extern unsafe int RegOpenKeyExW(nint hKey, char* lpSubKey, uint ulOptions, uint samDesired, out nint phkResult);

            [DllImport("advapi32.dll", ExactSpelling = true)]
            public static extern unsafe int RegEnumValueW(nint hKey, uint dwIndex, char* lpValueName, ref uint lpcchValueName, nint lpReserved, ref uint lpType, byte* lpData, ref uint lpcbData);

            [DllImport("advapi32.dll", ExactSpelling = true)]
            public static extern int RegCloseKey(nint hKey);
        }
    }
}
