/*
 * Converts a PowerPoint file into a published PDF in fixed steps. It validates the request,
 * exports a native PDF through the exporter, inspects that PDF and checks its slide geometry, and
 * can impose it onto A4 two-up or four-up sheets. PdfPublication then repairs fonts, runs
 * preflight and publishes the file. When font substitution is requested and supported, repair
 * passes gather substitution candidates, and a temporary copy of the source is re-exported with
 * them; geometry, preflight and imposition are checked again on each re-export. All intermediate
 * files live in a ConversionWorkspace that is cleaned in a finally block, and failures the
 * pipeline detects come back inside a PowerPointConversionResult.
 */
namespace OfficePdfTool.Core;

public sealed class PowerPointConversionService
{
    private readonly IPowerPointPdfExporter _exporter;
    private readonly IPdfPreflightService _preflight;
    private readonly IPdfPageGeometryReader _geometryReader;
    private readonly IPdfFontRepairService _repair;
    /// <summary>
    /// Optional; only the A4 two-up and four-up layouts use it, and Convert rejects those layouts
    /// before any work starts when it is null.
    /// </summary>
    private readonly IPdfImpositionService? _imposition;

    public PowerPointConversionService(
        IPowerPointPdfExporter exporter,
        IPdfPreflightService preflight,
        IPdfPageGeometryReader geometryReader,
        IPdfFontRepairService repair,
        IPdfImpositionService? imposition = null)
    {
        _exporter = exporter;
        _preflight = preflight;
        _geometryReader = geometryReader;
        _repair = repair;
        _imposition = imposition;
    }

