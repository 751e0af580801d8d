/*
 * Repairs a PDF by embedding installed TrueType programs for fonts that arrive without one, and
 * always hands back a result, never an exception from expected failures. Repair checks the request
 * paths, scans and preflights the input, reads glyph usage and a whole-document integrity
 * fingerprint, then asks Evaluate for a verdict on each font. Accepted programs are grouped by
 * shared font descriptor and written as FontFile2 streams into a temporary file beside the output.
 * That file is reopened, checked against the fingerprint and preflighted again. It is moved into
 * place only if the check holds, and the finally block deletes any leftover temporary file.
 */
using OfficePdfTool.Core;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace OfficePdfTool.Pdf;

/// <summary>
/// Embeds the exact installed program of every unembedded simple TrueType font whose widths it
/// provably matches, writes the result, reads it back and preflights it again. A refused request
/// or a processing error is a failed result, never a throw.
/// </summary>
public sealed partial class PdfFontRepairService
{
    public FontRepairResult Repair(FontRepairRequest request)
    {
        // The request is replaced by its validated form. When ValidatePaths throws, nothing has
        // been opened, and the result carries one not-inspected report as both the before and the
        // after report.
        try { request = ValidatePaths(request); }
        catch (ArgumentException exception)
        {
            // The assignment above never happened, so request still holds the paths exactly as the
            // caller passed them.
            PreflightReport refused = NotInspected(request.InputPath, exception.Message);
            return new FontRepairResult(request.InputPath, request.OutputPath, false, refused, refused, [], 0, null,
                FontRepairFailure.InvalidRequest, [exception.Message]);
        }
        // The input size is read before any processing, so every later result can report it,
        // failed results included.
        long originalBytes = new FileInfo(request.InputPath).Length;
        // These stay null until their step is reached; the catch block fills whichever is still
        // missing with a not-inspected report.
        PreflightReport? before = null, after = null;
        List<FontRepairEntry> entries = [];
        // The temporary file sits in the output's own directory, and the GUID gives it a name no
        // other run will pick, so the final File.Move never crosses directories.
        string temporary = Path.Combine(Path.GetDirectoryName(request.OutputPath)!, $".officepdf-{Guid.NewGuid():N}.tmp");
        try
        {
            using PdfDocument document = PdfReader.Open(request.InputPath, PdfDocumentOpenMode.Modify);
            // The scanner fills this map from font object id to the font's dictionaries, and the
            // loop below reads it back with those same ids.
            var bindings = new Dictionary<string, PdfFontBinding>(StringComparer.Ordinal);
            FontResourceScanResult scan = PdfFontResourceScanner.ScanDocument(document, request.InputPath, bindings);
            before = new StrictFontPreflightPolicy().Evaluate(scan);
            // A scan that could not complete proves nothing about the fonts it missed, so nothing
            // is written.
            if (before.Status == PreflightStatus.ProcessingError)
                return new FontRepairResult(request.InputPath, request.OutputPath, false, before, before, [], originalBytes, null,
                    FontRepairFailure.ProcessingError, ["Font preflight of the input could not complete: " + string.Join("; ", before.Errors)]);
            // The input is fingerprinted with an empty id set. After saving, the output is
            // fingerprinted with the repaired descriptors' output ids, and the two strings must be
            // equal.
            string inputIntegrity = PdfRepairIntegrity.Capture(document, new HashSet<string>(StringComparer.Ordinal));
            // Glyph usage is read once for the whole document. Its Complete flag decides whether
            // the width check covers only the used codes.
            PdfUsedGlyphInspector glyphs = PdfUsedGlyphInspector.Read(document);

            // Keyed by font object id. The entry is kept with its program so the descriptor step
            // can find and replace it inside entries.
            var accepted = new Dictionary<string, (FontRepairEntry Entry, SfntFontFile Program)>(StringComparer.Ordinal);
            // Every scanned font gets exactly one entry, in scan order, whatever its verdict.
            foreach (FontInspectionResult font in scan.Fonts)
            {
                PdfFontBinding binding = bindings[font.ObjectId];
                (FontRepairEntry entry, SfntFontFile? program) = Evaluate(font, binding, glyphs);
                entries.Add(entry);
                if (program is not null) accepted.Add(font.ObjectId, (entry, program));
            }

            // A descriptor shared by several fonts gets its one program only when every font bound
            // to it accepted the same program; otherwise none of them is repaired.
            var programs = new Dictionary<PdfDictionary, SfntFontFile>(ReferenceEqualityComparer.Instance);
            // Fonts without a descriptor id have no descriptor to share and stay out of the
            // grouping.
            foreach (var group in bindings.Where(pair => pair.Value.DescriptorId is not null).GroupBy(pair => pair.Value.DescriptorId, StringComparer.Ordinal))
            {
                // A font with no accepted program becomes a default tuple whose Entry and Program
                // are both null.
                var owners = group.Select(pair => accepted.TryGetValue(pair.Key, out var value) ? value : default).ToArray();
                // A descriptor that none of its fonts can repair is left exactly as it was.
                if (owners.All(owner => owner.Program is null)) continue;
                // Example: fonts A and B share one descriptor. If A is accepted and B rejected, A
                // is rejected too. If both are accepted but with programs of different SHA-256,
                // both are rejected.
                if (owners.Any(owner => owner.Program is null) || owners.Select(owner => owner.Program.Identity.Sha256).Distinct().Count() != 1)
                {
                    // Entries are records that differ by font object id, so IndexOf finds the
                    // single slot that holds this owner's entry.
                    foreach (var owner in owners.Where(owner => owner.Program is not null))
                        entries[entries.IndexOf(owner.Entry)] = owner.Entry with
                        {
                            Disposition = FontRepairDisposition.Rejected,
                            Issue = FontRepairIssue.Unsupported,
                            Detail = "Its font descriptor is shared with a font that cannot take the same program."
                        };
                    // No program is stored for this descriptor, so it gets no FontFile2.
                    continue;
                }
                // Every binding in the group has the same descriptor id, so the first binding's
                // descriptor dictionary stands for the whole group.
                programs.Add(group.First().Value.Descriptor, owners[0].Program);
            }

            // A single stream is written per descriptor, however many fonts share it.
            foreach ((PdfDictionary descriptor, SfntFontFile program) in programs)
            {
                // The new dictionary becomes a stream holding the complete, unsubsetted program
                // bytes.
                var stream = new PdfDictionary(document);
                stream.CreateStream(program.Program.ToArray());
                // Length1 is the PDF key for the uncompressed length of a FontFile2 program.
                stream.Elements["/Length1"] = new PdfInteger(program.Program.Length);
                // The stream must be registered as an indirect object before it has a reference
                // the descriptor can point to.
                document.Internals.AddObject(stream);
                descriptor.Elements["/FontFile2"] = stream.Reference;
            }
            // Saving otherwise adds a transparency /Group to every page, which would change the
            // document beyond the font programs.
            document.Options.ColorMode = PdfColorMode.Undefined;
            // Only the temporary file is written here, so the output path stays untouched until
            // verification passes.
            document.Save(temporary);

            // Saving renumbers the objects, so the repaired ones are named by their output ids.
            var repairedDescriptors = programs.ToDictionary(pair => ObjectId(pair.Key), pair => pair.Value, StringComparer.Ordinal);
            // Only Repaired entries get an output font id. Rejected and already-compatible entries
            // keep just their input ids.
            for (int index = 0; index < entries.Count; index++)
                if (entries[index].Disposition == FontRepairDisposition.Repaired)
                    entries[index] = entries[index] with { OutputFontObjectId = ObjectId(bindings[entries[index].FontObjectId].Font) };

            bool verified;
            // Import mode opens the saved copy for reading only, so the checks cannot alter it.
            using (PdfDocument output = PdfReader.Open(temporary, PdfDocumentOpenMode.Import))
            {
                VerifyPrograms(output, repairedDescriptors);
                verified = PdfRepairIntegrity.Capture(output, repairedDescriptors.Keys.ToHashSet(StringComparer.Ordinal)) == inputIntegrity;
                // The scan reads the temporary file but is labelled with the output path, because
                // that is where the file will end up.
                after = new StrictFontPreflightPolicy().Evaluate(PdfFontResourceScanner.ScanDocument(output, request.OutputPath));
            }
            // Throwing, rather than returning, sends this case down the shared failure path. The
            // finally block deletes the temporary file either way.
            if (!verified)
                throw new InvalidDataException("The repaired PDF differs from its input beyond the embedded font programs.");
            // With Overwrite false, the move fails if a file already exists at the output path.
            File.Move(temporary, request.OutputPath, request.Overwrite);

            // Example: one rejected font makes the result UnsupportedFont even though the file was
            // written. With no rejections, a passing final preflight gives None; any other
            // preflight status gives ProcessingError.
            FontRepairEntry[] rejected = entries.Where(entry => entry.Disposition == FontRepairDisposition.Rejected).ToArray();
            FontRepairFailure failure = rejected.Length > 0 ? FontRepairFailure.UnsupportedFont
                : after.Status == PreflightStatus.Pass ? FontRepairFailure.None : FontRepairFailure.ProcessingError;
            return new FontRepairResult(request.InputPath, request.OutputPath, true, before, after, entries.ToArray(), originalBytes,
                new FileInfo(request.OutputPath).Length, failure,
                rejected.Select(entry => $"{entry.PdfFontName} ({entry.FontObjectId}): {entry.Detail}").ToArray())
            { OutputIntegrityVerified = true };
        }
        catch (Exception exception) when (IsExpected(exception))
        {
            // If the failure came after the input preflight, its real report is kept and is not
            // overwritten.
            before ??= NotInspected(request.InputPath, exception.Message);
            return new FontRepairResult(request.InputPath, request.OutputPath, false, before, after ?? NotInspected(request.OutputPath, exception.Message),
                entries.ToArray(), originalBytes, null, FontRepairFailure.ProcessingError, ["Font repair failed: " + exception.Message]);
        }
        finally
        {
            // This runs on every exit: the early return for a failed scan, the failure paths, and
            // success, where the move has already taken the file away.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    /// <summary>
    /// Decides one font object. The program is returned only for a font that can take it.
    /// </summary>
    private (FontRepairEntry Entry, SfntFontFile? Program) Evaluate(FontInspectionResult font, PdfFontBinding binding, PdfUsedGlyphInspector glyphs)
    {
        // The characters this font object uses. The local Entry function stamps them, with the
        // glyph completeness and error, onto every entry it builds.
        IReadOnlyList<PdfCharacterUsage> used = glyphs.Characters(binding.Font);
        FontRepairEntry Entry(FontRepairDisposition disposition, FontResolution resolution, string detail, FontRepairIssue issue = FontRepairIssue.None) =>
            new(font.ObjectId, binding.DescriptorId, font.BaseFontName, disposition, resolution, detail)
            {
                Issue = issue,
                GlyphUsageComplete = glyphs.Complete,
                GlyphUsageError = glyphs.Error,
                UsedCharacters = used
            };
        // This placeholder resolution is used for verdicts reached before any installed font is
        // looked up.
        var notResolved = new FontResolution(font.BaseFontName, null, null, null);
        // An embedded Type 3 font does not take this branch; the next check rejects it.
        if (font.Embedded && !font.IsType3)
            return (Entry(FontRepairDisposition.AlreadyCompatible, notResolved, "The font program is already embedded."), null);
        // The subtype must be exactly "TrueType", so every other subtype, such as Type1 or Type0,
        // is rejected here.
        if (font.IsType3 || font.Subtype != "TrueType" || binding.Descriptor is null)
            return (Entry(FontRepairDisposition.Rejected, notResolved,
                $"Only a simple TrueType font with a font descriptor can be repaired; this is {font.Subtype}.", FontRepairIssue.Unsupported), null);

        FontResolution resolution = _resolver.Resolve(font.BaseFontName);
        if (!resolution.Success)
            return (Entry(FontRepairDisposition.Rejected, resolution, resolution.Error ?? "The exact installed font was not found.", FontRepairIssue.Resolution), null);
        // The OS/2 version and fsType of the resolved font decide whether the program may be
        // embedded. The ! relies on Success having been checked above.
        FontEmbeddingPermission permission = FontEmbeddingPermissions.Evaluate(resolution.Font!.Os2Version, resolution.Font.FsType);
        if (!permission.Allowed)
            return (Entry(FontRepairDisposition.Rejected, resolution, permission.Description, FontRepairIssue.RestrictedLicense), null);
        try
        {
            // The program is loaded inside the try, so a load error that IsExpected accepts
            // becomes a rejection and not a failed repair.
            SfntFontFile program = SfntFontFile.Load(resolution.Font);
            if (font.Details?.Encoding != "/WinAnsiEncoding")
                throw new NotSupportedException($"Only WinAnsiEncoding can be verified; the font's encoding is {font.Details?.Encoding}.");
            // A complete glyph reading narrows the width check to the codes that are actually
            // used. When the reading is incomplete, the check gets null instead of a set.
            ValidateWidths(binding.Font, program, glyphs.Complete ? used.Select(usage => usage.CharacterCode).ToHashSet() : null);
            return (Entry(FontRepairDisposition.Repaired, resolution,
                $"Complete installed TrueType program embedded as FontFile2: {resolution.Font.Path}. {permission.Description}"), program);
        }
        catch (WidthMismatchException exception)
        {
            // Example: mismatches at codes 65 and 200, with only 65 among the used characters,
            // list both as width mismatches but only 65 as an incompatible used glyph.
            return (Entry(FontRepairDisposition.Rejected, resolution,
                "Installed widths differ from the PDF widths: " + string.Join("; ", exception.Mismatches.Select(mismatch => mismatch.Description)),
                FontRepairIssue.Unsupported) with
            {
                WidthMismatches = exception.Mismatches,
                IncompatibleUsedGlyphs = exception.Mismatches.Where(mismatch => used.Any(usage => usage.CharacterCode == mismatch.CharacterCode)).ToArray()
            }, null);
        }
        catch (Exception exception) when (IsExpected(exception))
        {
            // Any other expected error, such as an unverifiable encoding if IsExpected accepts it,
            // rejects this font only and lets the rest be repaired.
            return (Entry(FontRepairDisposition.Rejected, resolution, exception.Message, FontRepairIssue.Unsupported), null);
        }
    }

    /// <summary>
    /// A report with zero pages, no fonts, no warnings and a single error, for a file that was
    /// never scanned.
    /// </summary>
    private static PreflightReport NotInspected(string source, string error) =>
        new(source, 0, PreflightStatus.ProcessingError, [], [], [error]);

    private sealed partial class WidthMismatchException
    {
        /// <summary>
        /// The mismatches travel with the exception so the rejection can list them one by one.
        /// </summary>
        public WidthMismatchException(IReadOnlyList<FontWidthMismatch> mismatches)
            : base("Installed font widths differ from the PDF widths.") => Mismatches = mismatches;
    }
}
