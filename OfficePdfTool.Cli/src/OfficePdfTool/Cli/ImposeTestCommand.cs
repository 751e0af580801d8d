/*
 * Builds a fixed two-per-sheet imposition layout for testing: each pair of source pages shares one
 * A4 landscape sheet, and the sheet count rounds up.
 */
using OfficePdfTool.Core;

namespace OfficePdfTool.Cli;

/// <summary>Developer-only imposition probe.</summary>
public static class ImposeTestCommand
{
    /// <summary>
    /// Five source pages give (5 + 1) / 2 = 3 sheets. Even indexes get the rectangle (36, 300, 436,
    /// 560) unrotated, and odd indexes get (480, 36, 780, 276) rotated 90. Page 3 goes to sheet 1.
    /// </summary>
    public static ImpositionLayout CreateLayout(int sourcePageCount)
    { if (sourcePageCount < 1) throw new ArgumentOutOfRangeException(nameof(sourcePageCount)); return new([.. Enumerable.Repeat(PdfSize.A4Landscape, (sourcePageCount + 1) / 2)], [.. Enumerable.Range(0, sourcePageCount).Select(index => new ImpositionCell(index, index / 2, index % 2 == 0 ? new(36, 300, 436, 560) : new(480, 36, 780, 276), index % 2 == 0 ? 0 : 90))]); }
}
