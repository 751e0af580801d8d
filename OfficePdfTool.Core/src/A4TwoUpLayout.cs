/*
 * Describes a portrait sheet that holds two slides, one above the other, and checks a finished PDF
 * against it. As in the four-up layout, fixed coordinates from a 595.22 x 842 point reference
 * sheet are centred on PageSize by Shift. Create puts slide i on page i/2, with even indices in
 * the upper slot and odd ones in the lower slot, and draws five lines on each page. ValidateOutput
 * reports page-count, rotation and size problems as messages.
 */
namespace OfficePdfTool.Core;

/// <summary>
/// Calibrated A4 portrait sheet: two slides (upper, then lower), with a
/// single horizontal divider and an outer frame.
/// </summary>
public static class A4TwoUpLayout
{
    /// <summary>
    /// UpperSlot matches these constants: 545.895 - 49.168 = 496.727 wide, 817.522 - 444.976 =
    /// 372.546 high, and its bottom sits 444.976 - 397.032 = 47.944 above the top of LowerSlot.
    /// </summary>
    public const double SlotWidth = 496.727;
    public const double SlotHeight = 372.546;
    public const double VerticalGap = 47.944;
    public const double FrameLineWidth = 0.0280;

    public static PdfSize PageSize => PdfSize.A4Portrait;

    /// <summary>
    /// Centres the reference coordinates on the real sheet; the offset is zero when PageSize equals
    /// the reference size.
    /// </summary>
    public static double ReferenceOffsetX => (PageSize.Width - 595.22d) / 2d;

    public static double ReferenceOffsetY => (PageSize.Height - 842.00d) / 2d;

    public static PdfBox UpperSlot => Shift(new PdfBox(49.168, 444.976, 545.895, 817.522));

    public static PdfBox LowerSlot => Shift(new PdfBox(49.168, 24.486, 545.895, 397.032));

    public static PdfBox OuterFrame => Shift(new PdfBox(2.1525, 0.5000, 593.0475, 841.480));

    public static double DividerY => 420.99d + ReferenceOffsetY;

    public static int PageCount(int slideCount)
    {
        if (slideCount < 1)
            throw new ArgumentOutOfRangeException(nameof(slideCount), "At least one slide is required.");

        // Rounds up: 5 slides give 2 + 1 = 3 pages, and the last of them fills only its upper
        // slot.
        return slideCount / 2 + slideCount % 2;
    }

    /// <summary>Creates one A4 portrait sheet for every two slides.</summary>
    public static ImpositionLayout Create(int slideCount)
    {
        var pages = Enumerable.Repeat(PageSize, PageCount(slideCount)).ToArray();
        // Slide 3, for example, goes to page 3 / 2 = 1 and, being odd, into the lower slot.
        var cells = Enumerable.Range(0, slideCount)
            .Select(index => new ImpositionCell(
                index,
                index / 2,
                index % 2 == 0 ? UpperSlot : LowerSlot))
            .ToArray();
        var frame = OuterFrame;
        // Each page gets four frame edges plus one horizontal divider running the full frame
        // width.
        var lines = Enumerable.Range(0, pages.Length)
            .SelectMany(index => new[]
            {
                new ImpositionLine(index, new PdfPoint(frame.Left, frame.Bottom), new PdfPoint(frame.Right, frame.Bottom), FrameLineWidth),
                new ImpositionLine(index, new PdfPoint(frame.Right, frame.Bottom), new PdfPoint(frame.Right, frame.Top), FrameLineWidth),
                new ImpositionLine(index, new PdfPoint(frame.Right, frame.Top), new PdfPoint(frame.Left, frame.Top), FrameLineWidth),
                new ImpositionLine(index, new PdfPoint(frame.Left, frame.Top), new PdfPoint(frame.Left, frame.Bottom), FrameLineWidth),
                new ImpositionLine(index, new PdfPoint(frame.Left, DividerY), new PdfPoint(frame.Right, DividerY), FrameLineWidth),
            })
            .ToArray();
        return new ImpositionLayout(pages, cells) { Lines = lines };
    }

    /// <summary>Validates non-slide properties of a completed A4 2-up PDF.</summary>
    public static IReadOnlyList<string> ValidateOutput(
        int slideCount,
        IReadOnlyList<PdfPageGeometry> pages)
    {
        var issues = new List<string>();
        // Throws through PageCount when slideCount is below 1.
        if (pages.Count != PageCount(slideCount))
        {
            issues.Add(
                $"A4 2-up requires {PageCount(slideCount)} output pages for {slideCount} slides; found {pages.Count}.");
        }

        for (var index = 0; index < pages.Count; index++)
        {
            var page = pages[index];
            // Fails a page that is rotated or whose sides differ from PageSize by more than 0.001
            // points.
            if (page.NormalizedRotation != 0 ||
                Math.Abs(page.WidthPoints - PageSize.Width) > 0.001d ||
                Math.Abs(page.HeightPoints - PageSize.Height) > 0.001d)
            {
                issues.Add(
                    $"Output page {index + 1} is not an upright nominal A4 portrait sheet.");
            }
        }

        return issues.ToArray();
    }

    private static PdfBox Shift(PdfBox box) => new(
        box.Left + ReferenceOffsetX,
        box.Bottom + ReferenceOffsetY,
        box.Right + ReferenceOffsetX,
        box.Top + ReferenceOffsetY);
}
