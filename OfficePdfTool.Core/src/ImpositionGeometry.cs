/*
 * Works out how source pages are scaled, rotated and centred into cells on target pages. Plan
 * checks the whole layout first: the target pages, the frame lines and each cell's page indices
 * and rectangle. It then calls Fit once per cell. Fit combines the cell's clockwise rotation with
 * the page's own rotation and scales the visible box uniformly to fit the cell. It builds a
 * transform that puts the rotated, scaled box in the middle of the cell.
 */
namespace OfficePdfTool.Core;

public static class ImpositionGeometry
{
    public static double ScaleToFit(PdfSize source, PdfSize target)
    {
        source.Validate();
        target.Validate();
        // Taking the smaller ratio keeps the aspect ratio: a 200×100 source in a 100×100 target
        // gives min(0.5, 1) = 0.5.
        var scale = Math.Min(target.Width / source.Width, target.Height / source.Height);
        // Division can still give infinity or NaN for extreme sizes, so those results are rejected
        // here.
        if (!double.IsFinite(scale) || scale <= 0)
            throw new ArgumentException("The scale is outside the supported numeric range.");
        return scale;
    }

    public static PagePlacement Fit(PdfPageGeometry source, ImpositionCell cell)
    {
        var target = cell.TargetRectangle;
        target.Validate();
        if (cell.SourcePageIndex < 0 || cell.TargetPageIndex < 0)
            throw new ArgumentException("Page indices must be non-negative.");
        if (cell.ClockwiseRotation % 90 != 0)
            throw new ArgumentException("Placement rotation must be a multiple of 90 degrees.");

        // Folds negative or large rotations into 0–359, for example −90 gives ((−90 % 360) + 360)
        // % 360 = 270.
        var rotation = ((cell.ClockwiseRotation % 360) + 360) % 360;
        var normalized = (source.NormalizedRotation + rotation) % 360;
        var sourceBox = source.VisibleBox;
        // A total rotation of 90 or 270 swaps width and height, and multiplying by UserUnit
        // converts the box to default units.
        var sourceWidth = (normalized % 180 == 0 ? sourceBox.Width : sourceBox.Height) * source.UserUnit;
        var sourceHeight = (normalized % 180 == 0 ? sourceBox.Height : sourceBox.Width) * source.UserUnit;
        var scale = ScaleToFit(new(sourceWidth, sourceHeight), new(target.Width, target.Height));
        // The transform works on raw box coordinates, so UserUnit is folded into the matrix scale.
        var userScale = scale * source.UserUnit;
        // Any rotation other than 0, 90 or 180 takes the last arm.
        var (cos, sin) = normalized switch
        {
            0 => (1.0, 0.0),
            90 => (0.0, -1.0),
            180 => (-1.0, 0.0),
            _ => (0.0, 1.0),
        };
        // Translation is left at zero so the rotated corners can be measured before the offset is
        // chosen.
        var m = new PdfTransform(cos * userScale, sin * userScale, -sin * userScale, cos * userScale, 0, 0);
        var corners = new[]
        {
            new PdfPoint(sourceBox.Left, sourceBox.Bottom),
            new PdfPoint(sourceBox.Right, sourceBox.Bottom),
            new PdfPoint(sourceBox.Right, sourceBox.Top),
            new PdfPoint(sourceBox.Left, sourceBox.Top),
        }.Select(m.Apply).ToArray();
        // Centres the scaled content: a cell 600 wide holding 500 units of content gives left =
        // target.Left + 50.
        var left = target.Left + (target.Width - sourceWidth * scale) / 2;
        var bottom = target.Bottom + (target.Height - sourceHeight * scale) / 2;
        // Moves the lowest rotated corner onto (left, bottom), whichever corner rotation brought
        // there.
        var translate = new PdfPoint(left - corners.Min(point => point.X), bottom - corners.Min(point => point.Y));
        var transform = m with { E = translate.X, F = translate.Y };
        if (new[] { transform.A, transform.B, transform.C, transform.D, transform.E, transform.F }.Any(value => !double.IsFinite(value)))
            throw new ArgumentException("The placement transform is outside the supported numeric range.");
        // The placed box is the scaled content area inside the cell.
        var placed = new PdfBox(left, bottom, left + sourceWidth * scale, bottom + sourceHeight * scale);
        placed.Validate();
        return new(cell.SourcePageIndex, cell.TargetPageIndex, target, placed, scale, translate, rotation, source.NormalizedRotation, transform);
    }

    public static IReadOnlyList<PagePlacement> Plan(IReadOnlyList<PdfPageGeometry> sourcePages, ImpositionLayout layout)
    {
        // An empty layout is rejected before any other checks run.
        if (layout.TargetPages.Count == 0 || layout.Cells.Count == 0)
            throw new ArgumentException("At least one target page and placement are required.");
        foreach (var page in layout.TargetPages)
            page.Validate();
        // Frame lines are only checked here, and each endpoint must lie on its page with (0,0) as
        // the page's lower-left corner.
        foreach (var line in layout.Lines)
        {
            if (line.TargetPageIndex < 0 || line.TargetPageIndex >= layout.TargetPages.Count
                || !double.IsFinite(line.Width) || line.Width <= 0 || line.Start == line.End)
                throw new ArgumentException("Frame lines require a valid target page, positive finite width and distinct endpoints.");
            var page = layout.TargetPages[line.TargetPageIndex];
            foreach (var point in new[] { line.Start, line.End })
                if (!double.IsFinite(point.X) || !double.IsFinite(point.Y) || point.X < 0 || point.Y < 0
                    || point.X > page.Width || point.Y > page.Height)
                    throw new ArgumentException("Frame line endpoints must be finite and inside their target page.");
        }
        var placements = new List<PagePlacement>();
        foreach (var cell in layout.Cells)
        {
            if (cell.SourcePageIndex < 0 || cell.SourcePageIndex >= sourcePages.Count)
                throw new ArgumentException($"Invalid source page index {cell.SourcePageIndex}; source contains {sourcePages.Count} pages.");
            if (cell.TargetPageIndex < 0 || cell.TargetPageIndex >= layout.TargetPages.Count)
                throw new ArgumentException($"Invalid target page index {cell.TargetPageIndex}.");
            cell.TargetRectangle.Validate();
            var target = layout.TargetPages[cell.TargetPageIndex];
            var rectangle = cell.TargetRectangle;
            // Cell rectangles use the same page-relative coordinates and must lie fully within the
            // page.
            if (rectangle.Left < 0 || rectangle.Bottom < 0 || rectangle.Right > target.Width || rectangle.Top > target.Height)
                throw new ArgumentException("The target rectangle must be inside its target page.");
            placements.Add(Fit(sourcePages[cell.SourcePageIndex], cell));
        }
        // Placements keep layout order, one for each cell.
        return placements.ToArray();
    }
}
