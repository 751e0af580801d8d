/*
 * Checks a font-repaired PDF and then moves it into place. Prepare runs a font repair or accepts
 * one already done, inspects the repaired file, and records Repair, Preflight and Failure. Publish
 * then copies the repaired file next to the output and renames the copy onto it. Prepare returns
 * true for a passing PDF, or for a still-failing diagnostic PDF written to a new path.
 */
using System.IO;

namespace OfficePdfTool.Core;

internal sealed class PdfPublication(
    IPdfFontRepairService repair,
    IPdfPreflightService preflight)
{
    public FontRepairResult? Repair { get; private set; }
    public PreflightReport? Preflight { get; private set; }
    public ConversionFailure Failure { get; private set; }

    public bool Prepare(
        string source,
        string repaired,
        string output,
        bool verbose,
        List<string> errors,
        List<string> warnings,
        IProgress<ConversionStage>? progress = null,
        FontRepairResult? prepared = null)
    {
        progress?.Report(ConversionStage.RepairingFonts);
        Repair = prepared ?? repair.Repair(new FontRepairRequest(source, repaired, Verbose: verbose));
        // A diagnostic substitution is a verified PDF whose repair failed on unsupported fonts and
        // still fails preflight, yet repaired at least one font; it is carried on to the final
        // check instead of stopping here.
        var diagnosticSubstitution = Repair.PdfCreated && Repair.OutputIntegrityVerified &&
            Repair.Failure == FontRepairFailure.UnsupportedFont &&
            Repair.After?.Status == PreflightStatus.Fail &&
            Repair.Fonts.Any(font => font.Disposition == FontRepairDisposition.Repaired);
        if (!Repair.OverallSuccess)
        {
            Preflight = Repair.After;
            // Unsupported fonts or a failing after-repair check count as a preflight failure; any
            // other repair failure counts as a font-repair failure.
            Failure = Repair.Failure == FontRepairFailure.UnsupportedFont ||
                      Repair.After?.Status == PreflightStatus.Fail
                ? ConversionFailure.Preflight
                : ConversionFailure.FontRepair;
            errors.AddRange(Repair.Errors);
            if (Repair.Errors.Count == 0) errors.Add("Font repair did not produce a compliant PDF.");
            if (!diagnosticSubstitution) return false;
        }
        // Reached after a successful repair or on the diagnostic path, so the file must now exist.
        if (!File.Exists(repaired) || new FileInfo(repaired).Length == 0)
            throw new InvalidDataException("Font repair reported a created PDF but it is missing or empty.");
        progress?.Report(ConversionStage.FinalPreflight);
        // The report is relabelled with the output path because the file inspected is the repaired
        // copy.
        Preflight = preflight.Inspect(repaired) with { Source = output };
        warnings.AddRange(Preflight.Warnings);
        errors.AddRange(Preflight.Errors);
        Failure = Preflight.Status switch
        {
            PreflightStatus.Pass => ConversionFailure.None,
            PreflightStatus.Fail => diagnosticSubstitution ? ConversionFailure.Preflight : ConversionFailure.FinalPreflight,
            _ => ConversionFailure.PdfProcessing,
        };
        if (diagnosticSubstitution && Preflight.Status == PreflightStatus.Fail)
        {
            // A diagnostic PDF never replaces an existing file; it succeeds only at a new path,
            // and its errors stay listed.
            if (File.Exists(output))
            {
                errors.Add("Partial repair remains FAIL; the existing output was preserved. Choose a new output path to retain a diagnostic PDF.");
                return false;
            }
            warnings.Add("Diagnostic PDF contains partial font repairs and remains FAIL. It is not publication-ready.");
            return true;
        }
        // This also returns false if the caller's errors list already held entries.
        return Failure == ConversionFailure.None && errors.Count == 0;
    }

    public static void Publish(string repaired, string output, bool overwrite, List<string> warnings)
    {
        var temporary = Path.Combine(
            Path.GetDirectoryName(output)!,
            $".officepdf-{Guid.NewGuid():N}.tmp");
        // Despite its name, moved is true while a staging file exists that the finally block must
        // delete: it is set once CreateNew succeeds and cleared after the rename.
        var moved = false;
        try
        {
            using (var input = File.OpenRead(repaired))
            using (var destination = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            { moved = true; input.CopyTo(destination); }
            // With overwrite false, an existing output makes this throw; the staging file is then
            // deleted and the exception propagates.
            File.Move(temporary, output, overwrite);
            moved = false;
        }
        finally
        {
            if (moved)
            {
                try { File.Delete(temporary); }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                { warnings.Add($"Could not remove publication staging file '{temporary}': {exception.Message}"); }
            }
        }
    }
}
