/*
 * Builds Office inputs by hand for the Office-side tests: zip packages from named XML and binary
 * parts, a minimal presentation whose slides may carry an equation picture, and metafiles whose
 * text runs each name a font. Emf lays out little-endian records one after another, and WmfWithEmf
 * splits such an EMF across comment escape records of a WMF. Entry reads one part of a package
 * back as bytes.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;

namespace OfficePdfTool.Tests;

/// <summary>Writes the metafiles and Office packages the Office tests read.</summary>
internal static class TestOffice
{
    /// <summary>A work folder where TemporaryOfficeCopy accepts a substituted copy.</summary>
    public static string OwnedDirectory()
    {
        // A GUID in N format gives a 32-digit name without hyphens, so each call gets a new empty
        // folder under the temporary path.
        string path = Path.Combine(Path.GetTempPath(), "OfficePdfTool", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    public static void Package(string path, IReadOnlyDictionary<string, string> xmlParts, IReadOnlyDictionary<string, byte[]>? binaryParts = null)
    {
        using ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach ((string name, string text) in xmlParts)
        {
            using Stream stream = zip.CreateEntry(name).Open();
            stream.Write(Encoding.UTF8.GetBytes(text));
        }
        foreach ((string name, byte[] data) in binaryParts ?? new Dictionary<string, byte[]>())
        {
            using Stream stream = zip.CreateEntry(name).Open();
            stream.Write(data);
        }
    }

    public static byte[] Entry(string package, string name)
    {
        using ZipArchive zip = ZipFile.OpenRead(package);
        using Stream stream = zip.GetEntry(name)!.Open();
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        return buffer.ToArray();
    }

    private const string Rels = "http://schemas.openxmlformats.org/package/2006/relationships";
    private const string R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

    /// <summary>
    /// A presentation of the given slides; each slide shows an equation object whose preview is
    /// the media part named, or no equation when the name is null.
    /// </summary>
    public static void Presentation(string path, string?[] slidePreviews, IReadOnlyDictionary<string, byte[]> media)
    {
        // The root relationship points at presentation.xml, which lists one slide per preview with
        // ids from 256 and relationship ids from rId2; three previews give ids 256 to 258 pointing
        // through rId2 to rId4 at slide1 to slide3.
        var parts = new Dictionary<string, string>
        {
            ["[Content_Types].xml"] = """<?xml version="1.0"?><Types xmlns="http://schemas.openxmlformats.org/package/2006/content-types"><Default Extension="rels" ContentType="application/vnd.openxmlformats-package.relationships+xml"/><Default Extension="xml" ContentType="application/xml"/><Default Extension="wmf" ContentType="image/x-wmf"/></Types>""",
            ["_rels/.rels"] = $"""<?xml version="1.0"?><Relationships xmlns="{Rels}"><Relationship Id="rId1" Type="{R}/officeDocument" Target="ppt/presentation.xml"/></Relationships>""",
            ["ppt/presentation.xml"] = $"""<?xml version="1.0"?><p:presentation xmlns:p="http://schemas.openxmlformats.org/presentationml/2006/main" xmlns:r="{R}"><p:sldIdLst>{string.Concat(slidePreviews.Select((_, index) => $"""<p:sldId id="{256 + index}" r:id="rId{index + 2}"/>"""))}</p:sldIdLst></p:presentation>""",
            ["ppt/_rels/presentation.xml.rels"] = $"""<?xml version="1.0"?><Relationships xmlns="{Rels}">{string.Concat(slidePreviews.Select((_, index) => $"""<Relationship Id="rId{index + 2}" Type="{R}/slide" Target="slides/slide{index + 1}.xml"/>"""))}</Relationships>""",
        };
        for (int index = 0; index < slidePreviews.Length; index++)
        {
            // A null preview leaves the shape tree empty; otherwise the equation's picture embeds
            // rId2, which the slide's own relationship file points at the named media part.
            string equation = slidePreviews[index] is null ? "" :
                """<p:graphicFrame><a:graphic><a:graphicData><p:oleObj progId="Equation.3" r:id="rId9"><p:embed/><p:pic><p:blipFill><a:blip r:embed="rId2"/></p:blipFill></p:pic></p:oleObj></a:graphicData></a:graphic></p:graphicFrame>""";
            parts[$"ppt/slides/slide{index + 1}.xml"] = $"""<?xml version="1.0"?><p:sld xmlns:p="http://schemas.openxmlformats.org/presentationml/2006/main" xmlns:a="http://schemas.openxmlformats.org/drawingml/2006/main" xmlns:r="{R}"><p:cSld><p:spTree>{equation}</p:spTree></p:cSld></p:sld>""";
            parts[$"ppt/slides/_rels/slide{index + 1}.xml.rels"] = $"""<?xml version="1.0"?><Relationships xmlns="{Rels}">{(slidePreviews[index] is { } preview ? $"""<Relationship Id="rId2" Type="{R}/image" Target="../media/{preview}"/>""" : "")}</Relationships>""";
        }
        // Media keys are bare file names and gain the ppt/media/ prefix that the slides' ../media/
        // targets resolve to.
        Package(path, parts, media.ToDictionary(pair => "ppt/media/" + pair.Key, pair => pair.Value));
    }

    /// <summary>An EMF that draws each text with a logical font of the given face, weight and italic flag.</summary>
    public static byte[] Emf(params (string Face, int Weight, bool Italic, string Text)[] runs)
    {
        var records = new List<byte[]>();
        // Every record starts with its type and total byte size as 32-bit little-endian values;
        // fill then writes the rest into the zeroed buffer.
        byte[] Record(int type, int size, Action<byte[]> fill)
        {
            byte[] record = new byte[size];
            BinaryPrimitives.WriteInt32LittleEndian(record, type);
            BinaryPrimitives.WriteInt32LittleEndian(record.AsSpan(4), size);
            fill(record);
            return record;
        }
        // An 88-byte header record opens the file; beyond type and size only offset 40 is filled.
        records.Add(Record(1, 88, record => BinaryPrimitives.WriteUInt32LittleEndian(record.AsSpan(40), 0x464D4520)));
        for (int index = 0; index < runs.Length; index++)
        {
            (string face, int weight, bool italic, string text) = runs[index];
            // Handles start at 1 and differ per run, so each text record follows the selection of
            // its own font.
            int handle = index + 1;
            // Font record: handle at 8, weight at 28, italic as one byte at 32 and the face in
            // UTF-16 from 40; the 104-byte record leaves 64 bytes, so a face longer than 32
            // characters does not fit and the copy throws.
            records.Add(Record(82, 104, record =>
            {
                BinaryPrimitives.WriteInt32LittleEndian(record.AsSpan(8), handle);
                BinaryPrimitives.WriteInt32LittleEndian(record.AsSpan(28), weight);
                record[32] = (byte)(italic ? 1 : 0);
                Encoding.Unicode.GetBytes(face).CopyTo(record, 40);
            }));
            records.Add(Record(37, 12, record => BinaryPrimitives.WriteInt32LittleEndian(record.AsSpan(8), handle)));
            // Text record: 76 fixed bytes plus the UTF-16 text rounded up to four bytes, with the
            // character count at 44 and the text offset, 76, at 48; "abc" takes 6 bytes, rounded
            // to 8, for an 84-byte record.
            records.Add(Record(84, 76 + (2 * text.Length + 3) / 4 * 4, record =>
            {
                BinaryPrimitives.WriteInt32LittleEndian(record.AsSpan(44), text.Length);
                BinaryPrimitives.WriteInt32LittleEndian(record.AsSpan(48), 76);
                Encoding.Unicode.GetBytes(text).CopyTo(record, 76);
            }));
        }
        // A 20-byte closing record ends the list, and the records are joined with no padding
        // between them.
        records.Add(Record(14, 20, record => BinaryPrimitives.WriteInt32LittleEndian(record.AsSpan(16), 20)));
        return records.SelectMany(record => record).ToArray();
    }

    /// <summary>A WMF that carries the EMF in comment escapes of at most the given chunk size.</summary>
    public static byte[] WmfWithEmf(byte[] emf, int chunk = 64)
    {
        // Checksum of the whole EMF read as 16-bit little-endian words, stored complemented in the
        // first chunk only; reading words this way needs an even length, which Emf gives since all
        // its record sizes are multiples of four.
        ushort xor = 0;
        for (int index = 0; index < emf.Length; index += 2) xor ^= BinaryPrimitives.ReadUInt16LittleEndian(emf.AsSpan(index));
        var records = new List<byte[]>();
        // Ceiling division: a 200-byte EMF with chunks of 64 gives 4 records holding 64, 64, 64
        // and 8 bytes.
        int chunks = (emf.Length + chunk - 1) / chunk;
        for (int index = 0; index < chunks; index++)
        {
            byte[] data = emf.Skip(index * chunk).Take(chunk).ToArray();
            // 44 header bytes come before the chunk; the size at offset 0 counts 16-bit words, so
            // it is half the byte length.
            byte[] record = new byte[44 + data.Length];
            BinaryPrimitives.WriteUInt32LittleEndian(record, (uint)record.Length / 2);
            BinaryPrimitives.WriteUInt16LittleEndian(record.AsSpan(4), 0x0626);
            BinaryPrimitives.WriteUInt16LittleEndian(record.AsSpan(6), 0x000F);
            // Byte count of the escape data, that is the record without its first ten bytes.
            BinaryPrimitives.WriteUInt16LittleEndian(record.AsSpan(8), (ushort)(record.Length - 10));
            BinaryPrimitives.WriteUInt32LittleEndian(record.AsSpan(10), 0x43464D57);
            BinaryPrimitives.WriteUInt32LittleEndian(record.AsSpan(14), 1);
            BinaryPrimitives.WriteUInt32LittleEndian(record.AsSpan(18), 0x00010000);
            BinaryPrimitives.WriteUInt16LittleEndian(record.AsSpan(22), index == 0 ? (ushort)~xor : (ushort)0);
            BinaryPrimitives.WriteUInt32LittleEndian(record.AsSpan(28), (uint)chunks);
            BinaryPrimitives.WriteUInt32LittleEndian(record.AsSpan(32), (uint)data.Length);
            // Bytes still to come after this chunk: in the 200-byte example, 136 after the first
            // chunk and 0 after the last.
            BinaryPrimitives.WriteUInt32LittleEndian(record.AsSpan(36), (uint)(emf.Length - index * chunk - data.Length));
            BinaryPrimitives.WriteUInt32LittleEndian(record.AsSpan(40), (uint)emf.Length);
            data.CopyTo(record, 44);
            records.Add(record);
        }
        // A closing six-byte record with size 3 words and function 0.
        records.Add([3, 0, 0, 0, 0, 0]);
        byte[] body = records.SelectMany(record => record).ToArray();
        // 18-byte header whose total size, at offset 6, is again counted in 16-bit words and
        // covers header and body together.
        byte[] header = new byte[18];
        BinaryPrimitives.WriteUInt16LittleEndian(header, 1);
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(2), 9);
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(4), 0x300);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(6), (uint)(18 + body.Length) / 2);
        return [.. header, .. body];
    }
}
