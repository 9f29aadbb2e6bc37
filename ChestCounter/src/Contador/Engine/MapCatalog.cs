using System.Text.Json;

namespace Contador.Engine;

public sealed class MapCatalog
{
    public const string Version = "43.10";
    public const string DatasetId = "crossbones-43.10-20261113";
    public const string SourceUrl = "https://loot-reference.example/loot";
    public const string Status = "v43.10 · referencia comunitaria · bóvedas corregidas con imagen, orientativas";
    /// <summary>
    /// Load looks up each point's kind in this list with Single, so a kind that is missing here or
    /// listed twice makes loading throw.
    /// </summary>
    public static IReadOnlyList<MapCategory> Categories { get; } = [
        new("chest", "Cofres", "#FFC857"), new("rare_chest", "Cofres raros", "#D7B6FF"),
        new("buried_chest", "Cofres enterrados", "#FFA56B"), new("ammo_box", "Cajas de munición", "#A9D5A5"),
        new("wanted_poster", "Carteles", "#F29DA5"), new("fishing_rod_barrel", "Barriles de pesca", "#8EBBFF"),
        new("loot_cannon", "Cañones de botín", "#8DDFEC"), new("sprite_shrine", "Santuarios", "#EDA8E4"),
        new("vault", "Bóvedas (orientativas)", "#FFF4DF"), new("place", "Lugares", "#BDCEE3")
    ];

    /// <summary>
    /// Lazy defers Load until Current is first read and runs it once; with the default
    /// thread-safety mode an exception from Load is cached and rethrown on later reads.
    /// </summary>
    private static readonly Lazy<MapCatalog> Instance = new(Load);
    public static MapCatalog Current => Instance.Value;
    public IReadOnlyList<MapPoint> Points { get; private init; } = [];
    public IReadOnlyDictionary<string, MapPosition> Places { get; private init; } = new Dictionary<string, MapPosition>();
    /// <summary>
    /// Named places are appended to Points with kind "place", so they are excluded here to count
    /// only the other entries.
    /// </summary>
    public int SpawnCount => Points.Count(p => p.Kind != "place");

    private static MapCatalog Load()
    {
        using var stream = typeof(MapCatalog).Assembly.GetManifestResourceStream("Contador.Map.Spawns4310")
            ?? throw new InvalidDataException("Falta el catálogo integrado del mapa.");
        using var document = JsonDocument.Parse(stream);
        var root = document.RootElement;
        // Data whose version or 2048 by 2048 size differs is rejected, because ValidPosition and
        // the tile math assume that square.
        if (root.GetProperty("version").GetString() != Version || root.GetProperty("width").GetInt32() != 2048 || root.GetProperty("height").GetInt32() != 2048)
            throw new InvalidDataException("El catálogo y la imagen deben usar la misma versión y escala.");
        var types = root.GetProperty("types").EnumerateArray().Select(t => t.GetString()!).ToArray();
        var places = root.GetProperty("places").EnumerateArray().Select(p => p.GetString()!).ToArray();
        // Each location is a two-element array read as x, then y.
        var locations = root.GetProperty("locations").EnumerateObject().ToDictionary(
            p => p.Name, p => new MapPosition(p.Value[0].GetDouble(), p.Value[1].GetDouble()));
        var result = new List<MapPoint>();
        // The index advances for every entry, including dropped vaults, so an id keeps the entry's
        // array position: kinds chest, vault, chest yield ids ending in :0 and :2.
        var index = 0;
        foreach (var entry in root.GetProperty("points").EnumerateArray())
        {
            var type = entry[0].GetInt32(); var x = entry[1].GetDouble(); var y = entry[2].GetDouble(); var place = entry[3].GetInt32();
            // A place of -1 means the point has no named place; any other value must index the
            // places array.
            if (type < 0 || type >= types.Length || !ValidPosition(x, y) || place < -1 || place >= places.Length)
                throw new InvalidDataException("Coordenada o categoría fuera de los límites del catálogo.");
            var kind = types[type];
            var category = Categories.Single(c => c.Key == kind);
            var id = $"{DatasetId}:{index++}";
            // Vault entries in the main list are skipped, so vaults come only from the second
            // resource below.
            if (kind != "vault") result.Add(new MapPoint(id, kind, category.Name, place >= 0 ? places[place] : "Fuera de lugares con nombre", x, y));
        }
        using var vaultStream = typeof(MapCatalog).Assembly.GetManifestResourceStream("Contador.Map.VaultReferences4310")
            ?? throw new InvalidDataException("Falta la referencia corregida de bóvedas.");
        using var vaultDocument = JsonDocument.Parse(vaultStream);
        var vaultRoot = vaultDocument.RootElement;
        foreach (var entry in vaultRoot.GetProperty("points").EnumerateArray())
        {
            var rawX = entry.GetProperty("x").GetDouble();
            // Vault coordinates are mapped linearly per axis: with scaleX 2 and offsetX 10, a raw
            // x of 100 becomes 210, which must still pass ValidPosition.
            var worldX = rawX * vaultRoot.GetProperty("scaleX").GetDouble() + vaultRoot.GetProperty("offsetX").GetDouble();
            var rawY = entry.GetProperty("y").GetDouble();
            var worldY = rawY * vaultRoot.GetProperty("scaleY").GetDouble() + vaultRoot.GetProperty("offsetY").GetDouble();
            if (!ValidPosition(worldX, worldY)) throw new InvalidDataException("Referencia de bóveda fuera del mapa.");
            result.Add(new MapPoint($"vault-reference-20261113:{entry.GetProperty("id").GetString()}", "vault",
                "Bóveda · referencia visual aproximada", entry.GetProperty("name").GetString()!, worldX, worldY));
        }
        // Places are added after spawns and vaults, using the location name as both the id suffix
        // and the category label.
        foreach (var (name, point) in locations)
        {
            if (!ValidPosition(point.X, point.Y)) throw new InvalidDataException("Lugar inválido.");
            result.Add(new MapPoint("place:" + name, "place", name, "Lugar de referencia", point.X, point.Y));
        }
        return new MapCatalog { Points = result.AsReadOnly(), Places = locations };
    }

