/*
 * A WPF view model that turns tracker data into display strings, flags and collections, and raises
 * PropertyChanged so bound views update. Refresh is the main entry point: from the tracker data,
 * config and session counter it recomputes totals, team accounting and the player report, rebuilds
 * the team match choices and the match rows, then announces every property at once through
 * NotifyAll. Many properties are plain auto-properties that raise nothing when set, so callers
 * rely on Changed or NotifyAll to publish them. Team detail depends on RefreshTeam filling
 * TeamMatches and the source lists before BuildTeamSelection reconciles the chosen match against
 * them.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace Contador;

public sealed class Dashboard : INotifyPropertyChanged
{
    /// <summary>
    /// Backing field for VisualCaptureEnabled; its setter skips equal values, so setting the same
    /// state twice raises no notifications.
    /// </summary>
    bool visualCaptureEnabled;
    public bool VisualCaptureEnabled
    {
        get => visualCaptureEnabled;
        set
        {
            if (visualCaptureEnabled == value) return;
            visualCaptureEnabled = value;
            // VisualCaptureAction, IsVisualCounting and VisualStateLabel are derived and have no
            // setters, so they only refresh through this call.
            NotifyVisualState();
        }
    }

    Contador.Live.LiveCountPhase visualPhase;
    public Contador.Live.LiveCountPhase VisualPhase
    {
        get => visualPhase;
        set
        {
            // Same equality guard as VisualCaptureEnabled; only a real phase change reaches
            // NotifyVisualState.
            if (visualPhase == value) return;
            visualPhase = value;
            NotifyVisualState();
        }
    }
    public string VisualCaptureAction => VisualCaptureEnabled
        ? "Desactivar conteo" : "Activar conteo en tiempo real";
    /// <summary>
    /// True only when capture is on and the phase is Counting; for example, enabled with phase
    /// Paused gives false.
    /// </summary>
    public bool IsVisualCounting =>
        VisualCaptureEnabled && VisualPhase == Contador.Live.LiveCountPhase.Counting;
    /// <summary>
    /// A disabled capture wins over any phase. Any phase other than Counting, Paused or Unavailable
    /// shows the waiting-for-match label.
    /// </summary>
    public string VisualStateLabel => !VisualCaptureEnabled
        ? "Desactivado"
        : VisualPhase switch
        {
            Contador.Live.LiveCountPhase.Counting => "Contando",
            Contador.Live.LiveCountPhase.Paused => "En pausa",
            Contador.Live.LiveCountPhase.Unavailable => "Necesita atención",
            _ => "Esperando partida"
        };
    /// <summary>
    /// SquadRows has a plain setter, so this derived flag updates only when NotifyAll or Changed is
    /// raised afterwards.
    /// </summary>
    public bool HasSquadRows => SquadRows.Count > 0;

    void NotifyVisualState()
    {
        // Raises all five visual names, because each visual property reads one or both of the two
        // backing fields.
        foreach (var name in new[]
        {
            nameof(VisualCaptureEnabled), nameof(VisualPhase), nameof(VisualCaptureAction),
            nameof(IsVisualCounting), nameof(VisualStateLabel)
        }) Changed(name);
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Without an argument, CallerMemberName fills in the calling member's name; the callers here
    /// pass names explicitly.
    /// </summary>
    public void Changed([System.Runtime.CompilerServices.CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new(name));
    public bool ShowTeamStats { get; set; }
    /// <summary>
    /// The "≥ " marks a lower bound; a dash is shown while no match has teammate data. Unlike
    /// TeamChestSplit, this number is formatted with ChestCounter.L.Culture.
    /// </summary>
    public string TeamChestTotal => TeamInfo.CoveredMatches == 0
        ? "—"
        : "≥ " + TeamInfo.TeamChests.ToString("N0", ChestCounter.L.Culture);
    public string TeamChestSplit => TeamInfo.CoveredMatches == 0
        ? "Todavía no hay recuentos de compañeros para este período."
        : $"Tuyos en todo el período: {TeamInfo.OwnChests:N0} · Compañeros detectados: {TeamInfo.TeammateChests:N0}";
    /// <summary>
    /// The missing count is Matches minus CoveredMatches; for example, 10 matches with 4 covered
    /// reads "faltan 6". The replay-file sentence is appended only while some matches lack
    /// coverage.
    /// </summary>
    public string TeamCoverage => "Mismo período que el contador personal: " +
        $"{TeamInfo.Matches} partidas. Sólo {TeamInfo.CoveredMatches} tienen datos de compañeros; faltan " +
        $"{TeamInfo.Matches - TeamInfo.CoveredMatches}. Es una suma mínima de registros, no el total real del equipo. " +
        "Incluso en las partidas con datos puede faltar lo que ocurre lejos. " +
        (TeamInfo.CoveredMatches < TeamInfo.Matches
            ? "Si falta el archivo de repetición, no se puede recuperar ese dato del equipo."
            : "");
    public string TeamMembers => TeamInfo.MemberSummary;
    public string TeamEvidence => "Perspectivas complementarias utilizadas: " +
        $"{TeamInfo.ReplaySourcesUsed}. Fuentes contradictorias sin añadir: {TeamInfo.ConflictingSources}. " +
        $"Interacciones de cofres sin autor, no asignadas: {TeamInfo.UnattributedInteractions}. " +
        "Importar más perspectivas amplía los datos registrados, sin garantizar que el juego grabara todo.";
    /// <summary>
    /// The attributed figure adds direct and estimated chest rewards; 5 direct plus 2 estimated
    /// shows 7.
    /// </summary>
    public string OwnChestRewards => $"{TeamInfo.OwnRecordedRewards:N0} recompensas registradas: " +
        $"{TeamInfo.OwnChestRewards + TeamInfo.OwnProbableChestRewards:N0} atribuidas a cofres";
    public string OtherOwnRewards => $"Origen directo observado en cofres: {TeamInfo.OwnChestRewards:N0}. " +
        $"Atribución estimada a cofres: {TeamInfo.OwnProbableChestRewards:N0}. Otras interacciones o sin origen: {TeamInfo.OwnOtherRewards:N0}. " +
        "La proximidad a una apertura no confirma que la recompensa proceda de ese cofre.";
    /// <summary>
    /// Only the estimated count changes its word form: exactly 1 gives "estimada", any other value
    /// gives "estimadas".
    /// </summary>
    public string TeammateRewards =>
        $"{TeamInfo.TeammateRewards:N0} " +
        "con origen directo observado" +
        $" · {TeamInfo.EstimatedTeammateRewards:N0} " +
        (TeamInfo.EstimatedTeammateRewards == 1 ? "estimada" : "estimadas");
    public string ReportEmptyMessage => Report.Matches == 0
        ? "No hay partidas para esta cuenta y período. Elige otra cuenta o cambia las fechas en Ajustes." : "";
    bool showTeamTreasures;
    public bool ShowTeamTreasures
    {
        get => showTeamTreasures;
        set
        {
            // No equality check here, so every assignment notifies. ReportTreasures is raised too
            // because its filter reads this flag.
            showTeamTreasures = value;
            Changed(nameof(ShowTeamTreasures));
            Changed(nameof(ReportTreasures));
        }
    }
    /// <summary>
    /// Evaluated again on each enumeration. Team finds appear only when ShowTeamTreasures is on;
    /// the player's own finds always appear.
    /// </summary>
    public IEnumerable<Contador.Engine.ReportTreasure> ReportTreasures =>
        Report.Finds.Where(find => ShowTeamTreasures || !find.Team);
    /// <summary>
    /// IsBusy and Paused feed CanEdit, CanScan, ScanLabel and PauseLabel but raise nothing
    /// themselves. A caller has to notify after changing them.
    /// </summary>
    public bool IsBusy { get; set; }
    public bool Paused { get; set; }
    public bool CanEdit => !IsBusy;
    /// <summary>
    /// Scanning needs both conditions: not busy and not paused.
    /// </summary>
    public bool CanScan => !IsBusy && !Paused;
    public string ScanLabel => IsBusy ? "Analizando…" : "Analizar ahora";
    public string PauseLabel => Paused ? "Reanudar detección" : "Pausar detección";
    public string Search
    {
        get => search;
        // Assigning a search term refilters History at once, with no further call needed.
        set { search = value; Changed(nameof(Search)); Filter(); }
    }
    public IReadOnlyList<SquadRow> SquadRows { get; set; } = [];
    public sealed record SquadRow(string Name, string Chests, string Source);
    public string Status { get; set; } = "Preparando el contador";
    public string StatusDetail { get; set; } = "Comprobando las repeticiones locales…";
    public System.Windows.Media.Brush StatusColor { get; set; } = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xF1, 0xCA, 0x76));
    public string Total { get; set; } = "0";
    public string Session { get; set; } = "0";
    public string ProfileLabel { get; set; } = "Tu cuenta se detectará al leer la primera partida.";
    public string LastMatch { get; set; } = "Última partida: todavía no hay datos.";
    public string Stats { get; set; } = "0 partidas · 0 tesoros";
    public string EmptyMessage { get; set; } = "Todavía no hay partidas. Activa las repeticiones y juega una partida.";
    public string Footer { get; set; } = "Lectura local · Sin conexión a tu cuenta de Epic";
    public string PeriodLabel { get; set; } = "Período: todo el historial";
    public string VisualCount { get; set; } = "—";
    public string VisualStatus { get; set; } = "Actívalo para ver una estimación de tus cofres mientras juegas.";
    public string VisualDiagnostic { get; set; } =
        "La lectura visual reconoce avisos XP/PE; no detecta la rotura de un cofre sin aviso.";
    public string SquadContext { get; set; } = "El equipo aparecerá al leer una partida.";
    public Contador.Engine.TeamAccounting TeamInfo { get; private set; } = new();
    public Contador.Engine.PlayerReport Report { get; private set; } = new();
    public string MatchState { get; set; } = "Esperando partida";
    public string SessionDetail { get; set; } = "0 partidas desde que abriste la app";
    /// <summary>
    /// Full list of report rows, newest first, from the last Refresh. History is its
    /// search-filtered copy and Recent holds its first four.
    /// </summary>
    List<Contador.Engine.ReportMatch> rows = new();
    public ObservableCollection<Contador.Engine.ReportMatch> Recent { get; } = new();
    public ObservableCollection<Contador.Engine.ReportMatch> History { get; } = new();
    string search = "";
    /// <summary>
    /// Imports plus local matches, used as reconciliation input; teamImports keeps only the
    /// imports, for the source file list.
    /// </summary>
    IReadOnlyList<ChestCounter.MatchRecord> teamSources = [];
    IReadOnlyList<ChestCounter.MatchRecord> teamImports = [];
    public ObservableCollection<TeamChoice> TeamMatches { get; } = new();
    public sealed record TeamChoice(string Key, string Label, ChestCounter.MatchRecord Match);
    Contador.Engine.ReportMatch? selected;
    TeamChoice? selectedTeamMatch;
    public TeamChoice? SelectedTeamMatch
    {
        get => selectedTeamMatch;
        set
        {
            // TeamChoice is a record, so this compares by value; an equal choice skips the
            // rebuild.
            if (selectedTeamMatch == value) return;
            selectedTeamMatch = value;
            BuildTeamSelection();
            Changed(nameof(SelectedTeamMatch));
        }
    }
    public IReadOnlyList<TeamPlayerRow> TeamPlayers { get; private set; } = [];
    public IReadOnlyList<TeamSourceRow> TeamSourceFiles { get; private set; } = [];
    public string TeamSelectedTotal { get; private set; } = "—";
    public string TeamSelectedCoverage { get; private set; } =
        "No hay partidas para la cuenta y las fechas seleccionadas.";
    public string TeamImportSummary { get; set; } =
        "Importa archivos .replay finalizados de partidas que hayas jugado con tus compañeros.";

    /// <summary>
    /// The previous selection's key is captured before the list is rebuilt, so the same session
    /// stays selected when it is still present. Otherwise the first choice is taken, which is the
    /// newest because Refresh passes matches newest first. Writing the field directly bypasses the
    /// setter's equality check, so the rebuild always runs exactly once.
    /// </summary>
    void RefreshTeam(
        IReadOnlyList<ChestCounter.MatchRecord> matches,
        IReadOnlyList<ChestCounter.MatchRecord> imports,
        IReadOnlyList<ChestCounter.MatchRecord> local)
    {
        var selectedKey = selectedTeamMatch?.Key;
        teamImports = imports.ToList();
        teamSources = imports.Concat(local).ToList();
        TeamMatches.Clear();
        foreach (var match in matches)
            TeamMatches.Add(new(match.SessionId,
                $"{(match.MatchStartUtc ?? match.AnalyzedAtUtc).ToLocalTime():dd/MM/yyyy HH:mm} · {ChestCounter.Pretty.Playlist(match.Playlist)}", match));
        selectedTeamMatch = TeamMatches.FirstOrDefault(choice => choice.Key == selectedKey) ?? TeamMatches.FirstOrDefault();
        BuildTeamSelection();
        Changed(nameof(SelectedTeamMatch));
    }

    void BuildTeamSelection()
    {
        // This local is the team match; the field of the same name behind SelectedMatch is not
        // touched here.
        var selected = selectedTeamMatch?.Match;
        if (selected is null)
        {
            TeamPlayers = [];
            TeamSourceFiles = [];
            TeamSelectedTotal = "—";
            TeamSelectedCoverage = "No hay partidas para la cuenta y las fechas seleccionadas.";
        }
        else
        {
            var reconciled = Contador.Engine.TeamReplayReconciliation.Resolve(selected, teamSources);
            // The user's row always comes first, with observed and counted both equal to their own
            // chest count. Teammate counts get "≥ " unless the teammate has their own perspective,
            // and a conflict label takes precedence over the coverage wording.
            TeamPlayers =
            [
                new(selected.PlayerName ?? "Tú", selected.ChestsOpened.ToString("N0"), selected.ChestsOpened.ToString("N0"),
                    "Tu repetición", "Registro personal"),
                .. reconciled.Members.Select(member => new TeamPlayerRow(
                    member.Name, member.Observed.ToString("N0"), (member.OwnPerspective ? "" : "≥ ") + member.Chests.ToString("N0"),
                    member.OwnPerspective ? "Su propia repetición" : member.Supplemented ? "Otra perspectiva del equipo" : "Solo tu perspectiva",
                    member.Conflict ? "Fuentes en conflicto · se conserva el mínimo" :
                        member.OwnPerspective ? "Perspectiva vinculada" : "Parcial · falta su repetición")),
            ];
            // A dash appears only when the match has no teammate count and no reconciled members;
            // otherwise own plus teammate chests, for example 3 + 5 gives "≥ 8".
            TeamSelectedTotal = !selected.TeammateChestsOpened.HasValue && reconciled.Members.Count == 0 ? "—"
                : "≥ " + (selected.ChestsOpened + reconciled.TeammateChests).ToString("N0");
            var own = reconciled.Members.Count(member => member.OwnPerspective);
            TeamSelectedCoverage = reconciled.Members.Count == 0
                ? "Esta partida no tiene compañeros identificados en la repetición."
                : $"{own} de {reconciled.Members.Count} compañeros con su propia perspectiva. " +
                  "Las cifras parciales pueden omitir cofres lejanos. Importa sus repeticiones para ampliar la cobertura.";
            // Only imported files that CanUse accepts for this match are listed; local matches are
            // never shown as source files.
            TeamSourceFiles = teamImports
                .Where(source => Contador.Engine.TeamReplayReconciliation.CanUse(selected, source))
                .Select(source => new TeamSourceRow(
                    source.SessionId, source.EpicId, source.PlayerName ?? "Compañero",
                    source.ReplayFile, source.ChestsOpened.ToString("N0"))).ToArray();
        }
        // These four properties have private setters that raise nothing, so they are announced
        // here for both branches.
        foreach (var name in new[] { nameof(TeamPlayers), nameof(TeamSourceFiles), nameof(TeamSelectedTotal), nameof(TeamSelectedCoverage) })
            Changed(name);
    }

    public sealed record TeamPlayerRow(
        string Name,
        string Observed,
        string Count,
        string Source,
        string Coverage);
    public sealed record TeamSourceRow(
        string SessionId,
        string EpicId,
        string Player,
        string File,
        string Count);
    public Contador.Engine.ReportMatch? SelectedMatch
    {
        get => selected;
        // MatchDetail is derived from the selection, so it is raised alongside it.
        set { selected = value; Changed(nameof(SelectedMatch)); Changed(nameof(MatchDetail)); }
    }
    public string MatchDetail => SelectedMatch?.Detail ?? "Selecciona una partida para consultar sus detalles.";
    public void Filter()
    {
        History.Clear();
        // The search is matched against the date and mode joined by a space, ignoring case under
        // the current culture. An empty search matches every row.
        foreach (var r in rows.Where(r => (r.Date + " " + r.Mode).Contains(search, StringComparison.CurrentCultureIgnoreCase)))
            History.Add(r);
    }
    public void Refresh(ChestCounter.TrackerData data, ChestCounter.Config config, Contador.Engine.SessionCounter sessionCounter)
    {
        PeriodLabel = "Período: " + ChestCounter.MatchPeriod.Describe(config);
        // Profiles.View narrows the data to the configured account and period; totals, averages
        // and rows all come from this list.
        var matches = ChestCounter.Profiles.View(data, config).Matches;
        ShowTeamStats = config.ShowTeamStats;
        // Teammate accounting draws on imported sources and every stored match, not only the
        // filtered ones.
        TeamInfo = Contador.Engine.TeamAccounting.Create(matches, data.TeamReplaySources.Concat(data.Matches));
        Report = Contador.Engine.PlayerReport.Create(data, config, sessionCounter, DateTime.Now);
        // Counts are summed as long so a large history cannot overflow int.
        Total = matches.Sum(m => (long)m.ChestsOpened).ToString("N0", ChestCounter.L.Culture);
        var sessionMatches = sessionCounter.Matches(ChestCounter.Profiles.View(data, config));
        Session = sessionMatches.Sum(m => (long)m.ChestsOpened).ToString("N0", ChestCounter.L.Culture);
        SessionDetail = $"{sessionMatches.Count} partidas desde que abriste la app";
        ProfileLabel = ChestCounter.Profiles.Current(data, config)?.Name ?? "Tu cuenta se detectará al leer la primera partida.";
        var ordered = matches.OrderByDescending(m => m.MatchStartUtc ?? m.AnalyzedAtUtc).ToList();
        // Runs before the rows are rebuilt; it reuses the newest-first order, so the team choices
        // and history share one order.
        RefreshTeam(ordered, data.TeamReplaySources, data.Matches);
        LastMatch = ordered.Count is 0 ? "Última partida: todavía no hay datos." : $"Última partida: {ordered[0].ChestsOpened} cofres";
        // Average and Max throw on an empty sequence, so the empty case gives 0 here and through
        // DefaultIfEmpty below.
        var average = matches.Count == 0 ? 0 : matches.Average(m => m.ChestsOpened);
        Stats = $"{matches.Count} partidas · {matches.Sum(m => m.TreasureFinds.Count)} recompensas registradas\nMedia {average:0.0} · Récord {matches.Select(m => m.ChestsOpened).DefaultIfEmpty().Max()} cofres";
        rows = ordered.Select(Contador.Engine.ReportMatch.From).ToList();
        // Recent shows the four newest matches.
        Recent.Clear(); foreach (var r in rows.Take(4)) Recent.Add(r);
        EmptyMessage = matches.Count == 0 ? "No hay partidas para esta cuenta en el período elegido. Cambia las fechas en Ajustes o juega una partida con las repeticiones activadas." : "";
        // History must be refilled before NotifyAll so bound lists and labels reflect the same
        // data.
        Filter(); NotifyAll();
    }
    /// <summary>
    /// A null property name tells WPF bindings that every property on this object may have changed.
    /// </summary>
    public void NotifyAll() => PropertyChanged?.Invoke(this, new(null));
}
