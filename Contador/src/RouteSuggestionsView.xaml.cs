/*
 * Code-behind for a map planner panel that takes a MapPlannerModel as DataContext. Button clicks
 * go either to the model or to the InteractiveMap. Picking a place, guide, point or route stop
 * moves the map. The same model can also appear in a second, maximized window, so both views read
 * and change one planner state.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Diagnostics;
using System.Linq;
using Contador.Engine;

namespace Contador;

public partial class RouteSuggestionsView : UserControl
{
    public MapPlannerModel Planner => (MapPlannerModel)DataContext;
    public InteractiveMap MapControl => Map;
    public RouteSuggestionsView() : this(new MapPlannerModel(true)) { }
    public RouteSuggestionsView(bool persist) : this(new MapPlannerModel(persist)) { }
    /// <summary>
    /// Both public constructors and ExpandMap end here; ExpandMap passes its existing model, so the
    /// popup edits the same planner rather than a new one.
    /// </summary>
    private RouteSuggestionsView(MapPlannerModel model, bool expanded = false)
    {
        InitializeComponent(); DataContext = model;
        Map.ViewChanged += (_, _) => ZoomLabel.Text = (Map.Viewport.Zoom * 100).ToString("0") + " %";
        // Weak subscription with an empty property name, so every model property change reaches
        // RevealSelection without the model holding this view alive.
        System.ComponentModel.PropertyChangedEventManager.AddHandler(model, RevealSelection,"");
        if (expanded) ExpandButton.Visibility = Visibility.Collapsed;
    }
    private Engine.MapPoint? revealedPoint;
    private void RevealSelection(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (Planner.SelectedPoint == revealedPoint) return;
        revealedPoint = Planner.SelectedPoint;
        // Queued on the dispatcher so the scroll runs after the current notification finishes; a
        // cleared selection only resets the tracked point.
        if (revealedPoint != null) Dispatcher.BeginInvoke(new Action(() => SelectionHeading.BringIntoView()));
    }
    private void ZoomIn(object sender, RoutedEventArgs e) => Map.Zoom(1.3);
    private void ZoomOut(object sender, RoutedEventArgs e) => Map.Zoom(1 / 1.3);
    private void FitMap(object sender, RoutedEventArgs e) => Map.Fit();
    private void ToggleLayers(object sender, RoutedEventArgs e)
    {
        // Reads the state from the panel itself, so Hidden and Collapsed both count as closed.
        var show = LayerPanel.Visibility != Visibility.Visible;
        LayerPanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        LayersButton.Content = show ? "Ocultar capas" : "Mostrar capas";
    }
    private void ExpandMap(object sender, RoutedEventArgs e)
    {
        var window = new Window
        {
            Title = "Mapa interactivo · Contador " + ChestCounter.AppInfo.VersionText,
            Owner = Window.GetWindow(this), MinWidth = 860, MinHeight = 640, WindowState = WindowState.Maximized,
            Content = new RouteSuggestionsView(Planner, true) { Margin = new Thickness(20) }
        };
        // The first Escape press leaves route editing if it is on, and a later press closes the
        // window; Handled keeps the key from reaching the nested view.
        window.PreviewKeyDown += (_, key) => { if (key.Key == System.Windows.Input.Key.Escape) { if (Planner.EditRoute) Planner.EditRoute = false; else window.Close(); key.Handled = true; } };
        window.Show();
    }
    private void PlaceChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DataContext is MapPlannerModel model && PlacePicker.SelectedItem is string key
            && model.Catalog.Places.TryGetValue(key, out var place))
            Map.FocusPoint(place.X, place.Y, 4);
    }
    private void GuideChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DataContext is MapPlannerModel && e.AddedItems.Count > 0) Map.Fit();
    }
    private void PointChosen(object sender, SelectionChangedEventArgs e)
    {
        // Selection changes that arrive while the control is neither focused nor under the mouse
        // leave the map where it is.
        if (sender is not Control control || !(control.IsKeyboardFocusWithin || control.IsMouseOver)) return;
        // Zoom is at least 5 but a closer zoom is kept, e.g. 7 stays 7 and 2 becomes 5.
        if (e.AddedItems.OfType<Engine.MapPoint>().FirstOrDefault() is { } point) Map.FocusPoint(point.X, point.Y, Math.Max(5, Map.Viewport.Zoom));
    }
    private void StopChosen(object sender, SelectionChangedEventArgs e)
    {
        // Needs keyboard focus in the stop list; hovering alone does nothing.
        if (RouteStops.IsKeyboardFocusWithin && e.AddedItems.OfType<PlannerRouteRow>().FirstOrDefault() is { } row)
            Map.FocusPoint(row.Node.X, row.Node.Y, 5);
    }
    private void MarkChecked(object sender, RoutedEventArgs e) => Planner.Mark(MapReview.Checked);
    private void MarkEmpty(object sender, RoutedEventArgs e) => Planner.Mark(MapReview.Empty);
    private void MarkPending(object sender, RoutedEventArgs e) => Planner.Mark(MapReview.Pending);
    private void ResetReviews(object sender, RoutedEventArgs e) => Planner.ResetReviews();
    private void AddPointStop(object sender, RoutedEventArgs e) => Planner.AddPointStop();
    private void RemoveStop(object sender, RoutedEventArgs e) => Planner.RemoveStop();
    private void ClearRoute(object sender, RoutedEventArgs e) => Planner.ClearRoute();
    private void Undo(object sender, RoutedEventArgs e) => Planner.Undo();
    private void OpenSource(object sender, RequestNavigateEventArgs e)
    {
        // Set first so the hyperlink never navigates itself, even when a non-https link is
        // silently dropped.
        e.Handled = true;
        if (e.Uri.Scheme != Uri.UriSchemeHttps) return;
        try { Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true }); }
        catch (Exception) { MessageBox.Show(Window.GetWindow(this), "No se pudo abrir el navegador. Comprueba tu navegador predeterminado y la conexión a Internet.", "Abrir fuente"); }
    }

}
