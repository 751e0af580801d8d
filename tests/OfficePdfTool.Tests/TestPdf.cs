/*
 * Writes small PDF files object by object for the tests: objects are numbered from 1 in the order
 * they are added, a number can be reserved and filled later, and Save lays them out with an offset
 * table and a trailer naming the catalog. The font helpers build TrueType, Type 0 and Type 3
 * dictionaries from DejaVu files at a fixed system path, so the tests need those fonts installed
 * there. Write assembles whole documents from page texts and a font callback.
 */
using System.Globalization;
using System.Text;
using OfficePdfTool.Core;
using OfficePdfTool.Pdf;

namespace OfficePdfTool.Tests;

/// <summary>Writes small PDFs object by object, and the fonts and folders the tests use.</summary>
internal sealed class TestPdf
{
    public const string FontDirectory = "/usr/share/fonts/truetype/dejavu";
    public const string DejaVuSans = FontDirectory + "/DejaVuSans.ttf";

    private readonly List<byte[]> objects = [];

    /// <summary>
    /// The resolver is offered only DejaVuSans and DejaVuSerif, so any other face, such as
    /// Garamond, stays unresolved.
    /// </summary>
    public static IInstalledFontResolver Resolver() =>
        new WindowsInstalledFontResolver(() => [DejaVuSans, Path.Combine(FontDirectory, "DejaVuSerif.ttf")]);

