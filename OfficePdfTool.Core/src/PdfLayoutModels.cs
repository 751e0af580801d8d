/*
 * Value types for laying out pages in PDF points: sizes, points, affine transforms, and cells that
 * place a source page into a rectangle on a target sheet with a rotation.
 */
namespace OfficePdfTool.Core;

public readonly record struct PdfSize(double Width, double Height)
{
    public void Validate() => new PdfBox(0, 0, Width, Height).Validate();
    public static PdfSize A4Portrait => new(PdfUnits.MillimetresToPoints(210.0), PdfUnits.MillimetresToPoints(297.0));
    public static PdfSize A4Landscape => new(PdfUnits.MillimetresToPoints(297.0), PdfUnits.MillimetresToPoints(210.0));
}

public readonly record struct PdfPoint(double X, double Y);

public readonly record struct PdfTransform(double A, double B, double C, double D, double E, double F)
{
    /// <summary>
    /// Standard PDF matrix mapping: with A=D=1, B=C=0, E=10, F=20, the point (5,5) becomes (15,25).
    /// </summary>
    public PdfPoint Apply(PdfPoint point) => new(A * point.X + C * point.Y + E, B * point.X + D * point.Y + F);
}

public sealed record ImpositionCell(
    int SourcePageIndex,
    int TargetPageIndex,
    PdfBox TargetRectangle,
    int ClockwiseRotation = 0);
