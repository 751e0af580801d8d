/*
 * Records how one imposition run ended, combining page placements, preflight reports, failure kind
 * and messages into a single success verdict.
 */
namespace OfficePdfTool.Core;

public sealed record ImpositionResult(
    bool ImpositionSucceeded,
    bool PdfCreated,
    string? RetainedPdfPath,
    IReadOnlyList<PagePlacement> Placements,
    PreflightReport? SourcePreflight,
    PreflightReport? FinalPreflight,
    ImpositionFailure Failure,
    IReadOnlyList<string> Errors,
    IReadOnlyList<string> Warnings)
{
    /// <summary>
    /// The run succeeds only if every check passes, so a missing final preflight report counts as
    /// failure: null?.Status is never Pass.
    /// </summary>
    public bool OverallSuccess =>
        ImpositionSucceeded &&
        PdfCreated &&
        FinalPreflight?.Status == PreflightStatus.Pass &&
        Failure == ImpositionFailure.None &&
        Errors.Count == 0;
}
