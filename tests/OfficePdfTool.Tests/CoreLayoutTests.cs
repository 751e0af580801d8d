/*
 * Checks the A4 imposition layouts, the geometry that places source pages in their cells, and the
 * validators for slide size and page boxes. The two-up and four-up tests pin the sheet counts, the
 * slot order and the number of drawn lines. Fit tests trace how scale, centring and quarter turns
 * come out for given sizes. The remaining tests list the inputs that Plan, the output and slide
 * validators, and the box constructors must refuse.
 */
using OfficePdfTool.Core;

namespace OfficePdfTool.Tests;

public class CoreLayoutTests
{
    /// <summary>
    /// Builds page geometry from the origin, passing the same box twice, with an optional rotation.
    /// </summary>
    private static PdfPageGeometry Page(double width, double height, int rotation = 0) =>
        new(new PdfBox(0, 0, width, height), new PdfBox(0, 0, width, height), rotation);

    [Fact]
    public void Two_up_puts_two_slides_on_each_portrait_sheet_with_frame_and_divider()
    {
        // Three slides at two per sheet need two sheets, and the third slide lands in the upper
        // slot of the second sheet.
        ImpositionLayout layout = A4TwoUpLayout.Create(3);

        Assert.Equal(2, layout.TargetPages.Count);
        Assert.All(layout.TargetPages, page => Assert.Equal(PdfSize.A4Portrait, page));
        Assert.Equal([(0, A4TwoUpLayout.UpperSlot), (0, A4TwoUpLayout.LowerSlot), (1, A4TwoUpLayout.UpperSlot)],
            layout.Cells.Select(cell => (cell.TargetPageIndex, cell.TargetRectangle)));
        Assert.Equal(10, layout.Lines.Count);
        // The comparison uses a precision of 3 decimal places.
        Assert.Equal(A4TwoUpLayout.SlotWidth, A4TwoUpLayout.UpperSlot.Width, 3);
        Assert.Throws<ArgumentOutOfRangeException>(() => A4TwoUpLayout.Create(0));
    }

    [Fact]
    public void Four_up_fills_slots_in_reading_order_on_landscape_sheets()
    {
        // Five slides at four per sheet need two sheets, and the fifth slide starts the second
        // sheet again at SlotA.
        ImpositionLayout layout = A4FourUpLayout.Create(5);

        Assert.Equal(2, layout.TargetPages.Count);
        Assert.Equal([A4FourUpLayout.SlotA, A4FourUpLayout.SlotB, A4FourUpLayout.SlotC, A4FourUpLayout.SlotD, A4FourUpLayout.SlotA],
            layout.Cells.Select(cell => cell.TargetRectangle));
        Assert.Equal([0, 0, 0, 0, 1], layout.Cells.Select(cell => cell.TargetPageIndex));
        // Reading order means SlotA sits above SlotC, and SlotB lies to the right of SlotA.
        Assert.True(A4FourUpLayout.SlotA.Top > A4FourUpLayout.SlotC.Top && A4FourUpLayout.SlotB.Left > A4FourUpLayout.SlotA.Left);
        Assert.Equal(12, layout.Lines.Count);
        Assert.Throws<ArgumentOutOfRangeException>(() => A4FourUpLayout.Slot(4));
    }

    [Fact]
    public void Output_checks_need_the_sheet_count_and_upright_A4_sheets()
    {
        PdfSize portrait = PdfSize.A4Portrait, landscape = PdfSize.A4Landscape;
        // Three slides need two portrait sheets, so a single sheet yields exactly one error.
        Assert.Empty(A4TwoUpLayout.ValidateOutput(3, [Page(portrait.Width, portrait.Height), Page(portrait.Width, portrait.Height)]));
        Assert.Single(A4TwoUpLayout.ValidateOutput(3, [Page(portrait.Width, portrait.Height)]));
        // A single sheet that is turned 90 degrees yields one error, even though its size is A4.
        Assert.Single(A4TwoUpLayout.ValidateOutput(1, [Page(portrait.Height, portrait.Width, 90)]));
        Assert.Empty(A4FourUpLayout.ValidateOutput(4, [Page(landscape.Width, landscape.Height)]));
        // Five slides on one portrait sheet yield two errors: one for the sheet count and one for
        // the orientation.
        Assert.Equal(2, A4FourUpLayout.ValidateOutput(5, [Page(portrait.Width, portrait.Height)]).Count);
    }

    [Fact]
    public void Fit_scales_and_centres_a_page_in_its_cell()
    {
        // Worked example: 200 x 100 in a 300 x 300 cell scales by min(300/200, 300/100) = 1.5,
        // giving 300 x 150. It is centred vertically at (300 - 150) / 2 = 75, so it spans y 75 to
        // 225, and its top-right corner (200, 100) lands at (300, 225).
        PagePlacement placement = ImpositionGeometry.Fit(Page(200, 100), new ImpositionCell(0, 0, new PdfBox(0, 0, 300, 300)));

        Assert.Equal(1.5, placement.Scale);
        Assert.Equal(new PdfBox(0, 75, 300, 225), placement.ContentBounds);
        Assert.Equal(new PdfPoint(300, 225), placement.Transform.Apply(new PdfPoint(200, 100)));
    }

