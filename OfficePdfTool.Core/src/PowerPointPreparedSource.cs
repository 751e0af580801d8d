/*
 * Pairs a prepared source path with its preview fixes and any warnings raised.
 */
namespace OfficePdfTool.Core;

public sealed record PowerPointPreparedSource(string Path, IReadOnlyList<PowerPointPreviewNormalization> Previews, IReadOnlyList<string> Warnings);
