/*
 * Runs one conversion for the window off the UI thread, on the services composed as the command
 * line composes them, and turns the result into its display.
 */
using OfficePdfTool.Core;
using OfficePdfTool.Office;
using OfficePdfTool.Pdf;

namespace OfficePdfTool.Gui;

public sealed class ConversionRunner : IConversionRunner
{
    public Task<ConversionDisplay> RunAsync(PowerPointConversionRequest request, IProgress<ConversionStage> progress) =>
        Task.Run(() => ConversionDisplay.From(new PowerPointConversionService(
            new PowerPointPdfExporter(), new PdfPreflightService(new PdfFontResourceScanner()),
            new PdfPageGeometryReader(), new PdfFontRepairService(new WindowsInstalledFontResolver()),
            new PdfImpositionService()).Convert(request, progress)));

    public Task<ConversionDisplay> RunAsync(WordConversionRequest request, IProgress<ConversionStage> progress) =>
        Task.Run(() => ConversionDisplay.From(new WordConversionService(
            new WordPdfExporter(), new PdfPreflightService(new PdfFontResourceScanner()),
            new PdfFontRepairService(new WindowsInstalledFontResolver())).Convert(request, progress)));
}
