/*
 * Runs the Word and PowerPoint conversion services end to end against fake exporters that write
 * small PDFs through TestPdf, while preflight, font repair, page geometry and imposition are the
 * real services. Each conversion reads a small text source and writes out.pdf in one temporary
 * folder per test instance. The exporters record every request, so a test can see whether a
 * second, substituted Office pass happened and what it was given. Font names handed to the fake
 * Word exporter are embedded when they end in an asterisk; all others stay unembedded, so repair
 * or substitution has to act on them.
 */
using OfficePdfTool.Core;
using OfficePdfTool.Pdf;

namespace OfficePdfTool.Tests;

/// <summary>
/// Both conversions end to end on the real PDF services, with exporters that write the PDF each
/// test needs in place of Office.
/// </summary>
public class PipelineTests
{
    /// <summary>
    /// One fresh folder per test class instance, and xUnit creates an instance for each test, so
    /// out.pdf never carries over from another test.
    /// </summary>
    private readonly string directory = TestPdf.NewDirectory();
    private readonly PdfPreflightService preflight = new(new PdfFontResourceScanner());
    private readonly PdfFontRepairService repair = new(TestPdf.Resolver());

    /// <summary>
    /// Fake Word exporter. fonts picks the font list from the request, so a test can answer the
    /// first pass differently from a substituted one; pages sets the PDF page count, and wordPages,
    /// when given, is reported as Word's own count so the two can be made to disagree.
    /// </summary>
    private sealed class WordExporter(Func<WordExportRequest, string[]> fonts, int pages = 2, int? wordPages = null, bool substitution = false) : IWordPdfExporter
    {
        public List<WordExportRequest> Requests { get; } = [];
        public bool SupportsFontSubstitution => substitution;

        public WordExportResult Export(WordExportRequest request)
        {
            // Kept in call order so tests can inspect the second request, for example its input
            // path and its substitution list.
            Requests.Add(request);
            string[] names = fonts(request);
            // Each page reads "Page n". A name such as "DejaVuSans*" becomes an embedded
            // DejaVuSans font, while "Garamond,Bold" becomes an unembedded font of that name with
            // DejaVuSans metrics.
            TestPdf.Write(request.OutputPath, Enumerable.Range(1, pages).Select(page => $"Page {page}").ToArray(),
                pdf => names.Select(name => name.EndsWith('*') ? pdf.TrueTypeFont(name[..^1], embed: true) : pdf.TrueTypeFont(name)).ToArray());
            return new WordExportResult(true, true, ConversionFailure.None, new WordDiagnostics("test") { SourcePageCount = wordPages ?? pages }, [], [])
            {
                // Every requested substitution is reported as used on 11 characters in 2 ranges on
                // page 1, which is where the expected 11 in the substitution test comes from.
                Substitutions = request.Substitutions.Select(font => new FontSubstitutionUsage(font, 11, 2, [1], ["body"])).ToArray()
            };
        }
    }

    /// <summary>
    /// Fake PowerPoint exporter. width and height are the slide size it reports, and pdfWidth is
    /// the page width actually written, so a pdfWidth other than width makes the PDF lose the slide
    /// geometry; substitution is supported only when a fonts function is given.
    /// </summary>
    private sealed class PowerPointExporter(int slides, double width = 720, double height = 540, double pdfWidth = 720, Func<PowerPointExportRequest, string[]>? fonts = null) : IPowerPointPdfExporter
    {
        public List<PowerPointExportRequest> Requests { get; } = [];
        public bool SupportsFontSubstitution => fonts is not null;

        public PowerPointExportResult Export(PowerPointExportRequest request)
        {
            Requests.Add(request);
            // Without a fonts function every slide uses one unembedded DejaVuSans, which the
            // repair step must embed before the result can publish.
            string[] names = fonts?.Invoke(request) ?? ["DejaVuSans"];
            TestPdf.Write(request.OutputPath, Enumerable.Range(1, slides).Select(slide => $"Slide {slide}").ToArray(), pdf => names.Select(name => pdf.TrueTypeFont(name)).ToArray(), pdfWidth, height);
            return new PowerPointExportResult(true, true, ConversionFailure.None, new PowerPointDiagnostics("test"), [], [], new PresentationInfo(slides, width, height))
            {
                Substitutions = request.Substitutions.Select(font => new FontSubstitutionUsage(font, 4, 1, [2], ["slide 2"])).ToArray()
            };
        }
    }

    private string Input(string extension)
    {
        string path = Path.Combine(directory, "source" + extension);
        // The fake exporters never read this text.
        File.WriteAllText(path, "office source");
        return path;
    }