    public static string NewDirectory()
    {
        string path = Path.Combine(Path.GetTempPath(), "officepdf-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>
    /// The returned number is the new count, the same 1-based number Save writes before obj and
    /// that "n 0 R" references use.
    /// </summary>
    public int Add(string body)
    {
        objects.Add(Encoding.Latin1.GetBytes(body));
        return objects.Count;
    }

    /// <summary>
    /// Length is the byte count of data; the dictionary text is encoded as Latin-1, one byte per
    /// character, like every other body.
    /// </summary>
    public int AddStream(string dictionary, byte[] data)
    {
        byte[] head = Encoding.Latin1.GetBytes($"<< {dictionary} /Length {data.Length} >>\nstream\n");
        objects.Add([.. head, .. data, .. "\nendstream"u8.ToArray()]);
        return objects.Count;
    }

    public int AddStream(string dictionary, string data) => AddStream(dictionary, Encoding.Latin1.GetBytes(data));

    /// <summary>Reserves an object number whose body is set later, for pages that name their parent.</summary>
    public int Reserve() => Add("null");

    /// <summary>
    /// Replaces the body at the 1-based number, as Write does for the null body written by Reserve
    /// once the Pages dictionary is known.
    /// </summary>
    public void Set(int number, string body) => objects[number - 1] = Encoding.Latin1.GetBytes(body);

    public void Save(string path, int catalog)
    {
        using var output = new MemoryStream();
        void Write(string text) => output.Write(Encoding.Latin1.GetBytes(text));
        Write("%PDF-1.7\n");
        var offsets = new List<long>();
        for (int index = 0; index < objects.Count; index++)
        {
            // Each offset is taken before the obj line, which is the position the cross-reference
            // entry must point at.
            offsets.Add(output.Position);
            Write($"{index + 1} 0 obj\n");
            output.Write(objects[index]);
            Write("\nendobj\n");
        }
        long xref = output.Position;
        Write($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
        // Every entry is exactly 20 bytes: a 10-digit offset, a 5-digit generation, n, then a
        // space and a newline; the free entry for object 0 comes first, so Size is the object
        // count plus one.
        foreach (long offset in offsets) Write($"{offset:D10} 00000 n \n");
        Write($"trailer\n<< /Size {objects.Count + 1} /Root {catalog} 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        File.WriteAllBytes(path, output.ToArray());
    }

    /// <summary>
    /// A simple TrueType font dictionary for DejaVuSans in WinAnsiEncoding, codes 32 to 126, with
    /// the installed widths unless a width is overridden; embedded when asked.
    /// </summary>
    public int TrueTypeFont(string baseFont = "DejaVuSans", bool embed = false, IReadOnlyDictionary<int, double>? widthOverrides = null, int? sharedDescriptor = null)
    {
        // Widths always come from the installed DejaVuSans program whatever baseFont is, so a font
        // named Garamond,Bold still has DejaVuSans metrics.
        SfntFontFile program = SfntFontFile.Load(SfntFontFile.ReadIdentities(DejaVuSans)[0]);
        // 95 codes, 32 to 126; an override replaces the installed advance for its code, and
        // invariant formatting keeps a dot as the decimal separator.
        string widths = string.Join(" ", Enumerable.Range(32, 95).Select(code =>
            (widthOverrides is not null && widthOverrides.TryGetValue(code, out double width) ? width : program.AdvanceWidth(code))
                .ToString("0.###", CultureInfo.InvariantCulture)));
        // A shared descriptor lets several font dictionaries point at one descriptor; otherwise
        // each font gets its own.
        int descriptor = sharedDescriptor ?? Descriptor(baseFont, embed);
        return Add($"<< /Type /Font /Subtype /TrueType /BaseFont /{baseFont} /FirstChar 32 /LastChar 126 /Widths [{widths}] /Encoding /WinAnsiEncoding /FontDescriptor {descriptor} 0 R >>");
    }

    public int Descriptor(string baseFont, bool embed, string program = DejaVuSans)
    {
        // Embedding copies the whole font file into a FontFile2 stream with Length1 set to the
        // file's size; without it the descriptor names no program.
        string file = embed ? $" /FontFile2 {AddStream($"/Length1 {new FileInfo(program).Length}", File.ReadAllBytes(program))} 0 R" : "";
        return Add($"<< /Type /FontDescriptor /FontName /{baseFont} /Flags 32 /FontBBox [-1021 -463 1793 1232] /ItalicAngle 0 /Ascent 928 /Descent -236 /CapHeight 729 /StemV 80{file} >>");
    }

    /// <summary>An embedded Type 0 font in Identity-H whose CIDFontType2 descendant holds the whole installed program.</summary>
    public int Type0Font(string baseFont = "DejaVuSans-Bold")
    {
        // The program path is built from baseFont, so baseFont must name a .ttf in the DejaVu
        // folder.
        int descriptor = Descriptor(baseFont, embed: true, Path.Combine(FontDirectory, baseFont + ".ttf"));
        int descendant = Add($"<< /Type /Font /Subtype /CIDFontType2 /BaseFont /{baseFont} /CIDSystemInfo << /Registry (Adobe) /Ordering (Identity) /Supplement 0 >> /FontDescriptor {descriptor} 0 R /DW 1000 /CIDToGIDMap /Identity >>");
        return Add($"<< /Type /Font /Subtype /Type0 /BaseFont /{baseFont} /Encoding /Identity-H /DescendantFonts [{descendant} 0 R] >>");
    }

    public int Type3Font()
    {
        // The one glyph sets its width and box, then fills a 500-unit square; code 97 maps to it
        // under the name a.
        int glyph = AddStream("", "500 0 0 0 500 500 d1 0 0 500 500 re f");
        return Add($"<< /Type /Font /Subtype /Type3 /FontBBox [0 0 500 500] /FontMatrix [0.001 0 0 0.001 0 0] /CharProcs << /a {glyph} 0 R >> /Encoding << /Type /Encoding /Differences [97 /a] >> /FirstChar 97 /LastChar 97 /Widths [500] /Resources << >> >>");
    }

    /// <summary>
    /// A document of pages that each show the text with the fonts given (resource names F1, F2,
    /// …), on a media box of the size given.
    /// </summary>
    public static void Write(string path, IReadOnlyList<string> pageTexts, Func<TestPdf, int[]> fonts, double width = 595, double height = 842, string pageExtras = "")
    {
        var pdf = new TestPdf();
        // Fonts are created first, so they get the lowest object numbers, ahead of the Pages
        // object.
        int[] fontObjects = fonts(pdf);
        string resources = string.Join(" ", fontObjects.Select((font, index) => $"/F{index + 1} {font} 0 R"));
        // Reserved before the pages so each page can name its parent; it is filled once all kids
        // are known.
        int pages = pdf.Reserve();
        var kids = new List<int>();
        foreach (string text in pageTexts)
        {
            // Each font shows the text on its own line, F1 at y 700 and F2 at 680, followed by a
            // blue filled square; the text goes inside parentheses unescaped, so it should contain
            // no parentheses or backslashes.
            string content = string.Concat(fontObjects.Select((_, index) => $"BT /F{index + 1} 12 Tf 72 {700 - 20 * index} Td ({text}) Tj ET\n")) + "0 0 1 rg 50 50 100 100 re f\n";
            int stream = pdf.AddStream("", content);
            // Invariant culture keeps sizes such as 595.276 written with a dot; pageExtras is
            // appended inside the page dictionary.
            kids.Add(pdf.Add(string.Create(CultureInfo.InvariantCulture,
                $"<< /Type /Page /Parent {pages} 0 R /MediaBox [0 0 {width} {height}] /Resources << /Font << {resources} >> >> /Contents {stream} 0 R{pageExtras} >>")));
        }
        pdf.Set(pages, $"<< /Type /Pages /Kids [{string.Join(" ", kids.Select(kid => $"{kid} 0 R"))}] /Count {kids.Count} >>");
        // The catalog is the last object added, and its number becomes the trailer's Root.
        pdf.Save(path, pdf.Add($"<< /Type /Catalog /Pages {pages} 0 R >>"));
    }
}
