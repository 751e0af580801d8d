/*
 * Immutable records describe an imposition job: a layout of target sheet sizes, cells and guide
 * lines, each page's placement with scale, rotation and transform, and a request that pairs input
 * and output paths with a layout.
 */
namespace OfficePdfTool.Core;

public sealed record ImpositionLine(
    int TargetPageIndex,
    PdfPoint Start,
    PdfPoint End,
    double Width);

public sealed record ImpositionLayout(
    IReadOnlyList<PdfSize> TargetPages,
    IReadOnlyList<ImpositionCell> Cells)
{
    /// <summary>
    /// Lines is an init-only property outside the positional parameters, so a layout built without
    /// guide lines still exposes an empty, non-null list.
    /// </summary>
    public IReadOnlyList<ImpositionLine> Lines { get; init; } = Array.Empty<ImpositionLine>();
}

public sealed record PagePlacement(
    int SourcePageIndex,
    int TargetPageIndex,
    PdfBox TargetRectangle,
    PdfBox ContentBounds,
    double Scale,
    PdfPoint Translation,
    int ClockwiseRotation,
    int SourceClockwiseRotation,
    PdfTransform Transform);

public sealed record ImpositionRequest(
    string InputPath,
    string OutputPath,
    ImpositionLayout Layout,
    bool Overwrite = false,
    bool RetainOnFailure = true);
