/*
 * Holds the data exchanged with a Word-to-PDF exporter: a command request, an SDK export request,
 * diagnostics about the Word process, and the export result. IWordPdfExporter.Export takes one
 * request and returns one result. SupportsFontSubstitution tells callers whether the request's
 * Substitutions list has any effect.
 */
namespace OfficePdfTool.Core;

/// <summary>Request for the batch single-stage command workflow.</summary>
public sealed record WordConversionRequest(
    string InputPath,
    string OutputPath,
    bool Overwrite = false,
    bool Verbose = false,
    bool KeepTemp = false)
{
    /// <summary>
    /// Hidden from editor completion but defaults to true, so callers that never set it still get
    /// replacement enabled.
    /// </summary>
    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    public bool ReplaceUnresolvedFonts { get; init; } = true;
}

/// <summary>Input for the direct one-stage Office-to-PDF SDK exporter.</summary>
public sealed record WordExportRequest(string InputPath, string OutputPath)
{
    /// <summary>
    /// Optional; when left null, no stage reports are produced by the request itself.
    /// </summary>
    public IProgress<ConversionStage>? Progress { get; init; }
    /// <summary>Only complete helper-detected substitutions are considered; correctness does not depend on this list.</summary>
    public IReadOnlyList<FontSubstitutionCandidate> Substitutions { get; init; } = Array.Empty<FontSubstitutionCandidate>();
    public bool VerboseDiagnostics { get; init; }
}

/// <summary>Process diagnostics about the Word instance created, when identified by the helper.</summary>
public sealed record WordDiagnostics(string? Version = null, string? Build = null, int? ProcessId = null)
{
    /// <summary>
    /// Init-only and separate from the positional values, so it stays null unless a producer sets
    /// it.
    /// </summary>
    public int? SourcePageCount { get; init; }
}

/// <summary>
/// Export and cleanup outcomes are reported as separate flags, so a result can record a successful
/// export with a failed cleanup.
/// </summary>
public sealed record WordExportResult(
    bool ExportSucceeded,
    bool CleanupSucceeded,
    ConversionFailure Failure,
    WordDiagnostics Diagnostics,
    IReadOnlyList<string> Errors,
    IReadOnlyList<string> Warnings)
{
    /// <summary>
    /// Defaults to an empty array, so consumers can iterate without a null check.
    /// </summary>
    public IReadOnlyList<FontSubstitutionUsage> Substitutions { get; init; } = Array.Empty<FontSubstitutionUsage>();
}

/// <summary>One-operation boundary over the managed Office-to-PDF SDK adapter.</summary>
public interface IWordPdfExporter
{
    WordExportResult Export(WordExportRequest request);
    /// <summary>True only when Export can and will apply a complete unresolved-font substitution list to a separate effective input.</summary>
    public bool SupportsFontSubstitution => false;
}
