/*
 * Records hold a font scan result, a preflight report that adds a pass status to the same fields,
 * and an installed font file's identity, with no logic of their own.
 */
namespace OfficePdfTool.Core;

public sealed record FontResourceScanResult(
    string Source,
    int PageCount,
    IReadOnlyList<FontInspectionResult> Fonts,
    IReadOnlyList<string> Warnings,
    IReadOnlyList<string> Errors);

public sealed record PreflightReport(
    string Source,
    int PageCount,
    PreflightStatus Status,
    IReadOnlyList<FontInspectionResult> Fonts,
    IReadOnlyList<string> Warnings,
    IReadOnlyList<string> Errors);

public sealed record InstalledFontIdentity(
    string Path,
    string Family,
    string FullName,
    string PostScriptName,
    string Version,
    ushort Os2Version,
    ushort FsType,
    string Sha256,
    string Format,
    int FaceIndex)
{
    /// <summary>
    /// When not set, this defaults to a placeholder, never null.
    /// </summary>
    public string Style { get; init; } = "(unavailable)";

    /// <summary>
    /// When not set, this defaults to an empty list, never null.
    /// </summary>
    public IReadOnlyList<string> FullNames { get; init; } = Array.Empty<string>();
}
