/*
 * Unit tests for the Office and PowerPoint substitution planners, built on hand-made repair
 * results so no PDF or font file is touched. Small factories build a passing report, rejected
 * repair entries and inspected fonts, and each test varies only the fields its rule depends on.
 */
using OfficePdfTool.Core;

namespace OfficePdfTool.Tests;

public class SubstitutionPlannerTests
{
    private static readonly PreflightReport Pass = new("a.pdf", 3, PreflightStatus.Pass, [], [], []);

    /// <summary>
    /// Every entry is rejected with an exact-font-not-found resolution and complete glyph usage;
    /// its detail text is "detail " plus the id, which the joined reason assertion relies on.
    /// </summary>
    private static FontRepairEntry Rejected(string id, string name, FontRepairIssue issue, params FontWidthMismatch[] incompatible) =>
        new(id, null, name, FontRepairDisposition.Rejected, new FontResolution(name, null, null, "not found") { Issue = FontResolutionIssue.ExactFontNotFound }, "detail " + id)
        {
            Issue = issue,
            GlyphUsageComplete = true,
            IncompatibleUsedGlyphs = incompatible
        };

    /// <summary>
    /// Before and after are the same report, and the failure is UnsupportedFont, the state in which
    /// the planner proposes candidates; the first test shows that None gives none.
    /// </summary>
    private static FontRepairResult Repair(PreflightReport before, params FontRepairEntry[] fonts) =>
        new("in.pdf", "out.pdf", true, before, before, fonts, 1, 2, FontRepairFailure.UnsupportedFont, []);

    /// <summary>
    /// An unembedded TrueType font seen on the given pages, with every other list empty; candidate
    /// pages are taken from these entries by object id.
    /// </summary>
    private static FontInspectionResult Seen(string id, string name, params int[] pages) =>
        new(id, name, "TrueType", "", false, FontSubsetStatus.No, false, [], pages, [], []);

    [Fact]
    public void Candidates_come_from_rejected_fonts_grouped_by_name_with_their_pages()
    {
        // Two objects of the same face, on pages 3 and 1, collapse into one candidate with the
        // pages sorted, while the restricted-license font yields nothing.
        PreflightReport before = Pass with { Status = PreflightStatus.Fail, Fonts = [Seen("1 0 R", "Garamond,Bold", 3), Seen("2 0 R", "Garamond,Bold", 1)] };
        FontRepairResult repair = Repair(before,
            Rejected("1 0 R", "Garamond,Bold", FontRepairIssue.Resolution),
            Rejected("2 0 R", "Garamond,Bold", FontRepairIssue.Resolution),
            Rejected("3 0 R", "Locked", FontRepairIssue.RestrictedLicense));

        FontSubstitutionCandidate candidate = Assert.Single(OfficeFontSubstitutionPlanner.Create(repair));
        Assert.Equal(("Garamond", OfficeFontStyle.Bold), (candidate.SourceFamily, candidate.Style));
        Assert.Equal([1, 3], candidate.OriginalPdfPages);
        // Reasons are joined with a semicolon and a space, in entry order.
        Assert.Equal("detail 1 0 R; detail 2 0 R", candidate.Reason);
        Assert.True(candidate.AllowStyleSubstitution);
        Assert.Equal("Times New Roman Bold", candidate.ReplacementFace);
        // No candidates when repair did not fail, or when the source preflight could not be
        // processed.
        Assert.Empty(OfficeFontSubstitutionPlanner.Create(repair with { Failure = FontRepairFailure.None }));
        Assert.Empty(OfficeFontSubstitutionPlanner.Create(repair with { Before = before with { Status = PreflightStatus.ProcessingError } }));
    }

    [Fact]
    public void Times_New_Roman_with_incompatible_used_glyphs_becomes_one_targeted_candidate_per_glyph()
    {
        // Three used glyphs whose widths disagree, the multiplication sign, the euro sign and the
        // em dash, each given by character code and Unicode code point.
        FontRepairResult repair = Repair(Pass, Rejected("1 0 R", "TimesNewRomanPSMT", FontRepairIssue.Unsupported,
            new FontWidthMismatch(215, 0xD7, 600, 564), new FontWidthMismatch(128, 0x20AC, 500, 400), new FontWidthMismatch(151, 0x2014, 1000, 900)));

        IReadOnlyList<FontSubstitutionCandidate> candidates = OfficeFontSubstitutionPlanner.Create(repair);

        // The euro sign has no approved fallback, so it gets no candidate.
        Assert.Equal([(0xD7, "Cambria Math"), (0x2014, "Cambria")], candidates.Select(candidate => (candidate.TargetUnicodeCodePoint, candidate.ReplacementFamily)));
        Assert.All(candidates, candidate => Assert.True(candidate.IsTargetedSymbol));
        // PowerPoint keeps one candidate per replacement family; only the multiplication sign needs
        // no restriction, since it is the one glyph its symbol pass changes.
        Assert.Equal(["", "—"], PowerPointFontSubstitutionPlanner.Create(repair).Select(candidate => candidate.RestrictedSourceCharacters));
    }

