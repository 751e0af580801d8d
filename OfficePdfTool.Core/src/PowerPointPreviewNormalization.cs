/*
 * Records one preview-image fix: the affected part and the slides it covers.
 */
namespace OfficePdfTool.Core;

public sealed record PowerPointPreviewNormalization(string Part, IReadOnlyList<int> Slides);
