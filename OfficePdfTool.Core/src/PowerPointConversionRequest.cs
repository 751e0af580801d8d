/*
 * Holds the options for one presentation-to-PDF conversion. Unresolved fonts are replaced unless
 * ReplaceUnresolvedFonts is set to false.
 */
namespace OfficePdfTool.Core;

public sealed record PowerPointConversionRequest(
    string InputPath,
    string OutputPath,
    bool Overwrite = false,
    bool Verbose = false,
    PowerPointLayout Layout = PowerPointLayout.Slides,
    bool KeepTemp = false)
{
    public bool ReplaceUnresolvedFonts { get; init; } = true;
}
