/*
 * Routes a command-line run by its first argument to the Word, PowerPoint or developer imposition
 * command, and each of these returns the process exit code; an unknown or missing command prints
 * the usage and returns 2.
 */
using OfficePdfTool.Core;
using OfficePdfTool.Pdf;

namespace OfficePdfTool.Cli;

public static partial class CliApplication
{
    private static int RunCore(string[] args, TextWriter output, TextWriter error)
    {
        // FirstOrDefault yields null for an empty argument list, which falls to the default case.
        switch (args.FirstOrDefault())
        {
            case "word": return RunWord(args, output, error);
            case "ppt": return RunPowerPoint(args, output, error);
            case "impose-test": return RunImposeTest(args, output, error);
            default:
                error.WriteLine("Usage: officepdf word <input.docx> -o <output.pdf> [--overwrite] [--verbose] [--keep-temp]");
                error.WriteLine("Usage: officepdf ppt <input.pptx> -o <output.pdf> --layout <slides|2up|4up> [--overwrite] [--verbose] [--keep-temp]");
                return 2;
        }
    }

    /// <summary>
    /// Developer-only: imposes every page of a PDF with ImposeTestCommand's layout and prints the
    /// outcome; exit 0 only when the imposed PDF passed.
    /// </summary>
    private static int RunImposeTest(string[] args, TextWriter output, TextWriter error)
    {
        // Only the exact shape "impose-test <input> -o <output>" is accepted, with neither path
        // starting with '-', so extra or reordered arguments print the usage.
        if (args.Length != 4 || args[1].StartsWith('-') || args[2] != "-o" || args[3].StartsWith('-'))
        {
            error.WriteLine("Usage: officepdf impose-test <input.pdf> -o <output.pdf>");
            return 2;
        }
        // The source is read first because the layout is built from its page count before
        // imposition starts.
        int pageCount = new PdfPageGeometryReader().Read(args[1]).Count;
        ImpositionResult result = new PdfImpositionService().Impose(
            new ImpositionRequest(args[1], args[3], ImposeTestCommand.CreateLayout(pageCount)));
        output.WriteLine($"Source pages: {pageCount}; placements: {result.Placements.Count}");
        output.WriteLine($"Imposed PDF: {result.RetainedPdfPath ?? "not created"}");
        output.WriteLine($"Font preflight: {ConversionReportWriter.Status(result.FinalPreflight)}");
        output.WriteLine($"Imposition: {(result.OverallSuccess ? "PASS" : "FAIL")}");
        if (!result.OverallSuccess) output.WriteLine($"Failure category: {result.Failure}");
        foreach (string message in result.Errors) output.WriteLine($"Error: {message}");
        foreach (string warning in result.Warnings) output.WriteLine($"Warning: {warning}");
        // 0 means the imposed PDF passed and 1 means imposition ran but failed; 2 is left for
        // usage errors.
        return result.OverallSuccess ? 0 : 1;
    }
}
