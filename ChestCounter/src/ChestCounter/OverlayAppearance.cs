namespace ChestCounter;

/// <summary>Catalogue du réglage « Apparence » — les valeurs autorisées du pourcentage de taille
/// et de l'opacité de l'overlay, et comment en avancer une par clic.</summary>
public static class OverlayAppearance
{
    /// <summary>Tailles proposées, en pourcentage de la base du contenu.</summary>
    public static readonly int[] Sizes = [70, 80, 90, 100, 115, 130, 150, 175];
    /// <summary>Opacités proposées, en pourcentage — descendant depuis 100 : 90, 80, … 30, puis
    /// le clic suivant revient à 100 (voir <see cref="Next"/>).</summary>
    public static readonly int[] Opacities = [100, 90, 80, 70, 60, 50, 40, 30];

    /// <summary>
    /// Bounds are the catalogue's ends, 70 to 175. An in-range value not in the list, such as 95,
    /// is kept, and Next then restarts at 70.
    /// </summary>
    public static int ClampSize(int percent) => Math.Clamp(percent, Sizes[0], Sizes[^1]);
    /// <summary>
    /// The floor is the smallest opacity, 30, and the ceiling is fixed at 100.
    /// </summary>
    public static int ClampOpacity(int percent) => Math.Clamp(percent, Opacities[^1], 100);

    /// <summary>Valeur suivante dans le catalogue, revenant au début après la dernière ; si la
    /// valeur courante n'y figure pas, retombe sur la première.</summary>
    public static int Next(int[] values, int current) =>
        values[(Array.IndexOf(values, current) + 1) % values.Length];
}
