/*
 * Lays the pages of a source PDF out onto new target pages. Each source page that is used is
 * imported once as a form XObject and drawn into its placement cell with a clip and a matrix.
 * Impose checks the paths and inspects the source, plans the placements and builds the target in a
 * private temporary directory. It then inspects the output, compares its fonts with the source and
 * moves a verified copy into place under a temporary name. Listed exception types become errors in
 * the returned ImpositionResult, and cleanup runs in finally.
 */
using System.Globalization;
using System.Text;
using PdfSharp.Drawing;
using PdfSharp.Pdf.IO;
using OfficePdfTool.Core;

namespace OfficePdfTool.Pdf;

using Pdf = PdfSharp.Pdf;
using Advanced = PdfSharp.Pdf.Advanced;

internal static class PdfImpositionAnnotations
{
    /// <summary>
    /// Returns how many entries /Annots holds, or 0 when the key is missing or PdfNull. It throws
    /// InvalidDataException when the value is not an array, and NotSupportedException at the first
    /// entry that is not a /Link with no /AP and a zero-width border. Any nonzero count is
    /// therefore made up of omittable links only.
    /// </summary>
    public static int Validate(Pdf.PdfPage page)
    {
        var value = Resolve(page.Elements["/Annots"]);
        if (value is null) return 0;
        if (value is not Pdf.PdfArray annotations) throw new InvalidDataException("Page annotations (/Annots) must be an array.");
        foreach (Pdf.PdfItem child in annotations.Elements)
        {
            if (Resolve(child) is Pdf.PdfDictionary annotation
                && Resolve(annotation.Elements["/Subtype"]) is Pdf.PdfName subtype
                && subtype.Value == "/Link" && Resolve(annotation.Elements["/AP"]) is null && HasZeroBorder(annotation))
                continue;
            throw new NotSupportedException("Page annotations with visible or uncertain appearances, including widgets, are not supported by content-only imposition. Only borderless links without appearance streams can be omitted safely.");
        }
        return annotations.Elements.Count;
    }

    /// <summary>
    /// A present /BS wins outright: it must be a dictionary whose /W is exactly 0, so a missing /W
    /// gives null and fails. Otherwise /Border must have 3 or 4 entries, with non-negative radii
    /// and a zero width. For example, [0 0 0] passes and [0 0 1] fails. With neither key present
    /// the result is false.
    /// </summary>
    private static bool HasZeroBorder(Pdf.PdfDictionary annotation)
    {
        var borderStyle = Resolve(annotation.Elements["/BS"]);
        if (borderStyle is not null)
            return borderStyle is Pdf.PdfDictionary border && Number(border.Elements["/W"]) == 0;
        if (Resolve(annotation.Elements["/Border"]) is Pdf.PdfArray values && values.Elements.Count is 3 or 4
            && Number(values.Elements[0]) is >= 0 && Number(values.Elements[1]) is >= 0 && Number(values.Elements[2]) == 0) return true;
        return false;
    }

    /// <summary>
    /// Takes integers and reals, direct or indirect, and returns null for anything else or for a
    /// non-finite real, so every comparison against such a value fails.
    /// </summary>
    private static double? Number(Pdf.PdfItem item)
    {
        switch (Resolve(item))
        {
            case Pdf.PdfInteger value: return value.Value;
            case Pdf.PdfReal value when double.IsFinite(value.Value): return value.Value;
            case Pdf.PdfIntegerObject value: return value.Value;
            case Pdf.PdfRealObject value when double.IsFinite(value.Value): return value.Value;
            default: return null;
        }
    }

    /// <summary>
    /// Follows one indirect reference and maps PdfNull to null, so callers can treat a missing key
    /// and an explicit null alike.
    /// </summary>
    private static Pdf.PdfItem? Resolve(Pdf.PdfItem? item) => item is Advanced.PdfReference reference ? reference.Value : item is Pdf.PdfNull ? null : item;
}

public sealed class PdfImpositionService(IPdfPreflightService preflight) : IPdfImpositionService
{
    /// <summary>
    /// Builds its own preflight service with a font resource scanner when none is injected.
    /// </summary>
    public PdfImpositionService() : this(new PdfPreflightService(new PdfFontResourceScanner())) { }

