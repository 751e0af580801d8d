/*
 * The PDF and font services the conversions run through, one member each; OfficePdfTool.Pdf
 * implements them.
 */
namespace OfficePdfTool.Core;

public interface IPdfFontResourceScanner
{
    FontResourceScanResult Scan(string path);
}

public interface IPdfPreflightService
{
    PreflightReport Inspect(string path);
}

public interface IPdfPageGeometryReader
{
    IReadOnlyList<PdfPageGeometry> Read(string path);
}

public interface IPdfFontRepairService
{
    FontRepairResult Repair(FontRepairRequest request);
}

public interface IPdfImpositionService
{
    ImpositionResult Impose(ImpositionRequest request);
}

public interface IInstalledFontResolver
{
    FontResolution Resolve(string pdfFontName);
}