    /// <summary>
    /// Every Word conversion targets the same out.pdf in the test folder, which lets the overwrite
    /// test create that file beforehand.
    /// </summary>
    private ConversionResult ConvertWord(WordExporter exporter, bool overwrite = false) =>
        new WordConversionService(exporter, preflight, repair).Convert(new WordConversionRequest(Input(".docx"), Path.Combine(directory, "out.pdf"), overwrite));

    [Fact]
    public void Word_with_embedded_fonts_is_published()
    {
        ConversionResult result = ConvertWord(new WordExporter(_ => ["DejaVuSans*"]));

        Assert.True(result.OverallSuccess, string.Join("; ", result.Errors));
        Assert.Equal(PreflightStatus.Pass, preflight.Inspect(result.Request.OutputPath).Status);
        Assert.False(result.TemporaryFilesRetained);
        Assert.Equal("PASS", result.OverallOutcome);
    }

    [Fact]
    public void Word_with_an_unembedded_font_is_repaired_and_published()
    {
        // DejaVuSans is one of the two files the test resolver offers, so repair can embed it and
        // no Office re-export is needed even though substitution is supported.
        ConversionResult result = ConvertWord(new WordExporter(_ => ["DejaVuSans"], substitution: true));

        Assert.True(result.OverallSuccess, string.Join("; ", result.Errors));
        Assert.Equal(FontRepairDisposition.Repaired, Assert.Single(result.Repair!.Fonts).Disposition);
        Assert.Equal(PreflightStatus.Fail, result.SourcePreflight!.Status);
        Assert.True(Assert.Single(preflight.Inspect(result.Request.OutputPath).Fonts).Embedded);
        Assert.Null(result.Substitution);
    }

    [Fact]
    public void Word_font_that_cannot_be_resolved_is_substituted_in_a_re_export()
    {
        // The first pass uses Garamond,Bold, which the resolver cannot supply; once a request
        // carries substitutions the exporter drops that name, so the second PDF has only
        // DejaVuSans.
        var exporter = new WordExporter(request => request.Substitutions.Count == 0 ? ["Garamond,Bold", "DejaVuSans"] : ["DejaVuSans"], substitution: true);

        ConversionResult result = ConvertWord(exporter);

        Assert.True(result.OverallSuccess, string.Join("; ", result.Errors));
        Assert.Equal(2, exporter.Requests.Count);
        FontSubstitutionCandidate candidate = Assert.Single(exporter.Requests[1].Substitutions);
        Assert.Equal(("Garamond", OfficeFontStyle.Bold, "Times New Roman Bold"), (candidate.SourceFamily, candidate.Style, candidate.ReplacementFace));
        // The second pass reads a substituted copy of the source rather than the original file.
        Assert.Equal(TemporaryOfficeCopyName, Path.GetFileName(exporter.Requests[1].InputPath));
        Assert.Equal(11, Assert.Single(result.Substitution!.Applied).Characters);
        Assert.Equal(2, result.OfficePassCount);
        Assert.Equal("PASS WITH FONT SUBSTITUTION", result.OverallOutcome);
        Assert.Contains(result.Warnings, warning => warning.StartsWith("Font substitution affected approximately 11 characters", StringComparison.Ordinal));
    }

    private const string TemporaryOfficeCopyName = "substituted.docx";

    [Fact]
    public void Word_output_that_exists_is_refused_without_overwrite_and_replaced_with_it()
    {
        string output = Path.Combine(directory, "out.pdf");
        // A file that already sits at the target path; the first conversion must leave its text
        // unchanged.
        File.WriteAllText(output, "old");

        ConversionResult refused = ConvertWord(new WordExporter(_ => ["DejaVuSans"]));
        Assert.Equal(ConversionFailure.InvalidRequest, refused.Failure);
        Assert.Equal("old", File.ReadAllText(output));

        ConversionResult replaced = ConvertWord(new WordExporter(_ => ["DejaVuSans"]), overwrite: true);
        Assert.True(replaced.OverallSuccess, string.Join("; ", replaced.Errors));
        Assert.Equal(PreflightStatus.Pass, preflight.Inspect(output).Status);
    }

    [Fact]
    public void Word_page_count_that_differs_from_the_PDF_fails()
    {
        // The page mismatch fails the conversion even though the embedded font alone would pass
        // preflight.
        ConversionResult result = ConvertWord(new WordExporter(_ => ["DejaVuSans*"], pages: 2, wordPages: 3));

        Assert.Equal(ConversionFailure.PdfProcessing, result.Failure);
        Assert.Contains(result.Errors, error => error.Contains("Word page count 3 differs from native PDF page count 2"));
        Assert.False(File.Exists(result.Request.OutputPath));
    }

