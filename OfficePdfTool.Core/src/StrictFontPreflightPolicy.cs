/*
 * Turns a font resource scan into a preflight report by adding a policy error to each Type 3 or
 * unembedded font, then ranking the outcome as ProcessingError, Fail or Pass.
 */
namespace OfficePdfTool.Core;

public sealed class StrictFontPreflightPolicy
{
    public PreflightReport Evaluate(FontResourceScanResult scan)
    {
        var blockingErrors = new List<string>(scan.Errors);
        var evaluated = new List<FontInspectionResult>();
        // Only errors from the scan, errors already on a font, or a missing page block; the Type 3
        // and embedding errors added below alone give Fail.
        var blocking = scan.Errors.Count > 0 || scan.Fonts.Any(font => font.Errors.Count > 0);

        // A zero or negative page count counts as a processing error rather than a plain failure.
        if (scan.PageCount < 1)
        {
            blocking = true;
            blockingErrors.Add("The PDF contains no inspectable pages.");
        }

        foreach (var font in scan.Fonts)
        {
            var errors = new List<string>(font.Errors);
            // The checks are exclusive, so a Type 3 font gets only the Type 3 error even when it
            // is also unembedded.
            if (font.IsType3) errors.Add("Type 3 fonts are prohibited by the strict publication policy.");
            else if (!font.Embedded) errors.Add("The font is referenced but is not embedded.");
            // The font is copied with the combined error list, so the report's fonts carry policy
            // errors that the scanned fonts lack.
            evaluated.Add(font with { Errors = errors.ToArray() });
            blockingErrors.AddRange(errors.Select(error => $"{font.BaseFontName} ({font.ObjectId}): {error}"));
        }

        return new PreflightReport(
            scan.Source,
            scan.PageCount,
            blocking ? PreflightStatus.ProcessingError : blockingErrors.Count > 0 ? PreflightStatus.Fail : PreflightStatus.Pass,
            evaluated.ToArray(),
            scan.Warnings
                .Concat(scan.Fonts.SelectMany(font => font.Warnings.Select(warning => $"{font.BaseFontName} ({font.ObjectId}): {warning}")))
                .Distinct()
                .ToArray(),
            blockingErrors.Distinct().ToArray());
    }
}
