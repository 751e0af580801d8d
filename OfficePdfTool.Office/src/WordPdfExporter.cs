/*
 * Exports a DOCX to PDF through a Word session that runs on a dedicated STA thread tied to an
 * OwnedWordProcess. Export enforces the overall timeout and checks that the process has exited.
 * Run goes through the stages of starting Word, opening the document (optionally substituting
 * fonts), exporting and reading the page count, then closes, quits and disposes the session.
 * Failures in the stages and in cleanup are collected into the returned WordExportResult, and the
 * stage in progress decides the failure category.
 */
using OfficePdfTool.Core;

namespace OfficePdfTool.Office;

public sealed class WordPdfExporter : IWordPdfExporter {
    private readonly Func<OwnedWordProcess, IWordSession> createSession;
    private readonly TimeSpan timeout;
    public bool SupportsFontSubstitution => true;

    /// <summary>
    /// The public constructor uses a COM session and a three-minute limit; the internal one takes
    /// the session factory and timeout as arguments.
    /// </summary>
    public WordPdfExporter() : this(process => new WordComSession(process), TimeSpan.FromMinutes(3)) {}
    internal WordPdfExporter(Func<OwnedWordProcess, IWordSession> createSession, TimeSpan timeout) { this.createSession = createSession; this.timeout = timeout; }

    public WordExportResult Export(WordExportRequest request) {
        using var process = new OwnedWordProcess();
        WordExportResult? result = null;
        // A background thread does not keep the host process alive if it is still stuck in Word
        // after the timeout; Word's COM automation is driven from an STA apartment.
        var thread = new Thread(() => result = Run(request, process)) { IsBackground = true, Name = "OfficePdfTool Word STA" };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // On timeout the owned process is cancelled and stopped, the worker gets up to ten more
        // seconds, and anything it produced is discarded; cleanup counts as succeeded only when
        // stopping reported no error.
        if (!thread.Join(timeout)) {
            var processError = process.CancelAndStop();
            thread.Join(TimeSpan.FromSeconds(10));
            return new WordExportResult(false, processError is null, ConversionFailure.StageFailure, new WordDiagnostics(null, null, process.ProcessId),
                [
                    "Word automation timed out. Check for an Office first-run, sign-in, add-in, or protected-document prompt.",
                    .. processError is null ? Array.Empty<string>() : new[] { processError }
                ], []);
        }
        // After a normal finish the process must also have exited; an exit error turns the result
        // into a stage failure with failed cleanup and keeps the earlier errors.
        var exitError = process.EnsureExited();
        if (exitError is null) return result!;
        return result! with {
            CleanupSucceeded = false,
            Failure = ConversionFailure.StageFailure,
            Errors = [.. result!.Errors, exitError]
        };
    }

    private WordExportResult Run(WordExportRequest request, OwnedWordProcess process) {
        IWordSession? session = null;
        var exported = false;
        var cleanup = true;
        var failure = ConversionFailure.None;
        var diagnostics = new WordDiagnostics(null, null);
        IReadOnlyList<FontSubstitutionUsage> substitutions = Array.Empty<FontSubstitutionUsage>();
        // The stage text both labels errors and classifies them: a refused request is an invalid
        // request, and only a failure while still starting Word counts as an installation failure.
        var stage = "validating the export request";
        var errors = new List<string>();
        // Runs one cleanup step and catches its failure, so later steps still run; it sets
        // StageFailure only when no failure category was recorded earlier.
        void Clean(string operation, Action action) {
            try { action(); } catch (Exception exception) { cleanup = false; if (failure == ConversionFailure.None) failure = ConversionFailure.StageFailure; errors.Add($"Word cleanup failed while {operation}: {exception.Message}"); }
        }
        try {
            // The input must exist and have a .docx extension in any letter case, and the output
            // must not exist yet; both checks throw while still in the validation stage.
            if (!File.Exists(request.InputPath) || !Path.GetExtension(request.InputPath).Equals(".docx", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("A readable input DOCX is required.");
            if (File.Exists(request.OutputPath)) throw new ArgumentException("The exporter requires a new staging PDF path.");
            stage = "starting Microsoft Word";
            request.Progress?.Report(ConversionStage.ApplicationStarting);
            session = createSession(process);
            diagnostics = session.Start();
            stage = "opening the DOCX read-only";
            request.Progress?.Report(ConversionStage.Opening);
            if (request.Substitutions.Count == 0) session.Open(request.InputPath);
            else {
                stage = "replacing unresolved fonts in the temporary DOCX copy";
                request.Progress?.Report(ConversionStage.SubstitutingFonts);
                TemporaryOfficeCopy.Validate(request.InputPath);
                substitutions = session.OpenAndSubstitute(request.InputPath, request.Substitutions);
            }
            stage = "exporting the document to PDF";
            request.Progress?.Report(ConversionStage.Exporting);
            session.Export(request.OutputPath);
            exported = true;
            // The page count is read only after the export succeeds; a failure here still leaves
            // exported true.
            stage = "reading the rendered Word page count";
            diagnostics = diagnostics with { SourcePageCount = session.ReadPageCount() };
        } catch (Exception exception) {
            failure = stage == "validating the export request" ? ConversionFailure.InvalidRequest
                : stage == "starting Microsoft Word" ? ConversionFailure.InstallationFailure : ConversionFailure.StageFailure;
            // The HResult is shown as eight uppercase hex digits; the full exception text is added
            // only when verbose diagnostics are requested.
            errors.Add($"Failed while {stage}: {exception.Message} (0x{exception.HResult:X8}).");
            if (request.VerboseDiagnostics) errors.Add(exception.ToString());
        } finally {
            // Cleanup runs only when a session was created, in the order close without saving,
            // quit, then dispose.
            if (session is not null) {
                Clean("closing the document without saving", session.CloseDocument);
                Clean("quitting the owned Word instance", session.Quit);
                Clean("releasing Word COM objects", session.Dispose);
            }
        }
        // The process id from the owned process takes precedence over the one in the session
        // diagnostics; warnings come from the session when one exists.
        return new WordExportResult(exported, cleanup, failure, diagnostics with { ProcessId = process.ProcessId ?? diagnostics.ProcessId }, errors.ToArray(), session?.Warnings ?? []) { Substitutions = substitutions };
    }
}
