using ChestCounter;

namespace Contador.Engine;

/// <summary>Probabilidad de al menos un tesoro en un número de cofres.</summary>
public static class TreasureProbability
{
    public sealed record Rate(string Name, double OneIn, double TreasureHoursMultiplier);

    /// <summary>
    /// PLACEHOLDER rates: the files hold no published rates, so these numbers only let the page
    /// work. The treasures are the ones the code names: the known golden-chest prizes and the
    /// gizmo items. Names follow the interface language.
    /// </summary>
    private static readonly (string Item, double OneIn, double TreasureHoursMultiplier)[] Placeholders =
    [
        ("WID_FlameCeleb", 400, 2), ("WID_RelicExtractor", 600, 2), ("WID_RelicFinder", 800, 2),
        ("WID_LuckyLocator", 1_000, 2), ("WID_SmugglerExtractionKey", 1_500, 2),
        ("DelilahPrize:DPID_Item1", 100_000, 2), ("DelilahPrize:DPID_Item2", 20_000, 2),
        ("DelilahPrize:DPID_Item3", 100_000, 2), ("DelilahPrize:DPID_Item4", 40_000, 2)
    ];

    public static IEnumerable<Rate> ReferenceRates =>
        Placeholders.Select(rate => new Rate(L.Name(TreasureNames.Friendly(rate.Item)), rate.OneIn, rate.TreasureHoursMultiplier));

    /// <summary>Chance of at least one find in that many chests, each 1 in <paramref name="oneIn"/>.</summary>
    public static double AtLeastOne(long chests, double oneIn) => 1 - Math.Pow(1 - 1 / oneIn, chests);
}