    /// <summary>
    /// NaN and infinities fail the IsFinite checks; both bounds are inclusive, so 0 and 2048 are
    /// accepted.
    /// </summary>
    public static bool ValidPosition(double x, double y) => double.IsFinite(x) && double.IsFinite(y) && x is >= 0 and <= 2048 && y is >= 0 and <= 2048;

    /// <summary>
    /// Each stop is resolved by exact place name first, then by two fixed fallbacks offset from
    /// another place; ToList runs this at once, so one unresolved stop makes the whole call throw.
    /// </summary>
    public IReadOnlyList<RouteNode> SuggestedRoute(RouteGuide guide) => guide.Stops.Select(stop =>
    {
        if (Places.TryGetValue(stop.Name, out var point)) return new RouteNode(stop.Name, point.X, point.Y);
        if (stop.Name == "Islote al sur" && Places.TryGetValue("The Chest", out var chest)) return new RouteNode(stop.Name + " (orientativo)", chest.X + 45, chest.Y + 90);
        if (stop.Name.Contains("Plunder Port") && Places.TryGetValue("Plunder Port", out var port)) return new RouteNode(stop.Name + " (orientativo)", port.X, port.Y - 90);
        throw new InvalidDataException("La parada no tiene una referencia documentada.");
    }).ToList();
}

/// <summary>
/// All members may be null; the MapPlan constructor replaces nulls with collections, which the
/// null-forgiving uses in MapPlan rely on.
/// </summary>
public sealed class MapPlanState
{
    public string? Dataset { get; set; }
    public List<string>? Layers { get; set; }
    public Dictionary<string, MapReview>? Reviews { get; set; }
    public List<RouteNode>? Route { get; set; }
}

public sealed class MapPlan
{
    public MapPlanState State { get; private set; }
    public bool CanUndo => undo.Count > 0;
    private readonly Stack<MapPlanState> undo = new();

    public MapPlan(MapPlanState? initial = null)
    {
        State = initial ?? new MapPlanState();
        // Saved state for any other dataset is discarded entirely, since its review ids would not
        // match the current point ids.
        if (State.Dataset != MapCatalog.DatasetId) State = new MapPlanState { Dataset = MapCatalog.DatasetId };
        var ids = MapCatalog.Current.Points.Select(p => p.Id).ToHashSet();
        // Only reviews whose id still exists in the catalog and whose value is a defined enum
        // member are kept.
        State.Reviews = (State.Reviews ?? []).Where(kv => ids.Contains(kv.Key) && Enum.IsDefined(kv.Value))
            .ToDictionary(kv => kv.Key, kv => kv.Value);
        // A null name fails the length test because a lifted comparison with null is false, so
        // such nodes are dropped; at most 100 nodes are kept.
        State.Route = (State.Route ?? []).Where(n => n != null && n.Name?.Length <= 180 && MapCatalog.ValidPosition(n.X, n.Y)).Take(100).ToList();
        // Unknown layer keys are removed and duplicates collapsed, keeping first-seen order.
        State.Layers = (State.Layers ?? []).Where(key => MapCatalog.Categories.Any(c => c.Key == key)).Distinct().ToList();
    }

