/*
 * Drives a player statistics screen: it holds filter choices, builds a PlayerStatisticsQuery from
 * either the detected local profile or a typed name, fetches it through an IPlayerStatisticsClient
 * and turns the snapshot into display strings. Changes to filters, account source or detected
 * profile go through Reset, which cancels any pending request and clears the shown result. A
 * counter raised by each search and each Cancel ties every SearchAsync call to its own outcome, so
 * results, errors and cleanup from superseded requests are dropped. Notify raises PropertyChanged
 * with a null name, which refreshes every binding at once.
 */
using System.ComponentModel;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using System.Windows.Threading;
using Contador.Engine.Statistics;

namespace Contador.Statistics;

public sealed class PlayerStatisticsViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Shared by all instances; it follows no redirects and keeps no cookies between requests.
    /// </summary>
    private static readonly HttpClient SharedHttp = new(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false });
    private readonly IPlayerStatisticsClient client;
    private CancellationTokenSource? request;
    /// <summary>
    /// Each search captures the value after incrementing it; a later search or Cancel changes it,
    /// marking older requests as stale.
    /// </summary>
    private long requestVersion;
    private bool useDetectedAccount;
    private bool disposed;
    /// <summary>
    /// Set when a search passed validation in detected-account mode, so SetProfile can repeat the
    /// search for a newly detected profile.
    /// </summary>
    private bool hasSearchedProfile;
    private string? detectedId;
    private string detectedName = "";
    public string ManualName { get; set; } = "";
    public IReadOnlyList<Option> Windows { get; } = [new("lifetime", "Todo el historial"), new("season", "Temporada actual")];
    public IReadOnlyList<Option> Inputs { get; } = [new("all", "Todos los controles"), new("keyboardMouse", "Teclado y ratón"), new("gamepad", "Mando"), new("touch", "Táctil")];
    public IReadOnlyList<Option> AccountTypes { get; } = [new("epic", "Epic Games"), new("psn", "PlayStation"), new("xbl", "Xbox")];
    public string Message { get; private set; } = "Escribe el nombre de un jugador para consultar sus estadísticas públicas.";
    public string AccountName { get; private set; } = "";
    public string ResultContext { get; private set; } = "";
    public string Updated { get; private set; } = "";
    public string Wins { get; private set; } = "—";
    public string Matches { get; private set; } = "—";
    public string Kills { get; private set; } = "—";
    public string Kd { get; private set; } = "—";
    public string WinRate { get; private set; } = "—";
    public string KillsPerMatch { get; private set; } = "—";
    public string PlayedTime { get; private set; } = "—";
    public string BattlePassLevel { get; private set; } = "—";
    public IReadOnlyList<ModeRow> Modes { get; private set; } = [];

    public PlayerStatisticsViewModel(IPlayerStatisticsClient? client = null)
    {
        this.client = client ?? new PlayerStatisticsClient(SharedHttp);
        selectedWindow = Windows[0];
        selectedInput = Inputs[0];
        selectedAccountType = AccountTypes[0];
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public Option SelectedWindow { get => selectedWindow; set => SetFilter(ref selectedWindow, value); }
    public Option SelectedInput { get => selectedInput; set => SetFilter(ref selectedInput, value); }
    public Option SelectedAccountType { get => selectedAccountType; set => SetFilter(ref selectedAccountType, value); }
    private Option selectedWindow, selectedInput, selectedAccountType;
    public bool UseDetectedAccount
    {
        get => useDetectedAccount;
        set
        {
            if (useDetectedAccount == value) return;
            useDetectedAccount = value;
            // Switching the account source forgets the earlier search, so a later profile change
            // does not start one on its own.
            hasSearchedProfile = false;
            Reset();
        }
    }
    public bool ManualEnabled => !UseDetectedAccount;
    public string DetectedProfile => string.IsNullOrWhiteSpace(detectedName) ? "Sin cuenta local detectada" : detectedName;
    public bool IsBusy { get; private set; }
    public bool CanSearch => !IsBusy;
    public bool HasResult { get; private set; }

    public void SetProfile(string? epicId, string? name)
    {
        if (disposed) return;
        // Only ids that parse as a GUID are kept, in 32-digit "N" form; anything else becomes null
        // and the query falls back to the detected name.
        var normalized = NormalizeId(epicId);
        name ??= "";
        // A repeated report of the same profile returns here without cancelling a running request.
        if (detectedId == normalized && detectedName == name) return;
        detectedId = normalized;
        detectedName = name;
        Changed(nameof(DetectedProfile));
        if (!UseDetectedAccount) return;
        Reset();
        // The task is discarded; errors from the fetch are caught inside SearchAsync.
        if (hasSearchedProfile) _ = SearchAsync();
    }

    private void SetFilter(ref Option current, Option? value, [CallerMemberName] string? name = null)
    {
        // CallerMemberName supplies the public property name, such as SelectedWindow, for the
        // change notification.
        if (value is null || current == value) return;
        current = value;
        Reset();
        Changed(name);
    }

    private void Reset()
    {
        Cancel();
        ClearResult();
        Message = "Consulta el perfil con los filtros seleccionados.";
        Notify();
    }

    public async Task SearchAsync()
    {
        if (disposed) return;
        Reset();
        // In detected mode the id is sent if present, otherwise the name, the id flag is true only
        // when an id is sent, and the account type is always "epic".
        var query = new PlayerStatisticsQuery(
            UseDetectedAccount ? detectedId ?? detectedName : ManualName,
            UseDetectedAccount && detectedId is not null,
            UseDetectedAccount ? "epic" : SelectedAccountType.Key,
            SelectedWindow.Key,
            SelectedInput.Key);
        if (!query.IsValid)
        {
            Message = UseDetectedAccount
                ? "No hay un perfil utilizable. Desmarca Usar cuenta seleccionada y escribe un nombre."
                : "Escribe un nombre válido y selecciona Epic Games, PlayStation o Xbox.";
            Notify();
            return;
        }
        hasSearchedProfile = UseDetectedAccount;
        // The using disposes this source when the method ends, while the request field points at
        // the same source so Cancel can signal it.
        using var cancellation = request = new CancellationTokenSource();
        var version = ++requestVersion;
        IsBusy = true;
        Message = "Consultando estadísticas públicas…";
        Notify();
        try
        {
            var snapshot = await client.FetchAsync(query, cancellation.Token);
            // The version differs if another search or a Cancel ran meanwhile, in which case this
            // response is thrown away.
            if (version != requestVersion || cancellation.IsCancellationRequested) return;
            Apply(snapshot);
            Message = snapshot.Modes.Count == 0
                ? "Sin datos para estos filtros. — no significa cero."
                : "Datos del servicio de AXXON y Fortnite-API. El historial de cofres se mantiene separado.";
        }
        catch (OperationCanceledException) { }
        catch (PlayerStatisticsException expected) { if (version == requestVersion) Message = expected.Message; }
        catch (Exception) { if (version == requestVersion) Message = "No se pudo consultar el perfil. Inténtalo más tarde."; }
        finally
        {
            // Only the newest request clears the busy state, so a stale request cannot hide the
            // spinner of a newer one.
            if (version == requestVersion) { request = null; IsBusy = false; Notify(); }
        }
    }

    private void Apply(PlayerStatisticsSnapshot snapshot)
    {
        HasResult = true;
        AccountName = snapshot.AccountName;
        // Any window other than "season" is labelled as provider history; the input label is
        // looked up from Inputs by the snapshot's key.
        ResultContext = $"{(snapshot.TimeWindow == "season" ? "Temporada actual" : "Historial del proveedor")} · {Inputs.First(input => input.Key == snapshot.Input).Label}";
        Updated = $"Consulta: {snapshot.RetrievedAt.ToLocalTime():dd/MM/yyyy HH:mm} · caché de hasta 5 minutos";
        // The headline figures come from the "General" mode row; without one they all show a dash.
        var overall = snapshot.Modes.FirstOrDefault(mode => mode.Mode == "General");
        Wins = Count(overall?.Wins);
        Matches = Count(overall?.Matches);
        Kills = Count(overall?.Kills);
        Kd = overall?.Kd?.ToString("N2") ?? "—";
        WinRate = overall?.WinRate?.ToString("N1") is { } rate ? $"{rate} %" : "—";
        // Needs known kills and more than zero matches: 45 kills in 20 matches gives 2.25, written
        // in the current culture's format.
        KillsPerMatch = overall is { Kills: { } total, Matches: > 0 } ? ((double)total / overall.Matches.Value).ToString("N2") : "—";
        // Whole hours and leftover minutes: 135 minutes shows as "2 h 15 min".
        PlayedTime = overall?.MinutesPlayed is { } minutes ? $"{minutes / 60} h {minutes % 60} min" : "—";
        BattlePassLevel = Count(snapshot.BattlePassLevel);
        Modes = snapshot.Modes.Select(mode => new ModeRow(mode.Mode, Count(mode.Matches), Count(mode.Wins), Count(mode.Kills), mode.Kd?.ToString("N2") ?? "—", mode.WinRate?.ToString("N1") is { } rate ? $"{rate} %" : "—")).ToList();
    }

    private void ClearResult()
    {
        HasResult = false;
        Modes = [];
        ResultContext = Updated = AccountName = "";
        BattlePassLevel = WinRate = Kd = Matches = Kills = KillsPerMatch = PlayedTime = Wins = "—";
    }

    /// <summary>
    /// Incrementing the version makes any pending response be ignored even if the fetch ignores the
    /// token.
    /// </summary>
    public void Cancel(bool showMessage = false)
    {
        if (showMessage) Message = "Consulta cancelada.";
        requestVersion++;
        request?.Cancel(); request = null; IsBusy = false; Notify();
    }
    /// <summary>
    /// Afterwards SetProfile and SearchAsync return at once.
    /// </summary>
    public void Dispose() { disposed = true; Cancel(); }
    /// <summary>
    /// A missing value shows as a dash; N0 adds group separators with no decimals.
    /// </summary>
    private static string Count(long? value) => value?.ToString("N0") ?? "—";
    private static string? NormalizeId(string? id) => Guid.TryParse(id, out var guid) ? guid.ToString("N") : null;
    private void Notify() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
    private void Changed([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    public sealed record Option(string Key, string Label);
    public sealed record ModeRow(string Mode, string Matches, string Wins, string Kills, string Kd, string WinRate);
}
