using OfficePdfTool.Core;

namespace OfficePdfTool.Office;

/// <summary>
/// Gathers the ranges one substitution pass changed, per candidate, and builds the usage records
/// the reports print: characters and ranges summed, pages sorted without duplicates, areas in the
/// order first seen, and ranges without visible ink counted as formatting-only with their areas.
/// </summary>
internal sealed class SubstitutionUsageCollector(IReadOnlyList<FontSubstitutionCandidate> candidates)
{
    private readonly Dictionary<string, FontSubstitutionUsage> usages = new(StringComparer.Ordinal);

    public void Add(FontSubstitutionCandidate candidate, int characters, IEnumerable<int> pages, string area, bool formattingOnly)
    {
        string key = OfficeFontSubstitutionPlanner.CandidateKey(candidate);
        FontSubstitutionUsage current = usages.TryGetValue(key, out FontSubstitutionUsage? found)
            ? found
            : new FontSubstitutionUsage(candidate, 0, 0, [], []);
        usages[key] = current with
        {
            Characters = current.Characters + characters,
            Ranges = current.Ranges + 1,
            SourcePages = current.SourcePages.Concat(pages).Distinct().Order().ToArray(),
            Areas = current.Areas.Append(area).Distinct().ToArray(),
            FormattingOnlyRanges = current.FormattingOnlyRanges + (formattingOnly ? 1 : 0),
            FormattingLocations = formattingOnly ? current.FormattingLocations.Append(area).ToArray() : current.FormattingLocations
        };
    }

    /// <summary>One usage for each candidate that changed any range, in the candidates' order.</summary>
    public IReadOnlyList<FontSubstitutionUsage> Build() =>
        candidates
            .Select(OfficeFontSubstitutionPlanner.CandidateKey)
            .Distinct(StringComparer.Ordinal)
            .Where(usages.ContainsKey)
            .Select(key => usages[key])
            .ToArray();
}
