/*
 * Runs the PDF font repair service end to end on small generated PDFs and checks its result
 * against a separate preflight of the written file. Each test writes in.pdf with two text pages
 * and the fonts a delegate adds, then repairs it into out.pdf beside it. Fonts are resolved
 * through the test resolver, where DejaVuSans resolves and NoSuchFont does not. A successful
 * repair embeds a FontFile2 program and turns a Fail preflight into Pass, and a refusal leaves the
 * source font unembedded and gives a reason for each font.
 */
using OfficePdfTool.Core;
using OfficePdfTool.Pdf;

namespace OfficePdfTool.Tests;

public class PdfFontRepairTests
{
    private readonly string directory = TestPdf.NewDirectory();
    /// <summary>
    /// A separate preflight service checks outputs apart from the result the repair service
    /// reports.
    /// </summary>
    private readonly PdfFontRepairService service = new(TestPdf.Resolver());
    private readonly PdfPreflightService preflight = new(new PdfFontResourceScanner());

    /// <summary>
    /// The delegate receives the PDF under construction and returns the object numbers of its
    /// fonts.
    /// </summary>
    private FontRepairResult Repair(Func<TestPdf, int[]> fonts, bool overwrite = false)
    {
        string input = Path.Combine(directory, "in.pdf");
        // The page texts are Hello PDF and Second page, and the glyph usage and width checks below
        // depend on which characters they contain.
        TestPdf.Write(input, ["Hello PDF", "Second page"], fonts);
        return service.Repair(new FontRepairRequest(input, Path.Combine(directory, "out.pdf"), overwrite));
    }

    [Fact]
    public void Unembedded_font_is_embedded_and_the_output_passes_preflight()
    {
        // The default TrueType font is DejaVuSans and is not embedded.
        FontRepairResult result = Repair(pdf => [pdf.TrueTypeFont()]);

        Assert.True(result.OverallSuccess, string.Join("; ", result.Errors));
        Assert.Equal(PreflightStatus.Fail, result.Before.Status);
        Assert.Equal(PreflightStatus.Pass, result.After.Status);
        Assert.True(result.OutputIntegrityVerified);
        FontRepairEntry entry = Assert.Single(result.Fonts);
        Assert.Equal(FontRepairDisposition.Repaired, entry.Disposition);
        Assert.True(entry.GlyphUsageComplete);
        // H occurs only on page 1.
        Assert.Contains(entry.UsedCharacters, usage => usage.CharacterCode == 'H' && usage.Pages.SequenceEqual([1]));
        PreflightReport final = preflight.Inspect(result.OutputPath);
        Assert.Equal(PreflightStatus.Pass, final.Status);
        FontInspectionResult font = Assert.Single(final.Fonts);
        // The font object in the final file is the one the repair entry names as its output.
        Assert.Equal(entry.OutputFontObjectId, font.ObjectId);
        Assert.Equal([FontEmbeddingStream.FontFile2], font.EmbeddingStreams);
        // Embedding the program adds more than 500 000 bytes.
        Assert.True(result.RepairedBytes > result.OriginalBytes + 500_000);
    }

    [Fact]
    public void Font_not_installed_is_rejected_and_the_diagnostic_output_stays_fail()
    {
        // One font resolves and one does not, so the repair is partial.
        FontRepairResult result = Repair(pdf => [pdf.TrueTypeFont(), pdf.TrueTypeFont("NoSuchFont")]);

        Assert.Equal(FontRepairFailure.UnsupportedFont, result.Failure);
        // A diagnostic PDF is still written; the unresolved font stays unembedded, so the output
        // fails preflight.
        Assert.True(result.PdfCreated);
        Assert.Equal(PreflightStatus.Fail, result.After.Status);
        FontRepairEntry missing = Assert.Single(result.Fonts, font => font.PdfFontName == "NoSuchFont");
        Assert.Equal((FontRepairDisposition.Rejected, FontRepairIssue.Resolution), (missing.Disposition, missing.Issue));
        Assert.Equal(FontResolutionIssue.ExactFontNotFound, missing.Resolution.Issue);
        Assert.Contains(result.Fonts, font => font.PdfFontName == "DejaVuSans" && font.Disposition == FontRepairDisposition.Repaired);
        Assert.Contains(result.Errors, error => error.StartsWith("NoSuchFont", StringComparison.Ordinal));
    }

