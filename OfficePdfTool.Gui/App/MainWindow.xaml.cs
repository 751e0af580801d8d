using System.Windows;

namespace OfficePdfTool.Gui;

public partial class MainWindow : Window
{
    public MainWindow(MainViewModel model)
    {
        InitializeComponent();
        DataContext = model;
        // A running conversion must finish before the window closes, so Office can clean up.
        Closing += (_, e) => e.Cancel = !model.CanClose();
        // The PDF may have been moved or deleted while the window was in the background.
        Activated += (_, _) => model.RefreshOpenCommands();
    }
}
