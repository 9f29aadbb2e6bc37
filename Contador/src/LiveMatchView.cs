/*
 * Control that re-raises its ToggleClick event as ToggleRequested, with the control itself as
 * sender.
 */
namespace Contador;

using System.Windows;
using System.Windows.Controls;

public partial class LiveMatchView : UserControl
{
    public event RoutedEventHandler? ToggleRequested;

    public LiveMatchView()
    {
        this.InitializeComponent();
    }

    private void ToggleClick(object sender, RoutedEventArgs e)
    {
        // Does nothing when no handler is subscribed; passes the original event args through.
        this.ToggleRequested?.Invoke(this, e);
    }
}
