using System.Linq;

namespace ChestCounter;

/// <summary>Un compte Epic dans l'historique. Une personne peut avoir plusieurs pseudos : c'est son
/// identifiant Epic qui fait foi — sans lui (vieille analyse), le pseudo seul sert de repère,
/// comme avant les profils.</summary>
public sealed record Profile(string Key, string Name, int Matches, int Chests, DateTime LastPlayed);

/// <summary>Regroupement des matchs par compte. Module pur, testable sans disque ni WPF.</summary>
public static class Profiles
{
    /// <summary>Identifie le compte d'un match : l'ID Epic, ou à défaut le pseudo (comportement
    /// pré-profils, où un renommage créait forcément un nouveau total).</summary>
    public static string Key(MatchRecord m) => string.IsNullOrEmpty(m.EpicId) ? m.PlayerName ?? "" : m.EpicId;

    /// <summary>Tous les comptes de l'historique, du plus récent au plus ancien.</summary>
    public static List<Profile> List(TrackerData d) =>
        d.Matches.GroupBy(Key)
            .Select(g =>
            {
                // When uses match start, falling back to analysis time. LastPlayed and the
                // displayed name therefore come from the same ordering.
                var last = g.OrderByDescending(When).First();
                // The latest non-blank pseudonym wins, so a renamed account shows its newest name.
                // If every name is blank, a localized label is used.
                var name = g.OrderByDescending(When).Select(m => m.PlayerName)
                    .FirstOrDefault(n => !string.IsNullOrWhiteSpace(n)) ?? L.T("Compte inconnu", "Unknown account", "Cuenta desconocida");
                return new Profile(g.Key, name, g.Count(), g.Sum(m => m.ChestsOpened), When(last));
            })
            .OrderByDescending(p => p.LastPlayed).ToList();

    /// <summary>Comme <see cref="List(TrackerData)"/>, mais matchs et coffres comptés seulement sur
    /// les parties dans la période filtrée — même règle que <see cref="View"/>. Sinon, chaque
    /// profil affiche ses totaux d'historique entier pendant que les stats à côté respectent la
    /// période choisie.</summary>
    public static List<Profile> List(TrackerData d, Config c) =>
        List(d).Select(p =>
            {
                // Accounts and their order come from the whole history. An account with no match
                // in the period stays listed, with 0 matches and 0 chests.
                var ms = d.Matches.Where(m => Key(m) == p.Key && MatchPeriod.Includes(m, c)).ToList();
                return p with { Matches = ms.Count, Chests = ms.Sum(m => m.ChestsOpened) };
            }).ToList();

    private static DateTime When(MatchRecord m) => m.MatchStartUtc ?? m.AnalyzedAtUtc;

    /// <summary>Le compte affiché : le choisi par l'utilisateur s'il existe encore, sinon le plus
    /// récent (même repli que quand aucun n'est choisi).</summary>
    public static Profile? Current(TrackerData d, Config c)
    {
        var all = List(d);
        // A saved key that no longer exists, or no key, falls back to the most recent account. The
        // result is null only for an empty history.
        return all.FirstOrDefault(p => p.Key == c.Profile) ?? all.FirstOrDefault();
    }

    /// <summary>Les données du compte choisi seulement, dans la période filtrée, pour tout le reste
    /// de l'app (overlay, historique, moyennes, rapport…).</summary>
    public static TrackerData View(TrackerData d, Config c)
    {
        var p = Current(d, c);
        // With no match at all, d is returned as is.
        if (p is null) return d;
        // Only Matches is narrowed to the account and period. ProcessedFiles, TeamReplaySources and
        // the header fields are taken from d.
        return new TrackerData { Version = d.Version, AnalyzerVersion = d.AnalyzerVersion, CreatedUtc = d.CreatedUtc, Matches = d.Matches.Where(m => Key(m) == p.Key && MatchPeriod.Includes(m, c)).ToList(), ProcessedFiles = d.ProcessedFiles, TeamReplaySources = d.TeamReplaySources };
    }

    /// <summary>Libellé du compte, avec le nombre de matchs et de coffres.</summary>
    public static string Describe(Profile p) =>
        $"{p.Name}  ({L.Count(p.Matches, "partie", "parties", "match", "matches", "partida", "partidas")}, {L.Count(p.Chests, "coffre", "chest", "cofre")})";
}
