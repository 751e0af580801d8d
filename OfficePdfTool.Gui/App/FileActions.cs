using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace OfficePdfTool.Gui;

/// <summary>The desktop's open and save dialogs, and the shell to open a PDF or its folder.</summary>
public sealed class FileActions : IFileActions
{
    public string? BrowseInput()
    {
        var dialog = new OpenFileDialog { Filter = "Word or PowerPoint (*.docx;*.pptx)|*.docx;*.pptx" };
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    /// <summary>
    /// The Overwrite option decides whether an existing PDF is replaced, so the dialog does not ask.
    /// </summary>
    public string? BrowseOutput(string current)
    {
        var dialog = new SaveFileDialog { Filter = "PDF (*.pdf)|*.pdf", DefaultExt = ".pdf", OverwritePrompt = false, FileName = Path.GetFileName(current) };
        if (Path.GetDirectoryName(current) is { Length: > 0 } directory) dialog.InitialDirectory = directory;
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    public bool Exists(string path) => File.Exists(path);

    public void Open(string path) => Process.Start(new ProcessStartInfo(path) { UseShellExecute = true })?.Dispose();
}
