/*
 * Refines the general Office font substitution candidates for PowerPoint re-export. Some
 * candidates are narrowed to the characters proven incompatible, and certain styled Times New
 * Roman candidates are marked to use an explicit face. Duplicates are then collapsed, so each
 * grouping key yields one candidate.
 */
namespace OfficePdfTool.Core;

public static class PowerPointFontSubstitutionPlanner
{
    public static IReadOnlyList<FontSubstitutionCandidate> Create(FontRepairResult repair) =>
        OfficeFontSubstitutionPlanner.Create(repair)
            .Select(candidate =>
            {
                // Rejected fonts in the repair result that share the candidate's PDF font name;
                // both refinements below need at least one.
                var affectedFonts = repair.Fonts
                    .Where(font => font.PdfFontName == candidate.PdfFontName &&
                        font.Disposition == FontRepairDisposition.Rejected)
                    .ToArray();
                // Restriction applies only when every affected font is Unsupported, has complete
                // glyph usage and has at least one incompatible glyph. Code points must lie in
                // 0x21–0xFFFF and not be surrogates, so the cast to char keeps the value and
                // controls and space are excluded. For example, glyphs U+2212 and U+00B1 give
                // "±−", sorted by char value.
                if (!candidate.IsTargetedSymbol && !candidate.IsAlreadyTarget &&
                    affectedFonts.Length > 0 &&
                    affectedFonts.All(font =>
                        font.Issue == FontRepairIssue.Unsupported &&
                        font.GlyphUsageComplete &&
                        font.IncompatibleUsedGlyphs.Count > 0 &&
                        font.IncompatibleUsedGlyphs.All(glyph =>
                            glyph.UnicodeCodePoint >= 0x21 &&
                            glyph.UnicodeCodePoint <= 0xFFFF &&
                            !char.IsSurrogate((char)glyph.UnicodeCodePoint))))
                    return candidate with
                    {
                        RestrictedSourceCharacters = string.Concat(
                            affectedFonts
                                .SelectMany(font => font.IncompatibleUsedGlyphs)
                                .Select(glyph => (char)glyph.UnicodeCodePoint)
                                .Distinct()
                                .Order()),
                        AllowStyleSubstitution = false,
                        Reason = candidate.Reason +
                            " Restrict temporary PowerPoint source edits to the proven incompatible characters; preserve other characters and matching style."
                    };
                // Regular style maps to null, which leaves the candidate unchanged below.
                string? styleName = candidate.Style switch
                {
                    OfficeFontStyle.Bold => "Bold",
                    OfficeFontStyle.Italic => "Italic",
                    OfficeFontStyle.BoldItalic => "BoldItalic",
                    _ => null
                };
                // The explicit-face rewrite needs an exact PDF name such as "Times New Roman,Bold"
                // for a Bold candidate whose family is Times New Roman. Every affected font must
                // also have failed resolution with ExactFontNotFound.
                if (candidate.IsTargetedSymbol ||
                    styleName == null ||
                    candidate.SourceFamily != "Times New Roman" ||
                    candidate.PdfFontName != $"Times New Roman,{styleName}" ||
                    affectedFonts.Length == 0 ||
                    !affectedFonts.All(font =>
                        font.Issue == FontRepairIssue.Resolution &&
                        font.Resolution?.Issue ==
                            FontResolutionIssue.ExactFontNotFound))
                {
                    return candidate;
                }
                return candidate with
                {
                    UseExplicitMetafileFace = true,
                    AllowStyleSubstitution = false,
                    Reason = candidate.Reason +
                        " Select the same Times New Roman style by its explicit full face name in a temporary PowerPoint vector preview; no PDF alias or ordinary-text change."
                };
            })
            .GroupBy(candidate => candidate.IsTargetedSymbol
                ? $"{candidate.PdfFontName}|{candidate.SourceFamily}|{candidate.Style}|{candidate.ReplacementFamily}"
                : OfficeFontSubstitutionPlanner.CandidateKey(candidate),
                StringComparer.Ordinal)
            .Select(group =>
            {
                // Symbol candidates are grouped by their own key rather than CandidateKey. The
                // first candidate of each group is kept; it gains the sorted, distinct
                // TargetCharacter values as restricted characters only when some candidate in the
                // group targets a character other than '×'.
                if (!group.First().IsTargetedSymbol ||
                    !group.Any(candidate => candidate.TargetUnicodeCodePoint != '×'))
                {
                    return group.First();
                }
                return group.First() with
                {
                    RestrictedSourceCharacters = string.Concat(group
                        .Select(candidate => candidate.TargetCharacter)
                        .Distinct()
                        .Order(StringComparer.Ordinal))
                };
            }).ToArray();
}
