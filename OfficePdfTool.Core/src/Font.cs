/*
 * Two immutable records carry font-check results: FontInspectionResult holds the per-font summary
 * set through its constructor, and PdfFontObjectDetails, whose entries are all nullable or flags,
 * is attached optionally through the Details and DescendantDetails init properties.
 */
namespace OfficePdfTool.Core;

public sealed record FontInspectionResult(
    string ObjectId,
    string BaseFontName,
    string Subtype,
    string DescendantSubtype,
    bool Embedded,
    FontSubsetStatus Subset,
    bool IsType3,
    IReadOnlyList<FontEmbeddingStream> EmbeddingStreams,
    IReadOnlyList<int> Pages,
    IReadOnlyList<string> Warnings,
    IReadOnlyList<string> Errors)
{
    public PdfFontObjectDetails? Details { get; init; }

    public PdfFontObjectDetails? DescendantDetails { get; init; }

    /// <summary>
    /// Defaults to an empty list, so a result built without setting it never yields null here.
    /// </summary>
    public IReadOnlyList<string> ResourceLocations { get; init; } = [];
}

public sealed record PdfFontObjectDetails(
    string ObjectId,
    string? BaseFont,
    string? Subtype,
    string? FontDescriptorId,
    string? Encoding,
    int? FirstChar,
    int? LastChar,
    bool WidthsPresent,
    bool ToUnicodePresent);
