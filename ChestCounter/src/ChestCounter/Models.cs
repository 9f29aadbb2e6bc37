using System.Text.Json.Serialization;

namespace ChestCounter;

/// <summary>Position cliente donde fue destruido un cofre.</summary>
public sealed record ChestPosition(double X, double Y, double Z)
{
    /// <summary>
    /// Derived only, so it is never written to JSON. It rejects NaN, infinities and any axis whose
    /// magnitude exceeds 10,000,000.
    /// </summary>
    [JsonIgnore]
    public bool IsValid => double.IsFinite(X) && double.IsFinite(Y) && double.IsFinite(Z) &&
        Math.Abs(X) <= 10_000_000 && Math.Abs(Y) <= 10_000_000 && Math.Abs(Z) <= 10_000_000;
}

/// <summary>
/// One container found in a replay. Kind holds the stored French category name, which L.Name
/// translates for display.
/// </summary>
public sealed class ChestRecord
{
    /// <summary>Actor del cofre detectado en el replay. No es equivalente entre replays.</summary>
    public string Blueprint { get; set; } = "";
    /// <summary>Categoría pública del cofre: <c>Coffre</c>, <c>Coffre rare</c>, <c>Coffre enterré</c>, <c>Coffre d'esprit</c> u otro cofre.</summary>
    public string Kind { get; set; } = "";
    public List<string> Items { get; set; } = new();
    public List<string> TreasureItems { get; set; } = new();
    public ChestPosition? Position { get; set; }
    public string? ContainerKey { get; set; }
    public float TimeSeconds { get; set; }
    public bool Destroyed { get; set; }
}

public sealed class TreasureFind
{
    public string Item { get; set; } = "";
    public string RawItem { get; set; } = "";
    public string SourceKind { get; set; } = "";
    public string SourceBlueprint { get; set; } = "";
    /// <summary>
    /// Defaults to true, so JSON that lacks this field loads as a chest source.
    /// </summary>
    public bool SourceIsChest { get; set; } = true;
    public List<string> AlsoPossible { get; set; } = new();
    public string? SourceContainerKey { get; set; }
    public string? PrizeId { get; set; }
    public bool FromGoldenChest { get; set; }
    public bool FromPrizeHandler { get; set; }
    public bool TimeExact { get; set; }
    public bool SourceDestroyed { get; set; }
    public string? Teammate { get; set; }
    /// <summary>
    /// A prize identifier takes precedence over Item. Without one, the stored item name is
    /// translated.
    /// </summary>
    public string DisplayName => PrizeId is null ? L.Name(Item) : TreasureNames.Friendly(PrizeId);
    /// <summary>
    /// In French a destroyed chest reads, for example, "Coffre (détruit)". The suffix follows the
    /// current interface language.
    /// </summary>
    public string SourceLabel => SourceDestroyed ? $"{L.Name(SourceKind)} ({L.T("détruit", "destroyed", "destruido")})" : L.Name(SourceKind);
    public float? ObtainedAtSeconds { get; set; }
    public bool SourceCertain { get; set; }
    /// <summary>Origen observado directamente: cofre dorado destruido en el mismo sitio que el botín.</summary>
    [JsonIgnore] public bool OriginDirectlyObserved => FromGoldenChest && SourceCertain;
}

public sealed class TeamChestRecord
{
    public string PlayerName { get; set; } = "";
    public string? EpicId { get; set; }
    public int Chests { get; set; }
    public int Destroyed { get; set; }
}

