/*
 * Tests the GUI view model and the display mapping with no real window, Office or dialog. A fake
 * runner records the request it receives and hands back a fixed display, and fake file actions
 * report every path as existing. ConversionMode tests cover the modes an input extension allows
 * and the output name each mode suggests. MainViewModel tests cover how input, mode and output
 * keep each other in step and how CreateAsync validates before it calls the runner.
 * ConversionDisplay tests map results, failures and repair entries to the labels and messages
 * shown, and the last test composes the real runner with a missing input.
 */
using OfficePdfTool.Core;
using OfficePdfTool.Gui;

namespace OfficePdfTool.Tests;

public class GuiTests
{
    /// <summary>
    /// Fake runner that stores the last request of either kind and returns the display given at
    /// construction, without reporting progress.
    /// </summary>
    private sealed class Runner(ConversionDisplay display) : IConversionRunner
    {
        public object? Request { get; private set; }
        public Task<ConversionDisplay> RunAsync(PowerPointConversionRequest request, IProgress<ConversionStage> progress) { Request = request; return Task.FromResult(display); }
        public Task<ConversionDisplay> RunAsync(WordConversionRequest request, IProgress<ConversionStage> progress) { Request = request; return Task.FromResult(display); }
    }

    /// <summary>
    /// Fake file actions: no dialog returns a path, every path exists, and opening a file does
    /// nothing.
    /// </summary>
    private sealed class Files : IFileActions
    {
        public string? BrowseInput() => null;
        public string? BrowseOutput(string current) => null;
        public bool Exists(string path) => true;
        public void Open(string path) { }
    }

    /// <summary>
    /// A subset-embedded TrueType font with a FontFile2 stream, used on page 1.
    /// </summary>
    private static readonly FontInspectionResult Embedded = new("7 0 R", "ABCDEF+Arial", "TrueType", "", true, FontSubsetStatus.Yes, false, [FontEmbeddingStream.FontFile2], [1], [], []);
    /// <summary>
    /// A passing preflight report of three pages that holds that font and has no errors.
    /// </summary>
    private static readonly PreflightReport Passed = new("out.pdf", 3, PreflightStatus.Pass, [Embedded], [], []);

    /// <summary>
    /// Builds a Word conversion result whose success flag is true only when failure is None. The
    /// diagnostics give three source pages, and the repair result has equal sizes and no font
    /// entries, which the display shows as 0 repaired.
    /// </summary>
    private static ConversionResult Word(ConversionFailure failure = ConversionFailure.None, params string[] errors) =>
        new(new WordConversionRequest("/in/report.docx", "/out/report.pdf"),
            new WordExportResult(true, true, ConversionFailure.None, new WordDiagnostics("16.0") { SourcePageCount = 3 }, [], []),
            failure == ConversionFailure.None, Passed, failure, errors, [])
        {
            Repair = new FontRepairResult("a.pdf", "b.pdf", true, Passed, Passed, [], 10, 10, FontRepairFailure.None, []),
            SourcePreflight = Passed
        };

    [Fact]
    public void Modes_follow_the_input_and_suggest_an_output_beside_it()
    {
        // The extension check ignores case, and a .docx input allows only the Word mode.
        Assert.Equal([ConversionMode.Word], ConversionMode.ForInput("/d/Report.DOCX"));
        // A .pptx input allows the three PowerPoint modes, indexed 0 to 2 below.
        Assert.Equal(3, ConversionMode.ForInput("/d/deck.pptx").Count);
        Assert.Empty(ConversionMode.ForInput("/d/notes.txt"));
        // Mode 2 adds -4up to the suggested name and mode 0 adds nothing. An empty input gives an
        // empty suggestion.
        Assert.Equal("/d/deck-4up.pdf", ConversionMode.SuggestOutput("/d/deck.pptx", ConversionMode.PowerPoint[2]));
        Assert.Equal("/d/deck.pdf", ConversionMode.SuggestOutput("/d/deck.pptx", ConversionMode.PowerPoint[0]));
        Assert.Equal("", ConversionMode.SuggestOutput("", ConversionMode.Word));
    }

    [Fact]
    public void Input_mode_and_output_path_follow_each_other_until_an_output_is_chosen()
    {
        // Setting InputPath picks the first allowed mode and suggests an output beside the input.
        var model = new MainViewModel(new Runner(ConversionDisplay.From(Word())), new Files()) { InputPath = "/d/deck.pptx" };
        Assert.Equal(ConversionMode.PowerPoint[0], model.Mode);
        Assert.Equal("/d/deck.pdf", model.OutputPath);

        // While the output is still a suggestion, a mode change rewrites it, here with -2up.
        model.Mode = ConversionMode.PowerPoint[1];
        Assert.Equal("/d/deck-2up.pdf", model.OutputPath);
        // Word is not allowed for a .pptx input, so the assignment is ignored and the previous
        // mode stays.
        model.Mode = ConversionMode.Word;
        Assert.Equal(ConversionMode.PowerPoint[1], model.Mode);

        // Once the user sets an output, later mode changes keep it.
        model.OutputPath = "/e/chosen.pdf";
        model.Mode = ConversionMode.PowerPoint[2];
        Assert.Equal("/e/chosen.pdf", model.OutputPath);

        // A new input resets both values: the mode follows the .docx, and the output is suggested
        // beside it again in place of the chosen one.
        model.InputPath = "/d/report.docx";
        Assert.Equal((ConversionMode.Word, "/d/report.pdf"), (model.Mode, model.OutputPath));
    }

