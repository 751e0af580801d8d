/*
 * Compares a presentation's slide count and slide size with the pages of an exported PDF. It
 * collects every mismatch as a message instead of stopping at the first one. Validate is pure: it
 * reads the given source info and page list and returns a report that carries both inputs back
 * alongside the errors.
 */
namespace OfficePdfTool.Core;

/// <summary>Result of comparing source slide geometry with delegated PDF geometry.</summary>
public sealed record SlideGeometryReport(PresentationInfo Source, IReadOnlyList<PdfPageGeometry> Pages, IReadOnlyList<string> Errors)
{
    public bool Passed => Errors.Count == 0;
}

/// <summary>
/// Purely validates already-enumerated geometry. It contains no file, PowerPoint, or PDF rendering I/O.
/// </summary>
public static class SlideGeometryValidator
{
    /// <summary>
    /// Allowed absolute difference per dimension, in points. For example, a source width of 960
    /// against a page width of 960.08 differs by 0.08 and passes, while 960.2 fails.
    /// </summary>
    public const double PointTolerance = 0.1;

    public static SlideGeometryReport Validate(PresentationInfo source, IReadOnlyList<PdfPageGeometry> pages)
    {
        var errors = new List<string>();
        if (source.SlideCount < 1 || !double.IsFinite(source.WidthPoints) || !double.IsFinite(source.HeightPoints)
            || source.WidthPoints <= 0 || source.HeightPoints <= 0)
            errors.Add("PowerPoint returned invalid source slide count or dimensions.");
        // A count mismatch does not stop the per-page loop, so a missing or extra page can produce
        // this message alongside size messages for the pages that do exist.
        if (source.SlideCount != pages.Count)
            errors.Add($"Source has {source.SlideCount} slides, but the PDF has {pages.Count} pages; one slide per page is required.");

        for (var i = 0; i < pages.Count; i++)
        {
            var page = pages[i];
            // Width and height are checked separately, and messages use 1-based page numbers. The
            // invariant format keeps the decimal point culture-independent, and 0.###### drops
            // trailing zeros, so 720 prints as 720.
            if (Math.Abs(page.WidthPoints - source.WidthPoints) > PointTolerance
                || Math.Abs(page.HeightPoints - source.HeightPoints) > PointTolerance)
                errors.Add(FormattableString.Invariant($"PDF page {i + 1} is {page.WidthPoints:0.######} x {page.HeightPoints:0.######} pt; expected {source.WidthPoints:0.######} x {source.HeightPoints:0.######} pt. Slide size/aspect ratio was not preserved."));
        }
        // ToArray snapshots the collected messages, so Passed reflects exactly the errors found
        // here.
        return new SlideGeometryReport(source, pages, errors.ToArray());
    }
}
