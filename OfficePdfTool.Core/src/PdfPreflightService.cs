/*
 * Scans the PDF at a path for font resources and judges the result with the strict font policy.
 */
namespace OfficePdfTool.Core;

public sealed class PdfPreflightService(IPdfFontResourceScanner scanner) : IPdfPreflightService
{
    public PreflightReport Inspect(string path) =>
        new StrictFontPreflightPolicy().Evaluate(scanner.Scan(path));
}