    [Fact]
    public async Task Create_refuses_a_missing_mode_and_a_non_pdf_output_with_a_notice()
    {
        var runner = new Runner(ConversionDisplay.From(Word()));
        // A .txt input has no allowed mode, so Create stops with a notice and an overall FAIL.
        var model = new MainViewModel(runner, new Files()) { InputPath = "/d/notes.txt" };
        await model.CreateAsync();
        Assert.StartsWith("Choose a .docx or .pptx input file", model.Notice);
        Assert.Equal("FAIL", model.Overall);

        model.InputPath = "/d/report.docx";
        // The .pdf ending is checked before the runner is called, so the runner never receives a
        // request in this test.
        model.OutputPath = "/d/report.txt";
        await model.CreateAsync();
        Assert.Equal("The output filename must end in .pdf.", model.Notice);
        Assert.Null(runner.Request);
    }

    [Fact]
    public async Task Create_runs_the_request_and_shows_its_result()
    {
        var runner = new Runner(ConversionDisplay.From(Word()));
        // Overwrite and ReplaceUnresolvedFonts must reach the request unchanged.
        var model = new MainViewModel(runner, new Files()) { InputPath = "/d/deck.pptx", Overwrite = true, ReplaceUnresolvedFonts = false };
        // Mode 2 maps to the A4FourUp layout and to the -4up output suggestion.
        model.Mode = ConversionMode.PowerPoint[2];

        // The fake returns the Word display for this PowerPoint request, and the model shows
        // whatever the runner returns.
        await model.CreateAsync();

        var request = Assert.IsType<PowerPointConversionRequest>(runner.Request);
        Assert.Equal((PowerPointLayout.A4FourUp, "/d/deck-4up.pdf", true, false), (request.Layout, request.OutputPath, request.Overwrite, request.ReplaceUnresolvedFonts));
        Assert.False(model.IsBusy);
        Assert.Equal(("PASS", "Completed"), (model.Overall, model.Stage));
        // After a successful run the output can be opened and Create is enabled again.
        Assert.True(model.CanOpenOutput && model.OpenPdfCommand.CanExecute(null) && model.CreateCommand.CanExecute(null));
    }

    [Fact]
    public void Display_of_a_passing_run_and_of_each_failure()
    {
        ConversionDisplay passed = ConversionDisplay.From(Word());
        // Word has no imposition step, so that column shows Not applicable, and the repair label
        // counts the repaired fonts.
        Assert.Equal(("PASS", "PASS", "Not applicable", "PASS — 0 repaired"), (passed.Overall, passed.FinalPreflight, passed.Imposition, passed.Repair));
        // All three counts are 3 here, taken from the diagnostics and from the passing three-page
        // reports.
        Assert.Equal("Word pages: 3    Native PDF pages: 3    PDF pages: 3", passed.Counts);
        Assert.Equal("PDF created. Every final font passed strict preflight.", passed.Message);

        string Message(ConversionFailure failure, params string[] errors) => ConversionDisplay.From(Word(failure, errors)).Message;
        // For an existing output, the command-line hint about --overwrite is rewritten to name the
        // GUI option.
        Assert.Equal("Output already exists: x. Select Overwrite existing output to replace it.", Message(ConversionFailure.InvalidRequest, "Output already exists: x. Use --overwrite to replace it."));
        // Each failure kind selects its own message prefix, and no error text is needed for these.
        Assert.StartsWith("Microsoft Word could not be started", Message(ConversionFailure.InstallationFailure));
        Assert.StartsWith("PowerPoint could not be started", Message(ConversionFailure.OfficeStartupFailed));
        Assert.StartsWith("Office export or cleanup failed", Message(ConversionFailure.DestinationFailed));
        Assert.StartsWith("Font repair or final strict preflight failed", Message(ConversionFailure.Preflight));
        // A preflight failure that still wrote a PDF is reported as a diagnostic PDF with partial
        // repairs, not as a plain failure.
        Assert.StartsWith("Diagnostic PDF created with partial repairs", ConversionDisplay.From(Word(ConversionFailure.Preflight) with { PdfCreated = true }).Message);
        Assert.StartsWith("PDF processing or publication failed", Message(ConversionFailure.PdfProcessing));
    }