    public ImpositionResult Impose(ImpositionRequest request)
    {
        var errors = new List<string>();
        var warnings = new List<string>();
        PreflightReport? sourceReport = null, outputReport = null;
        IReadOnlyList<PagePlacement> placements = Array.Empty<PagePlacement>();
        ImpositionFailure failure = ImpositionFailure.None;
        // generated marks that the candidate file was saved. keepTemporary stops cleanup from
        // deleting it. temporaryOutputPending marks a copy beside the output that finally must
        // remove.
        bool generated = false, keepTemporary = false, temporaryOutputPending = false;
        string? resultPath = null, tempOutput = null;
        // A new GUID per call gives every run its own work directory, so runs cannot collide on
        // imposed.pdf.
        var workDirectory = Path.Combine(Path.GetTempPath(), "OfficePdfTool", Guid.NewGuid().ToString("N"));
        var candidatePath = Path.Combine(workDirectory, "imposed.pdf");

        try
        {
            // From here on the request carries full paths, and the later directory lookup and move
            // depend on that.
            request = ValidatePaths(request);
            // The stream stays open for the whole import, and FileShare.Read still lets preflight
            // open the same path.
            using var source = new FileStream(request.InputPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            sourceReport = preflight.Inspect(request.InputPath);
            if (sourceReport.Status == PreflightStatus.ProcessingError)
                throw new InvalidDataException("Source PDF preflight could not complete: " + string.Join("; ", sourceReport.Errors));
            warnings.AddRange(sourceReport.Warnings);

            using var form = XPdfForm.FromStream(source);
            if (form.PageCount < 1) throw new InvalidDataException("Source PDF contains no pages.");
            // The owner document is disposed here together with the form, and its catalog and
            // pages are read directly.
            using var sourceDocument = form.Page.Owner;
            if (sourceDocument.Internals.Catalog.Elements.ContainsKey("/AcroForm") || sourceDocument.Internals.Catalog.Elements.ContainsKey("/OCProperties"))
                throw new NotSupportedException("Interactive forms and optional-content layers are not supported by this content-only imposition engine.");
            // Page numbers passed to the geometry reader are 1-based, while indexes into
            // geometries stay 0-based.
            var geometries = Enumerable.Range(0, form.PageCount).Select(index => PdfPageGeometryReader.ReadPage(sourceDocument.Pages[index], index + 1)).ToArray();
            placements = ImpositionGeometry.Plan(geometries, request.Layout);

            Directory.CreateDirectory(workDirectory);
            using (var target = new Pdf.PdfDocument())
            {
                // PDFsharp stores the version as an integer such as 17 for 1.7, so the output is
                // never below 1.7.
                target.Version = Math.Max(17, sourceDocument.Version);
                foreach (var size in request.Layout.TargetPages)
                {
                    var page = target.AddPage();
                    page.Width = XUnit.FromPoint(size.Width);
                    page.Height = XUnit.FromPoint(size.Height);
                    // The media box starts at 0,0, so placement rectangles and line coordinates
                    // can be written as-is.
                    page.MediaBox = new Pdf.PdfRectangle(new XRect(0, 0, size.Width, size.Height));
                    page.Rotate = 0;
                }

                // Keyed by source index, so a page placed several times is imported only once.
                var forms = new Dictionary<int, Pdf.PdfDictionary>();
                foreach (var sourceIndex in placements.Select(placement => placement.SourcePageIndex).Distinct())
                {
                    // The wrapped exception adds the 1-based page number and is still caught by
                    // the outer handler.
                    try { forms.Add(sourceIndex, PdfPageFormImporter.Import(target, form, sourceIndex, geometries[sourceIndex], warnings)); }
                    catch (Exception exception) when (IsProcessingException(exception))
                    { throw new InvalidDataException($"Import failed for source PDF page {sourceIndex + 1}: {exception.Message}", exception); }
                }

                for (int index = 0; index < target.PageCount; index++)
                {
                    var page = target.Pages[index];
                    // A fresh /XObject dictionary replaces whatever the new page held before.
                    var xObjects = new Pdf.PdfDictionary(target);
                    page.Resources.Elements["/XObject"] = xObjects;
                    var content = new StringBuilder();
                    foreach (var placement in placements.Where(value => value.TargetPageIndex == index))
                    {
                        // The name depends only on the source index, so repeated placements of one
                        // page on a target page share one entry.
                        var name = "/Source" + placement.SourcePageIndex.ToString(CultureInfo.InvariantCulture);
                        xObjects.Elements[name] = forms[placement.SourcePageIndex].Reference;
                        var transform = placement.Transform; var rect = placement.TargetRectangle;
                        // The rectangle and "re W n" clip drawing to the placement cell before the
                        // cm matrix maps the form into it. The q/Q pair keeps the clip and matrix
                        // from leaking into the next placement.
                        content.Append(FormattableString.Invariant($"q\n{N(rect.Left)} {N(rect.Bottom)} {N(rect.Width)} {N(rect.Height)} re W n\n{N(transform.A)} {N(transform.B)} {N(transform.C)} {N(transform.D)} {N(transform.E)} {N(transform.F)} cm\n{name} Do\nQ\n"));
                    }
                    // 0 G sets a black stroke, and 1 J and 1 j give round caps and joins.
                    // Coordinates and widths go through N, so no exponent form reaches the stream.
                    foreach (var line in request.Layout.Lines.Where(value => value.TargetPageIndex == index))
                        content.Append($"q\n0 G 1 J 1 j {N(line.Width)} w\n{N(line.Start.X)} {N(line.Start.Y)} m {N(line.End.X)} {N(line.End.Y)} l S\nQ\n");
                    var stream = page.Contents.AppendContent();
                    stream.CreateStream(Encoding.ASCII.GetBytes(content.ToString()));
                }

                target.Save(candidatePath);
                generated = true;
            }
            // The report inspects the candidate file but is labelled with the final output path.
            outputReport = preflight.Inspect(candidatePath) with { Source = request.OutputPath };
            warnings.AddRange(outputReport.Warnings);
            errors.AddRange(outputReport.Errors);
            var fontErrors = ImpositionFontPreservation.Check(sourceReport, outputReport, placements.Select(value => value.SourcePageIndex));
            errors.AddRange(fontErrors);
            // Precedence is preflight failure, then lost fonts, then an incomplete inspection. A
            // Fail status with font errors is therefore reported as PreflightFailure. The file is
            // still moved into place when failure is set.
            failure = outputReport.Status == PreflightStatus.Fail ? ImpositionFailure.PreflightFailure
                : fontErrors.Count > 0 ? ImpositionFailure.FontLost
                : outputReport.Status == PreflightStatus.ProcessingError ? ImpositionFailure.CouldNotComplete : ImpositionFailure.None;
            var directory = Path.GetDirectoryName(request.OutputPath)!;
            // The copy is written in the output's own directory, so the final File.Move is a
            // rename within one directory.
            var tempName = ".officepdf-" + Guid.NewGuid().ToString("N") + ".tmp";
            tempOutput = Path.Combine(directory, tempName);
            using (var verified = File.OpenRead(candidatePath))
            using (var output = new FileStream(tempOutput, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                // Set only after CreateNew succeeded, so finally deletes just a file this call
                // created.
                temporaryOutputPending = true;
                verified.CopyTo(output);
            }
            File.Move(tempOutput, request.OutputPath, request.Overwrite);
            tempOutput = null;
            temporaryOutputPending = false;
            resultPath = request.OutputPath;
        }
        catch (Exception exception) when (IsProcessingException(exception))
        {
            // An ArgumentException before saving means the request was bad. Every other caught
            // failure, including one after saving, is reported as PreflightFailure.
            failure = exception is ArgumentException && !generated ? ImpositionFailure.InvalidRequest : ImpositionFailure.PreflightFailure;
            errors.Add(exception.Message);
            // The candidate survives only on request and only when it was saved. The report's
            // Source is then pointed at it.
            if (request.RetainOnFailure && generated && File.Exists(candidatePath))
            {
                keepTemporary = true; resultPath = candidatePath;
                if (outputReport is not null) outputReport = outputReport with { Source = candidatePath };
                warnings.Add($"Generated PDF retained at '{candidatePath}'.");
            }
        }
        finally
        {
            try
            {
                if (temporaryOutputPending && tempOutput is not null) File.Delete(tempOutput);
                // Skipped when the candidate is retained, because the work directory holds it.
                if (!keepTemporary && Directory.Exists(workDirectory)) Directory.Delete(workDirectory, true);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            { warnings.Add("Could not remove temporary files in '" + workDirectory + "': " + exception.Message); }
        }
        // Success means a path was produced, and warnings repeated by the two reports are reported
        // once.
        return new ImpositionResult(
            generated, resultPath is not null, resultPath, placements, sourceReport, outputReport, failure, errors.ToArray(), warnings.Distinct().ToArray());
    }

    /// <summary>
    /// Writes doubles in plain decimal form for the content stream. For example, 1.5E-05 gives
    /// mantissa "1.5", exponent -5 and digits "15", so the decimal index is 1-5=-4 and the result
    /// is "0.000015". 1E+20 pads "1" with 20 zeros. Zero, including negative zero, returns "0".
    /// </summary>
    private static string N(double value)
    {
        if (value == 0) return "0";
        var text = value.ToString("R", CultureInfo.InvariantCulture);
        var exponent = text.IndexOf('E');
        if (exponent < 0) return text;
        var negative = text[0] == '-';
        var mantissa = text[(negative ? 1 : 0)..exponent];
        var exp = int.Parse(text[(exponent + 1)..], CultureInfo.InvariantCulture);
        var dot = mantissa.IndexOf('.');
        var digits = mantissa.Replace(".", "", StringComparison.Ordinal);
        var decimalIndex = (dot < 0 ? mantissa.Length : dot) + exp;
        string expanded = decimalIndex <= 0 ? "0." + new string('0', -decimalIndex) + digits
            : decimalIndex >= digits.Length ? digits + new string('0', decimalIndex - digits.Length)
            : digits.Insert(decimalIndex, ".");
        return (negative ? "-" : "") + expanded;
    }

    /// <summary>
    /// Only these types become reported failures, and any other exception propagates out of Impose.
    /// </summary>
    private static bool IsProcessingException(Exception exception) => exception is IOException or InvalidDataException
        or UnauthorizedAccessException or ArgumentException or NotSupportedException
        or InvalidOperationException or PdfReaderException or NotImplementedException;

    /// <summary>
    /// Rejects blank paths, non-.pdf extensions, an output equal to the input (ignoring case), a
    /// missing input, an output whose directory is missing or which is itself a directory, the two
    /// reference file names in any directory, and an existing output without Overwrite.
    /// </summary>
    private static ImpositionRequest ValidatePaths(ImpositionRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.InputPath) || string.IsNullOrWhiteSpace(request.OutputPath))
            throw new ArgumentException("Source PDF and output PDF paths are required.");
        var input = Path.GetFullPath(request.InputPath); var output = Path.GetFullPath(request.OutputPath);
        if (!Path.GetExtension(input).Equals(".pdf", StringComparison.OrdinalIgnoreCase) || !Path.GetExtension(output).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Source and output must have the .pdf extension.");
        if (input.Equals(output, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("The source PDF cannot be overwritten.");
        if (!File.Exists(input)) throw new ArgumentException("Source PDF does not exist: " + input);
        if (!Directory.Exists(Path.GetDirectoryName(output)) || Directory.Exists(output))
            throw new ArgumentException("The output must name a file in an existing directory.");
        if (Path.GetFileName(output).Equals("A4_twopages.pdf", StringComparison.OrdinalIgnoreCase)
            || Path.GetFileName(output).Equals("A4_fourpages.pdf", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Golden reference PDFs cannot be overwritten.");
        if (File.Exists(output) && !request.Overwrite) throw new ArgumentException("Output already exists. Use --overwrite to replace it.");
        return request with { InputPath = input, OutputPath = output };
    }
}
