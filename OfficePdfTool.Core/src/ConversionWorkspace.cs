/*
 * Gives one conversion its own temporary directory with fixed names for its intermediate PDFs, and
 * later removes that directory. The paths are only computed here; the directory itself is not
 * created.
 */
using System.IO;

namespace OfficePdfTool.Core;

internal sealed class ConversionWorkspace
{
    /// <summary>
    /// A new GUID per instance keeps separate conversions from sharing files.
    /// </summary>
    public string DirectoryPath { get; } = Path.Combine(
        Path.GetTempPath(),
        "OfficePdfTool",
        Guid.NewGuid().ToString("N"));
    public string OfficePdf => Path.Combine(DirectoryPath, "office-export.pdf");
    public string ImposedPdf => Path.Combine(DirectoryPath, "imposed.pdf");
    public string RepairedPdf => Path.Combine(DirectoryPath, "repaired.pdf");

    public void Clean(bool success, bool keepTemp, List<string> warnings, bool substituted = false)
    {
        // The directory is kept only when keepTemp is set and the run failed or used a
        // substitution. Otherwise it is deleted, and a deletion error becomes a warning.
        if (keepTemp && (!success || substituted)) return;
        try { if (Directory.Exists(DirectoryPath)) Directory.Delete(DirectoryPath, recursive: true); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        { warnings.Add($"Could not remove temporary directory '{DirectoryPath}': {exception.Message}"); }
    }

    public static bool IsProcessingException(Exception exception) => exception is
        IOException or InvalidDataException or UnauthorizedAccessException or
        ArgumentException or NotSupportedException or InvalidOperationException;
}
