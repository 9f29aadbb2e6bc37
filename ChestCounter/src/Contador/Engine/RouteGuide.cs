/*
 * Holds a fixed catalog of Spanish-language search routes, each made of ordered stops with two
 * coordinates and an instruction, plus cited sources, a caution and a summary. RouteGuide.Steps
 * turns a guide's stops into numbered text, and RouteGuides exposes the shared catalog alongside a
 * review label, a disclaimer and one general source. Everything here is immutable data built once
 * during static initialization.
 */
namespace Contador.Engine;

/// <summary>
/// U and V are plain doubles with no range check; every stop in the catalog keeps both between 0
/// and 1, for example 0.264 and 0.2747 for the first stop.
/// </summary>
public sealed record GuideStop(string Name, double U, double V, string Instruction);
public sealed record GuideSource(string Title, string Url);
/// <summary>
/// Record equality compares the two list members by reference, so guides built with equal but
/// separate Stops or Sources lists are not equal.
/// </summary>
public sealed record RouteGuide(string Title, string Evidence, string Summary, string Caution, IReadOnlyList<GuideStop> Stops, IReadOnlyList<GuideSource> Sources)
{
    /// <summary>
    /// Recomputed on every read. The zero-based index is shifted by one, and stops are separated by
    /// a blank line: Windmill Village then Loguetown yields "1. Windmill Village", its instruction,
    /// an empty line, then "2. Loguetown" and its instruction. No stops gives an empty string.
    /// </summary>
    public string Steps => string.Join("\n\n", Stops.Select((stop, i) => $"{i + 1}. {stop.Name}\n{stop.Instruction}"));
}
public static class RouteGuides
{
    /// <summary>
    /// Display text only; nothing in the string is parsed.
    /// </summary>
    public const string Reviewed = "Revisado el 13/11/2026 · Treasure Hunters · Battle Royale / Cero construcción";
    /// <summary>
    /// Fixed disclaimer stating that the routes are search areas, not places with guaranteed
    /// rewards.
    /// </summary>
    public const string Notice = "Zonas de búsqueda, no zonas con premios garantizados. No hay datos comparables para clasificar dónde se han obtenido más recompensas. Los testimonios son individuales; busca más cofres sin descuidar la tormenta ni los combates.";

    /// <summary>
    /// Created once by the property initializer and shared by every caller, separately from the
    /// per-guide source lists.
    /// </summary>
    public static GuideSource Official { get; } = new("Epic Games · Treasure Hunters y Treasure Hours",
        "https://www.fortnite.com/news/fortnite-treasure-hunters-the-greatest-adventure-of-all-time");

    /// <summary>
    /// Four guides in a fixed order; the first and last have several stops and the middle two a
    /// single stop, and the order of each Stops list is the numbering Steps produces.
    /// </summary>
    public static IReadOnlyList<RouteGuide> All { get; } = [
        new("The Chest → Arlong Park",
            "Ruta compartida en Reddit · 02/11/2026",
            "Un jugador propone empezar por los cofres cercanos de The Chest y continuar hacia el sur. Otro testimonio de hallazgo menciona The Chest como parte del reparto de su escuadrón.",
            "La llegada de otros equipos puede reducir los cofres disponibles. Continúa a Arlong Park solo si el círculo lo permite; el recorrido no mejora la probabilidad individual de un cofre.",
            [
                new("The Chest", 0.264, 0.27466666666666667, "Busca los cofres de la isla y los enterrados que encuentres."),
                new("Islote al sur", 0.224, 0.37066666666666664, "La publicación sugiere este paso intermedio. El marcador solo orienta la zona; no señala cofres exactos."),
                new("Arlong Park", 0.16266666666666665, 0.4666666666666667, "Continúa con las construcciones accesibles si la zona sigue siendo segura.")
            ],
            [
                new("JugadorA · recorrido y consejos (Reddit)", "https://www.reddit.com/r/FortniteBR/comments/1xloucg/im_logging_off_and_coming_back_tmrw_also_i_got/"),
                new("JugadorB · testimonio y comentarios (Reddit)", "https://www.reddit.com/r/FortniteBR/comments/1xn5kb8/i_just_found_the_token_after_a_24h_grind_and/")
            ]),
        new("Lantern Landing · búsqueda compacta",
            "Testimonio de hallazgo · Reddit · 12/11/2026",
            "Un jugador que afirma haber encontrado el token cuenta que aterrizaba en Lantern Landing por la concentración de cofres y las bóvedas cercanas. Es una experiencia personal, no una tasa de éxito verificada.",
            "No se conocen sus intentos exactos ni los de quienes no obtuvieron premios. El mapa marca el lugar, no las bóvedas ni una ruta interior comprobada.",
            [new("Lantern Landing", 0.35733333333333334, 0.4106666666666667, "Recorre los edificios próximos antes de hacer desplazamientos largos. Evalúa las bóvedas cercanas según acceso, enemigos y tormenta.")],
            [new("JugadorC · relato del hallazgo (Reddit)", "https://www.reddit.com/r/FortniteBattleRoyale/comments/1xu6c4w/i_found_the_one_piece_its_real/")]),
        new("Al norte de Plunder Port",
            "Ruta de creadores · recogida por GamesRadar+ · 04/11/2026",
            "GamesRadar+ recoge un circuito de CreadorA al norte de Plunder Port y propuestas de CreadorB para repartir la búsqueda entre compañeros. La idea es reducir desplazamientos y cubrir distintas zonas.",
            "Los números de cofres difundidos son estimaciones, no botín asegurado. Las publicaciones de X no pudieron comprobarse directamente; se enlazan junto al reportaje. El mapa solo señala el sector norte.",
            [new("Sector norte de Plunder Port", 0.5706666666666667, 0.7626666666666667, "Revisa los grupos de construcciones al norte del puerto y vuelve hacia una salida segura. Si juegas en equipo, acuerda zonas para evitar revisar lo mismo.")],
            [
                new("GamesRadar+ · recopilación de rutas de creadores", "https://www.gamesradar.com/games/fortnite/fortnite-players-desperate-for-free-skins-have-mapped-out-the-fastest-routes-to-grind-for-the-pirate-shop-token-because-yes-it-really-is-that-serious/"),
                new("Publicación de ruta enlazada por el reportaje (X)", "https://twitter.com/autor_rutas/status/2117229081632915701"),
                new("Publicación para escuadrones enlazada por el reportaje (X)", "https://twitter.com/autor_rutas/status/2117692232165892473")
            ]),
        new("Windmill Village → Loguetown",
            "Guía de localizaciones · Burnaviour · 12/11/2026",
            "La guía de Windmill Village propone revisar sus cofres y rotar después a Loguetown. Es una opción basada en cercanía y lugares de búsqueda, no en testimonios de una mayor tasa de premios.",
            "Los puntos de aparición pueden cambiar y no todos los cofres estarán disponibles. La línea une lugares: no representa un camino navegable ni evita enemigos.",
            [
                new("Windmill Village", 0.23466666666666666, 0.7093333333333334, "Revisa las construcciones próximas y los cofres enterrados que encuentres; prioriza los accesos seguros."),
                new("Loguetown", 0.43733333333333335, 0.6693333333333333, "Tras saquear la zona inicial, rota si la tormenta y el resto de equipos lo permiten.")
            ],
            [new("Burnaviour · Windmill Village y rotación cercana", "https://burnaviour.dev/places/windmill-village/")])
    ];
}
