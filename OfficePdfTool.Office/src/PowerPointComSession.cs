/*
 * Starts a PowerPoint instance through late-bound COM, opens one presentation at a time, can
 * substitute fonts in it, and exports it to a fixed-format file. Start must run first. It refuses
 * to run if any POWERPNT process already exists. It then activates a new instance and finds that
 * instance's process by setting a unique window caption and looking the window up, and hands the
 * confirmed process to ownedProcess. Open or OpenAndSubstitute fill the presentation field and
 * slide count that Export relies on. ClosePresentation, Quit and Dispose then tear down in that
 * order, and Quit only acts once ownership was confirmed.
 */
using System.Runtime.InteropServices;
using OfficePdfTool.Core;

namespace OfficePdfTool.Office;

internal sealed class PowerPointComSession : IPowerPointSession
{
    private OwnedPowerPointProcess? ownedProcess;
    private object? application;
    private object? presentations;
    private object? presentation;
    /// <summary>
    /// Set true only after the process identity passed validation and registration, and cleared
    /// again if the instance turns out to hold presentations; Quit checks it.
    /// </summary>
    private bool owned;
    /// <summary>
    /// Stays null until Start captures the setting, so Quit restores only what was actually
    /// changed.
    /// </summary>
    private int? previousSecurity;
    private int? previousAlerts;
    /// <summary>
    /// Taken from the most recent successful OpenPresentation and used by Export as the last slide
    /// of the print range.
    /// </summary>
    private int slideCount;
    /// <summary>
    /// Filled by the metafile substitution step and exposed through Warnings.
    /// </summary>
    private readonly List<string> warnings;

    public PowerPointComSession(OwnedPowerPointProcess ownedProcess)
    {
        this.ownedProcess = ownedProcess;
        warnings = [];
    }

    public IReadOnlyList<string> Warnings => warnings;

    public PowerPointDiagnostics Start()
    {
        Type type = Type.GetTypeFromProgID("PowerPoint.Application", throwOnError: false) ??
            throw new InvalidOperationException("Microsoft PowerPoint desktop is not installed or its COM registration is unavailable.");
        // Takes a snapshot of existing process ids before activation, so the new instance's id can
        // be told apart from them later.
        HashSet<int> existingProcesses = [];
        foreach (System.Diagnostics.Process process in System.Diagnostics.Process.GetProcessesByName("POWERPNT"))
        {
            using (process) { existingProcesses.Add(process.Id); }
        }
        PowerPointProcessOwnership.RequireNoExistingProcess(existingProcesses.Count);
        // Recorded before activation so Validate can compare the found process's start time
        // against it.
        DateTime activationUtc = DateTime.UtcNow;
        application = Activator.CreateInstance(type) ??
            throw new InvalidOperationException("PowerPoint COM activation returned no application.");
        dynamic ppt = application;
        presentations = ppt.Presentations;
        // Checked before any property is written, so an instance that already has presentations is
        // not modified.
        if ((int)((dynamic)presentations!).Count != 0)
        {
            throw new InvalidOperationException("The activated PowerPoint instance already contains presentations. It was left untouched.");
        }

        // Saved so the finally block puts the caption back whether identification succeeds or
        // throws.
        string originalCaption = ppt.Caption;
        uint newProcessId;
        try
        {
            // The random token makes the window title unique. FindWindow locates that window by
            // title, and GetWindowThreadProcessId reports which process owns it.
            string ownerToken = $"OfficePdfTool-{Guid.NewGuid():N}";
            ppt.Caption = ownerToken;
            GetWindowThreadProcessId(FindWindow(null, ownerToken), out newProcessId);
            if (newProcessId == 0 || existingProcesses.Contains((int)newProcessId))
            {
                throw new InvalidOperationException("PowerPoint did not provide a separately owned process identity. No existing instance will be quit.");
            }
            System.Diagnostics.Process process = System.Diagnostics.Process.GetProcessById((int)newProcessId);
            // On success the Process object now belongs to ownedProcess, so it is disposed here
            // only when validation or registration fails.
            try
            {
                PowerPointProcessOwnership.Validate(process.ProcessName, process.StartTime.ToUniversalTime(), activationUtc);
                ownedProcess!.Register(process);
                owned = true;
            }
            catch
            {
                process.Dispose();
                throw;
            }
        }
        finally { ppt.Caption = originalCaption; }

        // Rechecked after identification. If presentations appeared, ownership is given up so Quit
        // will not close that instance.
        if ((int)((dynamic)presentations).Count != 0)
        {
            owned = false;
            ownedProcess!.Relinquish();
            throw new InvalidOperationException("The new PowerPoint instance unexpectedly contains presentations. Do not open PowerPoint during conversion.");
        }
        // The current values are stored before being overwritten so Quit can restore them.
        previousSecurity = (int)ppt.AutomationSecurity;
        ppt.AutomationSecurity = 3;
        previousAlerts = (int)ppt.DisplayAlerts;
        ppt.DisplayAlerts = 1;
        return new PowerPointDiagnostics((string)ppt.Version, ((object)ppt.Build).ToString()!, (int)newProcessId);
    }

