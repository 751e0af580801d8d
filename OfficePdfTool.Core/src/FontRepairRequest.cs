/*
 * Describes a font-repair job and its outcome; the result carries both preflight reports, per-font
 * entries, byte sizes and errors, and derives overall success from them.
 */
using System.Collections.Generic;

namespace OfficePdfTool.Core;

public sealed record FontRepairRequest(
    string InputPath,
    string OutputPath,
    bool Overwrite = false,
    bool Verbose = false);

public sealed record FontRepairResult(
    string InputPath,
    string OutputPath,
    bool PdfCreated,
    PreflightReport Before,
    PreflightReport After,
    IReadOnlyList<FontRepairEntry> Fonts,
    long OriginalBytes,
    long? RepairedBytes,
    FontRepairFailure Failure,
    IReadOnlyList<string> Errors)
{
    /// <summary>
    /// A null After report never equals Pass, so success also needs the after-repair preflight to
    /// exist.
    /// </summary>
    public bool OverallSuccess =>
        PdfCreated
        && Failure == FontRepairFailure.None
        && After?.Status == PreflightStatus.Pass;

    public bool OutputIntegrityVerified { get; init; }
}