    public bool AddStop(RouteNode node)
    {
        // Returns false without recording an undo step when the route already has 100 stops or the
        // position is off the map.
        if (State.Route!.Count >= 100 || !MapCatalog.ValidPosition(node.X, node.Y)) return false;
        BeforeChange();
        // A blank name becomes a default label, and a longer name is cut to 180 characters, the
        // same limit the constructor applies.
        State.Route.Add(node with { Name = string.IsNullOrWhiteSpace(node.Name) ? "Mi parada" : node.Name[..Math.Min(180, node.Name.Length)] });
        return true;
    }

    public void SetRoute(IEnumerable<RouteNode> nodes)
    {
        // Invalid positions are filtered out and the list is capped at 100; the previous route is
        // saved for Undo even if the result is empty.
        var list = nodes.Where(n => MapCatalog.ValidPosition(n.X, n.Y)).Take(100).ToList();
        BeforeChange(); State.Route = list;
    }

    public void Mark(string id, MapReview review)
    {
        // Unknown ids and undefined values are ignored without adding to the undo history.
        if (!MapCatalog.Current.Points.Any(p => p.Id == id) || !Enum.IsDefined(review)) return;
        BeforeChange();
        // Pending is stored as no entry, so Reviews only holds real marks.
        if (review == MapReview.Pending) State.Reviews!.Remove(id); else State.Reviews![id] = review;
    }

    public void ResetReviews() { BeforeChange(); State.Reviews!.Clear(); }
    public void MoveStop(int index, double x, double y)
    {
        // An out-of-range index or position leaves both the route and the history unchanged.
        if (index < 0 || index >= State.Route!.Count || !MapCatalog.ValidPosition(x, y)) return;
        BeforeChange(); State.Route[index] = State.Route[index] with { X = x, Y = y };
    }

    public void RemoveStop(int index)
    {
        if (index < 0 || index >= State.Route!.Count) return;
        BeforeChange(); State.Route.RemoveAt(index);
    }

    /// <summary>
    /// Restores the latest snapshot but carries the current layers over, so Undo never reverts
    /// layer changes.
    /// </summary>
    public void Undo()
    {
        if (!undo.TryPop(out var previous)) return;
        previous.Layers = State.Layers;
        State = previous;
    }

    /// <summary>
    /// Each snapshot copies every collection, so later in-place edits to State do not alter the
    /// saved history.
    /// </summary>
    private void BeforeChange()
    {
        // History holds at most 30 snapshots: at 30, Take(29) reads the newest 29 from the top,
        // Reverse restores push order, and the oldest snapshot is dropped before the new push.
        if (undo.Count >= 30)
        {
            var kept = undo.Take(29).Reverse().ToArray();
            undo.Clear();
            foreach (var state in kept) undo.Push(state);
        }
        undo.Push(new MapPlanState { Dataset = State.Dataset, Layers = State.Layers!.ToList(), Reviews = new(State.Reviews!), Route = State.Route!.ToList() });
    }
}

public readonly record struct MapTile(int Level, int X, int Y)
{
    public const int PixelSize = 256;
    /// <summary>
    /// Each level doubles the tiles per side: level 3 gives 8 tiles of 256 map units, and level 7
    /// gives 128 tiles of 16.
    /// </summary>
    public double MapSize => 2048.0 / (1 << Level);
    public double MapX => X * MapSize;
    public double MapY => Y * MapSize;
    public bool IsValid => Level is >= 3 and <= 7 && X >= 0 && Y >= 0 && X < (1 << Level) && Y < (1 << Level);
    /// <summary>
    /// Reading Url for an invalid tile throws instead of building an address.
    /// </summary>
    public Uri Url => IsValid ? new($"https://fortnite.gg/maps/43/{Level}/{X}/{Y}.webp") : throw new ArgumentOutOfRangeException(nameof(Level));
    public string FileName => $"43-{Level}-{X}-{Y}.webp";
}

