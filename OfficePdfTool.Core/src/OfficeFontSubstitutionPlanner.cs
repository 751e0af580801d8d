/*
 * Turns a failed font repair into font substitution candidates, matches them against Office text
 * runs, and summarises what was applied. Create groups rejected PDF fonts by name. For Times New
 * Roman with known incompatible glyphs, it splits a face into one targeted-symbol candidate per
 * code point. ParseFace and SameFamily reduce PDF and family names to comparable forms for Create,
 * Matches and the glyph checks. CandidateKey is the identity that MergeUsage and Warnings use to
 * pair usage records with candidates.
 */
namespace OfficePdfTool.Core;

public static partial class OfficeFontSubstitutionPlanner
{
    /// <summary>
    /// Merges records whose fonts share a CandidateKey, keeping the first font and summing counts.
    /// Pages are de-duplicated and sorted, areas are de-duplicated in first-seen order, and symbol
    /// and formatting locations are concatenated with duplicates kept.
    /// </summary>
    public static IReadOnlyList<FontSubstitutionUsage> MergeUsage(
        IEnumerable<FontSubstitutionUsage> usages) =>
        usages
            .GroupBy(item => CandidateKey(item.Font), StringComparer.Ordinal)
            .Select(group => new FontSubstitutionUsage(
                group.First().Font,
                group.Sum(item => item.Characters),
                group.Sum(item => item.Ranges),
                group.SelectMany(item => item.SourcePages).Distinct().Order().ToArray(),
                group.SelectMany(item => item.Areas).Distinct().ToArray())
            {
                SymbolLocations = group.SelectMany(item => item.SymbolLocations).ToArray(),
                FormattingOnlyRanges = group.Sum(item => item.FormattingOnlyRanges),
                FormattingLocations = group.SelectMany(item => item.FormattingLocations).ToArray()
            })
            .ToArray();

    /// <summary>
    /// Formats with the invariant culture so numbers and booleans give the same key on any machine.
    /// Source pages and detail are left out, so candidates differing only in those share a key.
    /// </summary>
    public static string CandidateKey(FontSubstitutionCandidate font) =>
        FormattableString.Invariant($"{font.PdfFontName}|{font.SourceFamily}|{font.Style}|{font.IsTargetedSymbol}|{font.TargetUnicodeCodePoint}|{font.UseExplicitMetafileFace}|{font.RestrictedSourceCharacters}");

    public static IReadOnlyList<FontSubstitutionCandidate> Create(FontRepairResult repair)
    {
        // Candidates exist only for an unsupported-font failure whose before preflight did not end
        // in a processing error; anything else yields an empty list.
        if (repair.Failure != FontRepairFailure.UnsupportedFont ||
            repair.Before?.Status == PreflightStatus.ProcessingError)
        {
            return [];
        }

        // Only fonts rejected for a resolution or unsupported issue count. Objects sharing a PDF
        // font name (ordinal) become one candidate.
        return repair.Fonts
            .Where(font => font.Disposition == FontRepairDisposition.Rejected &&
                font.Issue is FontRepairIssue.Resolution or FontRepairIssue.Unsupported)
            .GroupBy(font => font.PdfFontName, StringComparer.Ordinal)
            .SelectMany(group =>
            {
                var first = group.First();
                var installed = first.Resolution?.Font;
                // The face comes from the first object in the group, preferring the installed
                // family and style its resolution reports.
                var face = ParseFace(first.PdfFontName, installed?.Family, installed?.Style);
                var ids = group.Select(item => item.FontObjectId).ToHashSet(StringComparer.Ordinal);
                // Pages come from the before report's fonts whose object ids are in this group;
                // with no before report the list is empty.
                var sourcePages = repair.Before?.Fonts
                    .Where(font => ids.Contains(font.ObjectId))
                    .SelectMany(font => font.Pages)
                    .Distinct()
                    .Order()
                    .ToArray()
                    ?? [];
                var candidate = new FontSubstitutionCandidate(
                    first.PdfFontName,
                    face.SourceFamily,
                    face.Style,
                    sourcePages,
                    string.Join("; ", group.Select(item => item.Detail).Distinct()))
                {
                    // Style substitution is disallowed when any other font outside the rejected
                    // set belongs to the same family. For example, an accepted Times New Roman
                    // Bold blocks style changes for a rejected Times New Roman Italic.
                    AllowStyleSubstitution = !repair.Fonts.Any(other =>
                        !(other.Disposition == FontRepairDisposition.Rejected &&
                            other.Issue is FontRepairIssue.Resolution or FontRepairIssue.Unsupported) &&
                        SameFamily(ParseFace(
                            other.PdfFontName,
                            other.Resolution?.Font?.Family).SourceFamily,
                            face.SourceFamily))
                };
                // Splitting applies only when every object in the group is unsupported, has
                // complete glyph usage and lists at least one incompatible glyph.
                if (SameFamily(face.SourceFamily, "Times New Roman") &&
                    group.All(item =>
                        item.Issue == FontRepairIssue.Unsupported &&
                        item.GlyphUsageComplete &&
                        item.IncompatibleUsedGlyphs.Count > 0))
                {
                    // Code points are de-duplicated, sorted and kept only where the fallback names
                    // a family. If none remain, the group yields no candidate at all.
                    var codes = group
                        .SelectMany(item => item.IncompatibleUsedGlyphs)
                        .Select(item => item.UnicodeCodePoint)
                        .Distinct()
                        .Order()
                        .Where(code => IncompatibleGlyphFallback.FontFamily(code) is not null)
                        .ToArray();
                    // Each copy differs by its target code point, so CandidateKey keeps them apart
                    // in merging and warnings.
                    return codes.Select(code => candidate with
                    {
                        IsTargetedSymbol = true,
                        TargetUnicodeCodePoint = code
                    });
                }
                return [candidate];
            })
            .ToArray();
    }

