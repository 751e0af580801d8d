using System.Text.RegularExpressions;

namespace OfficePdfTool.Core;

/// <summary>
/// Conservative heuristic for common AAAAAA+FontName subset prefixes.
/// It is intentionally not treated as proof of embedding.
/// </summary>
public static partial class FontSubsetNames
{
    /// <summary>
    /// Null or whitespace gives Unknown rather than No; for example "ABCDEF+Arial" gives Yes and
    /// "Arial" gives No.
    /// </summary>
    public static FontSubsetStatus Classify(string? baseFontName) =>
        string.IsNullOrWhiteSpace(baseFontName) ? FontSubsetStatus.Unknown
        : SubsetPrefix().IsMatch(baseFontName) ? FontSubsetStatus.Yes : FontSubsetStatus.No;

    /// <summary>
    /// The pattern needs exactly six uppercase ASCII letters, a plus sign, then at least one more
    /// character.
    /// </summary>
    [GeneratedRegex("^[A-Z]{6}\\+.+$", RegexOptions.CultureInvariant)]
    private static partial Regex SubsetPrefix();
}
