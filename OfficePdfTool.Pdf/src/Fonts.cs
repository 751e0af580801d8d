/*
 * Builds an inventory of installed Windows font faces and loads one standalone TrueType face to
 * measure glyph advance widths. WindowsInstalledFontResolver discovers font files once and reads
 * every face in them through SfntFontFile.ReadIdentities. It then passes the whole catalog to
 * ExactFontNameMatcher. SfntFontFile.Load re-reads a chosen identity's file and rejects it unless
 * the SHA-256 hash and the re-read identity still match. Its constructor validates checksums,
 * head, maxp, hhea, hmtx, loca and the (3,1) format 4 cmap before AdvanceWidth reads them. Every
 * byte read goes through range-checked big-endian helpers that throw InvalidDataException on bad
 * offsets.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using OfficePdfTool.Core;
using Microsoft.Win32;

namespace OfficePdfTool.Pdf;

/// <summary>Immutable non-collection Windows TrueType program with read-only width mapping.</summary>
public sealed class SfntFontFile
{
    /// <summary>
    /// Holds the whole file unchanged, and Program exposes it. Table offsets are absolute into this
    /// array because only a standalone face at offset 0 is parsed.
    /// </summary>
    private readonly byte[] data;
    private readonly Dictionary<string, Table> tables;
    /// <summary>
    /// Absolute offset of the chosen (3,1) format 4 subtable. cmapLength bounds the glyphIdArray
    /// reads in AdvanceWidth.
    /// </summary>
    private readonly int cmap;
    private readonly int cmapLength;
    private readonly int glyphCount;
    private readonly int metricCount;
    private readonly int unitsPerEm;

    public InstalledFontIdentity Identity { get; }
    public ReadOnlyMemory<byte> Program => data;

    /// <summary>
    /// Hashes the file once and shares that hash across all faces in it. A 'ttcf' collection stores
    /// its face count at byte 8 and a table of face offsets from byte 12. Each collection face is
    /// marked as a collection, so its format reports extraction as unsupported.
    /// </summary>
    public static IReadOnlyList<InstalledFontIdentity> ReadIdentities(string path)
    {
        byte[] bytes = ReadFile(path);
        string hash = Convert.ToHexString(SHA256.HashData(bytes));
        if (Tag(bytes, 0) != "ttcf") return ReadIdentity(bytes, path, hash, 0, 0, false);
        int count = Offset(bytes, 8);
        // The 1024 limit keeps count * 4 small, and the Range call checks the whole offset table
        // before the per-face reads begin.
        if (count is < 1 or > 1024) throw new InvalidDataException("Invalid TrueType Collection face count.");
        Range(bytes, 12, checked(count * 4));
        return Enumerable.Range(0, count)
            .SelectMany(index => ReadIdentity(bytes, path, hash,
                Offset(bytes, 12 + index * 4), index, true))
            .ToArray();
    }

    /// <summary>Loads one unchanged standalone TrueType program matching a previously resolved identity.</summary>
    public static SfntFontFile Load(InstalledFontIdentity expected)
    {
        byte[] bytes = ReadFile(expected.Path);
        string hash = Convert.ToHexString(SHA256.HashData(bytes));
        // Rejects the file if it changed between catalog building and loading, because a different
        // program could have different names or widths.
        if (!hash.Equals(expected.Sha256, StringComparison.Ordinal))
            throw new InvalidDataException("Installed font changed after resolution; retry against a stable font installation.");
        // The format is checked before the file is parsed as one standalone face, which a
        // collection or a face with conflicting PostScript names is not.
        if (expected.Format != "TrueType")
            throw new NotSupportedException("Only standalone static TrueType programs are supported; found "
                + expected.Format + ".");
        // The hash matched and the expected format is plain TrueType, so the file has exactly one
        // PostScript name and re-reading face 0 yields a single identity.
        InstalledFontIdentity actual = ReadIdentity(bytes, expected.Path, hash, 0, 0, false).Single();
        // FullNames is an array, so record equality would compare references. It is compared by
        // sequence first, then copied into actual so that the record comparison covers only the
        // remaining members.
        if (!actual.FullNames.SequenceEqual(expected.FullNames, StringComparer.Ordinal) ||
            actual with { FullNames = expected.FullNames } != expected)
            throw new NotSupportedException("Only standalone static TrueType programs are supported; found "
                + expected.Format + ".");
        return new SfntFontFile(bytes, actual);
    }

    private SfntFontFile(byte[] bytes, InstalledFontIdentity identity)
    {
        data = bytes;
        Identity = identity;
        tables = ReadTables(data, 0);
        // Each table checksum is the wrapping uint sum of its big-endian 32-bit words, with the
        // last partial word zero-padded. For example, bytes 01 02 03 04 05 give 0x01020304 +
        // 0x05000000. In head, bytes 8 to 11 (checkSumAdjustment) count as zero.
        foreach (var (name, table) in tables)
        {
            uint sum = 0;
            for (int i = 0; i < table.Length; i += 4)
            {
                uint value = 0;
                for (int j = 0; j < 4; j++)
                    value = (value << 8) | (i + j < table.Length &&
                            !(name == "head" && i + j is >= 8 and < 12) ? data[table.Offset + i + j] : 0u);
                sum += value;
            }
            if (sum != table.Checksum) throw new InvalidDataException($"TrueType table '{name}' checksum mismatch.");
        }
        // 54 bytes cover head up to indexToLocFormat at offset 50. The magic number sits at 12 and
        // unitsPerEm at 18.
        int head = Required("head", 54);
        if (U32(data, head + 12) != 0x5F0F3CF5) throw new InvalidDataException("Invalid TrueType head magic number.");
        unitsPerEm = U16(data, head + 18);
        if (unitsPerEm is < 16 or > 16384) throw new InvalidDataException("Invalid TrueType unitsPerEm.");
        // numGlyphs is at maxp offset 4, and numberOfHMetrics is at hhea offset 34.
        glyphCount = U16(data, Required("maxp", 32) + 4);
        metricCount = U16(data, Required("hhea", 36) + 34);
        if (glyphCount == 0 || metricCount < 1 || metricCount > glyphCount)
            throw new InvalidDataException("Invalid TrueType glyph or horizontal metric count.");
        // hmtx holds metricCount 4-byte records, then 2-byte side bearings for the remaining
        // glyphs. For example, 10 glyphs with 3 metrics need 12 + 14 = 26 bytes.
        Required("hmtx", metricCount * 4 + (glyphCount - metricCount) * 2);
        Required("post", 32);
        Required("glyf", 1);
        ushort locaFormat = U16(data, head + 50);
        if (locaFormat > 1) throw new InvalidDataException("Unsupported TrueType loca format.");
        int loca = Required("loca", (glyphCount + 1) * (locaFormat == 0 ? 2 : 4));
        uint previous = 0;
        // Requires glyph offsets that never decrease and never pass the end of glyf.
        for (int glyph = 0; glyph <= glyphCount; glyph++)
        {
            uint next = locaFormat == 0 ? U16(data, loca + glyph * 2) * 2u : U32(data, loca + glyph * 4);
            if (next < previous || next > tables["glyf"].Length)
                throw new InvalidDataException("TrueType glyph locations exceed the glyf table or are not ordered.");
            previous = next;
        }
        // The cmap header holds numTables at offset 2, followed by 8-byte records: platform,
        // encoding, and a subtable offset.
        int directory = Required("cmap", 4);
        ushort cmapCount = U16(data, directory + 2);
        Required("cmap", 4 + 8 * cmapCount);
        var windowsOffsets = new List<int>();
        for (int index = 0; index < cmapCount; index++)
        {
            int record = directory + 4 + 8 * index;
            if (U16(data, record) == 3 && U16(data, record + 2) == 1) windowsOffsets.Add(Offset(data, record + 4));
        }
        // Fails when there is no (3,1) record, or when several (3,1) records point to different
        // subtables.
        if (windowsOffsets.Distinct().Count() != 1)
            throw new NotSupportedException("A unique Windows Unicode BMP cmap (3,1) is required for WinAnsi repair.");
        int subtableOffset = windowsOffsets[0];
        // The subtable must start after the encoding records and leave room for the 16-byte
        // minimum format 4 header.
        if (subtableOffset < 4 + 8 * cmapCount || subtableOffset > tables["cmap"].Length - 16)
            throw new InvalidDataException("Invalid TrueType cmap offset.");
        cmap = directory + subtableOffset;
        if (U16(data, cmap) != 4) throw new NotSupportedException("Only cmap format 4 is supported for this simple-font repair.");
        cmapLength = U16(data, cmap + 2);
        if (cmapLength < 16 || subtableOffset + cmapLength > tables["cmap"].Length)
            throw new InvalidDataException("Invalid TrueType cmap length.");
        ushort segmentBytes = U16(data, cmap + 6);
        // segCountX2 is at offset 6. The four segment arrays plus the 14-byte header and the
        // 2-byte reserved pad need 16 + segCountX2 * 4 bytes.
        if (segmentBytes < 2 || segmentBytes % 2 != 0 || 16 + segmentBytes * 4 > cmapLength)
            throw new InvalidDataException("Invalid TrueType cmap segment array.");
    }

    /// <summary>
    /// Scans the format 4 segments in order. endCode starts at 14, startCode follows after the
    /// reserved pad, then idDelta and idRangeOffset. It returns the hmtx advance scaled to 1000
    /// units per em, so an advance of 1229 at unitsPerEm 2048 gives 600.
    /// </summary>
    public double AdvanceWidth(int unicode)
    {
        if (unicode is < 0 or > 0xFFFF) throw new ArgumentOutOfRangeException(nameof(unicode));
        int segments = U16(data, cmap + 6) / 2;
        for (int index = 0; index < segments; index++)
        {
            ushort end = U16(data, cmap + 14 + index * 2);
            ushort start = U16(data, cmap + 16 + segments * 2 + index * 2);
            if (unicode < start || unicode > end) continue;
            ushort delta = U16(data, cmap + 16 + segments * 4 + index * 2);
            int rangeOffsetPosition = cmap + 16 + segments * 6 + index * 2;
            ushort rangeOffset = U16(data, rangeOffsetPosition);
            // Because + binds tighter than &, the delta is added modulo 65536. For example, U+0041
            // with delta 0xFFE3 maps to glyph 0x24.
            int glyph = unicode + delta & 0xFFFF;
            if (rangeOffset != 0)
            {
                // idRangeOffset is a byte offset measured from its own slot, so this position
                // lands inside glyphIdArray. It is checked against the subtable bounds before
                // reading.
                int position = rangeOffsetPosition + rangeOffset + (unicode - start) * 2;
                if (position < cmap || position + 2 > cmap + cmapLength)
                    throw new InvalidDataException("TrueType cmap glyph index is out of bounds.");
                glyph = U16(data, position);
                // A zero entry in glyphIdArray stays glyph 0, and only nonzero entries receive the
                // delta.
                if (glyph != 0) glyph = glyph + delta & 0xFFFF;
            }
            // A missing glyph or an out-of-range glyph in the first matching segment ends the scan
            // and throws below, without trying later segments.
            if (glyph == 0 || glyph >= glyphCount) break;
            // Glyphs at or beyond metricCount reuse the last long metric's advance.
            return U16(data, tables["hmtx"].Offset + Math.Min(glyph, metricCount - 1) * 4) * 1000d / unitsPerEm;
        }
        throw new NotSupportedException($"Installed font has no supported cmap glyph for U+{unicode:X4}.");
    }

    /// <summary>
    /// Returns the absolute offset of a table after checking that it exists and is at least minimum
    /// bytes long.
    /// </summary>
    private int Required(string tag, int minimum)
    {
        if (!tables.TryGetValue(tag, out Table value) || value.Length < minimum)
            throw new InvalidDataException($"TrueType table '{tag}' is missing or truncated.");
        return value.Offset;
    }

    /// <summary>
    /// Returns one identity per distinct PostScript name (name ID 6). If there are several names,
    /// or any name is empty, longer than 63, outside 0x21 to 0x7E, or contains a PDF delimiter, the
    /// format is set to unsupported.
    /// </summary>
    private static IReadOnlyList<InstalledFontIdentity> ReadIdentity(
        byte[] data, string path, string hash, int offset, int face, bool collection)
    {
        var tables = ReadTables(data, offset);
        if (!tables.TryGetValue("name", out Table nameTable)) throw new InvalidDataException("SFNT name table is missing.");
        var names = ReadNames(data.AsSpan(nameTable.Offset, nameTable.Length).ToArray());
        if (!names.TryGetValue(6, out var postscript) || postscript.Count == 0)
            throw new InvalidDataException("SFNT has no supported PostScript name record.");
        string[] distinctPostScriptNames = postscript.Select(value => value.Name)
            .Distinct(StringComparer.Ordinal).ToArray();
        bool invalidPostScriptName = distinctPostScriptNames.Length != 1 ||
            distinctPostScriptNames.Any(value =>
            {
                int length = value.Length;
                return length is < 1 or > 63 ||
                    value.Any(ch => ch is < (char)0x21 or > (char)0x7E || "[](){}<>/%".Contains(ch));
            });
        // 0xFFFF stands for the OS/2 version and fsType when the OS/2 table is missing or shorter
        // than 10 bytes. fsType is at offset 8.
        ushort os2Version = 0xFFFF;
        ushort fsType = 0xFFFF;
        if (tables.TryGetValue("OS/2", out Table os2) && os2.Length >= 10)
        {
            os2Version = U16(data, os2.Offset);
            fsType = U16(data, os2.Offset + 8);
        }
        // The format is chosen in this order: invalid names, collection, CFF ('OTTO'), variable
        // (fvar), and finally TrueType, which is the only format Load accepts.
        string format = invalidPostScriptName ? "Conflicting/invalid PostScript names (unsupported)" :
            collection ? "TrueType Collection (extraction unsupported)" :
            Tag(data, offset) == "OTTO" ? "OpenType CFF" :
            tables.ContainsKey("fvar") ? "Variable TrueType" : "TrueType";
        // Picks the highest-priority record and breaks ties by ordinal name, so the result does
        // not depend on record order.
        string Name(ushort id) => names.TryGetValue(id, out var value)
            ? value.OrderByDescending(value => value.Priority).ThenBy(value => value.Name,
                StringComparer.Ordinal).First().Name : "(unavailable)";
        return distinctPostScriptNames.Select(value => new InstalledFontIdentity(
            Path.GetFullPath(path), Name(1), Name(4), value, Name(5), os2Version, fsType,
            hash, format, face)
        {
            Style = names.ContainsKey(17) ? Name(17) : Name(2),
            FullNames = names.TryGetValue(4, out var fullNames)
                ? fullNames.Select(value => value.Name).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray()
                : Array.Empty<string>()
        }).ToArray();
    }

    /// <summary>
    /// Groups decoded records by name ID. Priority is 3 for Windows US English, 2 for the Unicode
    /// platform, and 1 for other accepted records.
    /// </summary>
    private static Dictionary<ushort, List<(string Name, int Priority)>> ReadNames(byte[] data)
    {
        Range(data, 0, 6);
        if (U16(data, 0) > 1) throw new InvalidDataException("Unsupported SFNT name table format.");
        ushort count = U16(data, 2), stringOffset = U16(data, 4);
        Range(data, 6, count * 12);
        // String storage must begin after the count * 12 bytes of name records.
        if (stringOffset < 6 + count * 12) throw new InvalidDataException("Invalid SFNT name storage offset.");
        var names = new Dictionary<ushort, List<(string, int)>>();
        for (int index = 0; index < count; index++)
        {
            int record = 6 + index * 12;
            ushort platform = U16(data, record), encoding = U16(data, record + 2);
            ushort language = U16(data, record + 4), id = U16(data, record + 6);
            ushort bytes = U16(data, record + 8);
            int position = stringOffset + U16(data, record + 10);
            // Every record's string range is checked before the ID filter, so one bad record
            // rejects the whole face.
            Range(data, position, bytes);
            string decoded;
            if (id is not (1 or 2 or 4 or 5 or 6 or 17)) continue;
            // Decodes strictly as UTF-16 big-endian. Malformed data throws a
            // DecoderFallbackException, which is an ArgumentException and is therefore caught by
            // Resolve.
            if (platform == 0 || (platform == 3 && encoding is 0 or 1 or 10))
                decoded = new UnicodeEncoding(true, false, true).GetString(data, position, bytes);
            else if (platform == 1 && encoding == 0)
            {
                if (!data.AsSpan(position, bytes).ToArray().All(value => value < 128)) continue; // Mac OS Roman uncertainty
                decoded = Encoding.ASCII.GetString(data, position, bytes);
            }
            else continue;
            if (string.IsNullOrWhiteSpace(decoded)) continue;
            if (!names.TryGetValue(id, out var values)) names.Add(id, values = []);
            // Whitespace-only names were skipped above, so each list holds only usable strings.
            values.Add((decoded, platform == 3 && language == 0x0409 ? 3 : platform == 0 ? 2 : 1));
        }
        return names;
    }

    /// <summary>
    /// Accepts version 0x00010000 or 'OTTO'. Each 16-byte record holds a tag, a checksum at +4, an
    /// offset at +8 and a length at +12. Offsets are measured from the file start even for
    /// collection faces. Out-of-file tables and duplicate tags throw.
    /// </summary>
    private static Dictionary<string, Table> ReadTables(byte[] data, int offset)
    {
        Range(data, offset, 12);
        if (U32(data, offset) != 0x00010000 && Tag(data, offset) != "OTTO")
            throw new NotSupportedException("Unsupported SFNT signature; expected TrueType or OpenType.");
        ushort count = U16(data, offset + 4);
        if (count is < 1 or > 256) throw new InvalidDataException("Invalid SFNT table count.");
        Range(data, offset + 12, count * 16);
        var result = new Dictionary<string, Table>(StringComparer.Ordinal);
        for (int index = 0; index < count; index++)
        {
            int record = offset + 12 + index * 16;
            Table table = new(Offset(data, record + 8), Offset(data, record + 12), U32(data, record + 4));
            Range(data, table.Offset, table.Length);
            if (!result.TryAdd(Tag(data, record), table)) throw new InvalidDataException("Duplicate SFNT table tag.");
        }
        return result;
    }

    private static byte[] ReadFile(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // 12 bytes is the smallest size that holds an offset table header, and the 128 MiB cap
        // bounds the single array allocation.
        if (stream.Length is < 12 or > 134217728L)
            throw new InvalidDataException("Font file size is outside the supported 12 byte to 128 MiB range.");
        byte[] bytes = new byte[checked((int)stream.Length)];
        stream.ReadExactly(bytes);
        return bytes;
    }
    private static void Range(byte[] data, int offset, int length)
    {
        // Written as offset > Length - length so that offset + length cannot overflow int.
        if (offset < 0 || length < 0 || offset > data.Length - length)
            throw new InvalidDataException("SFNT data is truncated or has an invalid offset.");
    }
    private static ushort U16(byte[] data, int offset) { Range(data, offset, 2); return BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(offset)); }
    private static uint U32(byte[] data, int offset) { Range(data, offset, 4); return BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(offset)); }
    /// <summary>
    /// Rejects offsets above int.MaxValue so that the later int arithmetic and array indexing stay
    /// non-negative.
    /// </summary>
    private static int Offset(byte[] data, int offset) { uint value = U32(data, offset); if (value > int.MaxValue) throw new InvalidDataException("SFNT offset exceeds supported bounds."); return (int)value; }
    private static string Tag(byte[] data, int offset) { Range(data, offset, 4); return Encoding.ASCII.GetString(data, offset, 4); }
    private sealed record Table(int Offset, int Length, uint Checksum);
}

public sealed class WindowsInstalledFontResolver : IInstalledFontResolver
{
    /// <summary>
    /// Built on the first Resolve and reused afterwards. Paths are made full, de-duplicated
    /// case-insensitively and sorted, so registry and folder hits collapse into one deterministic
    /// order. A Lazy created from a factory caches an exception, so a failed read keeps failing.
    /// </summary>
    private readonly Lazy<IReadOnlyList<InstalledFontIdentity>> catalog;

    public WindowsInstalledFontResolver() : this(DiscoverFiles) { }

    /// <summary>
    /// Accepts an injectable file source; the parameterless constructor uses DiscoverFiles.
    /// </summary>
    public WindowsInstalledFontResolver(Func<IEnumerable<string>> discoverFiles)
    {
        catalog = new Lazy<IReadOnlyList<InstalledFontIdentity>>(() =>
            discoverFiles().Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase)
                .Order(StringComparer.OrdinalIgnoreCase)
                .SelectMany(SfntFontFile.ReadIdentities).ToArray());
    }

    /// <summary>
    /// If any file cannot be read, the name's uniqueness cannot be proven. Resolve then returns an
    /// IdentityUnavailable result with no font instead of a possibly wrong match.
    /// </summary>
    public FontResolution Resolve(string pdfFontName)
    {
        try { return ExactFontNameMatcher.Resolve(pdfFontName, catalog.Value); }
        catch (Exception exception) when (exception is IOException or InvalidDataException
            or UnauthorizedAccessException or NotSupportedException or ArgumentException
            or System.Security.SecurityException)
        {
            return new FontResolution(pdfFontName, null,
                "Windows font inventory + SFNT name IDs 6/4",
                "Installed font inventory could not be completely read; uniqueness cannot be established: " + exception.Message)
            { Issue = FontResolutionIssue.IdentityUnavailable };
        }
    }

    /// <summary>
    /// A lazy iterator, so the non-Windows exception surfaces inside catalog building.
    /// PlatformNotSupportedException is a NotSupportedException, so Resolve catches it. The code
    /// reads the 64-bit registry Fonts key of both hives, resolves relative values against each
    /// hive's folder, and then scans both folders.
    /// </summary>
    private static IEnumerable<string> DiscoverFiles()
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("Windows installed fonts are required.");
        string system = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
        string user = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Microsoft", "Windows", "Fonts");
        var registrations = new[] { (RegistryHive.LocalMachine, system), (RegistryHive.CurrentUser, user) };
        foreach (var (hive, root) in registrations)
        {
            using var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
            using RegistryKey? key = baseKey.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Fonts", false);
            if (key is null) continue;
            foreach (string name in key.GetValueNames().Order(StringComparer.Ordinal))
            {
                if (key.GetValue(name) is not string value) continue;
                value = Environment.ExpandEnvironmentVariables(value);
                string path = Path.IsPathRooted(value) ? value : Path.Combine(root, value);
                // Only registrations with a font extension that name an existing non-directory
                // file are yielded.
                if (IsSfnt(path) && Exists(path)) yield return path;
            }
        }
        foreach (string root in new[] { system, user })
            if (Directory.Exists(root))
                foreach (string path in Directory.EnumerateFiles(root).Where(IsSfnt)) yield return path;
    }
    /// <summary>
    /// Filters by extension only; the file content is validated later by ReadTables.
    /// </summary>
    private static bool IsSfnt(string path)
    {
        string extension = Path.GetExtension(path).ToLowerInvariant();
        return extension is ".ttf" or ".otf" or ".ttc" or ".otc";
    }
    /// <summary>
    /// Only not-found errors count as absent, and other access errors propagate to Resolve.
    /// </summary>
    private static bool Exists(string path) { try { return (File.GetAttributes(path) & FileAttributes.Directory) == 0; } catch (FileNotFoundException) { return false; } catch (DirectoryNotFoundException) { return false; } }
}