    public static (string SourceFamily, OfficeFontStyle Style) ParseFace(
        string pdfName,
        string? family = null,
        string? style = null)
    {
        // A name the classifier marks as subset loses its first seven characters, the six-letter
        // tag and '+' of PDF subset names.
        var parsedName = FontSubsetNames.Classify(pdfName) == FontSubsetStatus.Yes
            ? pdfName[7..]
            : pdfName;
        // Bold and italic come from the installed style unless it is null or "(unavailable)". The
        // family is still taken from the PDF name.
        var face = style is not null and not "(unavailable)" ? style : parsedName;
        var value = OfficeFontStyle.Regular;
        // "demi" counts as bold and "oblique" as italic. For example, "Arial-BoldObliqueMT" gives
        // Bold and Italic.
        if (face.Contains("bold", StringComparison.OrdinalIgnoreCase) ||
            face.Contains("demi", StringComparison.OrdinalIgnoreCase)) value |= OfficeFontStyle.Bold;
        if (face.Contains("italic", StringComparison.OrdinalIgnoreCase) ||
            face.Contains("oblique", StringComparison.OrdinalIgnoreCase)) value |= OfficeFontStyle.Italic;
        // Strips a trailing face word and an optional MT suffix, then separators; for example
        // "TimesNewRomanPS-BoldMT" becomes "TimesNewRomanPS" and then "Times New Roman". "Roman"
        // is a face word only after a hyphen, as in "Times-Roman", so "TimesNewRoman" and
        // "Times New Roman" keep their family.
        var baseFamily = FaceSuffix().Replace(parsedName, "").Trim([' ', '-', ',']);
        if (baseFamily.Equals("TimesNewRomanPS", StringComparison.OrdinalIgnoreCase)) baseFamily = "Times New Roman";
        // This rewrites any casing, such as "ARIAL", to the canonical spelling.
        if (baseFamily.Equals("Arial", StringComparison.OrdinalIgnoreCase)) baseFamily = "Arial";
        // A non-blank installed family always overrides the family parsed from the PDF name.
        return (string.IsNullOrWhiteSpace(family) ? baseFamily : family, value);
    }

