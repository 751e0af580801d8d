/*
 * Makes a writable substituted.docx or substituted.pptx copy of an Office document. The copy goes
 * inside a GUID-named folder under the OfficePdfTool temp root. Validate checks a path against
 * that layout before it is written or used.
 */
namespace OfficePdfTool.Core;

public static class TemporaryOfficeCopy
{
    public static string Create(string original, string directory)
    {
        // The extension is lower-cased, so ".DOCX" still yields a name Validate accepts; other
        // extensions fail validation.
        var path = Path.Combine(directory, "substituted" + Path.GetExtension(original).ToLowerInvariant());
        Validate(path);
        // Copying without overwrite throws if the copy already exists. The read-only flag is then
        // cleared so the copy can be saved.
        File.Copy(original, path, overwrite: false);
        File.SetAttributes(path, File.GetAttributes(path) & ~FileAttributes.ReadOnly);
        return path;
    }

    public static void Validate(string path)
    {
        var full = Path.GetFullPath(path);
        var parent = Path.GetDirectoryName(full);
        var root = Path.GetFullPath(Path.Combine(Path.GetTempPath(), "OfficePdfTool"));
        // The parent's parent must be the root, compared ignoring case, and the parent must be a
        // 32-hex-digit GUID.
        if (!string.Equals(Path.GetDirectoryName(parent), root, StringComparison.OrdinalIgnoreCase) ||
            !Guid.TryParseExact(Path.GetFileName(parent), "N", out _) ||
            Path.GetFileName(full) is not ("substituted.docx" or "substituted.pptx"))
        {
            throw new ArgumentException("Office font substitution is restricted to an owned temporary substituted.docx/pptx copy.");
        }
        // Walks from the GUID folder up through the root, rejecting any existing directory that is
        // a reparse point, such as a junction or symbolic link.
        for (var current = new DirectoryInfo(parent!);
             current != null && current.FullName.Length >= root.Length;
             current = current.Parent)
        {
            if (current.Exists && (current.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw new ArgumentException("The temporary Office directory cannot be a reparse point.");
            }
        }
        // A missing file passes, as it does before Create copies.
        if (File.Exists(full) && (File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0)
        {
            throw new ArgumentException("The temporary Office copy cannot be a reparse point.");
        }
    }
}
