/*
 * Turns one page of a source PDF into a Form XObject dictionary owned by the target document and
 * clipped to the page's visible box. Import temporarily swaps the source page's /Resources for a
 * merged copy that also carries the page's transparency group under a unique key. It then lets
 * PDFsharp draw the page onto a scratch target page, picks the resulting form out of that page's
 * resources and moves the group onto it. The source page's resources are put back even when a step
 * throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using OfficePdfTool.Core;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;

namespace OfficePdfTool.Pdf;

internal static class PdfPageFormImporter
{
    /// <summary>
    /// The source stays positioned at index after return. At most one warning is added per page.
    /// </summary>
    public static PdfDictionary Import(PdfDocument target, XPdfForm source, int index, PdfPageGeometry geometry, ICollection<string> warnings)
    {
        source.PageIndex = index;
        var page = source.Page;
        // Only a positive count of omitted link annotations produces a warning, with the page
        // number made one-based.
        var omitted = PdfImpositionAnnotations.Validate(page);
        if (omitted > 0)
            warnings.Add(FormattableString.Invariant($"Source PDF page {index + 1}: {omitted} borderless link annotation(s) omitted for print imposition. Printed text and graphics are preserved; these links are not clickable in the imposed PDF."));
        var originalResources = page.Elements["/Resources"];
        var resources = new PdfDictionary(page.Owner);
        // Resources may sit on an ancestor Pages node. Copying the nearest entries into a fresh
        // dictionary makes them direct on the page that gets drawn.
        if (Inherited(page, "/Resources") is PdfDictionary inherited)
            foreach (var key in inherited.Elements.Keys) resources.Elements[key] = inherited.Elements[key];
        // The GUID in the name keeps this entry from colliding with any resource name the page
        // already uses.
        var groupKey = $"/OfficePdfToolGroup{Guid.NewGuid():N}";
        var originalGroup = page.Elements["/Group"];
        // The group rides inside the resources so it reaches the target along with the form. A
        // null or PdfNull group is skipped.
        if (Resolve(originalGroup) != null) resources.Elements[groupKey] = originalGroup;
        try
        {
            // This must happen before drawing, since the draw imports the page with whatever
            // /Resources it holds at that moment.
            page.Elements["/Resources"] = resources;
            var copy = new PdfPage(target);
            using (var graphics = XGraphics.FromPdfPage(copy)) graphics.DrawImage(source, 0, 0, source.PointWidth, source.PointHeight);
            // Single throws unless exactly one Form XObject sits in the scratch page's resources.
            var result = ((PdfDictionary)Resolve(((PdfDictionary)copy.Resources).Elements["/XObject"])!).Elements.Values
                .Select(Resolve).OfType<PdfDictionary>()
                .Single(value => value.Elements.GetName("/Subtype") == "/Form");
            var box = geometry.VisibleBox;
            // For a visible box from (36, 36) to (576, 756), XRect gets width 540 and height 720,
            // giving BBox [36 36 576 756] in the page's own coordinates.
            result.Elements.SetRectangle("/BBox", new PdfRectangle(new XRect(box.Left, box.Bottom, box.Width, box.Height)));
            result.Elements.SetMatrix("/Matrix", XMatrix.Identity);
            var formResources = (PdfDictionary)Resolve(result.Elements["/Resources"])!;
            if (Resolve(originalGroup) != null)
            {
                // The group is looked up under the same unique key in the copied resources, then
                // attached as the form's /Group and removed from the resources.
                var copiedGroup = formResources.Elements[groupKey] ?? throw new InvalidDataException("PDFsharp did not copy the page transparency group.");
                result.Elements["/Group"] = copiedGroup;
                formResources.Elements.Remove(groupKey);
            }
            return result;
        }
        finally
        {
            // Restores the page exactly, including removing /Resources when the page had none of
            // its own.
            if (originalResources == null) page.Elements.Remove("/Resources");
            else page.Elements["/Resources"] = originalResources;
        }
    }
    /// <summary>
    /// Returns the first resolved non-null value up the /Parent chain. Meeting a dictionary twice
    /// means a loop, so it throws.
    /// </summary>
    private static PdfItem? Inherited(PdfDictionary page, string key)
    {
        var seen = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
        for (PdfDictionary? current = page; current != null; current = Resolve(current.Elements["/Parent"]) as PdfDictionary)
        {
            if (!seen.Add(current)) throw new InvalidDataException("Cycle in source page parents.");
            var value = Resolve(current.Elements[key]); if (value != null) return value;
        }
        return null;
    }
    /// <summary>
    /// Follows one indirect reference and maps PdfNull to null.
    /// </summary>
    private static PdfItem? Resolve(PdfItem? item) => item is PdfReference reference ? reference.Value : item is PdfNull ? null : item;
}
