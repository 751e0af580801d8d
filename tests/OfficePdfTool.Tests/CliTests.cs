/*
 * Runs the command-line application in memory, with StringWriters standing in for the output and
 * error streams, and checks exit codes and printed text. Bad command lines must print usage to the
 * error writer. Refused requests must print their report to the output writer, and each failure
 * category must map to a fixed exit code. One test imposes a real three-page PDF in a scratch
 * directory. The last test feeds hand-built results to the PowerPoint and Word report writers and
 * checks the lines they print.
 */
using OfficePdfTool.Cli;
using OfficePdfTool.Core;

namespace OfficePdfTool.Tests;

public class CliTests
{
    /// <summary>
    /// xUnit builds a new instance of the class for each test, so each test gets its own directory
    /// from a fresh call.
    /// </summary>
    private readonly string directory = TestPdf.NewDirectory();

    /// <summary>
    /// Returns the exit code together with everything written to each writer, so a test can check
    /// that a stream stayed empty.
    /// </summary>
    private static (int Code, string Output, string Error) Run(params string[] args)
    {
        var output = new StringWriter();
        var error = new StringWriter();
        int code = CliApplication.Run(args, output, error);
        return (code, output.ToString(), error.ToString());
    }

    /// <summary>
    /// Each row is a command line that must be refused: -o with no value, a --layout given to word,
    /// an unknown layout, a repeated --verbose, and impose-test without -o.
    /// </summary>
    [Theory]
    [InlineData("word", "a.docx", "-o")]
    [InlineData("word", "a.docx", "-o", "a.pdf", "--layout", "2up")]
    [InlineData("ppt", "a.pptx", "-o", "a.pdf", "--layout", "3up")]
    [InlineData("ppt", "a.pptx", "-o", "a.pdf", "--verbose", "--verbose")]
    [InlineData("impose-test", "a.pdf")]
    public void Bad_command_lines_print_their_usage_and_exit_2(params string[] args)
    {
        (int code, string output, string error) = Run(args);

        // Usage text goes only to the error writer, and it names the command that was given.
        Assert.Equal(2, code);
        Assert.Empty(output);
        Assert.StartsWith($"Usage: officepdf {args[0]} ", error);
    }

    [Fact]
    public void Unknown_or_missing_command_prints_both_usage_lines()
    {
        // Both an empty command line and an unknown command fall back to printing the general
        // usage.
        foreach (string[] args in new[] { Array.Empty<string>(), ["convert", "a.docx"] })
        {
            (int code, _, string error) = Run(args);
            Assert.Equal(2, code);
            // "Usage: officepdf word" is 21 characters long, as is "Usage: officepdf ppt ", so the
            // prefixes must match exactly two non-empty lines in this order.
            Assert.Equal(["Usage: officepdf word", "Usage: officepdf ppt "], error.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(line => line[..21]));
        }
    }

    [Fact]
    public void Refused_requests_exit_2_with_the_validator_message()
    {
        (int code, string output, _) = Run("word", Path.Combine(directory, "missing.docx"), "-o", Path.Combine(directory, "out.pdf"));
        // A refused request still exits 2, but its message and failure category go to the output
        // writer as part of the report.
        Assert.Equal(2, code);
        Assert.Contains("Error: Input DOCX does not exist", output);
        Assert.Contains("Failure category: InvalidRequest", output);

        string input = Path.Combine(directory, "talk.pptx");
        string existing = Path.Combine(directory, "talk.pdf");
        // The input only needs to exist, since the refusal here comes from the output file that
        // already exists.
        File.WriteAllText(input, "x");
        File.WriteAllText(existing, "x");
        (code, output, _) = Run("ppt", input, "-o", existing, "--layout", "slides");
        Assert.Equal(2, code);
        Assert.Contains("Use --overwrite to replace it.", output);
        // The report still echoes the layout the request asked for.
        Assert.Contains("Layout: Slides", output);
    }

    /// <summary>
    /// With success false, each category maps to its code. Preflight and None both give 1.
    /// </summary>
    [Theory]
    [InlineData(ConversionFailure.InvalidRequest, 2)]
    [InlineData(ConversionFailure.InstallationFailure, 3)]
    [InlineData(ConversionFailure.OfficeStartupFailed, 3)]
    [InlineData(ConversionFailure.StageFailure, 4)]
    [InlineData(ConversionFailure.DestinationFailed, 4)]
    [InlineData(ConversionFailure.WordStartupTimeout, 5)]
    [InlineData(ConversionFailure.PdfProcessing, 6)]
    [InlineData(ConversionFailure.ExportInProgress, 6)]
    [InlineData(ConversionFailure.Preflight, 1)]
    [InlineData(ConversionFailure.None, 1)]
    public void Exit_codes_follow_the_failure_category(ConversionFailure failure, int code) =>
        Assert.Equal(code, ConversionExitCodes.For(false, failure));