    public PresentationInfo Open(string input)
    {
        return OpenPresentation(input, readOnly: true);
    }

    public (PresentationInfo Presentation, IReadOnlyList<FontSubstitutionUsage> Substitutions) OpenAndSubstitute(string input, IReadOnlyList<FontSubstitutionCandidate> fonts)
    {
        // Substitution changes the input file itself: the metafiles are patched on disk first, the
        // file is then opened writable, PowerPoint-level substitution runs, and Save writes the
        // result.
        TemporaryOfficeCopy.Validate(input);
        IReadOnlyList<FontSubstitutionUsage> metafileUsage = PowerPointMetafileSubstitution.Apply(input, fonts, warnings);
        PresentationInfo info = OpenPresentation(input, readOnly: false);
        IReadOnlyList<FontSubstitutionUsage> powerPointUsage = PowerPointFontSubstitution.Apply(
            presentation!,
            fonts);
        ((dynamic)presentation!).Save();
        return (
            info,
            OfficeFontSubstitutionPlanner.MergeUsage(metafileUsage.Concat(powerPointUsage)));
    }

    private PresentationInfo OpenPresentation(string input, bool readOnly)
    {
        // readOnly true becomes -1 and false becomes 0. The result is kept in the field that
        // Export and ClosePresentation use.
        presentation = ((dynamic)presentations!).Open(FileName: input, ReadOnly: readOnly ? -1 : 0, Untitled: 0, WithWindow: 0);
        object? slides = null;
        object? pageSetup = null;
        try
        {
            slides = ((dynamic)presentation!).Slides;
            pageSetup = ((dynamic)presentation).PageSetup;
            int count = (int)((dynamic)slides!).Count;
            double width = (double)((dynamic)pageSetup!).SlideWidth;
            double height = (double)((dynamic)pageSetup).SlideHeight;
            PresentationInfo info = new(count, width, height);
            // A deck with 0 slides, or a width of 0, throws here. slideCount is assigned only
            // after this check, so a failed open keeps the previous value.
            if (info.SlideCount < 1 || info.WidthPoints <= 0 || info.HeightPoints <= 0)
            {
                throw new InvalidDataException("The source presentation has no slides or invalid slide dimensions.");
            }
            slideCount = info.SlideCount;
            return info;
        }
        finally
        {
            // The nested finally still releases slides even if releasing pageSetup throws.
            try { Release(ref pageSetup); }
            finally { Release(ref slides); }
        }
    }

    public void Export(string output)
    {
        object? printOptions = null, range = null, ranges = null;
        try
        {
            printOptions = ((dynamic)presentation!).PrintOptions;
            ranges = ((dynamic)printOptions!).Ranges;
            // Requires a prior Open. For a 12-slide deck this adds the range 1 to 12.
            range = ((dynamic)ranges!).Add(1, slideCount);
            ((dynamic)presentation).ExportAsFixedFormat(
                Path: output, FixedFormatType: 2, Intent: 2, FrameSlides: 0,
                HandoutOrder: 1, OutputType: 1, PrintHiddenSlides: -1, PrintRange: range,
                RangeType: 1, SlideShowName: "", IncludeDocProperties: true,
                KeepIRMSettings: true, DocStructureTags: true, BitmapMissingFonts: false,
                UseISO19005_1: false);
        }
        finally
        {
            // Releases happen in reverse order of acquisition, and each nested finally guarantees
            // the next release runs.
            try { Release(ref range); }
            finally
            {
                try { Release(ref ranges); }
                finally { Release(ref printOptions); }
            }
        }
    }

    public void ClosePresentation()
    {
        // Because the field is nulled on release, a second call returns here without doing
        // anything.
        if (presentation is null) return;
        // Close and the release still run if setting Saved throws.
        try { ((dynamic)presentation).Saved = -1; }
        finally
        {
        try { ((dynamic)presentation).Close(); }
        finally { Release(ref presentation); }
        }
    }

    public void Quit()
    {
        // An instance that was never confirmed as owned is left running with its settings
        // unchanged.
        if (!owned || application is null)
        {
            return;
        }

        try
        {
            if (previousSecurity is not null)
            {
                ((dynamic)application).AutomationSecurity = previousSecurity.Value;
            }
            if (previousAlerts is not null)
            {
                ((dynamic)application).DisplayAlerts = previousAlerts.Value;
            }
        }
        finally { ((dynamic)application).Quit(); }
    }

    public void Dispose()
    {
        // Each Free catches its own failure, so all three fields are released before any errors
        // are rethrown together.
        List<Exception> errors = [];
        Free(ref presentation);
        Free(ref presentations);
        Free(ref application);
        if (errors.Count > 0)
        {
            throw new AggregateException("PowerPoint COM release failed.", errors);
        }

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
        // The field is cleared before releasing, so it ends up null even if the release throws.
        // Non-COM values are simply dropped.
        object? current = value;
        value = null;
        if (current is not null && Marshal.IsComObject(current))
        {
            Marshal.FinalReleaseComObject(current);
        }
    }

    /// <summary>
    /// Used only by Start to map the captioned window to its owning process id.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr FindWindow(string? className, string windowName);
}
