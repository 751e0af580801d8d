using System.Windows;

namespace OfficePdfTool.Gui;

/// <summary>
/// Starts the window on a view model that runs conversions through the composed services and
/// uses the desktop's dialogs and shell for files.
/// </summary>
public partial class App : Application
{
    private void OnStartup(object sender, StartupEventArgs e) =>
        new MainWindow(new MainViewModel(new ConversionRunner(), new FileActions())).Show();
}
