/*
 * Code-behind for a modal help dialog. A button, Esc or F1 closes it, and hyperlinks open their
 * address in the system's default handler.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Navigation;
using System.Windows.Input;

namespace FolderRegistryScanner.Views;

public partial class HelpWindow : Window
{
    public HelpWindow()
    {
        InitializeComponent();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // F1 also opens this dialog from the main window, so the same key closes it again.
        if (e.Key == System.Windows.Input.Key.Escape || e.Key == System.Windows.Input.Key.F1)
        {
            Close();
            e.Handled = true;
        }
    }

    private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        e.Handled = true;
    }

}