public static class MapTiles
{
    public static IReadOnlyList<MapTile> Visible(MapViewport viewport, double dpiScale = 1)
    {
        if (!double.IsFinite(dpiScale) || dpiScale <= 0) dpiScale = 1;
        // The level follows on-screen scale: the default 600 by 600 view has Scale of about 0.509,
        // and times 8 that is about 4.07, log2 about 2.03, rounded up to level 3; at zoom 4 the
        // product is about 16.3, giving level 5.
        var level = Math.Clamp((int)Math.Ceiling(Math.Log2(viewport.Scale * dpiScale * 8)), 3, 7);
        var count = 1 << level;
        var size = 2048.0 / count;
        // The top-left and bottom-right screen corners are converted to map units, and the clamps
        // keep tile indexes inside the grid even when the view extends past the map.
        var a = viewport.ToMap(0, 0); var b = viewport.ToMap(viewport.Width, viewport.Height);
        int minX = Math.Clamp((int)Math.Floor(a.X / size), 0, count - 1), maxX = Math.Clamp((int)Math.Floor(b.X / size), 0, count - 1);
        int minY = Math.Clamp((int)Math.Floor(a.Y / size), 0, count - 1), maxY = Math.Clamp((int)Math.Floor(b.Y / size), 0, count - 1);
        var result = new List<MapTile>();
        // Tiles are listed row by row, from top to bottom.
        for (int y = minY; y <= maxY; y++) for (int x = minX; x <= maxX; x++) result.Add(new MapTile(level, x, y));
        return result;
    }
}

public sealed class MapViewport
{
    public double Width { get; private set; } = 600;
    public double Height { get; private set; } = 600;
    public double Zoom { get; private set; } = 1;
    /// <summary>
    /// These defaults equal the values Fit sets and the only center Clamp allows at zoom 1 in a 600
    /// by 600 view.
    /// </summary>
    public double CenterX { get; private set; } = 1078;
    public double CenterY { get; private set; } = 1139.5;
    public const double MaxZoom = 32;
    /// <summary>
    /// Scale is screen pixels per map unit; the smaller of the two ratios fits the whole bounded
    /// area at zoom 1, and the .001 floor keeps ToMap from dividing by zero.
    /// </summary>
    public double Scale => Math.Max(.001, Math.Min(Width / 1178, Height / 1177)) * Zoom;
    public void Resize(double width, double height) { Width = Math.Max(1, width); Height = Math.Max(1, height); Clamp(); }
    public void Fit() { Zoom = 1; CenterX = 1078; CenterY = 1139.5; }
    public MapPosition ToScreen(double x, double y) => new((x - CenterX) * Scale + Width / 2, (y - CenterY) * Scale + Height / 2);
    /// <summary>
    /// This is the inverse of ToScreen for the same center and scale.
    /// </summary>
    public MapPosition ToMap(double x, double y) => new((x - Width / 2) / Scale + CenterX, (y - Height / 2) / Scale + CenterY);
    public void ZoomAt(double factor, double x, double y)
    {
        if (!double.IsFinite(factor) || factor <= 0) return;
        var before = ToMap(x, y); Zoom = Math.Clamp(Zoom * factor, 1, MaxZoom);
        // The map point under the cursor is captured before the zoom changes, and the center is
        // then solved from it, so that point stays under the cursor until Clamp adjusts it.
        CenterX = before.X - (x - Width / 2) / Scale; CenterY = before.Y - (y - Height / 2) / Scale; Clamp();
    }

    public void Focus(double x, double y, double zoom)
    {
        if (!MapCatalog.ValidPosition(x, y) || !double.IsFinite(zoom)) return;
        CenterX = x; CenterY = y; Zoom = Math.Clamp(zoom, 1, MaxZoom); Clamp();
    }

    /// <summary>
    /// A screen drag moves the center the opposite way in map units, so the map follows the
    /// pointer.
    /// </summary>
    public void Pan(double screenX, double screenY) { CenterX -= screenX / Scale; CenterY -= screenY / Scale; Clamp(); }
    private void Clamp()
    {
        // This is half the visible span in map units, capped at half the bounded area.
        double hw = Math.Min(1178.0 / 2, Width / (2 * Scale)), hh = Math.Min(1177.0 / 2, Height / (2 * Scale));
        // In a 600 by 600 view at zoom 1, hw is 589, so both CenterX limits are 491+589-2 =
        // 1665-589+2 = 1078; at zoom 2, hw is 294.5 and CenterX may range from 783.5 to 1372.5.
        CenterX = Math.Clamp(CenterX, 491 + hw - 2, 1665 - hw + 2); CenterY = Math.Clamp(CenterY, 553 + hh - 2, 1726 - hh + 2);
    }
}

/// <summary>
/// Pairs one screen position with the catalog points gathered at it.
/// </summary>
public sealed record MapCluster(double ScreenX, double ScreenY, IReadOnlyList<MapPoint> Points);
