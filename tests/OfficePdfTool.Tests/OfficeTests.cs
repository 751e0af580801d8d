/*
 * Tests the Office-side preparation steps on small packages built by TestOffice. PowerPoint
 * equation previews that wrap an EMF are unwrapped into a temporary copy, and metafile font faces
 * are rewritten for substitution candidates. Word formatting-only runs and referenced styles are
 * substituted, and the owned Office process wrappers are stopped or refused. Input packages are
 * left unmodified; rewrites go to a copy in the work directory or to a package created there. The
 * process test starts the sleep command, so it needs that program on the path.
 */
using System.Diagnostics;
using System.Text;
using OfficePdfTool.Core;
using OfficePdfTool.Office;

namespace OfficePdfTool.Tests;

public class OfficeTests
{
    /// <summary>
    /// An owned work directory that starts empty; one test checks that it stays empty.
    /// </summary>
    private readonly string work = TestOffice.OwnedDirectory();
    private readonly string input = Path.Combine(TestPdf.NewDirectory(), "talk.pptx");
    /// <summary>
    /// An EMF with two font records, each given as face, weight, a flag and text; the first
    /// record's text is x + y.
    /// </summary>
    private readonly byte[] emf = TestOffice.Emf(("Times New Roman", 700, true, "x + y"), ("Arial", 400, false, "z"));

    [Fact]
    public void Equation_previews_that_wrap_an_EMF_are_replaced_in_a_temporary_copy()
    {
        // Flips one byte near the end of a second wrapped EMF, so that its preview is not replaced
        // and gives a warning.
        byte[] damaged = TestOffice.WmfWithEmf(emf);
        damaged[^20] ^= 0xFF;
        // Slides 1 and 3 use image1, slide 2 has no picture, and slide 4 uses the damaged image2.
        TestOffice.Presentation(input, ["image1.wmf", null, "image1.wmf", "image2.wmf"],
            new Dictionary<string, byte[]> { ["image1.wmf"] = TestOffice.WmfWithEmf(emf), ["image2.wmf"] = damaged });

        PowerPointPreparedSource prepared = new PowerPointPdfExporter().PrepareSource(input, work);

        // A copy named substituted.pptx is made in the work directory because a preview was
        // replaced.
        Assert.Equal(Path.Combine(work, "substituted.pptx"), prepared.Path);
        PowerPointPreviewNormalization preview = Assert.Single(prepared.Previews);
        Assert.Equal("/ppt/media/image1.wmf", preview.Part);
        // There is one normalization per replaced part, listing every slide that uses it.
        Assert.Equal([1, 3], preview.Slides);
        Assert.Contains("/ppt/media/image2.wmf", Assert.Single(prepared.Warnings));
        // The unwrapped EMF is written byte for byte as a new .emf part, while the damaged WMF
        // stays as it was.
        Assert.Equal(emf, TestOffice.Entry(prepared.Path, "ppt/media/image1.emf"));
        Assert.Equal(damaged, TestOffice.Entry(prepared.Path, "ppt/media/image2.wmf"));
        // Slide relationships are repointed to the new part, and its content type is registered.
        Assert.Contains("../media/image1.emf", Encoding.UTF8.GetString(TestOffice.Entry(prepared.Path, "ppt/slides/_rels/slide3.xml.rels")));
        Assert.Contains("image/x-emf", Encoding.UTF8.GetString(TestOffice.Entry(prepared.Path, "[Content_Types].xml")));
        // The input itself is left as it was.
        Assert.Equal(emf, WmfEmbeddedEmf.Extract(TestOffice.Entry(input, "ppt/media/image1.wmf")));
    }

    [Fact]
    public void Presentation_without_equation_previews_passes_through_unchanged()
    {
        // Two slides without pictures.
        TestOffice.Presentation(input, [null, null], new Dictionary<string, byte[]>());

        PowerPointPreparedSource prepared = new PowerPointPdfExporter().PrepareSource(input, work);

        // With nothing to replace, the input path itself is returned and nothing is written to the
        // work directory.
        Assert.Equal(input, prepared.Path);
        Assert.Empty(prepared.Previews);
        Assert.Empty(prepared.Warnings);
        Assert.Empty(Directory.EnumerateFileSystemEntries(work));
    }

    [Fact]
    public void Metafile_font_of_the_candidate_style_gets_the_explicit_face_and_counts_its_text()
    {
        TestOffice.Presentation(input, ["image1.wmf", "image1.wmf"], new Dictionary<string, byte[]> { ["image1.wmf"] = TestOffice.WmfWithEmf(emf) });
        // Prepares the copy first, so the metafile exists as image1.emf inside it.
        string copy = new PowerPointPdfExporter().PrepareSource(input, work).Path;
        // A bold italic candidate that asks for an explicit face in the metafile.
        var boldItalic = new FontSubstitutionCandidate("Times New Roman,BoldItalic", "Times New Roman", OfficeFontStyle.BoldItalic, [1], "not found") { UseExplicitMetafileFace = true };
        // A regular-style variant and, below, a variant without the explicit-face flag; neither
        // produces a usage here.
        var regular = boldItalic with { PdfFontName = "Times New Roman", Style = OfficeFontStyle.Regular };
        var warnings = new List<string>();

        IReadOnlyList<FontSubstitutionUsage> usage = PowerPointMetafileSubstitution.Apply(copy, [boldItalic, regular, boldItalic with { UseExplicitMetafileFace = false }], warnings);

        FontSubstitutionUsage applied = Assert.Single(usage);
        Assert.Equal(boldItalic, applied.Font);
        // x + y has three characters besides spaces, counted as one range in the single
        // bold-italic record.
        Assert.Equal((3, 1), (applied.Characters, applied.Ranges));
        // Both slides use image1, so both source pages are reported, and the area is the renamed
        // EMF part.
        Assert.Equal([1, 2], applied.SourcePages);
        Assert.Equal(["/ppt/media/image1.emf"], applied.Areas);
        Assert.Empty(warnings);
        // EMF face names are UTF-16, so the part is decoded as Unicode before searching.
        string faces = Encoding.Unicode.GetString(TestOffice.Entry(copy, "ppt/media/image1.emf"));
        // The Times New Roman record gets the explicit bold italic face, and the Arial record
        // keeps its face.
        Assert.Contains("Times New Roman Bold Italic", faces);
        Assert.Contains("Arial", faces);
    }

