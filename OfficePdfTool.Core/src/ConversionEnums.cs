/*
 * The categories and stages shared by every part: how a conversion, an imposition, a preflight and
 * a font repair end, which PowerPoint layout is asked for, and what a font scan or resolution
 * found.
 */
namespace OfficePdfTool.Core;

public enum ConversionFailure
{
    None,
    InvalidRequest,
    /// <summary>Word could not be started.</summary>
    InstallationFailure,
    /// <summary>PowerPoint could not be started, or another conversion holds it.</summary>
    OfficeStartupFailed,
    /// <summary>Word failed after start: open, export, time-out or cleanup.</summary>
    StageFailure,
    /// <summary>PowerPoint failed after start: open, export, time-out or cleanup.</summary>
    DestinationFailed,
    WordExport,
    PowerPointExport,
    /// <summary>Partial repair: the diagnostic PDF stays FAIL.</summary>
    Preflight,
    FontRepair,
    FinalPreflight,
    PdfProcessing,
    WordStartupTimeout,
    ExportInProgress,
    PageCountChanged,
}

public enum ConversionStage
{
    ValidatingInput,
    /// <summary>Word is starting.</summary>
    ApplicationStarting,
    /// <summary>PowerPoint is starting.</summary>
    StartingOffice,
    Opening,
    SubstitutingFonts,
    Exporting,
    InspectingNativePdf,
    ComposingTwoUp,
    ComposingFourUp,
    RepairingFonts,
    FinalPreflight,
    PublishingPdf,
}

public enum PreflightStatus
{
    Pass,
    /// <summary>Fonts break the strict policy.</summary>
    Fail,
    /// <summary>The PDF could not be inspected completely.</summary>
    ProcessingError,
}

public enum ImpositionFailure
{
    None,
    InvalidRequest,
    /// <summary>The imposed PDF fails font preflight; the later repair handles it.</summary>
    PreflightFailure,
    FontLost,
    CouldNotComplete,
}

public enum PowerPointLayout
{
    Slides,
    A4TwoUp,
    A4FourUp,
}

public enum FontRepairDisposition
{
    AlreadyCompatible,
    Repaired,
    Rejected,
}

public enum FontRepairIssue
{
    None,
    Resolution,
    Unsupported,
    RestrictedLicense,
}

public enum FontRepairFailure
{
    None,
    UnsupportedFont,
    InvalidRequest,
    ProcessingError,
}

public enum FontResolutionIssue
{
    None,
    ExactFontNotFound,
    Ambiguous,
    IdentityUnavailable,
}

public enum FontSubsetStatus
{
    Unknown,
    Yes,
    No,
}

public enum FontIdentityNameKind
{
    PostScriptName,
    FullName,
}

public enum FontEmbeddingStream
{
    FontFile,
    FontFile2,
    FontFile3,
}

[Flags]
public enum OfficeFontStyle
{
    Regular = 0,
    Bold = 1,
    Italic = 2,
    BoldItalic = 3,
}
