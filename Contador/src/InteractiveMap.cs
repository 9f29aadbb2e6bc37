/*
 * Draws an interactive map: a 2048 × 2048 embedded base image, optional detail tiles over it,
 * place labels, clustered point markers and the planned route, all projected through the shared
 * Viewport. The mouse and keyboard pan and zoom the view, select points and, in route-editing
 * mode, add or drag stops, which are then passed to the model. Each pan, zoom or resize goes
 * through RefreshView, which redraws and raises ViewChanged. Model property changes only redraw.
 * The tile cache is created lazily on the first detail render and is released when detail is
 * turned off or the control unloads.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Contador.Engine;
using WpfPoint = System.Windows.Point;
using WpfRectangle = System.Windows.Rect;

namespace Contador;

// Control de mapa para WPF: recibe el modelo desde XAML y dibuja el mapa integrado,
// los puntos, la ruta y, si se activa, las teselas de detalle.
public sealed class InteractiveMap : FrameworkElement
{
    /// <summary>
    /// Raised only by RefreshView, so a redraw caused by a model change alone does not raise it.
    /// </summary>
    public event EventHandler? ViewChanged;
    public static readonly DependencyProperty DetailStatusProperty =
        DependencyProperty.Register(nameof(DetailStatus), typeof(string), typeof(InteractiveMap),
            new PropertyMetadata("Mapa integrado · activa Terreno HD para cargar más detalle por Internet."));

    /// <summary>
    /// AffectsRender redraws when the model is replaced, and ModelChanged moves the change
    /// subscription from the old model to the new one.
    /// </summary>
    public static readonly DependencyProperty ModelProperty =
        DependencyProperty.Register(nameof(Model), typeof(MapPlannerModel), typeof(InteractiveMap),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, ModelChanged));

    public MapPlannerModel Model
    {
        get => (MapPlannerModel)GetValue(ModelProperty);
        set => SetValue(ModelProperty, value);
    }

    public MapViewport Viewport { get; } = new();
    public string? TileCacheFolder { get; set; }
    /// <summary>
    /// Written from ModelUpdated, from DrawDetail and from the cache callback on the UI thread, so
    /// bindings see the latest cache status.
    /// </summary>
    public string DetailStatus
    {
        get => (string)GetValue(DetailStatusProperty);
        private set => SetValue(DetailStatusProperty, value);
    }
    /// <summary>
    /// This and TileCacheFolder are read only when DrawDetail creates the cache, so later changes
    /// apply only after the cache is disposed and rebuilt.
    /// </summary>
    public bool TileNetworkAllowed { get; set; } = true;
    /// <summary>
    /// start is the press point, used for the drag threshold and to pick a stop. last is the
    /// previous move position, so panning applies only the movement since that event.
    /// </summary>
    private WpfPoint start, last;
    private bool dragging;
    /// <summary>
    /// Index of the route stop being dragged, or -1. While it is set, stopPreview holds the
    /// tentative map position; OnRender draws it and mouse-up commits it.
    /// </summary>
    private int dragStop = -1;
    private MapPosition? stopPreview;
    private MapTileCache? tileCache;
    // El mapa integrado viaja como recurso en Base64 y debe medir 2048 × 2048 píxeles.
    private static readonly Lazy<BitmapSource> Island = new(LoadImage);
    /// <summary>
    /// Frozen brushes are shared by every instance and can be read from any thread.
    /// </summary>
    private static readonly Brush Ground = Brush("#101C2E");
    private static readonly Brush Ink = Brush("#FFF4DF");
    private static readonly Brush RouteBrush = Brush("#FF9A8B");
    /// <summary>
    /// OnRender looks up marker colours by point Kind, so every non-place kind it draws must be a
    /// key of MapCatalog.Categories.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, Brush> Colors = MapCatalog.Categories
        .ToDictionary(c => c.Key, c => Brush(c.Color));

    public InteractiveMap()
    {
        Focusable = true;
        ClipToBounds = true;
        Cursor = System.Windows.Input.Cursors.Hand;
        // The viewport needs the pixel size to fit the map and to zoom around the centre.
        SizeChanged += (_, _) => { Viewport.Resize(ActualWidth, ActualHeight); RefreshView(); };
        // Unloading releases downloaded tiles; if the control loads again with detail on,
        // DrawDetail builds a new cache.
        Unloaded += (_, _) => { tileCache?.Dispose(); tileCache = null; };
    }

    private static Brush Brush(string value)
    {
        var brush = (SolidColorBrush)new BrushConverter().ConvertFromString(value)!;
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Runs once through Lazy on the first render: reads the resource as text, decodes Base64, then
    /// decodes the bitmap.
    /// </summary>
    private static BitmapSource LoadImage()
    {
        using var stream = typeof(InteractiveMap).Assembly.GetManifestResourceStream("Contador.Map.Island4310")
            ?? throw new InvalidDataException("Falta el mapa integrado.");
        using var reader = new StreamReader(stream);
        using var data = new MemoryStream(Convert.FromBase64String(reader.ReadToEnd()));
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad decodes the whole image during EndInit, so disposing the MemoryStream when the
        // method ends does not break the frozen bitmap.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = data;
        image.EndInit();
        image.Freeze();
        // Point coordinates are in this image's pixel space, so another size would misplace every
        // marker.
        if (image.PixelWidth != 2048 || image.PixelHeight != 2048)
            throw new InvalidDataException("El mapa no coincide con el catálogo de puntos.");
        return image;
    }

    /// <summary>
    /// The weak event manager keeps the model from holding the control alive, and the empty
    /// property name subscribes to changes of every property.
    /// </summary>
    private static void ModelChanged(DependencyObject target, DependencyPropertyChangedEventArgs e)
    {
        var map = (InteractiveMap)target;
        if (e.OldValue is MapPlannerModel old) PropertyChangedEventManager.RemoveHandler(old, map.ModelUpdated, "");
        if (e.NewValue is MapPlannerModel m) PropertyChangedEventManager.AddHandler(m, map.ModelUpdated, "");
    }

    private void ModelUpdated(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // The cross cursor shows that a click will add a stop rather than select.
        Cursor = (Model?.EditRoute ?? false) ? System.Windows.Input.Cursors.Cross : System.Windows.Input.Cursors.Hand;
        if (Model?.HighDetailEnabled != true)
        {
            // Las teselas del internet se liberan al desactivar el detalle;
            // el mapa integrado permanece disponible sin descargas.
            tileCache?.Dispose();
            tileCache = null;
            DetailStatus = "Mapa integrado · HD desactivado · sin nuevas descargas.";
        }
        InvalidateVisual();
    }

    /// <summary>
    /// Zoom anchors at the control's centre, while FocusPoint centres on a map coordinate at the
    /// given zoom, 4 by default.
    /// </summary>
    public void Fit() { Viewport.Fit(); RefreshView(); }
    public void Zoom(double factor) { Viewport.ZoomAt(factor, ActualWidth / 2, ActualHeight / 2); RefreshView(); }
    public void FocusPoint(double x, double y, double zoom = 4) { Viewport.Focus(x, y, zoom); RefreshView(); }
    private void RefreshView() { InvalidateVisual(); ViewChanged?.Invoke(this, EventArgs.Empty); }

    protected override void OnRender(System.Windows.Media.DrawingContext dc)
    {
        base.OnRender(dc);
        // Nothing is drawn below 20 × 20 pixels or without a model.
        if (ActualWidth < 20 || ActualHeight < 20 || Model is null) return;
        dc.DrawRectangle(Ground, null, new(RenderSize));
        var origin = Viewport.ToScreen(0, 0);
        // The base image scales with the viewport, so at Scale 0.5 it covers 1024 × 1024 screen
        // pixels from the projected origin.
        dc.DrawImage(Island.Value, new WpfRectangle(origin.X, origin.Y, 2048 * Viewport.Scale, 2048 * Viewport.Scale));

        if (Model.HighDetailEnabled) DrawDetail(dc);

        // Las ciudades se pueden leer sin pasar el ratón por cada punto.
        foreach (var p in Model.FilteredPoints.Where(p => p.Kind == "place"))
        {
            var s = Viewport.ToScreen(p.X, p.Y);
            // Labels are skipped when off screen. The wider horizontal margin of 80 px allows for
            // text centred on a point just outside the view.
            if (s.X < -80 || s.X > ActualWidth + 80 || s.Y < -30 || s.Y > ActualHeight + 30) continue;
            var label = Text(p.Name, 12, Ink);
            var geometry = label.BuildGeometry(new(s.X - label.Width / 2, s.Y - 28));
            // A 3 px Ground stroke under the Ink fill gives the text a dark halo so it reads over
            // the image. The label sits 28 px above its point, and Hit uses the same box.
            dc.DrawGeometry(Ground, new Pen(Ground, 3), geometry);
            dc.DrawGeometry(Ink, null, geometry);
        }

        foreach (var cluster in Clusters())
        {
            var center = new WpfPoint(cluster.ScreenX, cluster.ScreenY);
            var representative = cluster.Points[0];
            var color = Colors[representative.Kind];
            // Groups get a larger ring with their count. A single point gets a smaller ring with
            // its kind's icon.
            var radius = cluster.Points.Count > 1 ? 14 : 10;
            dc.DrawEllipse(Ground, new Pen(color, 2), center, radius, radius);
            if (cluster.Points.Count > 1)
            {
                var count = Text(cluster.Points.Count.ToString(), 12, Ink);
                dc.DrawText(count, new(center.X - count.Width / 2, center.Y - count.Height / 2));
            }
            else DrawIcon(dc, representative.Kind, center, color);

            // Una aldea o similar ya no requiere pasar punto por punto cuando todos
            // sus hallazgos ya fueron revisados.
            if (cluster.Points.All(point => Model.Plan.State.Reviews.ContainsKey(point.Id)))
            {
                // The tick badge at +9, +9 is drawn only when every point in the cluster has a
                // review entry.
                dc.DrawEllipse(Ground, new Pen(Ink, 1), new(center.X + 9, center.Y + 9), 5, 5);
                dc.DrawLine(new Pen(Ink, 1.5), new(center.X + 6, center.Y + 9), new(center.X + 8, center.Y + 11));
                dc.DrawLine(new Pen(Ink, 1.5), new(center.X + 8, center.Y + 11), new(center.X + 12, center.Y + 7));
            }
            if (Model.SelectedPoint is not null && cluster.Points.Contains(Model.SelectedPoint))
                dc.DrawEllipse(null, new Pen(Ink, 2), center, radius + 4, radius + 4);
        }

        if (Model.ShowRoute)
        {
            var points = Model.Plan.State.Route.Select((node, i) =>
            {
                // The stop being dragged is drawn at its preview position, so the route lines
                // follow the cursor before the move is committed.
                var map = i == dragStop && stopPreview is not null ? stopPreview : new MapPosition(node.X, node.Y);
                var screen = Viewport.ToScreen(map.X, map.Y);
                return new WpfPoint(screen.X, screen.Y);
            }).ToList();
            for (var i = 1; i < points.Count; i++)
            {
                // A wide Ground line under the dashed route keeps the dashes visible on any
                // background.
                dc.DrawLine(new Pen(Ground, 5), points[i - 1], points[i]);
                dc.DrawLine(new Pen(RouteBrush, 2) { DashStyle = System.Windows.Media.DashStyles.Dash }, points[i - 1], points[i]);
            }
            for (var i = 0; i < points.Count; i++)
            {
                dc.DrawEllipse(Ground, new Pen(RouteBrush, 2), points[i], 11, 11);
                // Stops are numbered from 1 in route order.
                var order = Text((i + 1).ToString(), 12, Ink);
                dc.DrawText(order, new(points[i].X - order.Width / 2, points[i].Y - order.Height / 2));
            }
        }
        if (IsKeyboardFocused)
            dc.DrawRectangle(null, new Pen(Ink, 2), new WpfRectangle(1, 1, Math.Max(0, ActualWidth - 2), Math.Max(0, ActualHeight - 2)));
    }

    private void DrawDetail(System.Windows.Media.DrawingContext dc)
    {
        // The callback can arrive on another thread, so it posts to the dispatcher and rechecks
        // the field in case the cache has since been released.
        tileCache ??= new MapTileCache(() =>
        {
            // El aviso de la caché puede llegar desde otro hilo; el mensaje y el
            // re-dibujo se pasan al hilo de UI sin bloquear el mapa.
            if (!Dispatcher.HasShutdownStarted)
                Dispatcher.BeginInvoke(() =>
                {
                    if (tileCache is null) return;
                    DetailStatus = tileCache.Status;
                    InvalidateVisual();
                });
        }, TileCacheFolder, TileNetworkAllowed);
        // DPI scale is passed so the tile level matches physical pixels rather than
        // device-independent units.
        var wanted = MapTiles.Visible(Viewport, System.Windows.Media.VisualTreeHelper.GetDpi(this).DpiScaleX);
        // Each wanted tile at level L also requests its ancestors at levels 3 to L-1 by shifting
        // its coordinates. For example, (5, 13, 6) adds (4, 6, 3) and (3, 3, 1). Ascending level
        // order draws coarse tiles first, so they fill gaps where finer tiles have not arrived
        // yet.
        var requested = wanted.Concat(wanted.SelectMany(tile => Enumerable.Range(3, tile.Level - 3)
                .Select(level => new MapTile(level, tile.X >> (tile.Level - level), tile.Y >> (tile.Level - level)))))
            .Distinct().OrderBy(tile => tile.Level).ToArray();
        tileCache.Request(requested);
        DetailStatus = tileCache.Status;
        foreach (var tile in requested)
        {
            var image = tileCache.Get(tile);
            // A tile not in the cache yet is skipped, and a coarser ancestor or the base image
            // shows through.
            if (image is null) continue;
            var p = Viewport.ToScreen(tile.MapX, tile.MapY);
            var size = tile.MapSize * Viewport.Scale;
            // La expansión evita dejar líneas por redondeo fraccionario.
            dc.DrawImage(image, new WpfRectangle(p.X, p.Y, size + .25, size + .25));
        }
    }
    /// <summary>
    /// A fixed culture, font and PixelsPerDip keep label measurements the same in OnRender and Hit.
    /// </summary>
    private FormattedText Text(string value, double size, Brush color) => new(value,
        CultureInfo.GetCultureInfo("es-MX"), System.Windows.FlowDirection.LeftToRight,
        new("Segoe UI"), size, color, System.Windows.Media.VisualTreeHelper.GetDpi(this).PixelsPerDip);

    private static void DrawIcon(System.Windows.Media.DrawingContext dc, string kind, WpfPoint p, Brush color)
    {
        var pen = new Pen(color, 1.5);
        // Both chest kinds share one icon, and any kind not listed falls through to the final
        // rectangle with two lines.
        if (kind is "chest" or "rare_chest")
        {
            dc.DrawRectangle(null, pen, new WpfRectangle(p.X - 5, p.Y - 4, 10, 8));
            dc.DrawLine(pen, new(p.X - 5, p.Y - 1), new(p.X + 5, p.Y - 1));
            dc.DrawRectangle(color, null, new WpfRectangle(p.X - 1, p.Y - 2, 2, 4));
        }
        else if (kind == "buried_chest")
        {
            dc.DrawLine(pen, new(p.X - 4, p.Y - 5), new(p.X + 4, p.Y + 4));
            dc.DrawRectangle(null, pen, new WpfRectangle(p.X - 5, p.Y - 5, 4, 3));
            dc.DrawLine(pen, new(p.X + 1, p.Y + 5), new(p.X + 5, p.Y + 1));
        }
        else if (kind == "vault")
        {
            dc.DrawRectangle(null, pen, new WpfRectangle(p.X - 5, p.Y - 5, 10, 10));
            dc.DrawEllipse(null, pen, p, 3, 3);
        }
        else if (kind == "loot_cannon")
        {
            dc.DrawEllipse(null, pen, new(p.X - 3, p.Y + 3), 2, 2);
            dc.DrawLine(new Pen(color, 4), new(p.X - 3, p.Y + 1), new(p.X + 4, p.Y - 3));
        }
        else if (kind == "sprite_shrine")
        {
            dc.DrawLine(pen, new(p.X, p.Y - 6), new(p.X + 5, p.Y));
            dc.DrawLine(pen, new(p.X + 5, p.Y), new(p.X, p.Y + 6));
            dc.DrawLine(pen, new(p.X, p.Y + 6), new(p.X - 5, p.Y));
            dc.DrawLine(pen, new(p.X - 5, p.Y), new(p.X, p.Y - 6));
        }
        else
        {
            dc.DrawRectangle(null, pen, new WpfRectangle(p.X - 4, p.Y - 5, 8, 10));
            dc.DrawLine(pen, new(p.X - 2, p.Y - 1), new(p.X + 2, p.Y - 1));
            dc.DrawLine(pen, new(p.X - 2, p.Y + 2), new(p.X + 2, p.Y + 2));
        }
    }

    /// <summary>
    /// Recomputed on every render, hover and click from the filtered non-place points at the
    /// current zoom. Without a model it is empty.
    /// </summary>
    private IReadOnlyList<MapCluster> Clusters() => MapClustering.Build(Model?.FilteredPoints.Where(p => p.Kind != "place") ?? [], Viewport);

    protected override void OnMouseWheel(System.Windows.Input.MouseWheelEventArgs e)
    {
        var point = e.GetPosition(this);
        // Each wheel notch zooms by 1.3 in its direction whatever the delta size, anchored under
        // the cursor so that spot stays fixed.
        Viewport.ZoomAt(e.Delta > 0 ? 1.3 : 1 / 1.3, point.X, point.Y);
        RefreshView(); e.Handled = true;
    }

    protected override void OnMouseLeftButtonDown(System.Windows.Input.MouseButtonEventArgs e)
    {
        // Focus enables the keyboard shortcuts and the focus frame. The drag state is reset on
        // each press.
        Focus();
        start = last = e.GetPosition(this);
        dragging = false;
        dragStop = -1;
        if (Model is { EditRoute: true, ShowRoute: true })
            dragStop = Model.Plan.State.Route.FindIndex(node =>
            {
                var s = Viewport.ToScreen(node.X, node.Y);
                return Distance(start.X, start.Y, s.X, s.Y) < 14;
            });
        // Capture keeps move and up events coming when the cursor leaves the control.
        CaptureMouse(); e.Handled = true;
    }

    protected override void OnMouseMove(System.Windows.Input.MouseEventArgs e)
    {
        var point = e.GetPosition(this);
        if (IsMouseCaptured && e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
        {
            // Movement over 4 px turns the press into a drag. It stays a drag until release, so
            // small jitter is not treated as a click.
            dragging |= Distance(start.X, start.Y, point.X, point.Y) > 4;
            if (dragging)
            {
                if (dragStop >= 0) stopPreview = Viewport.ToMap(point.X, point.Y);
                else Viewport.Pan(point.X - last.X, point.Y - last.Y);
                RefreshView();
            }
            last = point;
            return;
        }
        var hit = Hit(point);
        // Without a press, hovering only updates the tooltip for the cluster under the cursor.
        ToolTip = hit is null ? "Rueda: zoom. Arrastra para mover. En edición, pulsa para añadir una parada."
            : hit.Points.Count > 1 ? $"{hit.Points.Count} puntos próximos. Pulsa para acercarte o elegir uno."
            : hit.Points[0].ListLabel;
    }

    protected override void OnMouseLeftButtonUp(System.Windows.Input.MouseButtonEventArgs e)
    {
        if (!IsMouseCaptured) return;
        var point = e.GetPosition(this);
        // A stop is committed only if it was actually dragged. A press on a stop without moving
        // does nothing.
        if (dragging && dragStop >= 0 && stopPreview is not null) Model?.MoveStop(dragStop, stopPreview.X, stopPreview.Y);
        else if (!dragging)
        {
            // In edit mode, a click that did not grab a stop adds one at the clicked map position.
            if (Model?.EditRoute == true && dragStop < 0)
            {
                var map = Viewport.ToMap(point.X, point.Y);
                Model.AddStop(map.X, map.Y);
            }
            else if (Hit(point) is { } hit)
            {
                Model?.SelectGroup(hit.Points);
                // Los grupos se acercan con un zoom extra para separarlos; una ciudad se enfoca con un zoom mínimo.
                if (hit.Points.Count > 1 && Viewport.Zoom < 32)
                    Viewport.Focus(hit.Points.Average(p => p.X), hit.Points.Average(p => p.Y), Math.Min(32, Viewport.Zoom * 2));
                else if (hit.Points[0].Kind == "place") Viewport.Focus(hit.Points[0].X, hit.Points[0].Y, Math.Max(4, Viewport.Zoom));
            }
        }
        // Releasing capture also triggers OnLostMouseCapture, which clears the same state again.
        dragStop = -1; stopPreview = null; ReleaseMouseCapture(); RefreshView(); e.Handled = true;
    }
    /// <summary>
    /// Capture lost without a button release cancels a stop drag without committing it.
    /// </summary>
    protected override void OnLostMouseCapture(System.Windows.Input.MouseEventArgs e)
    {
        dragStop = -1; stopPreview = null; InvalidateVisual(); base.OnLostMouseCapture(e);
    }
    /// <summary>
    /// Markers win over place labels. A label hit returns a single-point cluster at the place's
    /// position, so selection and focus treat it like a pin.
    /// </summary>
    private MapCluster? Hit(WpfPoint point)
    {
        // Un clic elige el grupo más cercano a menos de 18 píxeles.
        var cluster = Clusters()
            .OrderBy(c => Distance(point.X, point.Y, c.ScreenX, c.ScreenY))
            .FirstOrDefault(c => Distance(point.X, point.Y, c.ScreenX, c.ScreenY) <= 18);
        if (cluster is not null || Model is null) return cluster;
        // Un tag pequeño de ciudad también debe poder recibir clic, no solo su pin.
        foreach (var p in Model.FilteredPoints.Where(p => p.Kind == "place"))
        {
            var s = Viewport.ToScreen(p.X, p.Y);
            var label = Text(p.Name, 12, Ink);
            if (new WpfRectangle(s.X - label.Width / 2, s.Y - 28, label.Width, label.Height).Contains(point))
                return new MapCluster(s.X, s.Y, [p]);
        }
        return null;
    }
    /// <summary>
    /// Euclidean distance in screen pixels.
    /// </summary>
    private static double Distance(double x, double y, double x2, double y2) => Math.Sqrt(Math.Pow(x - x2, 2) + Math.Pow(y - y2, 2));

    protected override void OnKeyDown(System.Windows.Input.KeyEventArgs e)
    {
        // Teclado equivalente: +/- acercan, Inicio ajusta, las flechas mueven, Ctrl+Z deshace y Esc termina la edición.
        bool handled = true;
        switch (e.Key)
        {
            // Arrow keys pan the content the opposite way by 48 px, so Left reveals the area to
            // the left.
            case System.Windows.Input.Key.Add: case System.Windows.Input.Key.OemPlus: Zoom(1.3); break;
            case System.Windows.Input.Key.Subtract: case System.Windows.Input.Key.OemMinus: Zoom(1 / 1.3); break;
            case System.Windows.Input.Key.Home: Fit(); break;
            case System.Windows.Input.Key.Left: Viewport.Pan(48, 0); break;
            case System.Windows.Input.Key.Right: Viewport.Pan(-48, 0); break;
            case System.Windows.Input.Key.Up: Viewport.Pan(0, 48); break;
            case System.Windows.Input.Key.Down: Viewport.Pan(0, -48); break;
            // Z without Ctrl falls to default and reaches the base handler.
            case System.Windows.Input.Key.Z when System.Windows.Input.Keyboard.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Control): Model?.Undo(); break;
            case System.Windows.Input.Key.Escape: if (Model is not null) Model.EditRoute = false; break;
            default: handled = false; break;
        }
        // Every handled key refreshes the view, including undo and leaving edit mode.
        if (handled) { RefreshView(); e.Handled = true; return; }
        base.OnKeyDown(e);
    }
}
