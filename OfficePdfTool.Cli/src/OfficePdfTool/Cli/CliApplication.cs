/*
 * Turns command-line arguments into a Word or PowerPoint to PDF conversion and maps its result to
 * a process exit code. Run is the entry point: it calls RunCore and turns any exception that
 * escapes into an error line and exit code 1. RunWord and RunPowerPoint each parse their options,
 * build a conversion service from concrete exporter, preflight, font-repair and (for PowerPoint)
 * geometry and imposition parts, write the result report to the output writer, and return the code
 * from ConversionExitCodes.
 */
using OfficePdfTool.Core;
using OfficePdfTool.Office;
using OfficePdfTool.Pdf;
using System.Text.Json;

namespace OfficePdfTool.Cli;

public static partial class CliApplication
{
    public static int Run(string[] args, TextWriter output, TextWriter error)
    {
        try
        {
            return RunCore(args, output, error);
        }
        catch (Exception exception)
        {
            // Only the exception type name and message are written, with no stack trace.
            error.WriteLine($"Unexpected failure ({exception.GetType().Name}): {exception.Message}");
            return 1;
        }
    }
    private static int RunPowerPoint(string[] args, TextWriter output, TextWriter error)
    {
        // A parse failure prints usage and returns 2, the same code ConversionExitCodes gives
        // InvalidRequest.
        if (!PowerPointCommandOptions.TryParse(args, out PowerPointConversionRequest? request))
        {
            error.WriteLine("Usage: officepdf ppt <input.pptx> -o <output.pdf> --layout <slides|2up|4up> [--overwrite] [--verbose] [--keep-temp]");
            return 2;
        }
        PowerPointConversionResult result = new PowerPointConversionService(
            new PowerPointPdfExporter(), new PdfPreflightService(new PdfFontResourceScanner()),
            new PdfPageGeometryReader(), new PdfFontRepairService(new WindowsInstalledFontResolver()),
            new PdfImpositionService()).Convert(request);
        PowerPointConversionWriter.Write(result, output);
        return ConversionExitCodes.For(result.OverallSuccess, result.Failure);
    }

    private static int RunWord(string[] args, TextWriter output, TextWriter error)
    {
        if (!WordCommandOptions.TryParse(args, out WordConversionRequest? request))
        {
            error.WriteLine("Usage: officepdf word <input.docx> -o <output.pdf> [--overwrite] [--verbose] [--keep-temp]");
            return 2;
        }
        // Unlike the PowerPoint path, no page geometry reader or imposition service is involved
        // here.
        ConversionResult result = new WordConversionService(
            new WordPdfExporter(), new PdfPreflightService(new PdfFontResourceScanner()), new PdfFontRepairService(new WindowsInstalledFontResolver())).Convert(request);
        WordConversionWriter.Write(result, output);
        return ConversionExitCodes.For(result.OverallSuccess, result.Failure);
    }
}

/// <summary>Centralized exit-code mapping.</summary>
public static class ConversionExitCodes
{
    /// <summary>
    /// Exit code 0 needs both a success flag and no failure category. A failure category picks its
    /// code even when success is true, and an unsuccessful result with failure None falls to the
    /// default 1. For example, WordStartupTimeout gives 5 and DestinationFailed gives 4.
    /// </summary>
    public static int For(bool success, ConversionFailure failure)
    {
        if (success && failure == ConversionFailure.None) return 0;
        return failure switch
        {
            ConversionFailure.InvalidRequest => 2,
            ConversionFailure.InstallationFailure or ConversionFailure.OfficeStartupFailed => 3,
            ConversionFailure.StageFailure or ConversionFailure.DestinationFailed => 4,
            ConversionFailure.WordStartupTimeout => 5,
            ConversionFailure.PdfProcessing or ConversionFailure.ExportInProgress => 6,
            _ => 1
        };
    }
}
