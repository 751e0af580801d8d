using OfficePdfTool.Core;

namespace OfficePdfTool.Pdf;

public sealed partial class PdfFontRepairService
{
    public FontRepairResult Repair(FontRepairRequest request) =>
        throw new NotSupportedException("PdfFontRepairService.Repair is not written yet");

    private sealed partial class WidthMismatchException
    {
        public WidthMismatchException(IReadOnlyList<FontWidthMismatch> mismatches)
            : base("Installed font widths differ from the PDF widths.") => Mismatches = mismatches;
    }
}