    /// <summary>
    /// Same output path as ConvertWord; geometry, repair and imposition all share the test's
    /// preflight service.
    /// </summary>
    private PowerPointConversionResult ConvertPowerPoint(PowerPointExporter exporter, PowerPointLayout layout, bool keepTemp = false) =>
        new PowerPointConversionService(exporter, preflight, new PdfPageGeometryReader(), repair, new PdfImpositionService(preflight))
            .Convert(new PowerPointConversionRequest(Input(".pptx"), Path.Combine(directory, "out.pdf"), Layout: layout, KeepTemp: keepTemp));

    /// <summary>
    /// Sheet counts follow from slides per sheet: 3 slides two-up fill 2 sheets (2 + 1), and 5
    /// slides four-up fill 2 sheets (4 + 1). The expected widths are the slide width for plain
    /// slides and A4's short and long sides in points, so two-up sheets are portrait and four-up
    /// sheets landscape.
    /// </summary>
    [Theory]
    [InlineData(PowerPointLayout.Slides, 3, 3, 720)]
    [InlineData(PowerPointLayout.A4TwoUp, 3, 2, 595.276)]
    [InlineData(PowerPointLayout.A4FourUp, 5, 2, 841.89)]
    public void PowerPoint_layouts_publish_their_sheets_with_repaired_fonts(PowerPointLayout layout, int slides, int sheets, double width)
    {
        PowerPointConversionResult result = ConvertPowerPoint(new PowerPointExporter(slides), layout);

        Assert.True(result.OverallSuccess, string.Join("; ", result.Errors));
        IReadOnlyList<PdfPageGeometry> pages = new PdfPageGeometryReader().Read(result.Request.OutputPath);
        Assert.Equal(sheets, pages.Count);
        // Compared to two decimal places, since A4 in points is not a whole number.
        Assert.All(pages, page => Assert.Equal(width, page.WidthPoints, 2));
        // After imposition the output still holds exactly one font, and it is embedded.
        Assert.True(Assert.Single(preflight.Inspect(result.Request.OutputPath).Fonts).Embedded);
        Assert.False(result.TemporaryFilesRetained);
    }

    [Fact]
    public void PowerPoint_font_that_cannot_be_resolved_is_substituted_and_imposed_again()
    {
        // Garamond,Bold appears only until a request carries substitutions, so the second export
        // has DejaVuSans alone.
        var exporter = new PowerPointExporter(3, fonts: request => request.Substitutions.Count == 0 ? ["Garamond,Bold", "DejaVuSans"] : ["DejaVuSans"]);

        PowerPointConversionResult result = ConvertPowerPoint(exporter, PowerPointLayout.A4TwoUp);

        Assert.True(result.OverallSuccess, string.Join("; ", result.Errors));
        Assert.Equal("Garamond", Assert.Single(exporter.Requests[1].Substitutions).SourceFamily);
        Assert.Equal("PASS WITH FONT SUBSTITUTION", result.OverallOutcome);
        // Still two sheets after the re-export, which shows the substituted PDF was imposed again
        // rather than published as plain slides.
        Assert.Equal(2, new PdfPageGeometryReader().Read(result.Request.OutputPath).Count);
    }

    [Fact]
    public void PowerPoint_slide_size_that_the_PDF_does_not_keep_fails_geometry()
    {
        // A reported 720 by 540 slide against a 960 by 540 page changes the aspect ratio from 4:3
        // to 16:9.
        PowerPointConversionResult result = ConvertPowerPoint(new PowerPointExporter(2, pdfWidth: 960), PowerPointLayout.Slides);

        Assert.Equal(ConversionFailure.PdfProcessing, result.Failure);
        Assert.Contains(result.Errors, error => error.Contains("Native slide geometry failed") && error.Contains("Slide size/aspect ratio was not preserved"));
        Assert.False(result.PdfCreated);
    }

    [Fact]
    public void PowerPoint_temporary_folder_is_kept_after_a_failure_with_KeepTemp_and_removed_after_a_success()
    {
        // Same geometry failure as above, with KeepTemp so the folder and its office-export.pdf
        // survive; the test deletes the folder itself.
        PowerPointConversionResult failed = ConvertPowerPoint(new PowerPointExporter(2, pdfWidth: 960), PowerPointLayout.Slides, keepTemp: true);
        Assert.True(failed.TemporaryFilesRetained);
        Assert.True(File.Exists(Path.Combine(failed.TemporaryDirectory!, "office-export.pdf")));
        Directory.Delete(failed.TemporaryDirectory!, true);

        PowerPointConversionResult passed = ConvertPowerPoint(new PowerPointExporter(2), PowerPointLayout.Slides, keepTemp: true);
        Assert.True(passed.OverallSuccess, string.Join("; ", passed.Errors));
        // A successful run removes the folder even when KeepTemp is set.
        Assert.False(Directory.Exists(passed.TemporaryDirectory));
    }
}