    [Fact]
    public void Formatting_only_substitution_changes_marks_empty_runs_and_referenced_styles_but_not_visible_text()
    {
        const string W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        // Builds a run-properties element with the ascii and hAnsi fonts set to the given face.
        string Fonts(string face) => $"""<w:rPr><w:rFonts w:ascii="{face}" w:hAnsi="{face}"/></w:rPr>""";
        string path = Path.Combine(work, "substituted.docx");
        // The Heading1 paragraph's mark, its visible run and its space-only run all use Garamond.
        // The styles part defines Heading1 and an unreferenced style, both with Garamond.
        TestOffice.Package(path, new Dictionary<string, string>
        {
            ["word/document.xml"] = $"""<w:document xmlns:w="{W}"><w:body><w:p><w:pPr><w:pStyle w:val="Heading1"/>{Fonts("Garamond")}</w:pPr><w:r>{Fonts("Garamond")}<w:t>Visible</w:t></w:r><w:r>{Fonts("Garamond")}<w:t xml:space="preserve"> </w:t></w:r></w:p></w:body></w:document>""",
            ["word/styles.xml"] = $"""<w:styles xmlns:w="{W}"><w:style w:type="paragraph" w:styleId="Heading1"><w:name w:val="heading 1"/>{Fonts("Garamond")}</w:style><w:style w:type="paragraph" w:styleId="Unused">{Fonts("Garamond")}</w:style></w:styles>""",
        });
        var candidate = new FontSubstitutionCandidate("Garamond", "Garamond", OfficeFontStyle.Regular, [2], "not found") { AllowStyleSubstitution = true };

        // Apply handles runs and paragraph marks, and ApplyReferencedStyles handles only the
        // styles the document references.
        FontSubstitutionUsage marks = Assert.Single(WordFormattingOnlySubstitution.Apply(path, [candidate]));
        FontSubstitutionUsage styles = Assert.Single(WordFormattingOnlySubstitution.ApplyReferencedStyles(path, [candidate]));

        // No visible character changes; the paragraph mark and the space-only run are the two
        // formatting-only ranges.
        Assert.Equal((0, 2, 2), (marks.Characters, marks.Ranges, marks.FormattingOnlyRanges));
        Assert.Contains(marks.FormattingLocations, location => location.Contains("paragraph mark"));
        Assert.Equal(["Referenced Word style: heading 1 (ID Heading1)"], styles.FormattingLocations);
        string document = Encoding.UTF8.GetString(TestOffice.Entry(path, "word/document.xml"));
        // Of six Garamond attributes, two remain: those on the Visible run.
        Assert.Equal(2, document.Split("Garamond").Length - 1);
        Assert.Contains("""<w:rFonts w:ascii="Garamond" w:hAnsi="Garamond" /></w:rPr><w:t>Visible""", document);
        string definitions = Encoding.UTF8.GetString(TestOffice.Entry(path, "word/styles.xml"));
        // Heading1 loses its Garamond, and the Unused style keeps both attributes.
        Assert.Equal(2, definitions.Split("Garamond").Length - 1);
    }

    [Fact]
    public void Owned_process_is_stopped_checked_and_refused_after_the_deadline()
    {
        // Starts sleep for the given number of seconds as a child process to own.
        static Process Start(string seconds) => Process.Start(new ProcessStartInfo("sleep", seconds))!;

        using (var owned = new OwnedPowerPointProcess())
        {
            Process child = Start("30");
            owned.Register(child);
            Assert.Equal(child.Id, owned.ProcessId);
            // CancelAndStop returns null after stopping the registered process, which has then
            // exited.
            Assert.Null(owned.CancelAndStop());
            Assert.True(child.HasExited);
        }
        using (var owned = new OwnedWordProcess())
        {
            owned.Register(Start("0"));
            // A process that ends on its own passes EnsureExited.
            Assert.Null(owned.EnsureExited());
        }
        using (var owned = new OwnedWordProcess())
        {
            // Cancelling before any registration returns a non-null result.
            Assert.NotNull(owned.CancelAndStop());
            Process late = Start("30");
            // After cancellation a new registration throws, and the refused process is expected to
            // be stopped too, exiting well before its 30 seconds.
            Assert.Throws<OperationCanceledException>(() => owned.Register(late));
            Assert.True(late.WaitForExit(5000));
        }
    }
}
