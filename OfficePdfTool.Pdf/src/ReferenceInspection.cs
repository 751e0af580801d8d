using System.Collections.Generic;
using OfficePdfTool.Core;

namespace OfficePdfTool.Pdf;

/// <summary>Downstream read model for a validated PDF reference.</summary>
/// <param name="Source">Canonical path or stable source label.</param>
/// <param name="Pages">Inspected pages in source order.</param>
public sealed record ReferenceInspection(
    string Source,
    IReadOnlyList<ReferencePageInspection> Pages)
{
    /// <summary>Number of inspected pages.</summary>
    public int PageCount => Pages.Count;
}

/// <summary>Inspectable observations for one reference page.</summary>
public sealed record ReferencePageInspection(
    int PageNumber,
    PdfPageGeometry Geometry,
    IReadOnlyList<ReferenceFontObservation> Fonts,
    ReferenceContentObservations Content,
    IReadOnlyList<string> Warnings);
