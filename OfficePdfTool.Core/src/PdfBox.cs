namespace OfficePdfTool.Core;

/// <summary>
/// A rectangle in PDF points, given by its lower-left and upper-right corners.
/// </summary>
public readonly record struct PdfBox(double Left, double Bottom, double Right, double Top)
{
    public double Width => Right - Left;
    public double Height => Top - Bottom;

    public void Validate()
    {
        if (!double.IsFinite(Left) || !double.IsFinite(Bottom) || !double.IsFinite(Right) || !double.IsFinite(Top) ||
            !double.IsFinite(Width) || !double.IsFinite(Height) || Width <= 0 || Height <= 0)
            throw new ArgumentException("A PDF box needs finite coordinates and a positive width and height.");
    }
}