public sealed class MatchRecord
{
    public string SessionId { get; set; } = "";
    public string ReplayFile { get; set; } = "";
    public DateTime AnalyzedAtUtc { get; set; }
    public DateTime? MatchStartUtc { get; set; }
    public int? DurationSeconds { get; set; }
    public string? Playlist { get; set; }
    public string? GameVersion { get; set; }
    public string? PlayerName { get; set; }
    public string? EpicId { get; set; }
    public bool TrackedByUsername { get; set; }
    public string? NotTrackedOwner { get; set; }
    public bool IsReplayOwner { get; set; }
    public int? Placement { get; set; }
    public int? TotalPlayers { get; set; }
    public int? Eliminations { get; set; }
    public int ChestsOpened { get; set; }
    public int? TeammateChestsOpened { get; set; }
    public List<TeamChestRecord> TeamChests { get; set; } = new();
    public int UnattributedChestInteractions { get; set; }
    /// <summary>Interacciones de otro jugador sin identificar, preservadas tardíamente en la misma partida.</summary>
    public int LateAttributedInteractions { get; set; }
    public int AmmoBoxesOpened { get; set; }
    public int OtherContainersOpened { get; set; }
    public Dictionary<string, int> OtherInteractions { get; set; } = new();
    public int AnalyzerVersion { get; set; } = 1;
    public bool SessionIdentityVerified { get; set; }
    /// <summary>
    /// Defaults to true, so records saved without this field load as Battle Royale matches.
    /// </summary>
    public bool IsBattleRoyale { get; set; } = true;
    public List<ChestRecord> Chests { get; set; } = new();
    public List<TreasureFind> TreasureFinds { get; set; } = new();
    public List<TreasureFind> TeamTreasureFinds { get; set; } = new();
}

public sealed class Config
{
    public string DemosFolder { get; set; } = "";
    public bool ArchiveReplays { get; set; }
    /// <summary>Iniciar el seguimiento en tiempo real al abrir el programa.</summary>
    public bool LiveUpdate { get; set; } = true;
    public string UpdateMode { get; set; } = "prompt";
    public bool OpenReportOnStart { get; set; } = true;
    public bool StartWithFortnite { get; set; }
    public bool ShowOverlay { get; set; } = true;
    public bool MinimizeToTray { get; set; } = true;
    /// <summary>Estilo del panel visible: <c>hud</c>, <c>runs</c> o <c>minimal</c>.</summary>
    public string OverlayStyle { get; set; } = "hud";
    /// <summary>Escala del panel visible (70–140 %).</summary>
    public int OverlaySize { get; set; } = 100;
    /// <summary>Opacidad del panel visible (60–100 %).</summary>
    public int OverlayOpacity { get; set; } = 100;
    /// <summary>
    /// Interval of live updates, in seconds.
    /// </summary>
    public int LiveIntervalSeconds { get; set; } = 30;
    public string? LastVersion { get; set; }
    /// <summary>Idioma de la interfaz: <c>fr</c>, <c>en</c> o <c>es</c>. <c>null</c> = idioma del sistema.</summary>
    public string? Language { get; set; }
    /// <summary>Posición del panel en píxeles de pantalla. <c>null</c> = esquina por defecto.</summary>
    public int? OverlayX { get; set; }
    public int? OverlayY { get; set; }
    public bool OverlayLocked { get; set; }
    /// <summary>Mostrar la columna «Apertures par équipe» con el reparto por jugador.</summary>
    public bool ShowTeamStats { get; set; }
    /// <summary>Perfil de jugador (<c>epicId:&lt;hex&gt;</c>) para separar los datos al rotar de cuenta; <c>null</c> = sin separar.</summary>
    public string? Profile { get; set; }
    /// <summary>Primer día local incluido en el periodo; <c>null</c> = sin límite.</summary>
    public DateTime? MatchDateFrom { get; set; }
    /// <summary>Último día local incluido en el periodo; <c>null</c> = sin límite.</summary>
    public DateTime? MatchDateThrough { get; set; }
}

/// <summary>Datos persistentes: una entrada por partida.</summary>
public sealed class TrackerData
{
    public int Version { get; set; } = 1;
    public int AnalyzerVersion { get; set; } = 1;
    /// <summary>
    /// Only a fallback set at construction. A value present in the JSON replaces it on load.
    /// </summary>
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
    public List<MatchRecord> Matches { get; set; } = new();
    public List<MatchRecord> TeamReplaySources { get; set; } = new();
    /// <summary>Archivos ya analizados (clave = nombre de archivo, valor = identificador superior de su primera sesión).</summary>
    public Dictionary<string, string> ProcessedFiles { get; set; } = new();
}
