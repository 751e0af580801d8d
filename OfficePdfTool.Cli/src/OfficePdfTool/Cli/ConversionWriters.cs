/*
 * Turns finished Word and PowerPoint conversion results, and single preflight reports, into
 * readable lines on a TextWriter. Each conversion writer prints its input, its output and the
 * fields only its application produces. It then hands the shared fields to
 * ConversionReportWriter.Write in the same argument order, so both commands end with the same
 * common report. Numbers are formatted with the invariant culture, so the output does not depend
 * on the machine's locale.
 */
using System.Globalization;
using OfficePdfTool.Core;

namespace OfficePdfTool.Cli;

/// <summary>
/// Prints what a PowerPoint result holds beyond the common report (export, slides, geometry and
/// imposition), then the common report.
/// </summary>
internal static class PowerPointConversionWriter
{
    public static void Write(PowerPointConversionResult result, TextWriter output)
    {
        output.WriteLine($"Input: {result.Request.InputPath}");
        output.WriteLine($"Output: {result.Request.OutputPath}");
        output.WriteLine($"Layout: {result.Request.Layout}");
        // Export is nullable, so both flags reach Outcome as nullable values rather than
        // defaulting to false.
        output.WriteLine($"PowerPoint export: {ConversionReportWriter.Outcome(result.Export?.ExportSucceeded)}; cleanup: {ConversionReportWriter.Outcome(result.Export?.CleanupSucceeded)}");
        if (result.Export?.Diagnostics is { } diagnostics)
            output.WriteLine($"PowerPoint: version {diagnostics.Version ?? "unknown"}; build {diagnostics.Build ?? "unknown"}; process {diagnostics.ProcessId?.ToString(CultureInfo.InvariantCulture) ?? "unknown"}");
        if (result.Export?.Source is { } source)
            output.WriteLine(FormattableString.Invariant($"Source slides: {source.SlideCount}; slide size: {source.WidthPoints:0.###} x {source.HeightPoints:0.###} pt"));
        // With no prepared source, the loop runs over an empty collection and prints nothing.
        foreach (PowerPointPreviewNormalization preview in result.PreparedSource?.Previews ?? [])
            output.WriteLine($"Equation preview normalized: {preview.Part}; slides {string.Join(",", preview.Slides)}");
        output.WriteLine($"Slide geometry: {ConversionReportWriter.Outcome(result.Geometry?.Passed)}");
        foreach (string error in result.Geometry?.Errors ?? []) output.WriteLine($"  {error}");
        // The Slides layout has no imposition step, so this line appears only for the A4TwoUp and
        // A4FourUp layouts. In those layouts a null imposition result prints NOT COMPLETED in
        // place of PASS or FAIL.
        if (result.Request.Layout != PowerPointLayout.Slides)
            output.WriteLine($"Imposition: {(result.Imposition is null ? "NOT COMPLETED" : $"{(result.Imposition.ImpositionSucceeded ? "PASS" : "FAIL")}; placements: {result.Imposition.Placements.Count}; failure: {result.Imposition.Failure}")}");
        ConversionReportWriter.Write(result.Repair, result.SourcePreflight, result.Preflight, result.Request.Verbose, result.TemporaryDirectory,
            result.TemporaryFilesRetained, result.PdfCreated, result.OverallSuccess, result.Failure, result.Errors, result.Warnings, output, result.Substitution);
    }
}

/// <summary>
/// Prints what a Word result holds beyond the common report (export and page count), then the
/// common report.
/// </summary>
internal static class WordConversionWriter
{
    public static void Write(ConversionResult result, TextWriter output)
    {
        output.WriteLine($"Input: {result.Request.InputPath}");
        output.WriteLine($"Output: {result.Request.OutputPath}");
        output.WriteLine($"Word export: {ConversionReportWriter.Outcome(result.Export?.ExportSucceeded)}; cleanup: {ConversionReportWriter.Outcome(result.Export?.CleanupSucceeded)}");
        if (result.Export?.Diagnostics is { } diagnostics)
        {
            output.WriteLine($"Word: version {diagnostics.Version ?? "unknown"}; build {diagnostics.Build ?? "unknown"}; process {diagnostics.ProcessId?.ToString(CultureInfo.InvariantCulture) ?? "unknown"}");
            // Only the Word writer prints a source page count, which it takes from the export
            // diagnostics.
            output.WriteLine($"Word pages: {diagnostics.SourcePageCount?.ToString(CultureInfo.InvariantCulture) ?? "unknown"}");
        }
        ConversionReportWriter.Write(result.Repair, result.SourcePreflight, result.Preflight, result.Request.Verbose, result.TemporaryDirectory,
            result.TemporaryFilesRetained, result.PdfCreated, result.OverallSuccess, result.Failure, result.Errors, result.Warnings, output, result.Substitution);
    }
}

/// <summary>Prints one preflight report: its status, each font, then its warnings and errors.</summary>
internal static class PreflightReportWriter
{
    public static void Write(PreflightReport report, TextWriter output)
    {
        output.WriteLine($"Preflight: {ConversionReportWriter.Status(report)}; source: {report.Source}; pages: {report.PageCount}");
        foreach (FontInspectionResult font in report.Fonts)
        {
            // A descendant subtype is appended after a slash only when present, so a composite
            // font prints as "Type0/CIDFontType2" and a simple one as its subtype alone; an empty
            // stream list prints "none".
            output.WriteLine($"  Font {font.BaseFontName} (object {font.ObjectId}): {font.Subtype}{(string.IsNullOrEmpty(font.DescendantSubtype) ? "" : "/" + font.DescendantSubtype)}; embedded: {(font.Embedded ? "YES" : "NO")}; subset: {font.Subset}; streams: {(font.EmbeddingStreams.Count == 0 ? "none" : string.Join(",", font.EmbeddingStreams))}; pages: {string.Join(",", font.Pages)}");
            foreach (string error in font.Errors) output.WriteLine($"    Error: {error}");
            foreach (string warning in font.Warnings) output.WriteLine($"    Warning: {warning}");
        }
        // Report-level lines follow the per-font ones, and at this level warnings come before
        // errors, which is the reverse of the per-font order.
        foreach (string warning in report.Warnings) output.WriteLine($"  Warning: {warning}");
        foreach (string error in report.Errors) output.WriteLine($"  Error: {error}");
    }
}
