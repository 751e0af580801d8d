/*
 * Compares font classifications between a source preflight report and a final report, counting
 * only source fonts used on the selected pages, and returns one message per signature found on
 * just one side.
 */
namespace OfficePdfTool.Core;

public static class ImpositionFontPreservation
{
    public static IReadOnlyList<string> Check(PreflightReport source, PreflightReport final, IEnumerable<int> sourcePageIndices)
    {
        // Adds one to each zero-based index so it can be matched against the numbers in each
        // font's Pages list.
        var selected = sourcePageIndices.Select(index => index + 1).ToHashSet();
        var expected = source.Fonts.Where(font => font.Pages.Any(selected.Contains))
            .Select(Signature).ToHashSet(StringComparer.Ordinal);
        var actual = final.Fonts.Select(Signature).ToHashSet(StringComparer.Ordinal);
        return expected.Except(actual).Select(font => "Imported font classification is missing or changed: " + font)
            .Concat(actual.Except(expected).Select(font => "Unexpected imported font classification: " + font)).ToArray();
    }

    /// <summary>
    /// Sorting the stream entries lets the same set of streams give the same signature, whatever
    /// their order.
    /// </summary>
    private static string Signature(FontInspectionResult font) =>
        $"{font.BaseFontName}; {font.Subtype}/{font.DescendantSubtype}; embedded={font.Embedded}; subset={font.Subset}; Type3={font.IsType3}; streams={string.Join(',', font.EmbeddingStreams.Order())}";
}
