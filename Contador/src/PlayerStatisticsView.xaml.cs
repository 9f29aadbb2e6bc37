/*
 * Code-behind that binds the view to a PlayerStatisticsViewModel, either one passed in or one
 * built with null, and sends the search and cancel clicks to it.
 */
using System.Windows;
using System.Windows.Controls;
using Contador.Statistics;

namespace Contador;

public partial class PlayerStatisticsView
{
    public PlayerStatisticsViewModel Model { get; }

    public PlayerStatisticsView() : this(new PlayerStatisticsViewModel(null))
    {
    }

    public PlayerStatisticsView(PlayerStatisticsViewModel model)
    {
        Model = model;
        InitializeComponent();
        DataContext = Model;
    }

    /// <summary>
    /// The search is awaited, so an exception it throws is raised on the UI thread instead of being
    /// lost.
    /// </summary>
    private async void SearchClick(object sender, RoutedEventArgs e) => await Model.SearchAsync();

    private void CancelClick(object sender, RoutedEventArgs e) => Model.Cancel(true);
}
