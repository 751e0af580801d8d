/*
 * Names the input and output for one export, with optional stage progress and font substitutions,
 * which default to empty.
 */
namespace OfficePdfTool.Core;

public sealed record PowerPointExportRequest(string InputPath, string OutputPath)
{
    public IProgress<ConversionStage>? Progress { get; init; }
    public IReadOnlyList<FontSubstitutionCandidate> Substitutions { get; init; } = [];
}
