/*
 * Renders a finished conversion as human-readable report lines. Write prints sections in a fixed
 * order: the Office font-substitution details, but only when a substitution report is given; then
 * the font-repair summary and per-font lines; then the optional preflight dumps; then page count,
 * size change, publish state, preflight status, overall outcome, errors, warnings and the
 * temporary directory. The verbose flag adds diagnostic detail throughout. Status and Outcome turn
 * a missing report or an unknown result into "NOT COMPLETED" rather than failing.
 */
using OfficePdfTool.Core;
using System.Text.Json;

namespace OfficePdfTool.Cli;

internal static class ConversionReportWriter
{
    /// <summary>
    /// A null report yields a null status, which lands in the default arm and reads "NOT
    /// COMPLETED".
    /// </summary>
    public static string Status(PreflightReport? report) => report?.Status switch { PreflightStatus.Pass => "PASS", PreflightStatus.Fail => "FAIL", PreflightStatus.ProcessingError => "PROCESSING ERROR", _ => "NOT COMPLETED" };

    public static string Outcome(bool? passed) => passed switch { true => "PASS", false => "FAIL", null => "NOT COMPLETED" };

    public static void Write(FontRepairResult? repair, PreflightReport? source, PreflightReport? final, bool verbose, string? temp, bool retained, bool published, bool success,
        ConversionFailure failure, IReadOnlyList<string> errors, IReadOnlyList<string> warnings, TextWriter output, OfficeFontSubstitutionReport? substitution = null)
    {
        if (substitution != null)
        {
            output.WriteLine("Initial exact repair (before Office fallback):");
            // Fonts that were already compatible are left out, so only fonts the initial repair
            // touched or rejected are listed.
            foreach (FontRepairEntry font in substitution.InitialRepair.Fonts.Where(font => font.Disposition != FontRepairDisposition.AlreadyCompatible))
                output.WriteLine($"  {font.PdfFontName} ({font.FontObjectId}): {font.Disposition}; {font.Detail}");
            output.WriteLine($"Temporary Office re-export: {(substitution.ReexportSucceeded ? "PASS" : "FAIL")}");
            output.WriteLine($"Office render/repair passes: {substitution.OfficePassCount}");
            // Only fonts rejected in a pass get a glyph diagnosis; each incompatible used glyph is
            // listed, and in verbose mode every used character code with its Unicode value, count
            // and pages.
            foreach (OfficeRepairPass pass in substitution.Passes)
                foreach (FontRepairEntry font in pass.Repair.Fonts.Where(font => font.Disposition == FontRepairDisposition.Rejected))
                {
                    output.WriteLine($"Pass {pass.Number} used-glyph diagnosis: {font.PdfFontName} ({font.FontObjectId}); complete: {font.GlyphUsageComplete}; {font.GlyphUsageError}");
                    foreach (FontWidthMismatch mismatch in font.IncompatibleUsedGlyphs) output.WriteLine($"  Incompatible USED glyph: {mismatch.Description}");
                    if (verbose) foreach (PdfCharacterUsage usage in font.UsedCharacters) output.WriteLine($"  Used code {usage.CharacterCode}: Unicode {(usage.UnicodeCodePoint is { } point ? $"U+{point:X4}" : "unknown")}; occurrences {usage.Occurrences}; pages {string.Join(",", usage.Pages)}");
                }
            foreach (FontSubstitutionCandidate candidate in substitution.Candidates)
            {
                // Applied substitutions are matched to candidates by the planner's candidate key,
                // so a candidate with no match reports zero characters and empty pages.
                FontSubstitutionUsage? usage = substitution.Applied.FirstOrDefault(item => OfficeFontSubstitutionPlanner.CandidateKey(item.Font) == OfficeFontSubstitutionPlanner.CandidateKey(candidate));
                if (candidate.IsTargetedSymbol)
                {
                    output.WriteLine($"Targeted incompatible-glyph substitution: {candidate.GlyphLabel}; {candidate.PdfFontName} ({candidate.Style}) -> {candidate.ReplacementFace}; Count: {usage?.Characters ?? 0}; source pages/slides: {string.Join(",", usage?.SourcePages ?? [])}.");
                    foreach (SymbolSubstitutionLocation location in usage?.SymbolLocations ?? [])
                        output.WriteLine($"  {candidate.GlyphLabel}: {candidate.SourceFamily} ({candidate.Style}) -> {candidate.ReplacementFace}; page {location.Page}; {location.Area}; range [{location.Start},{location.End}).");
                    // Targeted symbol candidates skip the general substituted/not-substituted line
                    // and the formatting-only section.
                    continue;
                }
                // A usage that is missing or has zero ranges counts as not substituted; the reason
                // given depends on whether the candidate is already the target face.
                output.WriteLine(usage is null or { Ranges: <= 0 } ? $"Not substituted: {candidate.PdfFontName}; {(candidate.IsAlreadyTarget ? "already the target Times New Roman face" : "no matching accessible source range")}." : $"{(candidate.UseExplicitMetafileFace ? "Explicit font face in temporary vector preview" : "Substituted")}: {candidate.PdfFontName} -> {candidate.ReplacementFace}; visible characters: {usage.Characters}; total ranges: {usage.Ranges}; source pages/slides: {string.Join(",", usage.SourcePages)}; {string.Join(", ", usage.Areas)}.");
                // Formatting-only ranges are reported separately because they change no visible
                // characters.
                if (usage?.FormattingOnlyRanges > 0)
                {
                    output.WriteLine($"Formatting-only substitution: {candidate.PdfFontName} -> {candidate.ReplacementFace}; visible characters: 0; formatting ranges: {usage.FormattingOnlyRanges}.");
                    foreach (string location in usage.FormattingLocations) output.WriteLine($"  Formatting: {location}");
                }
            }
            output.WriteLine($"Native PDF pages before/after Office fallback: {source?.PageCount} -> {substitution.RerenderedPreflight?.PageCount}");
            if (verbose) output.WriteLine($"Temporary Office copy: {substitution.TemporarySourcePath}");
        }
        // The repaired count covers only fonts with the Repaired disposition, and it is 0 when no
        // repair result exists.
        output.WriteLine($"Font repair: {(repair is null ? "NOT COMPLETED" : repair.OverallSuccess ? "PASS" : "FAIL")}; fonts repaired: {repair?.Fonts.Count(f => f.Disposition == FontRepairDisposition.Repaired) ?? 0}");
        // In non-verbose mode a failed repair lists the fonts that were unembedded before repair,
        // since the per-font loop below then shows only repaired fonts.
        if (!verbose && repair is { OverallSuccess: false })
            foreach (FontInspectionResult font in repair.Before?.Fonts.Where(font => !font.Embedded) ?? [])
                output.WriteLine($"Unembedded before repair: {font.BaseFontName} ({font.ObjectId}); {(published ? "diagnostic PDF remains FAIL" : "no final PDF published")}.");
        if (verbose && source != null) { output.WriteLine("Native font preflight (diagnostic, before repair):"); PreflightReportWriter.Write(source, output); }
        foreach (FontRepairEntry font in repair?.Fonts.Where(f => verbose || f.Disposition == FontRepairDisposition.Repaired) ?? [])
        {
            output.WriteLine($"{font.PdfFontName} (object {font.FontObjectId}, descriptor {font.DescriptorObjectId}, output object {font.OutputFontObjectId}): {font.Disposition}; {font.Detail}");
            if (verbose && font.Resolution is { } match) { output.WriteLine($"  Match: {match.MatchMethod}; {match.Error}"); if (match.Font is { } id) { output.WriteLine($"  Font file: {id.Path}"); output.WriteLine($"  Family: {id.Family}; full name: {id.FullName}; PostScript: {id.PostScriptName}; style: {id.Style}"); output.WriteLine(FormattableString.Invariant($"  {id.Version}; OS/2 version: {id.Os2Version}; fsType: 0x{id.FsType:X4}; format: {id.Format}")); output.WriteLine($"  SHA-256: {id.Sha256}"); } }
        }
        // The repair-input preflight is printed only when the repair read a different file from
        // the one the native preflight examined, so the same report is not shown twice.
        if (verbose && repair?.Before is not null && repair.InputPath != source?.Source) { output.WriteLine("Repair-input font preflight (diagnostic, before repair):"); PreflightReportWriter.Write(repair.Before, output); }
        if (verbose && final != null) PreflightReportWriter.Write(final, output);
        output.WriteLine($"Output pages: {final?.PageCount ?? 0}");
        // The size line appears only when repaired bytes are known; for example, 1000 bytes
        // growing to 1200 prints an increase of 200 bytes.
        if (repair?.RepairedBytes is { } after) output.WriteLine(FormattableString.Invariant($"PDF size: {repair.OriginalBytes} -> {after} bytes; increase {after - repair.OriginalBytes} bytes"));
        output.WriteLine($"PDF created (published final): {(published ? "YES" : "NO")}");
        output.WriteLine($"Font preflight: {Status(final)}");
        // The overall outcome comes from the substitution planner, so it can reflect the
        // substitution report as well as the success flag.
        output.WriteLine($"Overall result: {OfficeFontSubstitutionPlanner.Outcome(success, substitution)}");
        if (!success) output.WriteLine($"Failure category: {failure}");
        // Errors passed in are merged with the final preflight's errors and deduplicated, so a
        // message held in both prints once.
        foreach (string error in errors.Concat(final?.Errors ?? []).Distinct()) output.WriteLine($"Error: {error}");
        foreach (string warning in warnings.Distinct()) output.WriteLine($"Warning: {warning}");
        // The temporary directory is shown when verbose or when it was kept, and the line says
        // whether it was retained or deleted.
        if (temp != null && (verbose || retained)) output.WriteLine($"Temporary directory: {temp} ({(retained ? "retained" : "deleted")})");
    }
}
