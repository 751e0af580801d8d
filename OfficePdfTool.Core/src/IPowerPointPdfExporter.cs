/*
 * Defines the exporter contract: Export is required, while by default font substitution is
 * unsupported and PrepareSource returns the input with empty lists.
 */
using System;

namespace OfficePdfTool.Core;

public interface IPowerPointPdfExporter
{
    PowerPointExportResult Export(PowerPointExportRequest request);
    bool SupportsFontSubstitution => false;
    PowerPointPreparedSource PrepareSource(string input, string temporaryDirectory)
        => new(input, Array.Empty<PowerPointPreviewNormalization>(), Array.Empty<string>());
}
