/*
 * Converts a PPTX to PDF by driving a dedicated PowerPoint instance through a session abstraction,
 * and separately pulls an EMF out of a WMF that carries it in chunks. Export takes a named mutex
 * so only one conversion in the logon session runs at a time. ExportExclusive then runs Run on an
 * STA thread bounded by a timeout, and stops the owned process if the thread overruns. Run
 * validates the request, starts the session, opens the presentation (optionally substituting
 * fonts) and exports it. It records the current step so that a thrown exception maps to a failure
 * kind, and it always tears the session down. WmfEmbeddedEmf.Extract validates headers and
 * records, concatenates the EMF chunks and throws rather than return partial bytes.
 */
using System.Buffers.Binary;
using System.Threading;
using OfficePdfTool.Core;

namespace OfficePdfTool.Office;

public sealed class PowerPointPdfExporter : IPowerPointPdfExporter
{
    /// <summary>
    /// Builds a session around the owned process; called once per Run, on the worker thread.
    /// </summary>
    private readonly Func<OwnedPowerPointProcess, IPowerPointSession> createSession;
    /// <summary>
    /// How long ExportExclusive waits for the worker thread before stopping PowerPoint.
    /// </summary>
    private readonly TimeSpan timeout;

    public PowerPointPdfExporter()
        : this(process => new PowerPointComSession(process), TimeSpan.FromMinutes(3))
    {
    }

    internal PowerPointPdfExporter(Func<OwnedPowerPointProcess, IPowerPointSession> createSession, TimeSpan timeout)
    {
        this.createSession = createSession;
        this.timeout = timeout;
    }

    public PowerPointExportResult Export(PowerPointExportRequest request)
    {
        // The Local\ prefix scopes the name to the current logon session, so the lock serializes
        // conversions across all processes in that session.
        using var gate = new Mutex(false, "Local\\OfficePdfTool.PowerPoint.Conversion");
        var acquired = false;
        // WaitOne(0) polls instead of blocking, so a second caller is turned away at once. An
        // abandoned mutex still passes ownership to this thread, so it counts as acquired.
        try { acquired = gate.WaitOne(0); }
        catch (AbandonedMutexException) { acquired = true; }
        if (!acquired)
        {
            // Nothing was started, so cleanup is reported as succeeded, and the busy state is
            // reported as a startup failure.
            return new(
                false,
                true,
                ConversionFailure.OfficeStartupFailed,
                new(null, null, null),
                new[] { "Another OfficePdfTool PowerPoint conversion is running. Wait for it to finish." },
                Array.Empty<string>(),
                null);
        }
        // ReleaseMutex must run on the acquiring thread, which is why the STA worker is created
        // inside ExportExclusive and the mutex stays on this thread.
        try { return ExportExclusive(request); }
        finally { gate.ReleaseMutex(); }
    }

    private PowerPointExportResult ExportExclusive(PowerPointExportRequest request)
    {
        using var process = new OwnedPowerPointProcess();
        PowerPointExportResult? result = null;
        // The worker writes result; a successful Join makes that write visible here.
        var thread = new Thread(() => { result = Run(request, process); })
        {
            IsBackground = true,
            Name = "OfficePdfTool PowerPoint STA"
        };
        // The apartment state can only be set before Start.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();

        if (!thread.Join(timeout))
        {
            // CancelAndStop returns a message when stopping ran into trouble, or null; only null
            // lets cleanup be reported as succeeded.
            var closeInterference = process.CancelAndStop();
            // The owned process is gone. Give the abandoned STA thread a final chance to release COM references.
            thread.Join(TimeSpan.FromSeconds(10));
            // The timeout path ignores result even if the worker finished during the extra wait,
            // and null messages are filtered out of the errors.
            return new(
                false,
                closeInterference is null,
                ConversionFailure.DestinationFailed,
                new(null, null, process.ProcessId),
                new[] { "PowerPoint automation timed out. Check for an Office first-run, sign-in, add-in, or protected-presentation prompt.", closeInterference }
                    .Where(message => message is not null).Select(message => message!).ToArray(),
                Array.Empty<string>(),
                null);
        }
        // Reached only after Run returned, so result is set; EnsureExited returns a message, or
        // null when there is nothing to report.
        var teardownError = process.EnsureExited();
        if (teardownError is not null)
        {
            // A teardown problem replaces the failure kind with DestinationFailed even after a
            // successful export, but keeps Exported as Run set it.
            return result! with
            {
                CleanupSucceeded = false,
                Failure = ConversionFailure.DestinationFailed,
                Errors = result!.Errors.Concat(new[] { teardownError }).ToArray()
            };
        }
        return result!;
    }

