namespace OfficePdfTool.Core;

using System.Linq;

/// <summary>
/// Deterministically matches a PDF font name to installed fonts.
/// </summary>
public static class ExactFontNameMatcher
{
    /// <summary>
    /// Selects the exact installed-font match for a PDF font name.
    ///
    /// Matching is case-sensitive (ordinal) against the SFNT PostScript name (name ID 6) and the full font name
    /// (name ID 4). The comparison intentionally does not perform any Unicode, case, compatibility, or vendor-font
    /// name substitution. Any successful match is an exact single installed-font match.
    /// </summary>
    public static FontResolution Resolve(string pdfFontName, IEnumerable<InstalledFontIdentity> catalog)
    {
        // Materialized once because the catalog is enumerated twice, by the PostScript matcher and
        // by the combined filter below.
        InstalledFontIdentity[] catalogArray = catalog.ToArray();
        FontResolution primaryResolution = ExactPostScriptFontMatcher.Resolve(pdfFontName, catalogArray);
        // A PostScript-name ambiguity is final; a unique full-name hit elsewhere cannot resolve
        // it.
        if (primaryResolution.Issue == FontResolutionIssue.Ambiguous)
        {
            return primaryResolution;
        }

        // Matches either name, so a file found by PostScript name and another by full name count
        // as two distinct programs.
        InstalledFontIdentity[] fullNameMatches = catalogArray
            .Where(font => font.PostScriptName.Equals(pdfFontName, StringComparison.Ordinal) || MatchesFullName(font, pdfFontName))
            .GroupBy(font => (font.Sha256, font.FaceIndex))
            .Select(group => group.OrderBy(font => font.Path, StringComparer.OrdinalIgnoreCase).First())
            .ToArray();
        // No match under either name: returns the PostScript not-found result unchanged.
        if (fullNameMatches.Length == 0)
        {
            return primaryResolution;
        }
        if (fullNameMatches.Length > 1)
        {
            string message = "Ambiguous exact match: distinct installed font programs advertise this PostScript or full font name: " + string.Join("; ", fullNameMatches.Select(font => $"{font.Path} [{font.Sha256}]"));
            return new FontResolution(pdfFontName, null, "Exact SFNT name IDs 6/4", message) { Issue = FontResolutionIssue.Ambiguous };
        }
        // A lone combined match that was also the unique PostScript match keeps the
        // higher-confidence PostScript result.
        return primaryResolution.Success ? primaryResolution : new FontResolution(pdfFontName, fullNameMatches[0], "Exact ordinal SFNT name ID 4 (full font name); full nonzero and used width validation required", null) { NameKind = FontIdentityNameKind.FullName };
    }
    /// <summary>
    /// The FullNames list takes precedence; the single FullName is used only when the list is
    /// empty. Blank values and "(unavailable)" never match.
    /// </summary>
    public static bool MatchesFullName(InstalledFontIdentity font, string name) => (font.FullNames.Count > 0 ? font.FullNames : [font.FullName]).Any(value => value != "(unavailable)" && !string.IsNullOrWhiteSpace(value) && value.Equals(name, StringComparison.Ordinal));
}