    [Fact]
    public void Width_mismatch_on_a_used_glyph_is_reported_as_incompatible()
    {
        // The PDF claims width 900 for H and 100 for Z, which differ from the installed program.
        FontRepairResult result = Repair(pdf => [pdf.TrueTypeFont(widthOverrides: new Dictionary<int, double> { ['H'] = 900, ['Z'] = 100 })]);

        FontRepairEntry entry = Assert.Single(result.Fonts);
        Assert.Equal((FontRepairDisposition.Rejected, FontRepairIssue.Unsupported), (entry.Disposition, entry.Issue));
        Assert.True(entry.GlyphUsageComplete);
        // Only used codes are compared, so the unused 'Z' is not a mismatch.
        FontWidthMismatch mismatch = Assert.Single(entry.WidthMismatches);
        Assert.Equal('H', mismatch.CharacterCode);
        Assert.Equal(entry.WidthMismatches, entry.IncompatibleUsedGlyphs);
        Assert.Equal(FontRepairFailure.UnsupportedFont, result.Failure);
    }

    [Fact]
    public void Existing_output_is_refused_without_overwrite_and_replaced_with_it()
    {
        string output = Path.Combine(directory, "out.pdf");
        // A pre-existing output with known text shows whether the refused repair touched it.
        File.WriteAllText(output, "old");

        FontRepairResult refused = Repair(pdf => [pdf.TrueTypeFont()]);
        Assert.Equal(FontRepairFailure.InvalidRequest, refused.Failure);
        Assert.False(refused.PdfCreated);
        Assert.Equal("old", File.ReadAllText(output));

        FontRepairResult replaced = Repair(pdf => [pdf.TrueTypeFont()], overwrite: true);
        Assert.True(replaced.OverallSuccess);
        Assert.Equal(PreflightStatus.Pass, preflight.Inspect(output).Status);
    }

    [Fact]
    public void Descriptor_shared_by_two_fonts_gets_one_program()
    {
        FontRepairResult result = Repair(pdf =>
        {
            // One unembedded descriptor object referenced by both fonts.
            int descriptor = pdf.Descriptor("DejaVuSans", embed: false);
            return [pdf.TrueTypeFont(sharedDescriptor: descriptor), pdf.TrueTypeFont(sharedDescriptor: descriptor)];
        });

        Assert.True(result.OverallSuccess, string.Join("; ", result.Errors));
        Assert.All(result.Fonts, font => Assert.Equal(FontRepairDisposition.Repaired, font.Disposition));
        // Both entries report the same descriptor.
        Assert.Single(result.Fonts.Select(font => font.DescriptorObjectId).Distinct());
        // One program of about 700 kB, not two.
        Assert.InRange(result.RepairedBytes!.Value - result.OriginalBytes, 500_000, 1_000_000);
    }

    [Fact]
    public void Shared_descriptor_is_left_alone_when_one_of_its_fonts_is_rejected()
    {
        FontRepairResult result = Repair(pdf =>
        {
            int descriptor = pdf.Descriptor("DejaVuSans", embed: false);
            // The second font claims width 10 for e, which is used on both pages, so that font is
            // rejected.
            return [pdf.TrueTypeFont(sharedDescriptor: descriptor), pdf.TrueTypeFont(sharedDescriptor: descriptor, widthOverrides: new Dictionary<int, double> { ['e'] = 10 })];
        });

        // Rejecting one font of a shared descriptor also rejects the other, so the descriptor gets
        // no program.
        Assert.All(result.Fonts, font => Assert.Equal(FontRepairDisposition.Rejected, font.Disposition));
        Assert.All(preflight.Inspect(result.OutputPath).Fonts, font => Assert.False(font.Embedded));
    }

    [Fact]
    public void Embedded_font_of_any_type_is_already_compatible_and_a_Type3_font_stays_unsupported()
    {
        // An unembedded TrueType font and a Type0 font that already counts as compatible.
        FontRepairResult result = Repair(pdf => [pdf.TrueTypeFont(), pdf.Type0Font()]);

        Assert.True(result.OverallSuccess, string.Join("; ", result.Errors));
        Assert.Equal(FontRepairFailure.None, result.Failure);
        // Entries follow the order in which the fonts were added.
        Assert.Equal([FontRepairDisposition.Repaired, FontRepairDisposition.AlreadyCompatible], result.Fonts.Select(font => font.Disposition));
        Assert.Equal(PreflightStatus.Pass, preflight.Inspect(result.OutputPath).Status);

        // overwrite is needed because the first repair already wrote out.pdf.
        FontRepairEntry type3 = Assert.Single(Repair(pdf => [pdf.Type3Font()], overwrite: true).Fonts);
        Assert.Equal((FontRepairDisposition.Rejected, FontRepairIssue.Unsupported), (type3.Disposition, type3.Issue));
    }
}
