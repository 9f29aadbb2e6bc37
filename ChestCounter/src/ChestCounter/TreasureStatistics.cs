namespace ChestCounter;

public static class TreasureNames
{
    public const string UnknownPrefix = "Unknown:";
    public const string UnknownGizmoFr = "Gizmo de trésor";
    public const string UnknownGizmoEn = "Treasure gizmo";
    public const string UnknownGizmoEs = "Artilugio de tesoro";
    private const string OldUnknownPrefix = "Inconnu:";

    /// <summary>
    /// Names of known cosmetic prizes, overriding the generic unknown feed. Prizes are denoted
    /// "DelilahPrize:DPID_ItemN"; names ending in ? are unconfirmed mappings.
    /// </summary>
    private static string? KnownPrize(string id) => id.ToLowerInvariant() switch
    {
        "delilahprize:dpid_item1" => L.T("Gantelets d'A$AP Rocky en or massif (pioche) ?", "A$AP Rocky solid gold gauntlets (pickaxe) ?", "Guanteletes de oro macizo de A$AP Rocky (pico) ?"),
        "delilahprize:dpid_item2" => L.T("Plunder in Paradise (écran de chargement)", "Plunder in Paradise (loading screen)", "Plunder in Paradise (pantalla de carga)"),
        "delilahprize:dpid_item3" => L.T("Mercedes-AMG G 63 (véhicule) ?", "Mercedes-AMG G 63 (vehicle) ?", "Mercedes-AMG G 63 (vehículo) ?"),
        "delilahprize:dpid_item4" => L.T("No Trespassing (piste musicale)", "No Trespassing (music track)", "No Trespassing (pista musical)"),
        _ => null
    };

    public static string Friendly(string item)
    {
        if (item.Contains(':'))
        {
            // Unknown namespace: call it a reward rather than dumping the raw namespace label. A known
            // cosmetic prize still gets its name; a prize with no known mapping keeps the reward name
            // rather than the generic gizmo wording, which is reserved for an actual gizmo.
            var prize = KnownPrize(item);
            if (prize is not null) return prize;
            // Current and older unknown prefixes are both accepted, case-insensitively.
            return item.StartsWith(UnknownPrefix, StringComparison.OrdinalIgnoreCase) || item.StartsWith(OldUnknownPrefix, StringComparison.OrdinalIgnoreCase)
                ? L.T(UnknownGizmoFr, UnknownGizmoEn, UnknownGizmoEs)
                : L.T("Récompense de coffre doré", "Golden chest reward", "Recompensa de cofre dorado");
        }
        // Substring checks in order; an item matching none is returned unchanged.
        var s = item.ToLowerInvariant();
        if (s.Contains("flameceleb")) return "Feu d'artifice doré";
        if (s.Contains("relicextractor")) return "Extracteur portable";
        if (s.Contains("relicfinder")) return "Localisateur d'esprit";
        if (s.Contains("luckylocator")) return "Localisateur chanceux";
        if (s.Contains("smugglerextractionkey") || s.Contains("extractionaccelerat")) return "Accélérateur d'extraction";
        return item;
    }
}

/// <summary>Types de contenant ramassables à définir dans Battle Royale. Les caisses restent distinctes des coffres.</summary>
public static class ChestKinds
{
    public const string Normal = "Coffre";
    public const string Rare = "Coffre rare";
    public const string Buried = "Coffre enterré";
    public const string Extraction = "Coffre d'esprit (rare)";
    public const string PosterChest = "Coffre des affiches d'esprit";
    public const string Other = "Autre coffre";
    public const string Cannon = "Canon à butin";
    public const string AmmoBox = "Caisse de munitions";
    public const string FoodBox = "Caisse de nourriture";
    public const string OtherContainer = "Autre conteneur";

    private static readonly HashSet<string> ChestSet = new()
        { Normal, Rare, Buried, Extraction, PosterChest, Other };

    /// <summary>
    /// Older labels are mapped to Extraction first, so they still count as chests.
    /// </summary>
    public static bool IsChest(string kind) => ChestSet.Contains(Canonical(kind));

    /// <summary>Les libellés "/ reliques" et chambre forte désignent le même conteneur d'esprit.</summary>
    public static string Canonical(string kind) =>
        kind is "Coffre d'extraction / reliques" or "Coffre de chambre forte"
            ? Extraction : kind;

