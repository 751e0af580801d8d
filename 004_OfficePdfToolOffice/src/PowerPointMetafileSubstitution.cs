using OfficePdfTool.Core;

namespace OfficePdfTool.Office;

internal static class PowerPointMetafileSubstitution
{
    public static IReadOnlyList<FontSubstitutionUsage> Apply(string path, IReadOnlyList<FontSubstitutionCandidate> fonts, List<string> warnings) =>
        throw new NotSupportedException("PowerPointMetafileSubstitution.Apply is not written yet");
}
