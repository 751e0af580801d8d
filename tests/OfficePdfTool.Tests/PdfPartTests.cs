/*
 * Tests the PDF services other than repair: strict preflight, imposition of slide pages onto A4
 * sheets, the page geometry reader and the reference inspector. Test PDFs come from TestPdf,
 * either through Write with one page per label or object by object for damaged trees and inherited
 * attributes. Imposition output is checked against the service's own report and again by rereading
 * the file with the geometry reader, the layout's output validator and the reference inspector.
 */
using OfficePdfTool.Core;
using OfficePdfTool.Pdf;

namespace OfficePdfTool.Tests;

public class PdfPartTests
{
    private readonly string directory = TestPdf.NewDirectory();
    private readonly PdfPreflightService preflight = new(new PdfFontResourceScanner());

    /// <summary>
    /// Writes a PDF with pages labelled Slide 1 to Slide n, 720 by 540 points by default, under a
    /// unique name so that one test can write several.
    /// </summary>
    private string Write(Func<TestPdf, int[]> fonts, int pages = 1, double width = 720, double height = 540)
    {
        string path = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".pdf");
        TestPdf.Write(path, Enumerable.Range(1, pages).Select(page => $"Slide {page}").ToArray(), fonts, width, height);
        return path;
    }

    [Fact]
    public void Preflight_passes_embedded_fonts_and_fails_unembedded_and_Type3_fonts()
    {
        // The one font is used on both pages.
        PreflightReport embedded = preflight.Inspect(Write(pdf => [pdf.TrueTypeFont(embed: true)], pages: 2));
        Assert.Equal(PreflightStatus.Pass, embedded.Status);
        Assert.Equal(2, embedded.PageCount);
        Assert.Equal([1, 2], Assert.Single(embedded.Fonts).Pages);

        PreflightReport unembedded = preflight.Inspect(Write(pdf => [pdf.TrueTypeFont()]));
        Assert.Equal(PreflightStatus.Fail, unembedded.Status);
        Assert.Contains("not embedded", Assert.Single(Assert.Single(unembedded.Fonts).Errors));

        // The PDF fails when one font is Type 3, even though the other is embedded.
        PreflightReport type3 = preflight.Inspect(Write(pdf => [pdf.TrueTypeFont(embed: true), pdf.Type3Font()]));
        Assert.Equal(PreflightStatus.Fail, type3.Status);
        Assert.Contains(type3.Fonts, font => font.IsType3 && font.Errors.Any(error => error.Contains("Type 3")));
    }

    [Fact]
    public void Preflight_of_a_damaged_page_tree_is_a_processing_error()
    {
        string path = Path.Combine(directory, "broken.pdf");
        var pdf = new TestPdf();
        // Count claims three pages while Kids is empty, and this mismatch is a processing error,
        // not a Fail.
        int pages = pdf.Add("<< /Type /Pages /Kids [] /Count 3 >>");
        pdf.Save(path, pdf.Add($"<< /Type /Catalog /Pages {pages} 0 R >>"));

        Assert.Equal(PreflightStatus.ProcessingError, preflight.Inspect(path).Status);
    }

    [Theory]
    [InlineData(PowerPointLayout.A4TwoUp, 3, 2)]
    [InlineData(PowerPointLayout.A4FourUp, 5, 2)]
    public void Imposition_places_slides_on_A4_sheets_and_keeps_their_fonts(PowerPointLayout layout, int slides, int sheets)
    {
        // The fonts are not yet embedded: imposition accepts such a source and leaves them to repair.
        string source = Write(pdf => [pdf.TrueTypeFont()], pages: slides);
        string output = Path.Combine(directory, "imposed.pdf");
        // Two-up puts two slides on a sheet and four-up puts four, so 3 slides and 5 slides both
        // need 2 sheets.
        ImpositionLayout plan = layout == PowerPointLayout.A4TwoUp ? A4TwoUpLayout.Create(slides) : A4FourUpLayout.Create(slides);

        ImpositionResult result = new PdfImpositionService(preflight).Impose(new ImpositionRequest(source, output, plan));

        Assert.True(result.ImpositionSucceeded && result.PdfCreated, string.Join("; ", result.Errors));
        // Imposition succeeds and writes the PDF, and only the final preflight fails because the
        // font is unembedded.
        Assert.Equal(ImpositionFailure.PreflightFailure, result.Failure);
        // There is one placement per slide.
        Assert.Equal(slides, result.Placements.Count);
        IReadOnlyList<PdfPageGeometry> pages = new PdfPageGeometryReader().Read(output);
        Assert.Empty(layout == PowerPointLayout.A4TwoUp ? A4TwoUpLayout.ValidateOutput(slides, pages) : A4FourUpLayout.ValidateOutput(slides, pages));
        Assert.Equal(sheets, pages.Count);
        // Each slide is clipped to its cell, so content beyond the slide cannot draw over its neighbours.
        Assert.Equal(result.Placements.Select(placement => placement.TargetRectangle), new ReferencePdfInspector().Inspect(output).Pages
            .SelectMany(page => page.Content.Rectangles.Where(rectangle => rectangle.Clips).Select(rectangle => rectangle.Bounds)));
        // The font of the source slides survives, used on every sheet.
        FontInspectionResult font = Assert.Single(result.FinalPreflight!.Fonts);
        Assert.Equal("DejaVuSans", font.BaseFontName);
        Assert.Equal(Enumerable.Range(1, sheets), font.Pages);
    }

    [Fact]
    public void Imposition_of_embedded_fonts_passes_and_refuses_an_existing_output()
    {
        string source = Write(pdf => [pdf.TrueTypeFont(embed: true)], pages: 2);
        string output = Path.Combine(directory, "imposed.pdf");
        var service = new PdfImpositionService(preflight);

        Assert.True(service.Impose(new ImpositionRequest(source, output, A4TwoUpLayout.Create(2))).OverallSuccess);
        // The request does not allow overwriting and the first call wrote the output, so the
        // second call is refused without writing.
        ImpositionResult again = service.Impose(new ImpositionRequest(source, output, A4TwoUpLayout.Create(2)));
        Assert.Equal(ImpositionFailure.InvalidRequest, again.Failure);
        Assert.False(again.PdfCreated);
    }

    [Fact]
    public void Geometry_reader_takes_inherited_boxes_rotation_and_user_unit()
    {
        string path = Path.Combine(directory, "geometry.pdf");
        var pdf = new TestPdf();
        // The page-tree node gets its object number first, so the pages can name it as their
        // parent before it is filled in.
        int pages = pdf.Reserve();
        // This page has no boxes of its own and inherits MediaBox 612 by 792 and Rotate 90.
        int inherited = pdf.Add($"<< /Type /Page /Parent {pages} 0 R >>");
        // This page has its own CropBox of 100 by 50, UserUnit 2 and Rotate -90.
        int own = pdf.Add($"<< /Type /Page /Parent {pages} 0 R /MediaBox [0 0 200 100] /CropBox [10 10 110 60] /Rotate -90 /UserUnit 2 >>");
        pdf.Set(pages, $"<< /Type /Pages /Kids [{inherited} 0 R {own} 0 R] /Count 2 /MediaBox [0 0 612 792] /Rotate 90 >>");
        pdf.Save(path, pdf.Add($"<< /Type /Catalog /Pages {pages} 0 R >>"));

        IReadOnlyList<PdfPageGeometry> geometry = new PdfPageGeometryReader().Read(path);

        // Rotate 90 swaps the inherited 612 by 792 into 792 wide and 612 high.
        Assert.Equal((792d, 612d, 90), (geometry[0].WidthPoints, geometry[0].HeightPoints, geometry[0].NormalizedRotation));
        // The crop box is used over the media box, and user unit 2 doubles it to 200 by 100.
        // Rotate -90 normalizes to 270, which swaps it to 100 by 200.
        Assert.Equal((100d, 200d, 270), (geometry[1].WidthPoints, geometry[1].HeightPoints, geometry[1].NormalizedRotation));
    }

    [Fact]
    public void Reference_inspector_reports_fonts_text_direction_and_rectangles()
    {
        string path = Write(pdf => [pdf.TrueTypeFont(embed: true)]);

        ReferencePageInspection page = Assert.Single(new ReferencePdfInspector().Inspect(path).Pages);

        ReferenceFontObservation font = Assert.Single(page.Fonts);
        // The font appears under resource name /F1, embedded and shown in the page content.
        Assert.Equal(("/F1", "DejaVuSans", true, true), (font.ResourceName, font.BaseFontName, font.Embedded, font.ShownInPageContent));
        // Horizontal text gives direction 0.
        Assert.Equal(0, page.Content.DominantTextDirection);
        ReferenceRectangleObservation rectangle = Assert.Single(page.Content.Rectangles);
        // The only rectangle in the page content spans 50 to 150 on both axes.
        Assert.Equal(new PdfBox(50, 50, 150, 150), rectangle.Bounds);
        // The width is Write's default of 720 points.
        Assert.Equal(720, page.Geometry.WidthPoints);
    }
}
