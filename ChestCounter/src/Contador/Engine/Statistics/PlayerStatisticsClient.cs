/*
 * Fetches one player's public battle-royale statistics over HTTP and turns the JSON answer into a
 * PlayerStatisticsSnapshot. FetchAsync first looks in a per-instance cache keyed by the query
 * record, so equal queries share an entry, and returns a fresh enough entry without a request.
 * Otherwise it builds the lookup address and maps 404 and 403 to PlayerStatisticsException
 * messages meant for the user. Any other failure status throws. The figures are then read through
 * the Mode, Number and Ratio helpers, which give null for any missing or non-numeric value.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Text.Json;

namespace Contador.Engine.Statistics;

/// <summary>
/// Public statistics from the Fortnite-API stats service (BR stats v2). Each answer is kept for up
/// to 5 minutes. CONTADOR_STATS_URL points it at another host, such as the stand-in service;
/// CONTADOR_STATS_KEY, where set, goes in the authorization header.
/// </summary>
public sealed class PlayerStatisticsClient(HttpClient http) : IPlayerStatisticsClient
{
    private static readonly TimeSpan CacheTime = TimeSpan.FromMinutes(5);
    private static readonly (string Key, string Name)[] ModeNames =
        [("overall", "General"), ("solo", "Solo"), ("duo", "Dúo"), ("trio", "Trío"), ("squad", "Escuadrón"), ("ltm", "Modos temporales")];
    private readonly ConcurrentDictionary<PlayerStatisticsQuery, PlayerStatisticsSnapshot> cache = new();

    private static string BaseAddress =>
        (Environment.GetEnvironmentVariable("CONTADOR_STATS_URL") is { Length: > 0 } url ? url : "https://fortnite-api.com").TrimEnd('/');

    public async Task<PlayerStatisticsSnapshot> FetchAsync(PlayerStatisticsQuery query, CancellationToken cancellationToken)
    {
        // Age is measured from RetrievedAt, the moment the snapshot was built: one built 4 minutes
        // ago is returned, while one built 5 or more minutes ago is fetched again and replaced.
        if (cache.TryGetValue(query, out var kept) && DateTimeOffset.UtcNow - kept.RetrievedAt < CacheTime) return kept;
        // An account id goes in the path and sends no account type; a name is trimmed and sent
        // with its account type. The input is never sent: it is picked below from the stats
        // object, which is keyed by input.
        var address = query.IsAccountId
            ? $"{BaseAddress}/v2/stats/br/v2/{Uri.EscapeDataString(query.NameOrId)}?timeWindow={query.TimeWindow}&image=none"
            : $"{BaseAddress}/v2/stats/br/v2?name={Uri.EscapeDataString(query.NameOrId.Trim())}&accountType={query.AccountType}&timeWindow={query.TimeWindow}&image=none";
        using var request = new HttpRequestMessage(HttpMethod.Get, address);
        // The key is sent exactly as set, with no scheme added, and TryAddWithoutValidation skips
        // the header's format checks.
        if (Environment.GetEnvironmentVariable("CONTADOR_STATS_KEY") is { Length: > 0 } key)
            request.Headers.TryAddWithoutValidation("Authorization", key);
        using var response = await http.SendAsync(request, cancellationToken);
        if (response.StatusCode == HttpStatusCode.NotFound)
            throw new PlayerStatisticsException("No existe ningún jugador con ese nombre para esa plataforma.");
        if (response.StatusCode == HttpStatusCode.Forbidden)
            throw new PlayerStatisticsException("El perfil de este jugador es privado: sus estadísticas no son públicas.");
        response.EnsureSuccessStatusCode();
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
        var data = document.RootElement.GetProperty("data");
        var stats = data.GetProperty("stats");
        // An input that is absent or not an object gives an empty mode list rather than an error.
        // Modes come out in ModeNames order with their display names, and any the answer lacks are
        // skipped, so "General" comes first when present.
        var modes = stats.TryGetProperty(query.Input, out var input) && input.ValueKind == JsonValueKind.Object
            ? ModeNames.Where(mode => input.TryGetProperty(mode.Key, out var figures) && figures.ValueKind == JsonValueKind.Object)
                .Select(mode => Mode(mode.Name, input.GetProperty(mode.Key))).ToList()
            : [];
        // A missing account.name throws, while a JSON null name falls back to the query text. The
        // battle pass level is null when battlePass is absent or not an object.
        var snapshot = new PlayerStatisticsSnapshot(data.GetProperty("account").GetProperty("name").GetString() ?? query.NameOrId,
            query.TimeWindow, query.Input, DateTimeOffset.UtcNow,
            data.TryGetProperty("battlePass", out var pass) && pass.ValueKind == JsonValueKind.Object ? Number(pass, "level") : null, modes);
        // Only successful answers reach the cache; a failed fetch leaves any older entry as it
        // was.
        cache[query] = snapshot;
        return snapshot;
    }

    private static PlayerModeStatistics Mode(string name, JsonElement figures) =>
        new(name, Number(figures, "wins"), Number(figures, "matches"), Number(figures, "kills"),
            Ratio(figures, "kd"), Ratio(figures, "winRate"), Number(figures, "minutesPlayed"));

    /// <summary>
    /// GetInt64 throws on a number with a fraction or beyond the long range, so such a figure fails
    /// the whole fetch; Ratio reads its fields as doubles instead.
    /// </summary>
    private static long? Number(JsonElement element, string name) =>
        element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number ? value.GetInt64() : null;

    private static double? Ratio(JsonElement element, string name) =>
        element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number ? value.GetDouble() : null;
}