    /// <summary>
    /// Processing exceptions accepted by ConversionWorkspace.IsProcessingException become failure
    /// results. Any other exception propagates, and one from RunConversion does so only after the
    /// finally block has run Clean.
    /// </summary>
    public PowerPointConversionResult Convert(
        PowerPointConversionRequest request,
        IProgress<ConversionStage>? progress = null)
    {
        progress?.Report(ConversionStage.ValidatingInput);

        try
        {
            // Validate may return a different request object; if it throws, the result carries the
            // original request because the assignment never happened.
            request = PowerPointRequestValidator.Validate(request);
        }
        catch (Exception exception) when (ConversionWorkspace.IsProcessingException(exception))
        {
            return new(
                request,
                null,
                false,
                null,
                ConversionFailure.InvalidRequest,
                new[] { exception.Message },
                Array.Empty<string>());
        }

        // Checked before the workspace exists, so a layout that needs imposition fails without
        // touching the file system.
        if (request.Layout != PowerPointLayout.Slides && _imposition is null)
            return new(
                request,
                null,
                false,
                null,
                ConversionFailure.PdfProcessing,
                new[] { "The PDF imposition service is not configured." },
                Array.Empty<string>());

        // The local RunConversion captures and fills these locals, so the result reports whatever
        // stage was reached even when that function returned early or threw.
        PowerPointExportResult? export = null;
        // initialExport keeps the first Office export, while export is replaced by each
        // font-substitution re-export; re-exports are compared against initialExport.Source.
        PowerPointExportResult? initialExport = null;
        PowerPointPreparedSource? preparedSource = null;
        OfficeFontSubstitutionReport? substitution = null;
        PreflightReport? sourcePreflight = null;
        SlideGeometryReport? geometry = null;
        var errors = new List<string>();
        var warnings = new List<string>();
        var work = new ConversionWorkspace();
        var publication = new PdfPublication(_repair, _preflight);
        IReadOnlyList<PdfPageGeometry>? finalPages = null;
        ConversionFailure failure = ConversionFailure.None;
        // Set only after Publish returns, but it can be true while failure holds a non-None value
        // from PdfPublication, so both are tested before cleanup treats the run as successful.
        bool published = false;
        bool sourceCreated = false;
        ImpositionResult? imposed = null;

        try
        {
            RunConversion();
        }
        catch (Exception exception)
            when (ConversionWorkspace.IsProcessingException(exception))
        {
            failure = ConversionFailure.PdfProcessing;
            errors.Add("PDF processing/imposition/publication failed: " + exception.Message);
        }
        finally
        {
            // Success for cleanup means published with no failure; the last argument is true when
            // substitution ran or the prepared source has previews.
            work.Clean(
                published && failure == ConversionFailure.None,
                request.KeepTemp,
                warnings,
                substitution is not null ||
                preparedSource?.Previews.Count > 0);
        }
        // Distinct drops warnings repeated by several stages or passes, and the output path is
        // reported only when publishing happened. TemporaryFilesRetained is read after Clean, so
        // it shows what cleanup left on disk.
        return new(
            request,
            export,
            published,
            publication.Preflight,
            failure,
            errors,
            warnings.Distinct().ToArray(),
            published ? request.OutputPath : null,
            geometry)
        {
            Repair = publication.Repair,
            InitialExport = initialExport,
            PreparedSource = preparedSource,
            Substitution = substitution,
            SourcePreflight = sourcePreflight,
            SourcePdfCreated = sourceCreated,
            Imposition = imposed,
            FinalPages = finalPages,
            TemporaryDirectory = work.DirectoryPath,
            TemporaryFilesRetained = Directory.Exists(work.DirectoryPath)
        };

        // Expected export failures are signalled by setting failure and returning; integrity
        // problems throw InvalidDataException, which the handler in Convert reports as
        // PdfProcessing when IsProcessingException accepts it.
        void RunConversion()
        {
            // The input stays open with FileShare.Read for the whole run, so other processes can
            // read it but cannot open it for writing until conversion ends.
            using (File.Open(
                request.InputPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read))
            {
                Directory.CreateDirectory(work.DirectoryPath);
                preparedSource = _exporter.PrepareSource(
                    request.InputPath,
                    work.DirectoryPath);
                warnings.AddRange(preparedSource.Warnings);
                // A prepared path that differs from the input means the exporter supplied another
                // file, and that file is validated before it is exported.
                if (preparedSource.Path != request.InputPath)
                    TemporaryOfficeCopy.Validate(preparedSource.Path);
                export = _exporter.Export(new PowerPointExportRequest(
                    preparedSource.Path,
                    work.OfficePdf)
                {
                    Progress = progress
                });
                initialExport = export;
                // Recorded before the failure check, so the result shows whether a non-empty
                // native PDF exists even when the export reported failure.
                sourceCreated = File.Exists(work.OfficePdf) &&
                    new FileInfo(work.OfficePdf).Length > 0;
                errors.AddRange(export.Errors);
                warnings.AddRange(export.Warnings);

                // Any error already collected stops the run, not just the export's own flags. A
                // Failure of None is replaced by PowerPointExport, so an unsuccessful export is
                // never reported as None.
                if (!export.ExportSucceeded ||
                    !export.CleanupSucceeded ||
                    export.Failure != ConversionFailure.None ||
                    errors.Count > 0)
                {
                    failure = export.Failure == ConversionFailure.None
                        ? ConversionFailure.PowerPointExport
                        : export.Failure;
                    return;
                }

                // An export that reports success but leaves a missing or zero-length PDF is thrown
                // as an integrity fault rather than returned.
                if (!sourceCreated)
                    throw new InvalidDataException(
                        "PowerPoint reported export success, but the generated PDF " +
                        "is missing or empty.");
                progress?.Report(ConversionStage.InspectingNativePdf);
                sourcePreflight = _preflight.Inspect(work.OfficePdf);
                // Only ProcessingError aborts here; the run continues for any other status.
                if (sourcePreflight.Status == PreflightStatus.ProcessingError)
                    throw new InvalidDataException(
                        "Office-export PDF inspection failed: " +
                        string.Join("; ", sourcePreflight.Errors));
                if (export.Source is null)
                    throw new InvalidDataException(
                        "PowerPoint did not report source slide geometry.");
                // The slide count and size the exporter reports must match the pages actually read
                // from the PDF.
                geometry = SlideGeometryValidator.Validate(
                    export.Source,
                    _geometryReader.Read(work.OfficePdf));
                if (!geometry.Passed)
                    throw new InvalidDataException(
                        "Native slide geometry failed: " +
                        string.Join("; ", geometry.Errors));

                // For Slides this returns work.OfficePdf unchanged; otherwise work.ImposedPdf is
                // written, and that file becomes the input to repair and publication.
                string publicationSourcePath = ImposeIfRequested(
                    request,
                    work.OfficePdf,
                    work.ImposedPdf,
                    export.Source.SlideCount,
                    warnings,
                    out imposed,
                    progress);
                // Repair writes to repairSourcePath, and that same file is later checked for final
                // geometry and published.
                string repairSourcePath = work.RepairedPdf;
                FontRepairResult? initialRepair = null;

                // Each pass repairs the current publication source and asks the planner for
                // candidates not yet tried. If any still need a new target, a temporary PowerPoint
                // source is re-exported with them. Re-exports happen only on passes 1 and 2, so
                // there are at most three Office exports, and pass 3 only repairs.
                if (request.ReplaceUnresolvedFonts && _exporter.SupportsFontSubstitution)
                {
                    const int maximumOfficePasses = 3;
                    string currentOfficePdf = work.OfficePdf;
                    // Ordinal keys of every candidate already sent to a re-export, so a font still
                    // unresolved after substitution is not sent again.
                    var attemptedCandidates = new HashSet<string>(StringComparer.Ordinal);
                    for (int pass = 1; pass <= maximumOfficePasses; pass++)
                    {
                        progress?.Report(ConversionStage.RepairingFonts);
                        var repair = _repair.Repair(new FontRepairRequest(
                            publicationSourcePath,
                            repairSourcePath,
                            false,
                            request.Verbose));
                        // Handed to publication so the repair is not repeated. It is cleared after
                        // a re-export and set by the next pass, so when the loop breaks it
                        // describes the current publicationSourcePath and repairSourcePath.
                        initialRepair = repair;
                        var attemptedCandidatesInPass = PowerPointFontSubstitutionPlanner.Create(repair)
                            .Where(candidate => !attemptedCandidates.Contains(
                                OfficeFontSubstitutionPlanner.CandidateKey(candidate)))
                            .ToArray();
                        // The last pass stops after repairing, leaving its repair for publication
                        // even if candidates remain.
                        if (pass == maximumOfficePasses)
                            break;

                        // Candidates already on their target need no re-export; when none are
                        // left, the current PDF is final.
                        var unresolved = attemptedCandidatesInPass
                            .Where(font => !font.IsAlreadyTarget)
                            .ToArray();
                        if (unresolved.Length == 0)
                            break;
                        if (unresolved.Any(font => !font.IsAlreadyTarget))
                        {
                            // Every candidate of the pass, including those already on target, is
                            // marked as attempted.
                            foreach (var candidate in attemptedCandidatesInPass)
                                attemptedCandidates.Add(
                                    OfficeFontSubstitutionPlanner.CandidateKey(candidate));
                            // Reuses the earlier temporary source if there is one, otherwise the
                            // prepared file when it differs from the input, otherwise one from
                            // TemporaryOfficeCopy.Create. request.InputPath itself is not handed
                            // to the re-export here.
                            string temporarySource = substitution?.TemporarySourcePath ??
                                (preparedSource.Path != request.InputPath
                                    ? preparedSource.Path
                                    : TemporaryOfficeCopy.Create(
                                        request.InputPath,
                                        work.DirectoryPath));
                            substitution ??= new OfficeFontSubstitutionReport(
                                repair,
                                Array.Empty<FontSubstitutionCandidate>(),
                                temporarySource);
                            // OfficePassCount counts Office exports, the initial one plus one per
                            // re-export, so it is 2 after pass 1 and 3 after pass 2. Each pass
                            // record keeps the Office PDF that was repaired in that pass.
                            substitution = substitution with
                            {
                                Candidates = substitution.Candidates
                                    .Concat(attemptedCandidatesInPass)
                                    .ToArray(),
                                Passes = substitution.Passes.Concat(
                                    [new OfficeRepairPass(pass, currentOfficePdf, repair)
                                    ]).ToArray(),
                                OfficePassCount = pass + 1
                            };
                            // The suffix matches the export number: pass 1 writes
                            // substituted-export.pdf and pass 2 writes substituted-export3.pdf.
                            // Invariant culture keeps the digits plain.
                            string suffix = pass == 1
                                ? ""
                                : (pass + 1).ToString(
                                    System.Globalization.CultureInfo.InvariantCulture);
                            string substitutedOfficePdf = Path.Combine(
                                work.DirectoryPath,
                                $"substituted-export{suffix}.pdf");
                            export = _exporter.Export(new PowerPointExportRequest(
                                temporarySource,
                                substitutedOfficePdf)
                            {
                                Progress = progress,
                                Substitutions = attemptedCandidatesInPass
                            });
                            // Applied usage builds up across passes and is merged, while
                            // ReexportSucceeded reflects only the latest re-export.
                            substitution = substitution with
                            {
                                Applied = OfficeFontSubstitutionPlanner.MergeUsage(
                                    substitution.Applied.Concat(export.Substitutions).ToArray()),
                                ReexportSucceeded = export.ExportSucceeded
                            };
                            errors.AddRange(export.Errors);
                            warnings.AddRange(export.Warnings);
                            // Same rule as after the first export: any collected error, including
                            // earlier ones, ends the run with a failure code.
                            if (!export.ExportSucceeded ||
                                !export.CleanupSucceeded ||
                                export.Failure != ConversionFailure.None ||
                                errors.Count > 0)
                            {
                                failure = export.Failure == ConversionFailure.None
                                    ? ConversionFailure.PowerPointExport
                                    : export.Failure;
                                return;
                            }
                            if (!File.Exists(substitutedOfficePdf) ||
                                new FileInfo(substitutedOfficePdf).Length == 0 ||
                                export.Source is null)
                                throw new InvalidDataException(
                                    "PowerPoint re-export PDF or slide geometry is missing.");
                            // The re-export must keep the original slide count and dimensions, so
                            // the geometry checks and the A4 layouts built from SlideCount stay
                            // valid.
                            if (export.Source != initialExport.Source)
                                throw new InvalidDataException(
                                    "Font substitution changed source slide count or dimensions.");
                            geometry = SlideGeometryValidator.Validate(
                                export.Source,
                                _geometryReader.Read(substitutedOfficePdf));
                            if (!geometry.Passed)
                                throw new InvalidDataException(
                                    "Substituted slide geometry failed: " +
                                    string.Join("; ", geometry.Errors));
                            // Stored before the status check, so the report reaches the result
                            // even when inspection failed.
                            var rerenderedPreflight = _preflight.Inspect(substitutedOfficePdf);
                            substitution = substitution with
                            {
                                RerenderedPreflight = rerenderedPreflight
                            };
                            if (rerenderedPreflight.Status == PreflightStatus.ProcessingError)
                                throw new InvalidDataException(
                                    "Substituted slide PDF inspection failed: " +
                                    string.Join("; ", rerenderedPreflight.Errors));

                            // Imposition output, repair output and the current Office PDF all move
                            // to the substituted files. The next pass then repairs the new export,
                            // and earlier files are not overwritten.
                            publicationSourcePath = ImposeIfRequested(
                                request,
                                substitutedOfficePdf,
                                Path.Combine(
                                    work.DirectoryPath,
                                    $"substituted-imposed{suffix}.pdf"),
                                export.Source.SlideCount,
                                warnings,
                                out imposed,
                                progress);
                            repairSourcePath = Path.Combine(
                                work.DirectoryPath,
                                $"substituted-repaired{suffix}.pdf");
                            currentOfficePdf = substitutedOfficePdf;
                            // Cleared because the last repair described the PDF from before
                            // substitution; the next pass sets it again.
                            initialRepair = null;
                            continue;
                        }
                    }
                    // The page count of the native inspection and that of the latest re-rendered
                    // inspection, if any, are passed on for the substitution warnings.
                    if (substitution is not null)
                        warnings.AddRange(OfficeFontSubstitutionPlanner.Warnings(
                            substitution,
                            sourcePreflight.PageCount,
                            substitution.RerenderedPreflight?.PageCount));
                }

                // Gets the repair from the loop when substitution ran, otherwise null. A false
                // return ends the run with the failure Prepare recorded, without throwing.
                if (!publication.Prepare(
                    publicationSourcePath,
                    repairSourcePath,
                    request.OutputPath,
                    request.Verbose,
                    errors,
                    warnings,
                    progress,
                    initialRepair))
                {
                    failure = publication.Failure;
                    return;
                }

                // Prepare can return true while still recording a failure; that value is kept and
                // turns off overwriting at publish time.
                failure = publication.Failure;
                // Read from the repaired file, which is the one published. A4 layouts are checked
                // against the sheet layout for the slide count, and Slides against the exporter's
                // reported geometry.
                finalPages = _geometryReader.Read(repairSourcePath);
                var finalErrors = request.Layout switch
                {
                    PowerPointLayout.A4TwoUp => A4TwoUpLayout.ValidateOutput(
                        export.Source.SlideCount,
                        finalPages),
                    PowerPointLayout.A4FourUp => A4FourUpLayout.ValidateOutput(
                        export.Source.SlideCount,
                        finalPages),
                    _ => SlideGeometryValidator.Validate(
                        export.Source,
                        finalPages).Errors
                };
                if (finalErrors.Count > 0)
                    throw new InvalidDataException(
                        "Final PDF geometry failed: " +
                        string.Join("; ", finalErrors));
                progress?.Report(ConversionStage.PublishingPdf);
                // Overwrite is honoured only for a result with no failure, so an existing output
                // is not replaced by a PDF that carries a recorded failure.
                PdfPublication.Publish(
                    repairSourcePath,
                    request.OutputPath,
                    request.Overwrite && failure == ConversionFailure.None,
                    warnings);
                published = true;
            }
        }
    }