    [Fact]
    public void Imposition_status_of_PowerPoint_layouts()
    {
        var request = new PowerPointConversionRequest("/in/deck.pptx", "/out/deck.pdf", Layout: PowerPointLayout.A4TwoUp);
        // A failed two-up result with no imposition record.
        var result = new PowerPointConversionResult(request, null, false, null, ConversionFailure.PdfProcessing, ["x"], []);
        // Builds an imposition result that succeeded and created a PDF and differs only in its
        // failure kind.
        ImpositionResult Imposed(ImpositionFailure failure) => new(true, true, "x.pdf", [], null, null, failure, [], []);

        // The Slides layout has no imposition step at all.
        Assert.Equal("Not applicable", ConversionDisplay.From(result with { Request = request with { Layout = PowerPointLayout.Slides } }).Imposition);
        // A layout that needs imposition but has no imposition result shows Not run.
        Assert.Equal("Not run", ConversionDisplay.From(result).Imposition);
        // PreflightFailure still shows PASS for imposition, because unembedded fonts are left to
        // repair and final preflight. FontLost shows FAIL.
        Assert.Equal("PASS", ConversionDisplay.From(result with { Imposition = Imposed(ImpositionFailure.PreflightFailure) }).Imposition);
        Assert.Equal("FAIL", ConversionDisplay.From(result with { Imposition = Imposed(ImpositionFailure.FontLost) }).Imposition);
    }

    [Fact]
    public void Font_rows_label_the_repair_of_each_font()
    {
        FontInspectionResult unembedded = Embedded with { ObjectId = "8 0 R", BaseFontName = "Garamond", Embedded = false, Subset = FontSubsetStatus.No };
        // Builds a repair entry whose resolution carries the given issue and whose reason is "why
        // " followed by the font name.
        FontRepairEntry Entry(string id, string name, FontRepairDisposition disposition, FontRepairIssue issue, FontResolutionIssue resolution = FontResolutionIssue.None) =>
            new(id, null, name, disposition, new FontResolution(name, null, null, null) { Issue = resolution }, "why " + name) { Issue = issue };

        // The entry is found through OutputFontObjectId 7 0 R, which matches the inspected font,
        // and not through its source id 2 0 R. The ABCDEF+ subset prefix is dropped from the shown
        // name.
        FontRow repaired = ConversionDisplay.ToRow(Embedded, [Entry("2 0 R", "ABCDEF+Arial", FontRepairDisposition.Repaired, FontRepairIssue.None) with { OutputFontObjectId = "7 0 R" }]);
        Assert.Equal(("Arial", "Repaired", "YES"), (repaired.Name, repaired.Repair, repaired.Embedded));
        // Without a repair entry, the label depends only on whether the font is embedded.
        Assert.Equal("Already embedded", ConversionDisplay.ToRow(Embedded, []).Repair);
        Assert.Equal("Not embedded", ConversionDisplay.ToRow(unembedded, []).Repair);
        // A rejected entry is labelled by its issue: a restricted licence, a resolution failure
        // (worded by its resolution issue) or an unsupported font.
        Assert.Equal("Restricted", ConversionDisplay.ToRow(unembedded, [Entry("8 0 R", "Garamond", FontRepairDisposition.Rejected, FontRepairIssue.RestrictedLicense)]).Repair);
        FontRow notFound = ConversionDisplay.ToRow(unembedded, [Entry("8 0 R", "Garamond", FontRepairDisposition.Rejected, FontRepairIssue.Resolution, FontResolutionIssue.ExactFontNotFound)]);
        Assert.Equal("Exact installed font not found", notFound.Repair);
        // The row's reason ends with the entry's own reason text.
        Assert.EndsWith("why Garamond", notFound.Reason);
        Assert.Equal("Unsupported — see reason", ConversionDisplay.ToRow(unembedded, [Entry("8 0 R", "Garamond", FontRepairDisposition.Rejected, FontRepairIssue.Unsupported)]).Repair);
        // A Type 3 font with no entry is labelled Unsupported, not Not embedded.
        Assert.Equal("Unsupported", ConversionDisplay.ToRow(unembedded with { IsType3 = true }, []).Repair);
    }

    [Fact]
    public async Task Runner_converts_through_the_composed_services()
    {
        // The directory exists but the file does not, so the real runner's result carries the
        // validator's message.
        string missing = Path.Combine(TestPdf.NewDirectory(), "missing.docx");

        ConversionDisplay display = await new ConversionRunner().RunAsync(new WordConversionRequest(missing, Path.ChangeExtension(missing, ".pdf")), new Progress<ConversionStage>());

        Assert.Equal("FAIL", display.Overall);
        Assert.Contains("Input DOCX does not exist", display.Message);
    }
}
