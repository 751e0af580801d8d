/*
 * What MainViewModel needs from the program around it: a runner for one conversion and the file
 * dialogs and shell actions of the desktop.
 */
using OfficePdfTool.Core;

namespace OfficePdfTool.Gui;

public interface IConversionRunner
{
    Task<ConversionDisplay> RunAsync(PowerPointConversionRequest request, IProgress<ConversionStage> progress);
    Task<ConversionDisplay> RunAsync(WordConversionRequest request, IProgress<ConversionStage> progress);
}

public interface IFileActions
{
    string? BrowseInput();
    string? BrowseOutput(string current);
    bool Exists(string path);
    void Open(string path);
}
