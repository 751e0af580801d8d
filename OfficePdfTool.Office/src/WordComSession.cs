/*
 * Runs a separate, hidden Word desktop instance over late-bound COM to open documents, optionally
 * rewrite their fonts, export them to a fixed-format file and count their pages. Start activates
 * Word and proves that the new WINWORD process did not exist before, by matching a probe window's
 * process id and start time. It then hands that process to the tracker, turns off alerts, macros
 * and link updates, and remembers the previous settings. Open and OpenAndSubstitute fill the
 * shared document field, which Export, ReadPageCount and CloseDocument then use. Quit restores the
 * settings only for a proven instance, and Dispose releases every COM reference it holds.
 */
using System.Runtime.InteropServices;
using System.Diagnostics;
using OfficePdfTool.Core;

namespace OfficePdfTool.Office;

internal sealed class WordComSession : IWordSession
{
    private OwnedWordProcess? ownedProcess;
    private object? application;
    private object? documents;
    private object? document;
    private object? options;
    /// <summary>
    /// Set when Word is activated and cleared as soon as ownership cannot be proven; while false,
    /// Quit neither restores settings on the instance nor quits it.
    /// </summary>
    private bool owned;
    /// <summary>
    /// Filled in Start just before being overwritten; null means the value was never captured, so
    /// Quit leaves that setting alone.
    /// </summary>
    private bool? previousUpdateLinks;
    private int? previousSecurity;
    /// <summary>
    /// WordFontSubstitution appends to this list during OpenAndSubstitute, and the Warnings
    /// property exposes it.
    /// </summary>
    private readonly List<string> substitutionWarnings;

    /// <summary>
    /// Maps a window handle to the id of the process that owns it, which identifies which WINWORD
    /// process Word activated.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);


    public WordComSession(OwnedWordProcess ownedProcess)
    {
        this.ownedProcess = ownedProcess;
        substitutionWarnings = [];
    }

    public IReadOnlyList<string> Warnings => substitutionWarnings;

    public WordDiagnostics Start()
    {
        Type type = Type.GetTypeFromProgID("Word.Application", false)
            ?? throw new InvalidOperationException("Microsoft Word desktop is not installed or its COM registration is unavailable.");
        // Snapshot of the WINWORD ids taken before activation; if the probe window belongs to one
        // of these, COM attached to an instance that was already running.
        HashSet<int> existingIds = [];
        foreach (Process process in Process.GetProcessesByName("WINWORD"))
        {
            using (process)
            {
                existingIds.Add(process.Id);
            }
        }
        // Captured before activation and used with a two-second tolerance, so a process whose
        // start time is more than two seconds before this moment is rejected.
        DateTime startBoundary = DateTime.UtcNow;
        application = Activator.CreateInstance(type)
            ?? throw new InvalidOperationException("Microsoft Word COM activation returned no application.");
        dynamic dynamicApplication = application;
        owned = true;
        documents = dynamicApplication.Documents;
        // A freshly started instance has no documents, so any documents here mean a shared
        // instance that this session must not quit.
        if ((int)((dynamic)documents!).Count != 0)
        {
            owned = false;
            throw new InvalidOperationException("The newly activated Word instance already contains documents; it was left untouched.");
        }
        // Temporary hidden document, added only to obtain a window whose handle reveals the
        // process id; it is closed after ownership is registered.
        document = ((dynamic)documents!).Add(Visible: false);
        object? activeWindow = null;
        uint processId;
        try
        {
            activeWindow = ((dynamic)document!).ActiveWindow;
            IntPtr window = new((int)((dynamic)activeWindow!).Hwnd);
            // The return value is ignored; if the lookup fails, processId stays 0 and is rejected
            // on the next check.
            _ = GetWindowThreadProcessId(window, out processId);
        }
        finally { Release(ref activeWindow); }
        if (processId == 0 || existingIds.Contains((int)processId))
        {
            owned = false;
            throw new InvalidOperationException("Word did not create a separately owned instance; existing Word sessions were left untouched.");
        }
        Process owner = Process.GetProcessById((int)processId);
        try
        {
            // Example: with a boundary of 12:00:10, a WINWORD process started at 12:00:09 passes,
            // while one started at 12:00:07 is refused.
            if (!owner.ProcessName.Equals("WINWORD", StringComparison.OrdinalIgnoreCase)
                || owner.StartTime.ToUniversalTime() < startBoundary.AddSeconds(-2))
            {
                throw new InvalidOperationException("Could not prove ownership of the new Word process.");
            }
            ownedProcess!.Register(owner);
        }
        catch
        {
            // Ownership was not proven, so Quit must leave this instance running.
            owned = false;
            owner.Dispose();
            throw;
        }
        // Closes the probe document so that the collection is empty again before the settings are
        // changed.
        CloseDocument();
        dynamicApplication.Visible = false;
        dynamicApplication.DisplayAlerts = 0;
        dynamicApplication.ScreenUpdating = false;
        previousSecurity = (int)dynamicApplication.AutomationSecurity;
        dynamicApplication.AutomationSecurity = 3; // msoAutomationSecurityForceDisable
        options = dynamicApplication.Options;
        previousUpdateLinks = (bool)((dynamic)options!).UpdateLinksAtOpen;
        ((dynamic)options).UpdateLinksAtOpen = false;
        string version = (string)dynamicApplication.Version;
        string build = (string)dynamicApplication.Build;
        return new WordDiagnostics(version, build, (int)processId);
    }

