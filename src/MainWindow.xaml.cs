using System.Windows;

namespace Orchestratus;

/// <summary>
/// The program's one main window: it hosts the session list, the stream and the editor.
/// </summary>
public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }
}