    [Fact]
    public void Impose_test_imposes_a_pdf_two_pages_to_a_landscape_sheet()
    {
        string input = Path.Combine(directory, "pages.pdf");
        string output = Path.Combine(directory, "imposed.pdf");
        // Three pages at two per sheet need two landscape sheets, the second holding a single
        // page.
        TestPdf.Write(input, ["one", "two", "three"], pdf => [pdf.TrueTypeFont(embed: true)]);

        (int code, string text, string error) = Run("impose-test", input, "-o", output);

        Assert.Equal(0, code);
        Assert.Empty(error);
        Assert.Contains("Source pages: 3; placements: 3", text);
        Assert.Contains("Imposition: PASS", text);
        Assert.Equal(2, new OfficePdfTool.Pdf.PdfPageGeometryReader().Read(output).Count);
        // A second run to the output path, which now exists, exits 1 rather than 0.
        Assert.Equal(1, Run("impose-test", input, "-o", output).Code);
    }

    /// <summary>
    /// Every report has two pages and one scan warning. Only a failing report carries the "font
    /// error" entry.
    /// </summary>
    private static PreflightReport Report(PreflightStatus status, params FontInspectionResult[] fonts) =>
        new("final.pdf", 2, status, fonts, ["scan warning"], status == PreflightStatus.Pass ? [] : ["font error"]);

    [Fact]
    public void Writers_print_the_export_layout_geometry_and_the_common_report()
    {
        // An embedded, non-subset TrueType font with a FontFile2 stream on pages 1 and 2, which
        // the writer prints as the font line checked below.
        var font = new FontInspectionResult("5 0 R", "DejaVuSans", "TrueType", "", true, FontSubsetStatus.No, false, [FontEmbeddingStream.FontFile2], [1, 2], [], []);
        PreflightReport final = Report(PreflightStatus.Pass, font);
        // Sizes of 100 and 900 bytes produce the "increase 800 bytes" line.
        var repair = new FontRepairResult("in.pdf", "out.pdf", true, final, final,
            [new FontRepairEntry("5 0 R", "6 0 R", "DejaVuSans", FontRepairDisposition.Repaired, new FontResolution("DejaVuSans", null, "exact", null), "embedded")],
            100, 900, FontRepairFailure.None, []);
        var source = new PresentationInfo(3, 960, 540);
        var powerPoint = new PowerPointConversionResult(new PowerPointConversionRequest("talk.pptx", "talk.pdf", Verbose: true, Layout: PowerPointLayout.A4TwoUp),
            new PowerPointExportResult(true, true, ConversionFailure.None, new PowerPointDiagnostics("16.0", "1234", 42), [], [], source),
            true, final, ConversionFailure.None, [], [], "talk.pdf", new SlideGeometryReport(source, [], []))
        { Repair = repair, Imposition = new ImpositionResult(true, true, "x.pdf", [], null, final, ImpositionFailure.None, [], []), FinalPages = [] };

        var text = new StringWriter();
        PowerPointConversionWriter.Write(powerPoint, text);
        string output = text.ToString();

        Assert.Contains("Layout: A4TwoUp", output);
        Assert.Contains("PowerPoint export: PASS; cleanup: PASS", output);
        Assert.Contains("PowerPoint: version 16.0; build 1234; process 42", output);
        Assert.Contains("Source slides: 3; slide size: 960 x 540 pt", output);
        Assert.Contains("Slide geometry: PASS", output);
        Assert.Contains("Imposition: PASS; placements: 0", output);
        Assert.Contains("PDF size: 100 -> 900 bytes; increase 800 bytes", output);
        Assert.Contains("Preflight: PASS; source: final.pdf; pages: 2", output);
        Assert.Contains("  Font DejaVuSans (object 5 0 R): TrueType; embedded: YES; subset: No; streams: FontFile2; pages: 1,2", output);
        Assert.Contains("Overall result: PASS", output);

        // The export succeeded but cleanup failed, so the report must show PASS for the export,
        // FAIL for cleanup, and the StageFailure category.
        var word = new ConversionResult(new WordConversionRequest("r.docx", "r.pdf"),
            new WordExportResult(true, false, ConversionFailure.StageFailure, new WordDiagnostics("16.0") { SourcePageCount = 7 }, ["cleanup failed"], []),
            false, Report(PreflightStatus.Fail), ConversionFailure.StageFailure, ["cleanup failed"], []);
        text = new StringWriter();
        WordConversionWriter.Write(word, text);
        output = text.ToString();
        Assert.Contains("Word export: PASS; cleanup: FAIL", output);
        Assert.Contains("Word pages: 7", output);
        Assert.Contains("Font preflight: FAIL", output);
        Assert.Contains("Failure category: StageFailure", output);
        Assert.Contains("Error: cleanup failed", output);
    }
}
