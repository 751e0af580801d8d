/*
 * Immutable record of one conversion run; its success flags are recomputed from the stored values
 * on every read, so `with` copies stay consistent.
 */
namespace OfficePdfTool.Core;

public sealed record ConversionResult(
    WordConversionRequest Request,
    WordExportResult? Export,
    bool PdfCreated,
    PreflightReport? Preflight,
    ConversionFailure Failure,
    IReadOnlyList<string> Errors,
    IReadOnlyList<string> Warnings,
    string? RetainedPdfPath = null)
{
    public FontRepairResult? Repair { get; init; }
    public WordExportResult? InitialExport { get; init; }
    public OfficeFontSubstitutionReport? Substitution { get; init; }
    public int OfficePassCount { get; init; }
    /// <summary>
    /// Recomputed on each read from OverallSuccess and Substitution through the planner.
    /// </summary>
    public string OverallOutcome => OfficeFontSubstitutionPlanner.Outcome(OverallSuccess, Substitution);
    public PreflightReport? SourcePreflight { get; init; }
    public bool SourcePdfCreated { get; init; }
    public string? TemporaryDirectory { get; init; }
    public bool TemporaryFilesRetained { get; init; }
    /// <summary>
    /// A null Export counts as failure.
    /// </summary>
    public bool ConversionSucceeded => Export?.ExportSucceeded == true;
    public bool PreflightPassed => Preflight?.Status == PreflightStatus.Pass;
    /// <summary>
    /// All checks must hold. A null Repair fails the run, and so does a successful export whose
    /// cleanup failed, even with a passing preflight.
    /// </summary>
    public bool OverallSuccess => ConversionSucceeded && Export?.CleanupSucceeded == true && PdfCreated && PreflightPassed && Repair?.OverallSuccess == true && Failure == ConversionFailure.None && Errors.Count == 0;
}
