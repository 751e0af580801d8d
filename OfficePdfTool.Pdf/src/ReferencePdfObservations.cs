/*
 * Immutable records capture per-font, per-rectangle and per-direction findings, and
 * ReferenceContentObservations groups a page's rectangles, text directions and shown font resource
 * names. Its computed property reduces the direction counts to one right-angle orientation, or
 * null.
 */
using System.Collections.Generic;
using System.Linq;
using OfficePdfTool.Core;

namespace OfficePdfTool.Pdf;

public sealed record ReferenceFontObservation(
    string ResourceName,
    string? BaseFontName,
    string? Subtype,
    string? DescendantSubtypes,
    bool? Embedded,
    bool HasSubsetPrefix,
    string? EmbeddingStreams,
    bool ShownInPageContent);

public sealed record ReferenceRectangleObservation(
    int OperatorIndex,
    PdfBox Bounds,
    string Operation,
    bool Clips,
    double StrokeWidthUserUnits);

public sealed record ReferenceTextDirection(
    double CounterclockwiseDegrees,
    int ShowOperations);

public sealed record ReferenceContentObservations(
    IReadOnlyList<ReferenceRectangleObservation> Rectangles,
    IReadOnlyList<ReferenceTextDirection> TextDirections,
    IReadOnlyList<string> ShownFontResources)
{
    public int? DominantTextDirection
    {
        get
        {
            var total = TextDirections.Sum(static direction => direction.ShowOperations);
            var dominant = TextDirections.OrderByDescending(static direction => direction.ShowOperations).FirstOrDefault();
            // The leader needs at least 75% of all show operations and a whole multiple of 90
            // degrees; for example, 0°:8 and 90°:2 give total 10, and 8 ≥ 7.5, so 0 is returned.
            // An empty list yields null, and on a tie the stable sort keeps the earlier-listed
            // direction.
            return dominant is not null && dominant.ShowOperations >= total * 0.75 && dominant.CounterclockwiseDegrees % 90 == 0
                ? (int)dominant.CounterclockwiseDegrees
                : null;
        }
    }
}