    /// <summary>Classe à partir de l'identifiant du blueprint.</summary>
    public static string Classify(string blueprint)
    {
        var b = blueprint.ToLowerInvariant();
        // Order matters: cannons, ammo and food boxes are tested before any chest wording, so
        // "ammo_chest" is an ammo box. Rare wins over buried, and relic or extraction wins over
        // the normal chest names.
        if (b.Contains("lootcannon") || b.Contains("cannon")) return Cannon;
        if (b.Contains("ammo")) return AmmoBox;
        if (b.Contains("foodbox") || b.Contains("food_box")) return FoodBox;
        if (b.Contains("rarechest") || b.Contains("legendary") || b.Contains("rare_chest")) return Rare;
        if (b.Contains("buried")) return Buried;
        if (b.Contains("spriteposter") || b.Contains("booty")) return PosterChest;
        if (b.Contains("relic") || b.Contains("extraction")) return Extraction;
        if (b.Contains("tiered_chest") || b.Contains("normalchest") || b.Contains("standardchest")) return Normal;
        if (b.Contains("chest")) return Other;
        // Conteneur ramassable sans "chest" dans le nom.
        return OtherContainer;
    }
}

/// <summary>
/// Fenêtre de stabilité d'un fichier de replay: il n'est considéré comme stable
/// que si sa longueur et son heure d'écriture sont restées identiques depuis sa
/// première observation pendant toute la période de repos, et si sa dernière
/// écriture date d'au moins cette période. Un changement de longueur ou d'heure
/// d'écriture redémarre la référence; la première observation n'est jamais stable.
/// </summary>
public sealed class ReplayFileStability
{
    /// <summary>
    /// Vrai si le fichier a disparu, est illisible, ou si sa clé ne correspond
    /// plus à celle observée avant la lecture.
    /// </summary>
    public static bool HasChanged(FileInfo file, string expectedKey)
    {
        try
        {
            file.Refresh();
            // Refresh is needed because FileInfo caches its existence and attributes.
            return !file.Exists || Tracker.FileKey(file) != expectedKey;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return true;
        }
    }

    private readonly Dictionary<string, (long Length, DateTime WrittenUtc, DateTime FirstSeenUtc)> snapshots
        = new(StringComparer.OrdinalIgnoreCase);

    public bool Observe(string path, long length, DateTime writtenUtc, DateTime nowUtc, TimeSpan quietPeriod)
    {
        var known = snapshots.TryGetValue(path, out var previous);
        var stable = known
            && previous.Length == length
            && previous.WrittenUtc == writtenUtc
            && nowUtc - previous.FirstSeenUtc >= quietPeriod
            && nowUtc - writtenUtc >= quietPeriod;
        // The reference time is reset only when length or write time changes, so the quiet period
        // runs from the first sighting of the current state. Stability is computed from the
        // previous snapshot before this update, so a new or changed file always returns false.
        if (!known || previous.Length != length || previous.WrittenUtc != writtenUtc)
            snapshots[path] = (length, writtenUtc, nowUtc);
        return stable;
    }
}

/// <summary>
/// Retry policy per file key: a replay found but not yet openable (locked file,
/// access denied, timeout) is retried with a growing delay, and dropped once it
/// has failed 3 times or fails with a non-transient error.
/// </summary>
public sealed class ReplayRetryPolicy
{
    /// <summary>
    /// Retry keys compare case-sensitively, unlike the stability snapshots keyed by path.
    /// </summary>
    private readonly Dictionary<string, (int Tries, DateTime DueUtc)> pending
        = new(StringComparer.Ordinal);

    /// <summary>False si la clé n'est pas encore échue (encore dans la période d'attente).</summary>
    public bool IsDue(string key, DateTime utcNow)
        => !pending.TryGetValue(key, out var state) || utcNow >= state.DueUtc;

    public bool HasPending => pending.Count > 0;

    /// <summary>
    /// Enregistre un échec transitoire. Retourne false si l'erreur n'est pas
    /// transitoire ou si le maximum (3 essais) est atteint — la clé est jetée.
    /// </summary>
    public bool Schedule(string key, Exception error, DateTime utcNow)
    {
        var tries = pending.TryGetValue(key, out var state) ? state.Tries + 1 : 1;
        // The third failure drops the key: tries counts this failure, so a key is delayed at most
        // twice before being given up. Any other exception type drops it at once.
        if (error is not (IOException or UnauthorizedAccessException or TimeoutException) || tries >= 3)
        {
            pending.Remove(key);
            return false;
        }
        // The delay grows with the failure count: the first failure is due again after 2 minutes,
        // the second after 4.
        pending[key] = (tries, utcNow.AddMinutes(2 * tries));
        return true;
    }

    public void Complete(string key) => pending.Remove(key);

    public void Reset() => pending.Clear();

    /// <summary>Drops the entries whose key has left the scanned set.</summary>
    public void Retain(IReadOnlySet<string> keys)
    {
        // Keys are copied first so entries can be removed without altering the dictionary during
        // enumeration.
        foreach (var key in pending.Keys.Where(k => !keys.Contains(k)).ToArray())
            pending.Remove(key);
    }
}

