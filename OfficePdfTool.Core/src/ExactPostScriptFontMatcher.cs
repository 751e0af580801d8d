/*
 * Resolves a PDF font name to one installed font by ordinal comparison with each catalog entry's
 * PostScript name, with no fallback. Entries sharing a content hash and face index count as one
 * font program. Zero, one or several distinct matches each produce a differently flagged
 * FontResolution.
 */
namespace OfficePdfTool.Core;

using System.Linq;

public static class ExactPostScriptFontMatcher
{
    public static FontResolution Resolve(string pdfFontName, IEnumerable<InstalledFontIdentity> catalog)
    {
        // Two copies of one file at different paths collapse to the path sorting first
        // case-insensitively, while two faces of one collection file stay distinct.
        InstalledFontIdentity[] matches = catalog
            .Where(font => font.PostScriptName.Equals(pdfFontName, StringComparison.Ordinal))
            .GroupBy(font => (font.Sha256, font.FaceIndex))
            .Select(group => group.OrderBy(font => font.Path, StringComparer.OrdinalIgnoreCase).First())
            .ToArray();

        if (matches.Length == 0)
        {
            return new FontResolution(
                pdfFontName,
                null,
                "Exact ordinal SFNT name ID 6 (PostScript name); no fallback",
                "Exact installed font not found (PostScript name); PDF-level substitution is prohibited.")
            { Issue = FontResolutionIssue.ExactFontNotFound };
        }

        // The ambiguous result carries no font, only every candidate's path and hash.
        if (matches.Length > 1)
        {
            string paths = string.Join("; ", matches.Select(font => $"{font.Path} [{font.Sha256}]"));
            return new FontResolution(
                pdfFontName,
                null,
                "Exact ordinal SFNT name ID 6 (PostScript name); no fallback",
                $"Ambiguous exact match: distinct installed font programs share this PostScript name: {paths}")
            { Issue = FontResolutionIssue.Ambiguous };
        }

        return new FontResolution(
            pdfFontName,
            matches[0],
            "Exact ordinal SFNT name ID 6 (PostScript name); no fallback; high confidence face identity",
            null);
    }
}
