using OfficePdfTool.Core;

namespace OfficePdfTool.Office;

internal static class PowerPointEquationPreviews
{
    public static PowerPointPreparedSource Prepare(string input, string temporaryDirectory, object? options) =>
        throw new NotSupportedException("PowerPointEquationPreviews.Prepare is not written yet");
}
