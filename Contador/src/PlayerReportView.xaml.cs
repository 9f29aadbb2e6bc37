/*
 * Code-behind that raises OpenHtmlRequested when the open-HTML button is clicked and leaves the
 * opening to its subscribers.
 */
#nullable enable
using System.Windows;
using System.Windows.Controls;

namespace Contador;

public partial class PlayerReportView
{
    public event EventHandler? OpenHtmlRequested;

    public PlayerReportView()
    {
        InitializeComponent();
    }

    private void OpenHtmlClick(object sender, RoutedEventArgs e)
    {
        OpenHtmlRequested?.Invoke(this, EventArgs.Empty);
    }
}