    /// <summary>
    /// Substitutions in a request are honoured by Run through OpenAndSubstitute.
    /// </summary>
    public bool SupportsFontSubstitution => true;

    public PowerPointPreparedSource PrepareSource(string input, string temporaryDirectory) =>
        PowerPointEquationPreviews.Prepare(input, temporaryDirectory, null);

    private PowerPointExportResult Run(PowerPointExportRequest request, OwnedPowerPointProcess process)
    {
        IPowerPointSession? session = null;
        var exported = false;
        var cleanup = true;
        var failure = ConversionFailure.None;
        // This operation string decides the failure kind in the catch block. A refused request is
        // an invalid request, and only an exception raised while starting counts as a startup
        // failure.
        var operation = "validating the export request";
        var errors = new List<string>();
        // Runs one teardown step and turns an exception into an error and cleanup = false, so
        // every step in finally runs even if an earlier one threw. An existing failure kind is
        // kept; a cleanup error only becomes the failure when nothing failed before.
        void Clean(string operation, Action action)
        {
            try { action(); }
            catch (Exception cleanupException)
            {
                cleanup = false;
                if (failure == ConversionFailure.None) failure = ConversionFailure.DestinationFailed;
                errors.Add($"PowerPoint cleanup failed while {operation}: {cleanupException.Message}");
            }
        }
        var diagnostics = new PowerPointDiagnostics(null, null, null);
        PresentationInfo? presentation = null;
        IReadOnlyList<FontSubstitutionUsage> substitutions = Array.Empty<FontSubstitutionUsage>();
        try
        {
            // These throws happen while operation still names validation, so they report
            // InvalidRequest.
            if (!File.Exists(request.InputPath) ||
                !Path.GetExtension(request.InputPath).Equals(".pptx", StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("A readable input PPTX is required.");
            }
            if (File.Exists(request.OutputPath)) throw new ArgumentException("The exporter requires a new staging PDF path.");
            operation = "starting Microsoft PowerPoint";
            request.Progress?.Report(ConversionStage.StartingOffice);
            session = createSession(process);
            diagnostics = session.Start();
            operation = "opening the PPTX read-only";
            request.Progress?.Report(ConversionStage.Opening);
            // With substitutions, the copy is validated first and the session opens and
            // substitutes in one call, returning only the substitutions it applied.
            if (request.Substitutions.Count == 0)
            {
                presentation = session.Open(request.InputPath);
            }
            else
            {
                operation = "replacing unresolved fonts in the temporary PPTX copy";
                request.Progress?.Report(ConversionStage.SubstitutingFonts);
                TemporaryOfficeCopy.Validate(request.InputPath);
                (presentation, var applied) = session.OpenAndSubstitute(request.InputPath, request.Substitutions);
                substitutions = applied;
            }
            operation = "exporting the presentation to PDF";
            request.Progress?.Report(ConversionStage.Exporting);
            session.Export(request.OutputPath);
            // Set only once Export returns without throwing.
            exported = true;
        }
        catch (Exception exception)
        {
            // Example: if createSession or Start throws, operation reads "starting Microsoft
            // PowerPoint" and the kind is OfficeStartupFailed; a throw from Open or Export gives
            // DestinationFailed.
            failure = operation == "validating the export request"
                ? ConversionFailure.InvalidRequest
                : operation == "starting Microsoft PowerPoint"
                ? ConversionFailure.OfficeStartupFailed
                : ConversionFailure.DestinationFailed;
            // HResult prints as eight hex digits; -2147467259 appears as 0x80004005.
            errors.Add($"Failed while {operation}: {exception.Message} (0x{exception.HResult:X8}).");
        }
        finally
        {
            // No session exists when validation failed. Otherwise it closes without saving, quits,
            // and only then releases COM objects.
            if (session is not null)
            {
                Clean("closing the presentation without saving", session.ClosePresentation);
                Clean("quitting the owned PowerPoint instance", session.Quit);
                Clean("releasing PowerPoint COM objects", session.Dispose);
            }
        }

        return BuildResult();

        // The owned process's id wins over the one Start reported; warnings are empty when no
        // session was created.
        PowerPointExportResult BuildResult() => new(
            exported, cleanup, failure,
            diagnostics with { ProcessId = process.ProcessId ?? diagnostics.ProcessId },
            errors.ToArray(), session?.Warnings ?? Array.Empty<string>(), presentation)
        { Substitutions = substitutions };
    }
}

internal interface IPowerPointSession : IDisposable
{
    PowerPointDiagnostics Start();
    PresentationInfo Open(string input);
    /// <summary>
    /// These default members let a session omit warnings and substitution; one that does not
    /// override OpenAndSubstitute makes Run fail with DestinationFailed while replacing fonts.
    /// </summary>
    IReadOnlyList<string> Warnings => Array.Empty<string>();
    (PresentationInfo Presentation, IReadOnlyList<FontSubstitutionUsage> Substitutions) OpenAndSubstitute(
        string input, IReadOnlyList<FontSubstitutionCandidate> fonts) =>
        throw new NotSupportedException("This PowerPoint session does not support temporary font substitution.");
    void Export(string output);
    void ClosePresentation();
    void Quit();
}

internal static class WmfEmbeddedEmf
{
    // Extracts only one complete EMF from an embeddable metafile. Ambiguous,
    // truncated, or corrupted input never publishes bytes chosen by try/catch.
    public static byte[] Extract(byte[] source)
    {
        // The length must be even, since the metafile is read in 16-bit words, and must lie
        // between 24 bytes and 32 MiB.
        if (source.Length is < 24 or > 33_554_432 || source.Length % 2 != 0) throw Invalid();
        var offset = U32(source, 0) == 0x9AC6CDD7u ? 22 : 0; // Standard Aldus placeable header.
        if (source.Length < offset + 24) throw Invalid();
        // With a correct checksum word, the placeable header's eleven words XOR to zero.
        if (offset == 22 && Xor(source.AsSpan(0, 22)) != 0) throw Invalid();
        // Requires a header type of 1 or 2, a size of 9 words, version 0x300, and a file size in
        // words matching the rest of the input. Example: a 1,000-byte file with a placeable header
        // must state 489 words, since 489 × 2 = 1000 - 22.
        if (U16(source, offset) is not (1 or 2) || U16(source, offset + 2) != 9 ||
            U16(source, offset + 4) != 0x300 ||
            (long)U32(source, offset + 6) * 2 != source.Length - offset) throw Invalid();

        using var emf = new MemoryStream();
        uint expectedRecords = 0, expectedBytes = 0;
        ushort expectedChecksum = 0;
        var recordsSeen = 0;
        var recognizedEscape = false;
        var complete = false;
        var records = 0;
        // Records begin after the 18-byte header, and each record's leading size is counted in
        // words.
        for (var cursor = offset + 18; cursor < source.Length; cursor += checked((int)(U32(source, cursor) * 2)))
        {
            // The record cap bounds the loop, and fewer than 6 bytes cannot hold a size and
            // function.
            if (++records > 200_000 || source.Length - cursor < 6) throw Invalid();
            var length = (long)U32(source, cursor) * 2;
            if (length < 6 || length > source.Length - cursor) throw Invalid();
            var record = source.AsSpan(cursor, checked((int)length));
            var function = U16(record, 4);
            // Records with function 1574 and word 0x000F at byte 6 carry EMF chunks; all other
            // records are passed over.
            if (function == 1574 && record.Length >= 10 && U16(record, 6) == 0x000F)
            {
                // The byte count at 8 must cover everything after byte 10, and the chunk size at
                // 32 must be 1 to 8192 and equal the bytes after the 44-byte prefix. A set
                // recognizedEscape means another record came between chunks, so chunks must be
                // consecutive.
                if (recognizedEscape || record.Length < 44 || U16(record, 8) != record.Length - 10 ||
                    U32(record, 10) != 0x43464D57 || U32(record, 14) != 1 || U32(record, 18) != 0x00010000 ||
                    U32(record, 24) != 0 || U32(record, 32) is 0 or > 8192 || U32(record, 32) != record.Length - 44)
                {
                    throw Invalid();
                }
                // The first chunk fixes the totals and the checksum; later chunks must repeat the
                // totals and carry a zero checksum.
                if (recordsSeen == 0)
                {
                    expectedRecords = U32(record, 28);
                    expectedBytes = U32(record, 40);
                    expectedChecksum = U16(record, 22);
                    if (expectedRecords is 0 or > 4096 || expectedBytes is < 88 or > 33_554_432) throw Invalid();
                }
                else if (U16(record, 22) != 0) throw Invalid();
                // The value at 36 is the count of bytes still to come. Example: 10000 total bytes
                // sent as 8192 then 1808 gives 0 + 8192 + 1808 and 8192 + 1808 + 0, both equal to
                // 10000.
                if (U32(record, 28) != expectedRecords || U32(record, 40) != expectedBytes ||
                    ++recordsSeen > expectedRecords || emf.Length + record.Length - 44 + U32(record, 36) != expectedBytes)
                {
                    throw Invalid();
                }
                emf.Write(record[44..]);
            }
            else
            {
                // A record of any other kind after a chunk has been seen blocks any further chunk.
                if (recordsSeen > 0) recognizedEscape = true;
                if (function == 0)
                {
                    // The terminating record must be exactly 6 bytes and end the input.
                    if (record.Length != 6 || cursor + length != source.Length) throw Invalid();
                    complete = true;
                }
            }
        }
        var result = emf.ToArray();
        // A 4-byte multiple is required, which also keeps Xor(result) on whole words.
        if (!complete || recordsSeen != expectedRecords || recordsSeen == 0 ||
            result.Length != expectedBytes || result.Length % 4 != 0) throw Invalid();
        var checksum = 0u;
        // Sums every word from the metafile header onward; only the low 16 bits are tested.
        for (var cursor = offset; cursor < source.Length; cursor += 2) checksum += U16(source, cursor);
        // Throws only when both tests fail: the stored checksum differs from the complement of the
        // XOR of the EMF words, and the word sum's low 16 bits are nonzero.
        if (expectedChecksum != unchecked((ushort)~Xor(result)) && (checksum & 0xFFFF) != 0) throw Invalid();
        return result;
    }

    /// <summary>
    /// XORs little-endian 16-bit words; an odd-length span makes the last U16 read throw.
    /// </summary>
    private static ushort Xor(ReadOnlySpan<byte> bytes)
    {
        ushort value = 0;
        for (var i = 0; i < bytes.Length; i += 2) value ^= U16(bytes, i);
        return value;
    }
    private static ushort U16(ReadOnlySpan<byte> bytes, int offset) =>
        BinaryPrimitives.ReadUInt16LittleEndian(bytes.Slice(offset));
    private static uint U32(ReadOnlySpan<byte> bytes, int offset) =>
        BinaryPrimitives.ReadUInt32LittleEndian(bytes.Slice(offset));
    /// <summary>
    /// Every rejection uses this one exception type and message, so callers cannot tell which check
    /// failed.
    /// </summary>
    private static NotSupportedException Invalid() => new(
        "WMF requires a bounded, complete embedded EMF with a verified checksum; preview left unchanged.");
}