    /// <summary>
    /// Returns the path that publication should use: the native PDF for Slides, otherwise the
    /// imposed PDF. Throws on imposition failure, apart from font-preflight findings, which are
    /// left for the later font repair.
    /// </summary>
    private string ImposeIfRequested(
        PowerPointConversionRequest request,
        string nativePdf,
        string imposedPdf,
        int slideCount,
        List<string> warnings,
        out ImpositionResult? imposed,
        IProgress<ConversionStage>? progress)
    {
        imposed = null;
        if (request.Layout == PowerPointLayout.Slides)
            return nativePdf;

        // Convert rejects non-Slides layouts when no imposition service is set, which is why
        // _imposition is dereferenced with the null-forgiving operator below; any layout other
        // than A4TwoUp is built as four-up.
        var layout = request.Layout == PowerPointLayout.A4TwoUp
            ? A4TwoUpLayout.Create(slideCount)
            : A4FourUpLayout.Create(slideCount);
        progress?.Report(request.Layout == PowerPointLayout.A4TwoUp
            ? ConversionStage.ComposingTwoUp
            : ConversionStage.ComposingFourUp);
        // Fonts are not repaired here because font repair runs later on this output, and Overwrite
        // is off so a stale file is never reused silently.
        imposed = _imposition!.Impose(new ImpositionRequest(
            nativePdf,
            imposedPdf,
            layout,
            Overwrite: false));
        warnings.AddRange(imposed.Warnings);
        // Reported success is not enough: the PDF must also have been created, and
        // PreflightFailure is the only failure code tolerated.
        if (!imposed.ImpositionSucceeded ||
            !imposed.PdfCreated ||
            (imposed.Failure != ImpositionFailure.None &&
             imposed.Failure != ImpositionFailure.PreflightFailure))
            throw new InvalidDataException(
                "Imposition failed: " + string.Join("; ", imposed.Errors));
        return imposedPdf;
    }

}
