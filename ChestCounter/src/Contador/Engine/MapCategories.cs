/*
 * Immutable records for map positions, categories, labelled points and route nodes.
 */
namespace Contador.Engine;
public sealed record MapPosition(double X, double Y);
public sealed record MapCategory(string Key, string Name, string Color);
public sealed record MapPoint(string Id, string Kind, string Name, string Place,
    double X, double Y)
{
    /// <summary>
    /// With an empty or null Place, the label is just Name.
    /// </summary>
    public string ListLabel => string.IsNullOrEmpty(Place) ? Name : Name + " · " + Place;
}
public sealed record RouteNode(string Name, double X, double Y);