/// <summary>
/// Archive des replays ingérés sous un nom stable.
/// Copied via a temp file then renamed under the SHA256 of the copied bytes,
/// so the file name equals the content hash and an already-archived replay
/// resolves to the same file; a changed source is never archived.
/// </summary>
public static class ReplayArchive
{
    /// <summary>
    /// Copies the source replay; returns the path of the archive file.
    /// Throws if the source is missing or changes while being read.
    /// </summary>
    public static string Save(FileInfo source, string folder, string expectedFingerprint)
    {
        if (ReplayFileStability.HasChanged(source, expectedFingerprint))
            throw new IOException("La repetición cambió antes de archivarla.");

        Directory.CreateDirectory(folder);
        // A fresh GUID name with CreateNew keeps concurrent saves into one folder from sharing a
        // temp file.
        var temp = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using (var input = new FileStream(source.FullName, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                input.CopyTo(output);
            // Checking again after the copy means the hashed bytes came from the state fixed by
            // the fingerprint; if the check fails, the finally block removes the partial copy.
            if (ReplayFileStability.HasChanged(source, expectedFingerprint))
                throw new IOException("La repetición cambió durante el archivo.");

            using var copiedFile = File.OpenRead(temp);
            var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(copiedFile)).ToLowerInvariant();
            // The read handle is released before the temp file is moved or deleted; the later
            // dispose by using repeats it harmlessly.
            copiedFile.Close();
            var target = Path.Combine(folder, hash + ".replay");
            // When an archive with this hash already exists, the temp copy is left for the finally
            // block to delete and the existing path is returned.
            if (!File.Exists(target)) File.Move(temp, target);
            return target;
        }
        finally
        {
            // This also runs after success: a moved temp no longer exists, so only an unused copy
            // is deleted.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }
}

/// <summary>Mise en forme des valeurs pour l'affichage.</summary>
public static class Pretty
{
    /// <summary>Converts an internal mode identifier into general public language.</summary>
    public static string Playlist(string? playlist)
    {
        if (string.IsNullOrEmpty(playlist)) return L.T("mode inconnu", "unknown mode", "modo desconocido");
        var s = playlist.ToLowerInvariant();
        var ranked = s.Contains("habanero") || s.Contains("ranked");
        var zeroBuild = s.Contains("nobuild");
        // The first matching token wins, by substring, in the order solo, duo, trio, squad.
        var kind = s.Contains("solo") ? "Solo"
                 : s.Contains("duo") ? "Duo"
                 : s.Contains("trio") ? "Trio"
                 : s.Contains("squad") ? "Squad"
                 : "";
        var parts = new List<string>();
        if (ranked) parts.Add(L.T("Classée", "Ranked", "Clasificatoria"));
        if (zeroBuild) parts.Add(L.T("Zéro construction", "Zero Build", "Cero construcción"));
        if (kind == "Solo") parts.Add(L.T("Solo", "Solo", "Solitario"));
        else if (kind == "Duo") parts.Add(L.T("Duo", "Duos", "Dúos"));
        else if (kind == "Trio") parts.Add(L.T("Trio", "Trios", "Tríos"));
        else if (kind == "Squad") parts.Add(L.T("Section", "Squads", "Escuadrones"));
        // With no known token, the raw identifier is shown with only "Playlist_" removed,
        // case-sensitively.
        return parts.Count > 0 ? string.Join(" · ", parts) : playlist.Replace("Playlist_", "");
    }

    public static string Placement(MatchRecord m)
    {
        // A missing, zero or negative placement is shown as unknown.
        if (m.Placement is not { } p || p <= 0) return L.T("place inconnue", "unknown placement", "puesto desconocido");
        if (p == 1) return L.T("Top 1 !", "Victory Royale!", "¡Victoria magistral!");
        // The player count is left out when absent or zero.
        return m.TotalPlayers is { } t and > 0 ? $"{L.Ordinal(p)} / {t}" : L.Ordinal(p);
    }

    public static string Clock(float seconds)
    {
        // The cast truncates the fraction: 125.9 seconds gives "2:05".
        var total = (int)seconds;
        return $"{total / 60}:{total % 60:00}";
    }

    public static string Obtained(TreasureFind f)
    {
        if (f.ObtainedAtSeconds is not { } s) return L.T("moment et source inconnus", "time and source unknown", "momento y origen desconocidos");
        var time = f.TimeExact ? L.T("à", "at", "a los") + " " + Clock(s) : L.T("vers", "around", "hacia los") + " " + Clock(s);
        return f.OriginDirectlyObserved ? $"{time} · {f.SourceLabel}" : $"{time} · {f.SourceLabel} ({Likely})";
    }

    public static string Likely => L.T("probable", "likely", "probable");

    public static string ItemName(string item)
    {
        var s = item;
        // Removal is case-sensitive and anywhere in the name: "WID_Assault_AR" becomes "Assault
        // AR".
        foreach (var p in new[] { "WID_", "Athena", "AmmoData" }) s = s.Replace(p, "");
        return s.Replace("_", " ").Trim();
    }
}

/// <summary>Progrès du scan en tâche de fond, exposé à l'IHM.</summary>
public sealed record ScanProgress(int Done, int Total);
