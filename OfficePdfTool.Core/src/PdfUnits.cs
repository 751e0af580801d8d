/*
 * Converts between PDF points and millimetres at 72 points per inch.
 */
namespace OfficePdfTool.Core;

public static class PdfUnits
{
    public static double PointsToMillimetres(double points) => points * 25.4 / 72.0;

    public static double MillimetresToPoints(double millimetres) => millimetres * 72.0 / 25.4;
}