    [Fact]
    public void PowerPoint_planner_restricts_edits_to_incompatible_characters_and_names_missing_Times_styles_explicitly()
    {
        // A Calibri width mismatch on A only: the candidate is limited to that character and may
        // not switch style.
        FontRepairResult restricted = Repair(Pass, Rejected("1 0 R", "Calibri", FontRepairIssue.Unsupported, new FontWidthMismatch(65, 'A', 600, 500)));
        FontSubstitutionCandidate candidate = Assert.Single(PowerPointFontSubstitutionPlanner.Create(restricted));
        Assert.Equal("A", candidate.RestrictedSourceCharacters);
        Assert.False(candidate.AllowStyleSubstitution);
        // A run made of A and a space matches, while one that also holds B does not.
        Assert.True(candidate.MatchesSourceText("A A") && !candidate.MatchesSourceText("AB"));

        // A Times New Roman style that cannot be resolved is named as a full face for the
        // metafile, and is not marked as already the target.
        FontRepairResult missingStyle = Repair(Pass, Rejected("1 0 R", "Times New Roman,BoldItalic", FontRepairIssue.Resolution));
        FontSubstitutionCandidate explicitFace = Assert.Single(PowerPointFontSubstitutionPlanner.Create(missingStyle));
        Assert.True(explicitFace.UseExplicitMetafileFace);
        Assert.Equal("Times New Roman Bold Italic", explicitFace.ReplacementFace);
        Assert.False(explicitFace.IsAlreadyTarget);
    }

    /// <summary>
    /// Subset tags and PostScript suffixes are stripped; a non-empty family and style read from the
    /// font win over the PDF name, so Semibold Demi counts as Bold, while an empty family falls
    /// back to the name, where Oblique means Italic.
    /// </summary>
    [Theory]
    [InlineData("ABCDEF+TimesNewRomanPS-BoldItalicMT", null, null, "Times New Roman", OfficeFontStyle.BoldItalic)]
    [InlineData("Arial,Italic", null, null, "Arial", OfficeFontStyle.Italic)]
    [InlineData("Garamond", "Garamond Premier", "Semibold Demi", "Garamond Premier", OfficeFontStyle.Bold)]
    [InlineData("Foo-Oblique", "", "(unavailable)", "Foo", OfficeFontStyle.Italic)]
    [InlineData("Times New Roman", null, null, "Times New Roman", OfficeFontStyle.Regular)]
    public void ParseFace_strips_subset_tag_and_style_words(string pdfName, string? family, string? style, string expectedFamily, OfficeFontStyle expectedStyle) =>
        Assert.Equal((expectedFamily, expectedStyle), OfficeFontSubstitutionPlanner.ParseFace(pdfName, family, style));

    [Fact]
    public void Outcome_and_warnings_report_substitutions_misses_and_page_count_changes()
    {
        // Only Garamond appears in Applied, so Futura counts as a planned but missed substitution.
        var applied = new FontSubstitutionCandidate("Garamond", "Garamond", OfficeFontStyle.Regular, [1], "r");
        var missed = new FontSubstitutionCandidate("Futura", "Futura", OfficeFontStyle.Bold, [2], "r");
        var report = new OfficeFontSubstitutionReport(Repair(Pass), [applied, missed], "copy.docx")
        {
            Applied = [new FontSubstitutionUsage(applied, 12, 2, [1, 4], [])]
        };

        // Page counts are 5 before and 6 after the substituted pass.
        IReadOnlyList<string> warnings = OfficeFontSubstitutionPlanner.Warnings(report, 5, 6);

        // Warnings come in this order: missed fonts, applied usage, then the page count change.
        Assert.Equal(3, warnings.Count);
        Assert.Contains("Futura", warnings[0]);
        Assert.Contains("12 characters in 2 source pages", warnings[1]);
        Assert.StartsWith("PAGE COUNT CHANGED AFTER FONT SUBSTITUTION: 5 -> 6", warnings[2]);
        Assert.Equal("PASS WITH FONT SUBSTITUTION", OfficeFontSubstitutionPlanner.Outcome(true, report));
        Assert.Equal("PASS", OfficeFontSubstitutionPlanner.Outcome(true, report with { Applied = [] }));
        Assert.Equal("FAIL", OfficeFontSubstitutionPlanner.Outcome(false, report));
    }

    [Fact]
    public void Merged_usage_sums_per_candidate_key_and_sorts_pages()
    {
        // Usage is keyed by candidate, so the Bold variant of the same family stays a separate
        // entry.
        var font = new FontSubstitutionCandidate("A", "A", OfficeFontStyle.Regular, [], "r");
        IReadOnlyList<FontSubstitutionUsage> merged = OfficeFontSubstitutionPlanner.MergeUsage([
            new FontSubstitutionUsage(font, 3, 1, [4, 2], ["header"]),
            new FontSubstitutionUsage(font, 5, 2, [2], ["body"]),
            new FontSubstitutionUsage(font with { Style = OfficeFontStyle.Bold }, 1, 1, [1], [])]);

        Assert.Equal(2, merged.Count);
        // 3 + 5 characters and 1 + 2 ranges; pages 4, 2 and 2 merge to 2 and 4 without the
        // duplicate.
        Assert.Equal((8, 3), (merged[0].Characters, merged[0].Ranges));
        Assert.Equal([2, 4], merged[0].SourcePages);
    }
}
