/*
 * Loads the main window's XAML and hands hyperlink navigations to the shell, so links open in the
 * default browser.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Navigation;

namespace TopologyCheckerUI.View;

public partial class MainWindow : Window
{
    public MainWindow() => InitializeComponent();

    private void OpenInBrowser(object sender, RequestNavigateEventArgs e)
    {
        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        // Marking the event handled stops WPF from navigating to the link itself.
        e.Handled = true;
    }
}
