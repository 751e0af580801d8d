/*
 * Positional record, so its properties are init-only and equality compares all three values.
 */
namespace OfficePdfTool.Core;

public sealed record PresentationInfo(
    int SlideCount,
    double WidthPoints,
    double HeightPoints)
{
    /// <summary>
    /// Computed on each read, for example 720 / 540 gives about 1.333.
    /// </summary>
    public double AspectRatio => WidthPoints / HeightPoints;
}
