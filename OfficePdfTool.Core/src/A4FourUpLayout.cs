/*
 * Describes where a 2x2 sheet puts four slides and its frame lines, and checks a finished PDF
 * against that sheet. The fixed coordinates were measured on an 842 x 595.22 point reference
 * sheet, and Shift moves them onto PageSize without changing any box's size. Create uses PageCount
 * to size the page list, sends slide i to page i/4 and slot i%4, and adds six lines to each page.
 * ValidateOutput applies the same page-count rule and returns problems as messages instead of
 * throwing.
 */
namespace OfficePdfTool.Core;

/// <summary>
/// Calibrated A4 landscape sheet that presents four slides in reading order
/// using a 2x2 grid with dividers and an outer frame.
/// </summary>
public static class A4FourUpLayout
{
    /// <summary>
    /// The slot boxes below agree with these constants: 386.509 - 39.094 = 347.415 wide, 576.460 -
    /// 315.899 = 260.561 high, 455.376 - 386.509 = 68.867 between columns, and 315.899 - 279.360 =
    /// 36.539 between rows.
    /// </summary>
    public const double SlotWidth = 347.415;
    public const double SlotHeight = 260.561;
    public const double HorizontalGap = 68.867;
    public const double VerticalGap = 36.539;
    public const double FrameLineWidth = 0.0280;

    public static PdfSize PageSize => PdfSize.A4Landscape;

    /// <summary>
    /// Half the size difference between the real sheet and the reference sheet, so reference
    /// coordinates end up centred; it is zero when the sizes match.
    /// </summary>
    public static double ReferenceOffsetX => (PageSize.Width - 842.00d) / 2d;

    public static double ReferenceOffsetY => (PageSize.Height - 595.22d) / 2d;

    /// <summary>
    /// PDF y grows upward, so A and B, with the larger y values, form the top row and C and D the
    /// bottom row.
    /// </summary>
    public static PdfBox SlotA => Shift(new PdfBox(39.094, 315.899, 386.509, 576.460));

    public static PdfBox SlotB => Shift(new PdfBox(455.376, 315.899, 802.791, 576.460));

    public static PdfBox SlotC => Shift(new PdfBox(39.094, 18.799, 386.509, 279.360));

    public static PdfBox SlotD => Shift(new PdfBox(455.376, 18.799, 802.791, 279.360));

    public static PdfBox OuterFrame => Shift(new PdfBox(4.7073, 0.5200, 837.273, 594.720));

    public static double DividerX => 420.99015d + ReferenceOffsetX;

    public static double DividerY => 297.62d + ReferenceOffsetY;

    /// <summary>Resolves a content slot by reading-order index: A=0, B=1, C=2, D=3.</summary>
    public static PdfBox Slot(int slotIndex) => slotIndex switch
    {
        0 => SlotA,
        1 => SlotB,
        2 => SlotC,
        3 => SlotD,
        _ => throw new ArgumentOutOfRangeException(nameof(slotIndex), "A 4-up slot index must be 0 through 3."),
    };

    public static int PageCount(int slideCount)
    {
        if (slideCount < 1)
            throw new ArgumentOutOfRangeException(nameof(slideCount), "At least one slide is required.");

        // Rounds up: 9 slides give 2 + 1 = 3 pages, and 8 give 2.
        return slideCount / 4 + (slideCount % 4 == 0 ? 0 : 1);
    }

    /// <summary>Creates one A4 landscape sheet for every four slides.</summary>
    public static ImpositionLayout Create(int slideCount)
    {
        var pages = Enumerable.Repeat(PageSize, PageCount(slideCount)).ToArray();
        // Slide 6, for example, lands on page 6 / 4 = 1 in slot 6 % 4 = 2, which is C.
        var cells = Enumerable.Range(0, slideCount)
            .Select(index => new ImpositionCell(index, index / 4, Slot(index % 4)))
            .ToArray();
        var frame = OuterFrame;
        // Each page gets the four frame edges in turn, then a vertical and a horizontal divider
        // that each span the whole frame and cross between the slots.
        var lines = Enumerable.Range(0, pages.Length)
            .SelectMany(index => new[]
            {
                new ImpositionLine(index, new PdfPoint(frame.Left, frame.Bottom), new PdfPoint(frame.Right, frame.Bottom), FrameLineWidth),
                new ImpositionLine(index, new PdfPoint(frame.Right, frame.Bottom), new PdfPoint(frame.Right, frame.Top), FrameLineWidth),
                new ImpositionLine(index, new PdfPoint(frame.Right, frame.Top), new PdfPoint(frame.Left, frame.Top), FrameLineWidth),
                new ImpositionLine(index, new PdfPoint(frame.Left, frame.Top), new PdfPoint(frame.Left, frame.Bottom), FrameLineWidth),
                new ImpositionLine(index, new PdfPoint(DividerX, frame.Bottom), new PdfPoint(DividerX, frame.Top), FrameLineWidth),
                new ImpositionLine(index, new PdfPoint(frame.Left, DividerY), new PdfPoint(frame.Right, DividerY), FrameLineWidth),
            })
            .ToArray();
        return new ImpositionLayout(pages, cells) { Lines = lines };
    }

    /// <summary>Validates non-slide properties of a completed A4 4-up PDF.</summary>
    public static IReadOnlyList<string> ValidateOutput(
        int slideCount,
        IReadOnlyList<PdfPageGeometry> pages)
    {
        var issues = new List<string>();
        // PageCount throws for a slideCount below 1, so this method does too.
        if (pages.Count != PageCount(slideCount))
        {
            issues.Add(
                $"A4 4-up requires {PageCount(slideCount)} output pages for {slideCount} slides; found {pages.Count}.");
        }

        for (var index = 0; index < pages.Count; index++)
        {
            var page = pages[index];
            // A page fails if it is rotated or if either side differs from PageSize by more than
            // 0.001 points.
            if (page.NormalizedRotation != 0 ||
                Math.Abs(page.WidthPoints - PageSize.Width) > 0.001d ||
                Math.Abs(page.HeightPoints - PageSize.Height) > 0.001d)
            {
                issues.Add(
                    $"Output page {index + 1} is not an upright nominal A4 landscape sheet.");
            }
        }

        return issues.ToArray();
    }

    /// <summary>
    /// Adds the same offsets to both edges on each axis, so width and height are unchanged.
    /// </summary>
    private static PdfBox Shift(PdfBox box) => new(
        box.Left + ReferenceOffsetX,
        box.Bottom + ReferenceOffsetY,
        box.Right + ReferenceOffsetX,
        box.Top + ReferenceOffsetY);
}
