/*
 * Opens a PDF read-only and, for each page in order, combines page geometry, a content-stream
 * probe of which font resources text actually shows, and an inventory of the page's font resources
 * into one page record with its own warning list. Font resources are looked up through the page
 * tree, so a page without its own /Resources uses its nearest ancestor's. Probe failures of the
 * listed kinds become page warnings instead of aborting the whole inspection.
 */
using System.Text.RegularExpressions;
using OfficePdfTool.Core;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.IO;

namespace OfficePdfTool.Pdf;

/// <summary>
/// Read-only inventory and structural inspection for a Microsoft Reference PDF.
/// This is deliberately not a rasteriser.
/// </summary>
public sealed class ReferencePdfInspector
{
    public ReferenceInspection Inspect(string path)
    {
        // The normalised full path is used both to open the file and as the reported source name.
        var fullPath = Path.GetFullPath(path);
        using var stream = File.OpenRead(fullPath);
        return Inspect(stream, fullPath);
    }

    public ReferenceInspection Inspect(Stream input, string source = "stream")
    {
        using var document = OpenDocument(input);
        var pages = new List<ReferencePageInspection>();
        for (int index = 0; index < document.PageCount; index++)
        {
            var page = document.Pages[index];
            var warnings = new List<string>();
            var geometry = PdfPageGeometryReader.ReadPage(page, index + 1);
            ReferenceContentObservations content;
            // If the probe throws one of the four listed types, the page still gets a record, but
            // with empty observations, so every font on it is then reported as not shown.
            try { content = ReferenceContentProbe.Read(page); }
            catch (Exception exception) when (exception is ContentReaderException or InvalidDataException or NotImplementedException or ArgumentOutOfRangeException)
            {
                warnings.Add("Content geometry/font-use probe unavailable: " + exception.Message);
                content = new([], [], []);
            }
            var fonts = ReadFonts(Inherited(page, "/Resources") as PdfDictionary, content, warnings);
            pages.Add(new ReferencePageInspection(index + 1, geometry, fonts, content, warnings));
        }
        return new ReferenceInspection(source, pages);
    }

    private static PdfDocument OpenDocument(Stream input)
    {
        // Reader and invalid-operation failures are rewrapped so callers see a single
        // InvalidDataException, with the original kept as the inner exception.
        try { return PdfReader.Open(input, PdfDocumentOpenMode.Import); }
        catch (Exception exception) when (exception is PdfReaderException or InvalidOperationException)
        { throw new InvalidDataException("Unable to read the PDF. " + exception.Message, exception); }
    }

    private static List<ReferenceFontObservation> ReadFonts(PdfDictionary? resources, ReferenceContentObservations content, List<string> warnings)
    {
        var result = new List<ReferenceFontObservation>();
        // Only the presence of a Form XObject is detected; its own resources and fonts are not
        // followed.
        if (Resolve(resources?.Elements["/XObject"]) is PdfDictionary xObjects && xObjects.Elements.Values.Any(item => Resolve(item) is PdfDictionary d && Name(d, "/Subtype") == "Form"))
            warnings.Add("Form XObjects are present. Phase 1 inventories page fonts only; nested Form fonts and geometry are not inspected.");
        if (Resolve(resources?.Elements["/Font"]) is not PdfDictionary fonts)
        {
            if (content.ShownFontResources.Count > 0) warnings.Add("Text-show operators were found without a page Font resource dictionary.");
            return result;
        }
        // Ordinal ordering keeps output stable, for example /F10 sorts before /F2.
        foreach (var fontKey in fonts.Elements.Keys.Order(StringComparer.Ordinal))
        {
            // A non-dictionary entry still yields a row with unknown names and a null embedded
            // flag, so it stays visible in the output.
            if (Resolve(fonts.Elements[fontKey]) is not PdfDictionary font) { warnings.Add($"Font resource {fontKey} is not a dictionary."); result.Add(new(fontKey, "(unknown)", "(unknown)", "", null, false, "", content.ShownFontResources.Contains(fontKey))); continue; }
            var baseFont = Name(font, "/BaseFont");
            var subtype = Name(font, "/Subtype");
            var leaf = new List<PdfDictionary>();
            if (subtype == "Type0")
            {
                if (Resolve(font.Elements["/DescendantFonts"]) is PdfArray descendants) foreach (var item in descendants.Elements) { if (Resolve(item) is PdfDictionary d) leaf.Add(d); else warnings.Add($"Font {fontKey} has an unreadable descendant."); }
                if (leaf.Count != 1) warnings.Add($"Font {fontKey}: expected one Type0 descendant; found {leaf.Count}.");
            }
            else leaf.Add(font);
            var files = new SortedSet<string>(StringComparer.Ordinal);
            // Type3 gets null; otherwise the flag starts true only with exactly one leaf font, so
            // a Type0 font with zero or several descendants gets null.
            bool? embedded = subtype == "Type3" ? null : leaf.Count == 1 ? true : null;
            foreach (var d in leaf)
            {
                var descriptor = Resolve(d.Elements["/FontDescriptor"]) as PdfDictionary;
                var anyFile = false;
                foreach (var key in new[] { "/FontFile", "/FontFile2", "/FontFile3" })
                {
                    // Only a resolved dictionary that carries a stream counts as an embedded font
                    // file.
                    if (Resolve(descriptor?.Elements[key]) is PdfDictionary data && data.Stream is not null) { files.Add(key.TrimStart('/')); anyFile = true; }
                }
                // A leaf without any font file turns a true flag false; null stays null.
                if (embedded is { })
                    embedded = anyFile ? embedded : false;
            }
            result.Add(new(fontKey, baseFont, subtype, subtype == "Type0" ? string.Join(',', leaf.Select(d => Name(d, "/Subtype"))) : "",
                embedded, Regex.IsMatch(baseFont, "^[A-Z]{6}\\+", RegexOptions.CultureInvariant), string.Join(',', files), content.ShownFontResources.Contains(fontKey)));
        }
        // Names shown by text but absent from the page's Font dictionary are warned once each,
        // since Except yields distinct values.
        foreach (var name in content.ShownFontResources.Except(fonts.Elements.Keys)) warnings.Add("Text uses undefined page font resource " + name + ".");
        return result;
    }

    /// <summary>
    /// Missing or non-name values become "(unknown)", and the leading slash is stripped from names.
    /// </summary>
    private static string Name(PdfDictionary dictionary, string key) => Resolve(dictionary.Elements[key]) is PdfName n ? n.Value.TrimStart('/') : "(unknown)";

    private static PdfItem? Inherited(PdfDictionary page, string key)
    {
        // Reference equality makes the cycle check compare objects, so a looping /Parent chain
        // throws instead of running forever.
        var seen = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
        for (PdfDictionary? current = page; current is not null; current = Resolve(current.Elements["/Parent"]) as PdfDictionary)
        {
            if (!seen.Add(current)) throw new InvalidDataException("Cycle in page parents while reading " + key + ".");
            // The first match wins, so the value nearest the page overrides ancestors.
            if (Resolve(current.Elements[key]) is { } value) return value;
        }
        return null;
    }

    /// <summary>
    /// Follows an indirect reference to its target and maps PdfNull to null, so an explicit null is
    /// treated like a missing entry.
    /// </summary>
    private static PdfItem? Resolve(PdfItem? item) => item is PdfReference reference ? reference.Value : item is PdfNull ? null : item;
}
