/*
 * Builds the on-screen summary of one finished conversion, for either a Word or a PowerPoint run.
 * Each `From` overload pulls its fields out of its own result type, formats a page-count line and
 * an imposition status, then hands everything to `Create`. `Create` picks the most final preflight
 * report for the font table, makes the user message and builds one long diagnostic text. `ToRow`
 * turns each inspected PDF font into a table row, matching it to its repair entry. The record
 * holds only preformatted strings and rows, so the view just binds to them.
 */
using System.Globalization;
using System.Text;
using OfficePdfTool.Core;

namespace OfficePdfTool.Gui;

/// <summary>
/// Every status field holds display text such as "PASS", "FAIL", "Not run" or "Not applicable";
/// only `Passed` and `PdfCreated` stay as flags, and `Create` is the one place that fills them.
/// </summary>
public sealed record ConversionDisplay(
    bool Passed,
    bool PdfCreated,
    string InputPath,
    string OutputPath,
    string OfficeExport,
    string Imposition,
    string Repair,
    string FinalPreflight,
    string Counts,
    string FontHeading,
    IReadOnlyList<FontRow> Fonts,
    string Message,
    string Details)
{
    /// <summary>
    /// Set by `Create` from the substitution report; false when no report exists.
    /// </summary>
    public bool HasFontSubstitutions { get; init; }
    /// <summary>
    /// The same substitution text that `Create` also writes into `Details`; empty when no
    /// substitution report exists.
    /// </summary>
    public string SubstitutionSummary { get; init; } = "";

    /// <summary>
    /// Three outcomes: a failed run shows FAIL even when fonts were substituted, and a pass with
    /// substitutions is shown apart from a clean pass.
    /// </summary>
    public string Overall => Passed
        ? (HasFontSubstitutions ? "PASS WITH FONT SUBSTITUTION" : "PASS")
        : "FAIL";

    /// <summary>
    /// Word runs have no imposition step, so that column is always "Not applicable". The counts
    /// line shows Word's page count, the native PDF's and the final PDF's side by side, so a
    /// page-count change is visible.
    /// </summary>
    public static ConversionDisplay From(ConversionResult result) => Create(
        result.OverallSuccess,
        result.PdfCreated,
        result.Request.InputPath,
        result.Request.OutputPath,
        result.Export?.ExportSucceeded,
        result.Export?.CleanupSucceeded,
        "Not applicable",
        result.Repair,
        result.Preflight,
        result.SourcePreflight,
        result.Failure,
        result.Errors,
        result.Warnings,
        $"Word pages: {Count(result.Export?.Diagnostics.SourcePageCount)}" +
            $"    Native PDF pages: {Count(result.SourcePreflight?.PageCount)}    PDF pages: {Count(result.Preflight?.PageCount)}",
        result.TemporaryDirectory,
        result.TemporaryFilesRetained,
        result.Export?.Diagnostics.ToString(),
        result.SourcePdfCreated,
        result.Substitution);

    /// <summary>
    /// Imposition is "Not applicable" for the Slides layout. Otherwise it shows PASS only when
    /// imposition succeeded, made a PDF and ended with no failure or only a font-preflight finding; a
    /// missing result shows "Not run" and anything else FAIL.
    /// </summary>
    public static ConversionDisplay From(PowerPointConversionResult result) => Create(
        result.OverallSuccess,
        result.PdfCreated,
        result.Request.InputPath,
        result.Request.OutputPath,
        result.Export?.ExportSucceeded,
        result.Export?.CleanupSucceeded,
        result.Request.Layout == PowerPointLayout.Slides
            ? "Not applicable"
            : result.Imposition is { ImpositionSucceeded: true, PdfCreated: true } impositionResult &&
              impositionResult.Failure is ImpositionFailure.None or ImpositionFailure.PreflightFailure
                ? "PASS"
                : result.Imposition is null ? "Not run" : "FAIL",
        result.Repair,
        result.Preflight,
        result.SourcePreflight,
        result.Failure,
        result.Errors,
        result.Warnings,
        $"Source slides: {Count(result.Export?.Source?.SlideCount)}    PDF pages: {Count(result.Preflight?.PageCount)}",
        result.TemporaryDirectory,
        result.TemporaryFilesRetained,
        result.Export?.Diagnostics.ToString(),
        result.SourcePdfCreated,
        result.Substitution);

    /// <summary>
    /// A missing count reads "Not available" rather than an empty string; an invariant culture
    /// keeps the number's format the same on every system locale.
    /// </summary>
    private static string Count(int? count) =>
        count?.ToString(CultureInfo.InvariantCulture) ?? "Not available";

    /// <summary>
    /// Shared builder for both overloads: `final` is the strict preflight of the published PDF,
    /// `native` the preflight of the PDF exported by Office, and `repair` the font-repair step,
    /// whose `Before` report is read when there is no final one.
    /// </summary>
    private static ConversionDisplay Create(
        bool passed, bool pdfCreated, string input, string output, bool? exported,
        bool? cleaned, string imposition, FontRepairResult? repair, PreflightReport? final,
        PreflightReport? native, ConversionFailure failure, IReadOnlyList<string> errors,
        IReadOnlyList<string> warnings, string counts, string? temporaryDirectory,
        bool retained, string? office, bool sourceCreated,
        OfficeFontSubstitutionReport? substitution)
    {
        // The font table uses the latest report that exists: the final preflight first, then the
        // report taken before repair, then the native export's report. When all three are null the
        // table is empty.
        PreflightReport? resultReport = final ?? repair?.Before ?? native;
        FontRow[] fonts = (resultReport?.Fonts ?? [])
            .Select(font => ToRow(font, repair?.Fonts ?? []))
            .ToArray();
        // With no repair step the count is 0, but the summary below then reads "Not run" and never
        // shows that 0.
        int repaired = repair?.Fonts.Count(font =>
            font.Disposition == FontRepairDisposition.Repaired) ?? 0;
        string repairSummary = repair is null
            ? "Not run"
            : $"{(repair.OverallSuccess ? "PASS" : "FAIL")} — {repaired} repaired";
        // A pass gets one fixed sentence. Failures are mapped by their cause; the output-path case
        // reuses the error text and swaps the command-line hint for the name of the GUI option.
        string message = passed
            ? "PDF created. Every final font passed strict preflight."
            : failure switch
            {
                ConversionFailure.InvalidRequest => string.Join(Environment.NewLine, errors)
                    .Replace("Use --overwrite to replace it.",
                        "Select Overwrite existing output to replace it.", StringComparison.Ordinal),
                ConversionFailure.InstallationFailure => "Microsoft Word could not be started. Check that desktop Word is installed and ready. See Details.",
                ConversionFailure.OfficeStartupFailed => "PowerPoint could not be started. Close any open PowerPoint session and check that desktop PowerPoint is installed and ready. See Details.",
                ConversionFailure.StageFailure or ConversionFailure.DestinationFailed =>
                    "Office export or cleanup failed. Check for an Office prompt or a protected file. See Details.",
                ConversionFailure.FontRepair or ConversionFailure.FinalPreflight or ConversionFailure.Preflight =>
                    pdfCreated
                        ? "Diagnostic PDF created with partial repairs. " +
                          "Strict preflight remains FAIL; this PDF is not publication-ready."
                        : "Font repair or final strict preflight failed. The requested output was not replaced.",
                ConversionFailure.PageCountChanged when errors.Count > 0 => errors[0],
                _ => "PDF processing or publication failed. Check the output folder and see Details."
            };
        // Adds one line per problem font, but only when a repair or final preflight ran, so a row
        // built only from the native report adds nothing. A font counts when it is not embedded or
        // its repair label is one of the listed values.
        foreach (FontRow row in fonts.Where(row =>
            (repair is not null || final is not null) &&
            (row.Embedded is "NO" || row.Repair is "Unsupported" or "Unsupported — see reason" or "Restricted" or "Exact installed font not found")))
        {
            message += $"\n{row.Name}: {row.Repair}.";
        }
        // Only the number of warnings goes into the message; their text is written to the
        // diagnostics further down.
        message += warnings.Count == 0 ? "" : $"\nWarnings: {warnings.Count}. See Details.";
        // Page-count warnings are moved in front of the message. Each one is put at the front in
        // turn, so with two such warnings the second ends up on top.
        foreach (string warning in warnings.Where(warning =>
            warning.StartsWith("PAGE COUNT CHANGED", StringComparison.Ordinal)))
        {
            message = warning + "\n" + message;
        }

        // Starts the diagnostic text with the tool version, the Windows version and the process
        // bitness, so a pasted report shows the environment.
        StringBuilder diagnostics = new();
        diagnostics.AppendLine(
            $"Office PDF Tool {typeof(ConversionDisplay).Assembly.GetName().Version}; " +
            $"Windows {Environment.OSVersion.Version}; process: {(Environment.Is64BitProcess ? "x64" : "x86")}");
        diagnostics.AppendLine($"Overall: {OfficeFontSubstitutionPlanner.Outcome(passed, substitution)} / {failure}");
        string substitutionSummary = "";
        if (substitution is not null)
        {
            // Only substitutions that covered at least one range are listed. Ordinary fonts get a
            // line with the replacement face, the count of visible characters and the source
            // pages, plus a second line when some ranges changed formatting only. Targeted symbol
            // fonts get their glyph label and style. The pass-count line is always appended, even
            // when no item qualifies.
            substitutionSummary = string.Join("\n", substitution.Applied
                .Where(item => item.Ranges > 0)
                .Select(item =>
                {
                    if (!item.Font.IsTargetedSymbol)
                    {
                        string substituted = $"{(item.Font.UseExplicitMetafileFace
                            ? "Explicit font face in temporary vector preview" : "Substituted")}: " +
                            $"{item.Font.PdfFontName} → {item.Font.ReplacementFace} " +
                            $"(visible characters: {item.Characters}; source pages/slides " +
                            string.Join(", ", item.SourcePages) + ")";
                        string formattingOnly = item.FormattingOnlyRanges <= 0
                            ? "" : $"\nFormatting-only substitution: {item.Font.PdfFontName} → " +
                                $"{item.Font.ReplacementFace}; visible characters: 0; " +
                                $"formatting ranges: {item.FormattingOnlyRanges}";
                        return substituted + formattingOnly;
                    }

                    return $"Targeted incompatible-glyph substitution: " +
                        $"{item.Font.GlyphLabel}; {item.Font.PdfFontName} " +
                        $"({item.Font.Style}) → {item.Font.ReplacementFace}; " +
                        $"Count: {item.Characters}; source pages/slides " +
                        string.Join(", ", item.SourcePages);
                })) +
                $"\nOffice render/repair passes: {substitution.OfficePassCount}";
            // Warns the user only when the report says fonts were actually replaced, since the
            // layout may have shifted.
            if (substitution.HasSubstitutions)
                message += "\nFonts were replaced in a temporary Office copy. " +
                    "Review the changed layout before printing.";
            diagnostics.AppendLine(substitutionSummary);

            // Each location of a targeted symbol substitution gets its own line. The range is
            // written half-open, so [4,6) covers positions 4 and 5.
            foreach (FontSubstitutionUsage result in substitution.Applied.Where(
                item => item.Font.IsTargetedSymbol))
            {
                foreach (SymbolSubstitutionLocation location in result.SymbolLocations)
                {
                    diagnostics.AppendLine(
                        $"{result.Font.GlyphLabel}: {result.Font.SourceFamily} " +
                        $"({result.Font.Style}) → {result.Font.ReplacementFace}; " +
                        $"page {location.Page}; {location.Area}; range [{location.Start}," +
                        $"{location.End}).");
                }
            }

            foreach (FontSubstitutionUsage result in substitution.Applied)
            {
                foreach (string location in result.FormattingLocations)
                {
                    diagnostics.AppendLine($"Formatting: {location}");
                }
            }

            // For every Office pass, only fonts whose repair failed are detailed: whether glyph
            // inspection finished, each incompatible glyph that is in use, and every character
            // code with its pages.
            foreach (OfficeRepairPass pass in substitution.Passes)
            {
                foreach (FontRepairEntry entry in pass.Repair.Fonts.Where(
                    font => font.Disposition == FontRepairDisposition.Rejected))
                {
                    diagnostics.AppendLine(
                        $"Pass {pass.Number}: {entry.PdfFontName} ({entry.FontObjectId}); " +
                        $"used-glyph inspection complete: {entry.GlyphUsageComplete}; " +
                        $"{entry.GlyphUsageError}");
                    foreach (FontWidthMismatch mismatch in entry.IncompatibleUsedGlyphs)
                        diagnostics.AppendLine(
                            $"Incompatible USED glyph: {mismatch.Description}");
                    foreach (PdfCharacterUsage usage in entry.UsedCharacters)
                    {
                        diagnostics.AppendLine(
                            $"Used code {usage.CharacterCode}; Unicode " +
                            $"{(usage.UnicodeCodePoint is int scalar ? $"U+{scalar:X4}" : "unknown")}; " +
                            $"occurrences {usage.Occurrences}; pages " +
                            string.Join(",", usage.Pages));
                    }
                }
            }
            diagnostics.AppendLine(
                $"Temporary Office copy: {substitution.TemporarySourcePath}; " +
                $"re-export succeeded: {substitution.ReexportSucceeded}");
            // A page count that is not known prints as blank, so "5 -> " means the count after
            // re-rendering is missing.
            diagnostics.AppendLine($"Native PDF pages before/after substitution: " +
                $"{native?.PageCount} -> {substitution.RerenderedPreflight?.PageCount}");
            diagnostics.AppendLine("Initial exact repair (before Office fallback):");
            // Lists the exact-repair attempt made before Office substitution, so support can see
            // why substitution was needed.
            foreach (FontRepairEntry entry in substitution.InitialRepair.Fonts)
                diagnostics.AppendLine(
                    $"{entry.PdfFontName} ({entry.FontObjectId}): {entry.Disposition}; {entry.Detail}");
        }
        diagnostics.AppendLine($"Office: {office ?? "Not started"}");
        diagnostics.AppendLine(
            $"Office export: {exported}; cleanup: {cleaned}; native PDF created: {sourceCreated}; " +
            $"published PDF: {pdfCreated}");
        diagnostics.AppendLine($"Temporary folder: {temporaryDirectory ?? "Not created"}; " +
            $"retained: {retained}");
        diagnostics.AppendLine($"Native preflight (diagnostic only): {native?.Status.ToString() ?? "Not run"}");
        diagnostics.AppendLine($"Final strict preflight: {final?.Status.ToString() ?? "Not run"}");
        // One block per repair entry. Installed-font details appear only when resolution found a
        // font, and the last line says whether that exact program was attached.
        foreach (FontRepairEntry entry in repair?.Fonts ?? [])
        {
            diagnostics.AppendLine(
                $"\n{entry.PdfFontName}: {entry.Disposition}; issue: {entry.Issue}; " +
                $"object: {entry.FontObjectId}; descriptor: {entry.DescriptorObjectId}");
            diagnostics.AppendLine(entry.Detail);
            if (entry.Resolution is { } resolution)
            {
                diagnostics.AppendLine(
                    $"Match: {resolution.MatchMethod}; error: {resolution.Error}");
                if (resolution.Font is { } installed)
                {
                    diagnostics.AppendLine(
                        $"Family: {installed.Family}; full name: {installed.FullName}; " +
                        $"PostScript: {installed.PostScriptName}; style: {installed.Style}");
                    diagnostics.AppendLine($"File: {installed.Path}; version: {installed.Version}; " +
                                           $"format: {installed.Format}; face: {installed.FaceIndex}");
                    // Formatted with the invariant culture; fsType is shown as four hex digits, so
                    // 8 becomes 0x0008.
                    diagnostics.AppendLine(FormattableString.Invariant(
                        $"OS/2 version: {installed.Os2Version}; fsType: 0x{installed.FsType:X4}; SHA256: {installed.Sha256}"));
                    diagnostics.AppendLine(
                        FontEmbeddingPermissions.Evaluate(installed.Os2Version, installed.FsType).Description);
                    diagnostics.AppendLine(
                        entry.Disposition == FontRepairDisposition.Repaired
                            ? "Complete exact font program attached; no subsetting or substitution."
                            : "Matched program was not attached. See the rejection reason above.");
                }
            }
        }
        // Lists every font object from the same report the table uses, with its errors and
        // warnings on the following lines.
        foreach (FontInspectionResult font in resultReport?.Fonts ?? [])
        {
            diagnostics.AppendLine(
                $"\nFont object {font.ObjectId}: {font.BaseFontName}; " +
                $"{font.Subtype}/{font.DescendantSubtype}; embedded: {font.Embedded}; " +
                $"subset: {font.Subset}; streams: {string.Join(", ", font.EmbeddingStreams)}; " +
                $"Type 3: {font.IsType3}\n" +
                $"{string.Join("\n", font.Errors.Concat(font.Warnings))}");
        }
        diagnostics.AppendLine($"\nErrors:\n{string.Join("\n", errors)}");
        diagnostics.AppendLine($"\nWarnings:\n{string.Join("\n", warnings)}");

        // The font heading says whether the table reflects the final PDF or an earlier report.
        return new(passed, pdfCreated, input, output,
            exported is null ? "Not run" : exported.Value ? "PASS" : "FAIL", imposition,
            repairSummary,
            final is null ? "Not run" : final.Status == PreflightStatus.Pass ? "PASS" : "FAIL",
            counts, final is null ? "Font diagnostics — no final preflight result" : "Final PDF fonts",
            fonts, message, diagnostics.ToString())
        {
            HasFontSubstitutions = substitution?.HasSubstitutions ?? false,
            SubstitutionSummary = substitutionSummary
        };
    }

    /// <summary>
    /// Finds this font's repair entry first by object ID, using the entry's output object ID when
    /// it has one, and by name. A table row for a font with no entry shows only its embedded state.
    /// </summary>
    public static FontRow ToRow(FontInspectionResult font, IReadOnlyList<FontRepairEntry> entries)
    {
        FontRepairEntry? own = entries.FirstOrDefault(item =>
            (item.OutputFontObjectId ?? item.FontObjectId) == font.ObjectId &&
            item.PdfFontName == font.BaseFontName);
        // When no entry matches the object, a same-named entry is used only if all same-named
        // entries agree on disposition and issue. Two "Arial" entries that both say Repaired give
        // one answer; if one says Repaired and one Rejected, the row takes neither.
        FontRepairEntry[] sameName = entries.Where(item =>
            item.PdfFontName == font.BaseFontName).ToArray();
        if (own is null && sameName.Length > 0 &&
            sameName.Select(item => (item.Disposition, item.Issue)).Distinct().Count() == 1)
            own = sameName[0];
        // A Type 3 font is always "Unsupported", whatever its repair entry says. Otherwise the
        // issue sets the label, and with no matching issue the row says "Repaired" only when this
        // font's own entry says so.
        string repair = font.IsType3 ? "Unsupported" : own?.Issue switch
        {
            FontRepairIssue.RestrictedLicense => "Restricted",
            FontRepairIssue.Unsupported => "Unsupported — see reason",
            FontRepairIssue.Resolution => own.Resolution?.Issue switch
            {
                FontResolutionIssue.ExactFontNotFound => "Exact installed font not found",
                FontResolutionIssue.Ambiguous => "Ambiguous exact match",
                FontResolutionIssue.IdentityUnavailable => "Font inventory unreadable",
                _ => "Font resolution failed"
            },
            _ => font.Embedded
                ? (own is not null && own.Disposition == FontRepairDisposition.Repaired
                    ? "Repaired"
                    : "Already embedded")
                : "Not embedded"
        };
        // Drops the first seven characters of a name classed as a subset, the six-letter tag and
        // the plus sign, so "ABCDEF+Arial" shows as "Arial".
        string name = FontSubsetNames.Classify(font.BaseFontName) == FontSubsetStatus.Yes
            ? font.BaseFontName[7..]
            : font.BaseFontName;
        // The reason text prefers the repair entry's detail and falls back to the font's
        // inspection errors.
        return new(name, font.Subtype,
            font.Embedded ? "YES" : "NO", font.Subset.ToString(),
            repair, string.Join(", ", font.Pages))
        {
            Reason = $"PDF object: {font.ObjectId}; descriptor: {font.Details?.FontDescriptorId}. " +
                     (own?.Detail ?? string.Join("; ", font.Errors))
        };
    }
}