    public static bool SameFamily(string first, string second)
    {
        // Null or empty names never match, not even each other.
        if (string.IsNullOrEmpty(first) || string.IsNullOrEmpty(second))
        {
            return false;
        }
        static string Compact(string value) => new(value.Where(char.IsLetterOrDigit).ToArray());
        // Only letters and digits are compared, ignoring case, so "Times New Roman" equals
        // "times-newroman" but not "TimesNewRomanPS".
        return string.Equals(Compact(first), Compact(second), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Style must be equal exactly, so a bold-italic run does not match a bold-only candidate.
    /// Candidates already at their target face never match.
    /// </summary>
    public static bool Matches(
        FontSubstitutionCandidate candidate,
        string family,
        bool bold,
        bool italic) =>
        !candidate.IsAlreadyTarget &&
        SameFamily(candidate.SourceFamily, family) &&
        candidate.Style == (OfficeFontStyle.Regular |
            (bold ? OfficeFontStyle.Bold : 0) |
            (italic ? OfficeFontStyle.Italic : 0));

    public static bool TargetsMultiplicationSign(
        FontSubstitutionCandidate candidate,
        string text,
        string family,
        bool bold,
        bool italic,
        bool equation) =>
        candidate.TargetUnicodeCodePoint == 0x00D7 && TargetsGlyph(
            candidate, text, family, bold, italic, equation);

    /// <summary>
    /// The run text must be exactly the target character, outside an equation, in a Times New Roman
    /// source with a matching family and style.
    /// </summary>
    public static bool TargetsGlyph(
        FontSubstitutionCandidate candidate,
        string text,
        string family,
        bool bold,
        bool italic,
        bool equation) =>
        candidate.IsTargetedSymbol && text == candidate.TargetCharacter &&
        !equation &&
        SameFamily(candidate.SourceFamily, "Times New Roman") &&
        Matches(candidate, family, bold, italic);

    /// <summary>
    /// Failure outranks substitution, and a null report counts as no substitution.
    /// </summary>
    public static string Outcome(
        bool passed,
        OfficeFontSubstitutionReport? substitution) =>
        !passed ? "FAIL" :
        substitution?.HasSubstitutions == true
            ? "PASS WITH FONT SUBSTITUTION"
            : "PASS";

    public static IReadOnlyList<string> Warnings(
        OfficeFontSubstitutionReport report,
        int? beforePages,
        int? afterPages)
    {
        var warnings = new List<string>();
        foreach (var candidate in report.Candidates)
        {
            // Pairs each candidate with its applied usage through CandidateKey. A missing record
            // or zero ranges means nothing was substituted for it.
            var applied = report.Applied.FirstOrDefault(
                item => CandidateKey(item.Font) == CandidateKey(candidate));
            if (applied is null || applied.Ranges == 0)
            {
                warnings.Add(candidate.IsAlreadyTarget
                    ? $"{candidate.PdfFontName} is already {candidate.ReplacementFace}; substituting it to itself cannot repair the rejected PDF structure. Its source formatting was left unchanged."
                    : $"No accessible source text matched unresolved face {candidate.PdfFontName} ({candidate.SourceFamily}, {candidate.Style}). Final preflight remains mandatory.");
            }
        }
        if (report.HasSubstitutions)
        {
            // Counts distinct page numbers across all applied usages, so a page shared by two
            // faces counts once.
            var pages = report.Applied.SelectMany(item => item.SourcePages).Distinct().Count();
            warnings.Add($"Font substitution affected approximately {report.Applied.Sum(item => item.Characters)} characters in {pages} source pages/slides. Office re-rendered the temporary copy; review changed line wrapping and layout visually.");
        }
        // The page-count warning needs both counts known and different.
        if (beforePages.HasValue && afterPages.HasValue && beforePages != afterPages)
        {
            warnings.Add($"PAGE COUNT CHANGED AFTER FONT SUBSTITUTION: {beforePages} -> {afterPages}. Review pagination before printing.");
        }
        return warnings;
    }

    /// <summary>
    /// Every part is optional and anchored at the end, so the pattern always matches. Replace
    /// removes the longest trailing face word with its separator, or "-Roman", together with an
    /// optional "MT".
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(
        @"(?:[ ,\-]?(?:BoldItalic|BoldOblique|DemiItalic|Bold|Italic|Oblique|Regular)|-Roman)?(?:MT)?$",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
    private static partial System.Text.RegularExpressions.Regex FaceSuffix();
}
