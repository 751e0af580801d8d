/*
 * Holds the outcome of exporting a presentation and of the full conversion around it. A
 * PowerPointExportResult nests into PowerPointConversionResult as Export, and OverallSuccess
 * combines its flags with the PDF, preflight, repair, geometry and imposition results into one
 * verdict, which OverallOutcome passes with the substitution report to
 * OfficeFontSubstitutionPlanner.
 */
using System;
using System.Collections.Generic;

namespace OfficePdfTool.Core
{
    public sealed record PowerPointExportResult(
        bool ExportSucceeded,
        bool CleanupSucceeded,
        ConversionFailure Failure,
        PowerPointDiagnostics Diagnostics,
        IReadOnlyList<string> Errors,
        IReadOnlyList<string> Warnings,
        PresentationInfo? Source = null)
    {
        /// <summary>
        /// Defaults to an empty array, so callers can enumerate it without a null check when no
        /// substitutions were set.
        /// </summary>
        public IReadOnlyList<FontSubstitutionUsage> Substitutions { get; init; } =
            Array.Empty<FontSubstitutionUsage>();
    }

    public sealed record PowerPointConversionResult(
        PowerPointConversionRequest Request,
        PowerPointExportResult? Export,
        bool PdfCreated,
        PreflightReport? Preflight,
        ConversionFailure Failure,
        IReadOnlyList<string> Errors,
        IReadOnlyList<string> Warnings,
        // The retained, pre-imposition PDF.
        string? RetainedPdfPath = null,
        // The PDF geometry's receipt.
        SlideGeometryReport? Geometry = null)
    {
        public FontRepairResult? Repair { get; init; }
        public PowerPointExportResult? InitialExport { get; init; }
        public PowerPointPreparedSource? PreparedSource { get; init; }
        public OfficeFontSubstitutionReport? Substitution { get; init; }
        /// <summary>
        /// Computed on every read, so it follows any change made through with-expressions to the
        /// values OverallSuccess reads.
        /// </summary>
        public string OverallOutcome => OfficeFontSubstitutionPlanner.Outcome(OverallSuccess, Substitution);
        public string? TemporaryDirectory { get; init; }
        public bool TemporaryFilesRetained { get; init; }
        public PreflightReport? SourcePreflight { get; init; }
        public ImpositionResult? Imposition { get; init; }
        /// <summary>
        /// OverallSuccess reads PdfCreated, not this flag.
        /// </summary>
        public bool SourcePdfCreated { get; init; }
        /// <summary>
        /// For any layout other than Slides, leaving this null makes OverallSuccess false even when
        /// imposition succeeded.
        /// </summary>
        public IReadOnlyList<PdfPageGeometry>? FinalPages { get; init; }

        /// <summary>
        /// A missing Export counts as a failed conversion.
        /// </summary>
        public bool ConversionSucceeded => Export?.ExportSucceeded ?? false;
        /// <summary>
        /// A null Preflight compares unequal to Pass, so a skipped final preflight reads as not
        /// passed.
        /// </summary>
        public bool PreflightPassed => Preflight?.Status == PreflightStatus.Pass;

        /// <summary>
        /// True when the whole pipeline finished clean: export succeeded, the temporary files were
        /// removed, a PDF exists, the final preflight passed, the font repair succeeded, the page
        /// geometry came out right, and there is no failure and no error.
        /// </summary>
        public bool OverallSuccess =>
            ConversionSucceeded &&
            (Export?.CleanupSucceeded ?? false) &&
            PdfCreated &&
            PreflightPassed &&
            (Repair?.OverallSuccess ?? false) &&
            (Geometry?.Passed ?? false) &&
            Failure == ConversionFailure.None &&
            Errors.Count == 0 &&
            // A Slides layout needs only the source PDF; an imposed layout needs the page geometry
            // and the final imposed PDF, including a PreflightFailure-but-written one.
            (Request.Layout == PowerPointLayout.Slides ||
             (Imposition is { ImpositionSucceeded: true, PdfCreated: true } &&
              Imposition.Failure is ImpositionFailure.None or ImpositionFailure.PreflightFailure &&
              FinalPages != null));
    }
}
