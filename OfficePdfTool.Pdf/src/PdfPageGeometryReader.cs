/*
 * Reads each page's geometry from a PDF file: media box, crop box, rotation and user unit. It
 * honours values a page inherits from ancestor Pages nodes. Read opens the file read-only in
 * import mode and hands each page, with its one-based number, to ReadPage, which checks the raw
 * values and builds a PdfPageGeometry. Reader failures and invalid values surface as
 * InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using OfficePdfTool.Core;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;

namespace OfficePdfTool.Pdf;

public sealed class PdfPageGeometryReader : IPdfPageGeometryReader
{
    public IReadOnlyList<PdfPageGeometry> Read(string path)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var document = PdfReader.Open(stream, PdfDocumentOpenMode.Import);
            // Page numbers passed on are one-based, for error messages.
            return [.. Enumerable.Range(0, document.PageCount).Select(index => ReadPage(document.Pages[index], index + 1))];
        }
        catch (Exception exception) when (exception is PdfReaderException or InvalidOperationException)
        {
            throw new InvalidDataException("Unable to read PDF page geometry: " + exception.Message, exception);
        }
    }

    internal static PdfPageGeometry ReadPage(PdfPage page, int pageNumber)
    {
        var media = ReadBox(Inherited(page, "/MediaBox"), nameof(PdfPage.MediaBox));
        // A missing CropBox falls back to the media box. A missing MediaBox reaches ReadBox as
        // null and throws.
        var crop = Inherited(page, "/CropBox") is { } cropItem ? ReadBox(cropItem, nameof(PdfPage.CropBox)) : media;
        var rotateItem = Inherited(page, "/Rotate"); var rotate = rotateItem is null ? 0d : Number(rotateItem);
        // Rotate must be a whole number in int range: 90 passes, while 90.5 or 1e10 is rejected. A
        // missing entry means 0.
        if (rotate != Math.Truncate(rotate) || rotate is < int.MinValue or > int.MaxValue) throw new InvalidDataException($"Page {pageNumber}: invalid Rotate value.");
        // UserUnit is read from the page itself only, not inherited, and defaults to 1.
        var userItem = Resolve(page.Elements["/UserUnit"]); var userUnit = userItem is null ? 1d : Number(userItem);
        // Argument errors from the PdfPageGeometry constructor are rewrapped with the page number.
        try { return new(media, crop, (int)rotate, userUnit); }
        catch (ArgumentException exception) { throw new InvalidDataException($"Page {pageNumber}: invalid page geometry. {exception.Message}", exception); }
    }

    private static PdfItem? Inherited(PdfPage page, string key)
    {
        var seen = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
        for (PdfDictionary? current = page; current != null; current = Resolve(current.Elements["/Parent"]) as PdfDictionary)
        {
            if (!seen.Add(current)) throw new InvalidDataException("Cycle in page parents while reading " + key + ".");
            if (Resolve(current.Elements[key]) is { } value) return value;
        }
        return null;
    }
    private static PdfItem? Resolve(PdfItem? item) => item is PdfReference reference ? reference.Value : item is PdfNull ? null : item;
    /// <summary>
    /// Accepts integers and reals, direct or as indirect objects. Anything else throws.
    /// </summary>
    private static double Number(PdfItem item) => Resolve(item) switch { PdfInteger integer => integer.Value, PdfReal real => real.Value, PdfIntegerObject integer => integer.Value, PdfRealObject real => real.Value, _ => throw new InvalidDataException("Expected a PDF number.") };
    /// <summary>
    /// Expects an item already resolved by Inherited. A box must be a rectangle or an array of
    /// exactly four numbers.
    /// </summary>
    private static PdfBox ReadBox(PdfItem? item, string name) => item switch
    {
        PdfRectangle box => new PdfBox(box.X1, box.Y1, box.X2, box.Y2),
        PdfArray { Elements.Count: 4 } array => new PdfBox(Number(array.Elements[0]), Number(array.Elements[1]), Number(array.Elements[2]), Number(array.Elements[3])),
        _ => throw new InvalidDataException("Missing or malformed " + name + ".")
    };
}
