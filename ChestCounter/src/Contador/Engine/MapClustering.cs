/*
 * Groups map points that sit close together on screen into clusters. Points are projected once,
 * and any more than 24 pixels outside the viewport are dropped. Non-vault points are bucketed into
 * square grid cells, each placed at its mean position. Clusters are then merged in pairs until
 * none are too close, and vaults are added last, one cluster each.
 */
namespace Contador.Engine;

// Agrupacion solo visual: usa las coordenadas en pantalla ya calculadas (no transforma
// coordenadas del juego).
public static class MapClustering
{
    public static IReadOnlyList<MapCluster> Build(IEnumerable<MapPoint> points, MapViewport viewport)
    {
        int cell = viewport.Zoom >= 7.9 ? 16 : 32;
        var visible = points.Select(point => (point, pos: viewport.ToScreen(point.X, point.Y)))
            .Where(p => p.pos.X >= -24 && p.pos.X <= viewport.Width + 24 && p.pos.Y >= -24 && p.pos.Y <= viewport.Height + 24)
            .ToList();
        // A point at screen (40, -5) with 32-pixel cells falls in cell (1, -1); Floor keeps
        // negative positions out of cell 0.
        var clusters = visible.Where(p => p.point.Kind != "vault")
            .GroupBy(p => ((int)Math.Floor(p.pos.X / cell), (int)Math.Floor(p.pos.Y / cell)))
            .Select(group => new MapCluster(
                group.Average(p => p.pos.X),
                group.Average(p => p.pos.Y),
                group.Select(p => p.point).ToArray()))
            .ToList();
        bool merged;
        do
        {
            merged = false;
            for (int i = 0; i < clusters.Count && !merged; i++)
            {
                for (int j = i + 1; j < clusters.Count; j++)
                {
                    var a = clusters[i];
                    var b = clusters[j];
                    // The required gap is 31 pixels between two multi-point clusters and 23
                    // between two single points.
                    int minimum = (a.Points.Count > 1 ? 14 : 10)
                        + (b.Points.Count > 1 ? 14 : 10) + 3;
                    if (Math.Pow(a.ScreenX - b.ScreenX, 2) + Math.Pow(a.ScreenY - b.ScreenY, 2) >= minimum * minimum)
                        continue;
                    int count = a.Points.Count + b.Points.Count;
                    // The merged position is weighted by point count, so 3 points at x 0 and 1
                    // point at x 20 merge at x 5.
                    clusters[i] = new MapCluster(
                        (a.ScreenX * a.Points.Count + b.ScreenX * b.Points.Count) / count,
                        (a.ScreenY * a.Points.Count + b.ScreenY * b.Points.Count) / count,
                        a.Points.Concat(b.Points).ToArray());
                    clusters.RemoveAt(j);
                    merged = true;
                    // The scan restarts after every merge because indices have shifted, and the
                    // loop ends after a pass with no merge.
                    break;
                }
            }
        } while (merged);
        clusters.AddRange(visible.Where(p => p.point.Kind == "vault")
            .Select(p => new MapCluster(p.pos.X, p.pos.Y, new[] { p.point })));
        return clusters;
    }
}