    [Fact]
    public void Quarter_turns_of_cell_and_page_add_up_and_swap_the_axes()
    {
        // The cell's -90 + 360 = 270 degrees plus the page's own 90 makes a full turn. A 200 x 100
        // page then fits a 100 x 200 cell at min(100/200, 200/100) = 0.5, giving 100 x 50, centred
        // at y (200 - 50) / 2 = 75.
        PagePlacement placement = ImpositionGeometry.Fit(Page(200, 100, rotation: 90), new ImpositionCell(0, 0, new PdfBox(0, 0, 100, 200), -90 + 360));

        // The page's own 90 and the cell's 270 make a full turn, so the page stays 200 x 100.
        Assert.Equal((270, 90), (placement.ClockwiseRotation, placement.SourceClockwiseRotation));
        Assert.Equal(0.5, placement.Scale);
        Assert.Equal(new PdfBox(0, 75, 100, 125), placement.ContentBounds);

        // With no page rotation, the cell's quarter turn makes the page 100 x 200, which fills the
        // cell exactly at scale 1.
        PagePlacement turned = ImpositionGeometry.Fit(Page(200, 100), new ImpositionCell(0, 0, new PdfBox(0, 0, 100, 200), 90));
        Assert.Equal(1, turned.Scale);
        // Clockwise: the top-left corner of the page lands at the cell's top-right.
        Assert.Equal(new PdfPoint(100, 200), turned.Transform.Apply(new PdfPoint(0, 100)));
        // Only quarter turns are accepted, so a 45-degree cell is refused.
        Assert.Throws<ArgumentException>(() => ImpositionGeometry.Fit(Page(200, 100), new ImpositionCell(0, 0, new PdfBox(0, 0, 100, 200), 45)));
    }

    [Fact]
    public void Plan_refuses_bad_indices_cells_outside_the_sheet_and_bad_lines()
    {
        PdfPageGeometry[] pages = [Page(720, 540)];
        ImpositionLayout valid = A4TwoUpLayout.Create(1);
        Assert.Single(ImpositionGeometry.Plan(pages, valid));

        // A layout for two slides has a cell for a source page that does not exist.
        Assert.Throws<ArgumentException>(() => ImpositionGeometry.Plan(pages, A4TwoUpLayout.Create(2)));
        // A cell 700 pt wide is wider than the A4 portrait sheet.
        Assert.Throws<ArgumentException>(() => ImpositionGeometry.Plan(pages, valid with { Cells = [new ImpositionCell(0, 0, new PdfBox(0, 0, 700, 100))] }));
        // The cell targets sheet 1, but this layout has only sheet 0.
        Assert.Throws<ArgumentException>(() => ImpositionGeometry.Plan(pages, valid with { Cells = [new ImpositionCell(0, 1, A4TwoUpLayout.UpperSlot)] }));
        // A line whose two ends are the same point is refused.
        Assert.Throws<ArgumentException>(() => ImpositionGeometry.Plan(pages, valid with { Lines = [new ImpositionLine(0, new PdfPoint(1, 1), new PdfPoint(1, 1), 1)] }));
        // A source page with no cell to go to is refused.
        Assert.Throws<ArgumentException>(() => ImpositionGeometry.Plan(pages, valid with { Cells = [] }));
    }

    [Fact]
    public void Slide_geometry_needs_one_page_per_slide_of_the_slide_size()
    {
        var source = new PresentationInfo(2, 960, 540);

        // Differences of 0.08 and 0.05 pt are within tolerance, but the 0.2 pt below is not.
        Assert.True(SlideGeometryValidator.Validate(source, [Page(960.08, 540), Page(960, 539.95)]).Passed);
        SlideGeometryReport wrong = SlideGeometryValidator.Validate(source, [Page(960.2, 540)]);
        // One page for two slides adds a count error to the size error for page 1.
        Assert.Equal(2, wrong.Errors.Count);
        Assert.Contains(wrong.Errors, error => error.Contains("PDF page 1 is 960.2 x 540 pt"));
        // A slide width of zero fails validation even though the page itself is well formed.
        Assert.False(SlideGeometryValidator.Validate(new PresentationInfo(1, 0, 540), [Page(960, 540)]).Passed);
    }

    [Fact]
    public void Page_geometry_and_boxes_refuse_what_cannot_be_drawn()
    {
        // Zero width, NaN, a rotation that is not a quarter turn, and a second box lying outside
        // the first are each refused.
        Assert.Throws<ArgumentException>(() => new PdfBox(0, 0, 0, 10).Validate());
        Assert.Throws<ArgumentException>(() => new PdfBox(0, 0, double.NaN, 10).Validate());
        Assert.Throws<ArgumentOutOfRangeException>(() => Page(10, 10, rotation: 45));
        Assert.Throws<ArgumentException>(() => new PdfPageGeometry(new PdfBox(0, 0, 10, 10), new PdfBox(20, 20, 30, 30), 0));
    }
}