    public void Open(string input)
    {
        OpenDocument(input, true);
    }

    public IReadOnlyList<FontSubstitutionUsage> OpenAndSubstitute(string input, IReadOnlyList<FontSubstitutionCandidate> fonts)
    {
        // Three passes: a file-level formatting pass, a rendered pass inside Word on a writable
        // and repaginated copy that is then saved and closed, and a file-level pass over
        // referenced styles; the file is then reopened read-only for Export and ReadPageCount.
        TemporaryOfficeCopy.Validate(input);
        IReadOnlyList<FontSubstitutionUsage> formattingOnly = WordFormattingOnlySubstitution.Apply(input, fonts);
        OpenDocument(input, false);
        ((dynamic)document!).Repaginate();
        // Progress messages from the rendered pass are appended, each with an ISO UTC timestamp,
        // to a file beside the input.
        string diagnosticPath = Path.Combine(Path.GetDirectoryName(input)!, "substitution-progress.txt");
        IReadOnlyList<FontSubstitutionUsage> rendered = WordFontSubstitution.Apply(document!, fonts, substitutionWarnings,
            message => File.AppendAllText(diagnosticPath, FormattableString.Invariant($"{DateTimeOffset.UtcNow:O}: {message}\n")));
        ((dynamic)document!).Save();
        CloseDocument();
        IReadOnlyList<FontSubstitutionUsage> referenced = WordFormattingOnlySubstitution.ApplyReferencedStyles(input, fonts);
        OpenDocument(input, true);
        // The usages from all three passes are combined into one result.
        return OfficeFontSubstitutionPlanner.MergeUsage([.. formattingOnly, .. rendered, .. referenced]);
    }

    private void OpenDocument(string input, bool readOnly)
    {
        // Each password argument is given a new random GUID string instead of being left empty.
        document = ((dynamic)documents!).Open(
            FileName: input,
            ConfirmConversions: false,
            ReadOnly: readOnly,
            AddToRecentFiles: false,
            PasswordDocument: Guid.NewGuid().ToString("N"),
            PasswordTemplate: Guid.NewGuid().ToString("N"),
            Revert: false,
            WritePasswordDocument: Guid.NewGuid().ToString("N"),
            WritePasswordTemplate: Guid.NewGuid().ToString("N"),
            Format: 9,
            Visible: false,
            OpenAndRepair: false,
            NoEncodingDialog: true);
    }

    public void Export(string output)
    {
        ((dynamic)document!).ExportAsFixedFormat(
            OutputFileName: output,
            ExportFormat: 17,
            OpenAfterExport: false,
            OptimizeFor: 0,
            Range: 0,
            From: 1,
            To: 1,
            Item: 0,
            IncludeDocProps: true,
            KeepIRM: true,
            CreateBookmarks: 0,
            DocStructureTags: true,
            BitmapMissingFonts: false,
            UseISO19005_1: false);
    }

    public int? ReadPageCount()
    {
        // A count of 0 or less throws, so this method never returns null despite its nullable
        // return type.
        int pageCount = ((dynamic)document!).ComputeStatistics(Statistic: 2, IncludeFootnotesAndEndnotes: false);
        // Statistic 2 is wdStatisticPages.
        return pageCount >= 1
            ? pageCount
            : throw new InvalidDataException("Word reported an invalid rendered page count.");
    }

    public void CloseDocument()
    {
        // Returns without doing anything when no document is open, so the method can be called
        // more than once.
        if (document is null)
        {
            return;
        }
        try
        {
            ((dynamic)document).Close(SaveChanges: 0); // wdDoNotSaveChanges
        }
        finally
        {
            // The reference is released and the field cleared even if Close throws.
            Release(ref document);
        }
    }

    public void Quit()
    {
        if (!owned || application is null)
        {
            return;
        }
        try
        {
            // Restores only the values that were captured; the Quit in the finally block still
            // runs if a restore fails.
            if (options is not null && previousUpdateLinks is { } restoredUpdateLinks)
            {
                ((dynamic)options).UpdateLinksAtOpen = restoredUpdateLinks;
            }
            if (previousSecurity is { } restoredSecurity)
            {
                ((dynamic)application).AutomationSecurity = restoredSecurity;
            }
        }
        finally
        {
            ((dynamic)application).Quit(SaveChanges: 0); // wdDoNotSaveChanges
        }
    }

    public void Dispose()
    {
        // Each field is freed on its own, so one failure does not prevent the others from being
        // released; all failures are thrown together at the end.
        List<Exception> errors = [];
        Free(ref document);
        Free(ref documents);
        Free(ref options);
        Free(ref application);
        if (errors.Count > 0)
        {
            throw new AggregateException("COM release failed.", errors);
        }
        return;

        void Free(ref object? value)
        {
            try
            {
                Release(ref value);
            }
            catch (Exception exception)
            {
                errors.Add(exception);
            }
        }
    }

    private static void Release(ref object? value)
    {
        // The field is cleared before the release, so it never refers to a released object;
        // FinalReleaseComObject drops every reference the wrapper counts.
        object? current = value;
        value = null;
        if (current is not null && Marshal.IsComObject(current))
        {
            _ = Marshal.FinalReleaseComObject(current);
        }
    }
}
