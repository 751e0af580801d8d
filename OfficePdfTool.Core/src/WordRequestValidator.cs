/*
 * Checks a DOCX-to-PDF request and then runs it through a Word export, PDF inspection, optional
 * font repair with Word re-renders, and publication to the requested output path.
 * WordRequestValidator normalises both paths to full paths and rejects bad requests by throwing
 * ArgumentException. WordConversionService.Convert turns that exception into an InvalidRequest
 * result, then does all work in a temporary workspace. Each export is checked for page count and
 * readability before the next step uses it. Every outcome, thrown or reported, ends in one
 * ConversionResult that carries the errors, warnings and intermediate reports gathered along the
 * way.
 */
namespace OfficePdfTool.Core;

/// <summary>
/// Validates the fixed DOCX-in/PDF-out boundary before Word handoff.
/// </summary>
public static class WordRequestValidator
{
    /// <summary>
    /// Returns a copy of the request with InputPath and OutputPath replaced by their full paths, so
    /// later steps and the result report absolute paths; any rule that fails throws
    /// ArgumentException instead.
    /// </summary>
    public static WordConversionRequest Validate(WordConversionRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.InputPath) || string.IsNullOrWhiteSpace(request.OutputPath))
        {
            throw new ArgumentException("Input DOCX and output PDF paths are required.");
        }

        // Extension and equality checks run on the resolved full paths, so relative forms of the
        // same file compare equal.
        string input = Path.GetFullPath(request.InputPath);
        string output = Path.GetFullPath(request.OutputPath);
        if (!string.Equals(Path.GetExtension(input), ".docx", StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("Input must have the .docx extension.");
        }

        if (!string.Equals(Path.GetExtension(output), ".pdf", StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("Output must have the .pdf extension.");
        }

        if (string.Equals(input, output, StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("Input and output must be different files.");
        }

        if (!File.Exists(input))
        {
            throw new ArgumentException("Input DOCX does not exist: " + input);
        }

        string directory = Path.GetDirectoryName(output)!;
        if (!Directory.Exists(directory))
        {
            throw new ArgumentException("The output directory does not exist. Create it before converting.");
        }

        // An existing directory whose name ends in .pdf would pass the extension check, so it is
        // rejected here.
        if (Directory.Exists(output))
        {
            throw new ArgumentException("The output path names a directory.");
        }

        // Only the file name is compared, case-insensitively, so these two names are refused in
        // any directory.
        if (Path.GetFileName(output).Equals("A4_twopages.pdf", StringComparison.OrdinalIgnoreCase) ||
            Path.GetFileName(output).Equals("A4_fourpages.pdf", StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("Golden reference PDF names are reserved and cannot be conversion outputs.");
        }

        // An existing output file is accepted only when Overwrite is set; the actual replacement
        // happens at publication.
        if (File.Exists(output) && !request.Overwrite)
        {
            throw new ArgumentException("Output already exists: " + output + ". Use --overwrite to replace it.");
        }

        // The with expression keeps every other request setting unchanged.
        return request with { InputPath = input, OutputPath = output };
    }
}

/// <summary>
/// Exports with Office to a temporary PDF, inspects it, optionally repairs
/// unresolved fonts, and publishes only a passing PDF.
/// </summary>
public sealed class WordConversionService
{
    /// <summary>
    /// Produces the Office PDF and any font-substituted re-renders.
    /// </summary>
    private readonly IWordPdfExporter _exporter;
    /// <summary>
    /// Inspects each exported PDF for status and page count.
    /// </summary>
    private readonly IPdfPreflightService _preflight;
    private readonly IPdfFontRepairService _repair;

    public WordConversionService(IWordPdfExporter exporter, IPdfPreflightService preflight, IPdfFontRepairService repair)
    {
        _exporter = exporter;
        _preflight = preflight;
        _repair = repair;
    }

    /// <summary>
    /// Never throws for a validation or processing failure caught by IsProcessingException; such
    /// failures come back as a ConversionResult with a ConversionFailure value and messages.
    /// </summary>
    public ConversionResult Convert(WordConversionRequest request, IProgress<ConversionStage>? progress = null)
    {
        progress?.Report(ConversionStage.ValidatingInput);
        try
        {
            request = WordRequestValidator.Validate(request);
        }
        catch (Exception exception) when (ConversionWorkspace.IsProcessingException(exception))
        {
            // The request here is still the caller's original, because the assignment in the try
            // never completed.
            return new ConversionResult(request, null, false, null, ConversionFailure.InvalidRequest,
                new[] { exception.Message }, Array.Empty<string>(), null);
        }
        WordExportResult? export = null;
        WordExportResult? initialExport = null;
        OfficeFontSubstitutionReport? substitution = null;
        PreflightReport? sourcePreflight = null;
        var errors = new List<string>();
        var warnings = new List<string>();
        // Supplies the temporary directory and the fixed paths of the Office PDF and its repaired
        // copy.
        var work = new ConversionWorkspace();
        var publication = new PdfPublication(_repair, _preflight);
        var failure = ConversionFailure.None;
        var published = false;
        var sourceCreated = false;
        var officePasses = 0;

        // A local function so that every captured variable keeps whatever it reached when an
        // exception leaves it, and the result below can still report partial progress.
        void Run()
        {
            // Keep the caller's opaque file handle authoritative: no Word work or
            // temporary sibling is started until that handle opens successfully.
            using (new FileStream(request.InputPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // The workspace directory is created only once the input is open, so a missing or
                // locked input leaves nothing on disk.
                Directory.CreateDirectory(work.DirectoryPath);

                export = _exporter.Export(new WordExportRequest(request.InputPath, work.OfficePdf) { Progress = progress });
                officePasses = 1;
                initialExport = export;
                // Computed before the failure check so the result can report whether Word left a
                // non-empty PDF even when the export is treated as failed.
                sourceCreated = File.Exists(work.OfficePdf) && new FileInfo(work.OfficePdf).Length > 0;
                errors.AddRange(export.Errors);
                warnings.AddRange(export.Warnings);
                // Errors already carried by the export also count as failure, even if Word
                // reported success.
                if (!export.ExportSucceeded || !export.CleanupSucceeded || export.Failure != ConversionFailure.None || errors.Count > 0)
                {
                    failure = export.Failure == ConversionFailure.None ? ConversionFailure.WordExport : export.Failure;
                    return;
                }
                if (!sourceCreated)
                {
                    throw new InvalidDataException("Word reported export success, but the generated PDF is missing or empty.");
                }
                progress?.Report(ConversionStage.InspectingNativePdf);
                sourcePreflight = _preflight.Inspect(work.OfficePdf);
                // A ProcessingError status throws and is mapped to PdfProcessing by the catch
                // below; other statuses continue to publication.
                if (sourcePreflight.Status == PreflightStatus.ProcessingError)
                {
                    throw new InvalidDataException("Office-export PDF inspection failed: " + string.Join("; ", sourcePreflight.Errors));
                }
                // Checked only when Word reported a page count, for example 2 reported against 3
                // inspected pages throws.
                if (export.Diagnostics.SourcePageCount is { } wordPageCount && wordPageCount != sourcePreflight.PageCount)
                {
                    throw new InvalidDataException($"Word page count {wordPageCount} differs from native PDF page count {sourcePreflight.PageCount}.");
                }

                // These track the PDF pair currently being worked on; without the repair loop they
                // stay at the first Office export and activeRepair stays null.
                var activeSource = work.OfficePdf;
                var activeRepaired = work.RepairedPdf;
                var activePages = sourcePreflight.PageCount;
                FontRepairResult? activeRepair = null;
                // Re-rendering needs both the caller's request and an exporter that can apply
                // substitutions.
                if (request.ReplaceUnresolvedFonts && _exporter.SupportsFontSubstitution)
                {
                    var passes = new List<OfficeRepairPass>();
                    var appliedGlyphs = new HashSet<string>(StringComparer.Ordinal);
                    string? temporaryContent = null;
                    while (true)
                    {
                        progress?.Report(ConversionStage.RepairingFonts);
                        activeRepair = _repair.Repair(new FontRepairRequest(activeSource, activeRepaired, false, request.Verbose));
                        passes.Add(new OfficeRepairPass(officePasses, activeSource, activeRepair));
                        if (substitution is not null)
                        {
                            // Keeps the report's pass list current so the final repair appears
                            // even when the loop breaks right after.
                            substitution = substitution with { Passes = passes.ToArray(), OfficePassCount = officePasses };
                        }
                        if (activeRepair.OverallSuccess)
                        {
                            break;
                        }

                        // Targeted symbol candidates whose key was already applied with at least
                        // one character are dropped, so the same glyph substitution is not
                        // requested again.
                        var candidates = OfficeFontSubstitutionPlanner.Create(activeRepair)
                            .Where(font => !font.IsTargetedSymbol || !appliedGlyphs.Contains(OfficeFontSubstitutionPlanner.CandidateKey(font)))
                            .ToArray();

                        // Stop before issuing an unnecessary Office re-render when no
                        // candidate maps to another typeface.
                        if (!candidates.Any(font => !font.IsAlreadyTarget))
                        {
                            break;
                        }
                        // officePasses starts at 1 after the first export, so this cap allows at
                        // most two re-renders, at passes 2 and 3.
                        if (officePasses >= 3)
                        {
                            warnings.Add("Stopped at the maximum of 3 Office render/repair passes; final strict preflight remains authoritative.");
                            break;
                        }

                        // The temporary DOCX copy is created once, on the first re-render, and
                        // reused by later passes.
                        if (temporaryContent is null)
                        {
                            temporaryContent = TemporaryOfficeCopy.Create(request.InputPath, work.DirectoryPath);
                            substitution = new OfficeFontSubstitutionReport(activeRepair, candidates, temporaryContent);
                        }
                        else
                        {
                            // Later passes add their candidates to the report, keeping one entry
                            // per CandidateKey.
                            substitution = substitution with
                            {
                                Candidates = substitution.Candidates.Concat(candidates)
                                    .DistinctBy(OfficeFontSubstitutionPlanner.CandidateKey).ToArray()
                            };
                        }

                        // Pass 2 writes substituted-export.pdf and pass 3 writes
                        // substituted-export-pass3.pdf, so earlier pass files are not overwritten.
                        var suffix = ++officePasses == 2 ? "" : $"-pass{officePasses}";
                        activeSource = Path.Combine(work.DirectoryPath, "substituted-export" + suffix + ".pdf");
                        activeRepaired = Path.Combine(work.DirectoryPath, "substituted-repaired" + suffix + ".pdf");
                        export = _exporter.Export(new WordExportRequest(temporaryContent, activeSource)
                        {
                            Progress = progress,
                            Substitutions = candidates,
                            VerboseDiagnostics = request.Verbose
                        });
                        // Applied usage accumulates across passes through MergeUsage rather than
                        // being replaced by the latest export.
                        substitution = substitution with
                        {
                            Applied = OfficeFontSubstitutionPlanner.MergeUsage(substitution.Applied.Concat(export.Substitutions)),
                            ReexportSucceeded = export.ExportSucceeded,
                            OfficePassCount = officePasses,
                            Passes = passes.ToArray()
                        };
                        // Only symbol substitutions that actually changed characters are
                        // remembered for the candidate filter above.
                        foreach (var item in export.Substitutions.Where(item => item.Font.IsTargetedSymbol && item.Characters > 0))
                        {
                            appliedGlyphs.Add(OfficeFontSubstitutionPlanner.CandidateKey(item.Font));
                        }
                        errors.AddRange(export.Errors);
                        warnings.AddRange(export.Warnings);
                        if (!export.ExportSucceeded || !export.CleanupSucceeded ||
                            export.Failure != ConversionFailure.None || errors.Count > 0)
                        {
                            failure = export.Failure == ConversionFailure.None ? ConversionFailure.WordExport : export.Failure;
                            return;
                        }
                        if (!File.Exists(activeSource) || new FileInfo(activeSource).Length == 0)
                        {
                            throw new InvalidDataException("Word re-export PDF is missing or empty.");
                        }
                        progress?.Report(ConversionStage.InspectingNativePdf);
                        var rerenderedPreflight = _preflight.Inspect(activeSource);
                        substitution = substitution with { RerenderedPreflight = rerenderedPreflight };
                        if (rerenderedPreflight.Status == PreflightStatus.ProcessingError)
                        {
                            throw new InvalidDataException("Substituted Word PDF is unreadable: " + string.Join("; ", rerenderedPreflight.Errors));
                        }
                        // Updated before the check so the final page-count comparison after repair
                        // uses the re-rendered page count, not the first export's.
                        activePages = rerenderedPreflight.PageCount;
                        if (export.Diagnostics.SourcePageCount is { } substitutedPageCount &&
                            substitutedPageCount != activePages)
                        {
                            throw new InvalidDataException("Word page count differs from its substituted PDF page count.");
                        }
                    }
                    if (substitution is not null)
                    {
                        // The warnings receive both the original page count and the final one, so
                        // a page-count change from substitution can be reported.
                        warnings.AddRange(OfficeFontSubstitutionPlanner.Warnings(substitution, sourcePreflight.PageCount, activePages));
                    }
                }

                // Receives the last repair result from the loop, or null when no repair ran; a
                // false return ends the run with the publication's failure.
                if (!publication.Prepare(activeSource, activeRepaired, request.OutputPath, request.Verbose, errors, warnings, progress, activeRepair))
                {
                    failure = publication.Failure;
                    return;
                }
                // Prepare can succeed while still setting a failure, which then also disables
                // overwriting at publication.
                failure = publication.Failure;
                // A missing preflight compares as null and also throws here.
                if (publication.Preflight?.PageCount != activePages)
                {
                    throw new InvalidDataException("Font repair changed the Word PDF page count.");
                }

                progress?.Report(ConversionStage.PublishingPdf);
                // Overwrite is passed only when the request allows it and no failure was recorded.
                PdfPublication.Publish(activeRepaired, request.OutputPath, request.Overwrite && failure == ConversionFailure.None, warnings);
                published = true;
            }
        }

        try
        {
            Run();
        }
        catch (Exception exception) when (ConversionWorkspace.IsProcessingException(exception))
        {
            // Every caught processing exception, including the page-count and missing-PDF checks
            // thrown above, is reported as PdfProcessing.
            failure = ConversionFailure.PdfProcessing;
            errors.Add("PDF processing/publication failed: " + exception.Message);
        }
        finally
        {
            // Runs on success, failure and exception alike; it is told whether publication fully
            // succeeded, whether to keep temporary files and whether substitution ran.
            work.Clean(published && failure == ConversionFailure.None, request.KeepTemp, warnings, substitution is not null);
        }

        // Warnings are deduplicated because several passes can add the same message, and
        // OutputPath is reported only when publication happened.
        return new ConversionResult(request, export, published, publication.Preflight, failure, errors,
            warnings.Distinct().ToArray(), published ? request.OutputPath : null)
        {
            Repair = publication.Repair,
            InitialExport = initialExport,
            Substitution = substitution,
            OfficePassCount = officePasses,
            SourcePreflight = sourcePreflight,
            SourcePdfCreated = sourceCreated,
            TemporaryDirectory = work.DirectoryPath,
            TemporaryFilesRetained = Directory.Exists(work.DirectoryPath)
        };
    }
}
