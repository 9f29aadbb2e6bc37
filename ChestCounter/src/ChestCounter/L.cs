/*
 * Holds the interface language as a static code and culture, and every other helper branches on
 * that code. T picks one of three strings, N formats numbers with the culture, Count and Ordinal
 * build number phrases, and Name maps stored French category names to English or Spanish. Until
 * Set is called, everything is produced in French, and any code that is not recognized also falls
 * back to French.
 */
using System.Globalization;
namespace ChestCounter
{
    /// <summary>
    /// Idioma de la herramienta. Se fija una vez al arrancar, leyendo la configuración; a partir de
    /// ahí toda la interfaz y el informe se redactan en ese idioma.
    /// </summary>
    public static class L
    {
        /// <summary>
        /// After Set, Code is only ever "fr", "en" or "es", because Normalize returns one of those
        /// or null.
        /// </summary>
        public static string Code { get; private set; } = "fr";
        public static CultureInfo Culture { get; private set; } = CultureInfo.GetCultureInfo("fr-FR");
        public static bool En => Code == "en";
        public static bool Es => Code == "es";
        public static readonly string[] Codes = { "fr", "en", "es" };

        public static void Set(string? code)
        {
            Code = Normalize(code) ?? "fr";
            // Culture is chosen through T after Code is assigned, so the order of these two lines
            // matters. For example, Set("Inglés") normalizes to "en", and Culture then becomes
            // en-GB.
            Culture = CultureInfo.GetCultureInfo(T("fr-FR", "en-GB", "es-ES"));
        }
        /// <summary>
        /// Input is trimmed and lowercased before matching, so " English " gives "en". Null or an
        /// unknown name gives null, and each caller picks its own fallback.
        /// </summary>
        public static string? Normalize(string? code) => code?.Trim().ToLowerInvariant() switch
        {
            "fr" or "fra" or "fre" or "french" or "français" or "francais" or "francés" or "frances" => "fr",
            "en" or "eng" or "english" or "anglais" or "inglés" or "ingles" => "en",
            "es" or "spa" or "spanish" or "español" or "espanol" or "espagnol" => "es",
            _ => null
        };
        public static string NativeName(string code) => code switch { "en" => "English", "es" => "Español", _ => "Français" };
        /// <summary>Idioma definido en Windows.</summary>
        public static string SystemDefault => Normalize(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName) ?? "en";
        /// <summary>
        /// Any code other than "en" or "es" yields the French text, which matches the French
        /// default of Set.
        /// </summary>
        public static string T(string fr, string en, string es) => Code switch { "en" => en, "es" => es, _ => fr };
        /// <summary>
        /// Group separators follow Culture, so the same number prints differently under fr-FR,
        /// en-GB and es-ES.
        /// </summary>
        public static string N(int n) => n.ToString("N0", Culture);
        /// <summary>«1 chest», «5 chests» — el plural se forma añadiendo una s a la palabra.</summary>
        public static string Count(int n, string fr, string en, string es) => Count(n, fr, fr + "s", en, en + "s", es, es + "s");

        /// <summary>
        /// French treats 0 and 1 as singular (n &lt;= 1), while English and Spanish use the
        /// singular only for exactly 1. For example, n = 0 gives "0 coffre" but "0 chests".
        /// </summary>
        public static string Count(int n, string frOne, string frMany, string enOne, string enMany, string esOne, string esMany) =>
            Code switch
            {
                "en" => $"{N(n)} {(n == 1 ? enOne : enMany)}",
                "es" => $"{N(n)} {(n == 1 ? esOne : esMany)}",
                _ => $"{N(n)} {(n <= 1 ? frOne : frMany)}"
            };

        /// <summary>«1st», «2nd», «3rd», «4th» en inglés; «1er» y «2e» en francés; «1.º» en español.</summary>
        public static string Ordinal(int n) => (Es ? $"{n}.º" : !En ? $"{n}{(n == 1 ? "er" : "e")}" : $"{n}{((n % 100) is 11 or 12 or 13 ? "th" : (n % 10) switch { 1 => "st", 2 => "nd", 3 => "rd", _ => "th" })}");

        /// <summary>Fecha y hora locales con el formato propio de cada idioma.</summary>
        public static string DateTimeShort(DateTime d) => d.ToString(En ? "d MMM HH:mm" : "dd/MM HH:mm", Culture);

        /// <summary>
        /// Keys are the stored French names, and lookup ignores case. "Trésor (type inconnu)" and
        /// "Gizmo de trésor" map to the same translation.
        /// </summary>
        private static readonly Dictionary<string, (string En, string Es)> Names =
            new(StringComparer.OrdinalIgnoreCase)
            {
                ["Coffre"] = ("Chest", "Cofre"),
                ["Coffre rare"] = ("Rare chest", "Cofre raro"),
                ["Coffre enterré"] = ("Buried chest", "Cofre enterrado"),
                ["Coffre d'esprit (rare)"] = ("Sprite chest (rare)", "Cofre de espíritu (raro)"),
                ["Coffre des affiches d'esprit"] = ("Sprite poster chest", "Cofre de los carteles de espíritu"),
                ["Autre coffre"] = ("Other chest", "Otro cofre"),
                ["Canon à butin"] = ("Loot cannon", "Cañón de botín"),
                ["Caisse de munitions"] = ("Ammo box", "Caja de munición"),
                ["Caisse de nourriture"] = ("Food box", "Caja de comida"),
                ["Autre conteneur"] = ("Other container", "Otro contenedor"),
                ["Trésor"] = ("Treasure", "Tesoro"),
                ["Trésor (type inconnu)"] = ("Treasure gizmo", "Artilugio de tesoro"),
                ["Gizmo de trésor"] = ("Treasure gizmo", "Artilugio de tesoro"),
                ["Feu d'artifice doré"] = ("Golden firework", "Fuego artificial dorado"),
                ["Extracteur portable"] = ("Portable extractor", "Extractor portátil"),
                ["Localisateur d'esprit"] = ("Sprite locator", "Localizador de espíritus"),
                ["Localisateur chanceux"] = ("Lucky locator", "Localizador de la suerte"),
                ["Accélérateur d'extraction"] = ("Extraction accelerator", "Acelerador de extracción"),
                ["inconnu"] = ("unknown", "desconocido"),
            };

        /// <summary>Nombre traducido de una categoría de cofre o de contenedor.</summary>
        public static string Name(string? stored)
        {
            // Both the lookup and the fallback text use the value returned by
            // ChestKinds.Canonical, not the raw stored text.
            if (stored != null) stored = ChestKinds.Canonical(stored);
            // Null or empty gives "". In French, or when no entry exists, the canonical text is
            // returned unchanged.
            return string.IsNullOrEmpty(stored) || Code == "fr" || !Names.TryGetValue(stored, out var names)
                ? stored ?? "" : En ? names.En : names.Es;
        }
    }
}
