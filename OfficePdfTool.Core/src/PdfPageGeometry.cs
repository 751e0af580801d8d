/*
 * Derives a page's displayed size from its media box, crop box, Rotate value and UserUnit,
 * checking every input in the constructor so all computed properties read from one fixed state.
 */
namespace OfficePdfTool.Core;

public sealed record PdfPageGeometry
{
    public PdfPageGeometry(
        PdfBox mediaBox,
        PdfBox cropBox,
        int rotation,
        double userUnit = 1.0d)
    {
        mediaBox.Validate();
        cropBox.Validate();
        // Negative multiples pass this check; -90 later normalizes to 270.
        if (rotation % 90 != 0) { throw new ArgumentOutOfRangeException(nameof(rotation), "PDF Rotate must be a multiple of 90 degrees."); }
        if (!double.IsFinite(userUnit) || userUnit <= 0.0d || userUnit > 75000.0d) { throw new ArgumentOutOfRangeException(nameof(userUnit), "PDF UserUnit must be positive and at most 75000."); }

        MediaBox = mediaBox;
        CropBox = cropBox;
        Rotation = rotation;
        UserUnit = userUnit;
        // The visible area is the intersection of both boxes, so Validate runs on it too. When the
        // boxes do not overlap, Left exceeds Right or Bottom exceeds Top.
        VisibleBox = new PdfBox(
            Math.Max(mediaBox.Left, cropBox.Left),
            Math.Max(mediaBox.Bottom, cropBox.Bottom),
            Math.Min(mediaBox.Right, cropBox.Right),
            Math.Min(mediaBox.Top, cropBox.Top));
        VisibleBox.Validate();
    }

    public PdfBox MediaBox { get; }
    public PdfBox CropBox { get; }
    public PdfBox VisibleBox { get; }
    public int Rotation { get; }
    public int NormalizedRotation => ((Rotation % 360) + 360) % 360;
    public double UserUnit { get; }
    /// <summary>
    /// Quarter turns swap the axes: a 612×792 box at Rotate 90 gives width 792 and height 612, each
    /// multiplied by UserUnit.
    /// </summary>
    public double WidthPoints => (NormalizedRotation % 180 == 0 ? VisibleBox.Width : VisibleBox.Height) * UserUnit;
    public double HeightPoints => (NormalizedRotation % 180 == 0 ? VisibleBox.Height : VisibleBox.Width) * UserUnit;
    public double WidthMillimetres => PdfUnits.PointsToMillimetres(WidthPoints);
    public double HeightMillimetres => PdfUnits.PointsToMillimetres(HeightPoints);
    public string Orientation => WidthPoints > HeightPoints ? "Landscape" : WidthPoints < HeightPoints ? "Portrait" : "Square";
}
