/*
 * Points the release and statistics clients at a local StandInServices instance on a free port
 * through two environment variables. The tests cover update states, statistics by name or id,
 * caching, unknown and private accounts, and query validation. Each test instance starts its own
 * server on its own port, and Dispose stops its listener.
 */
using System.Net;
using System.Net.Sockets;
using Contador.Engine.Statistics;
using Contador.Engine.Updates;
using Contador.StandIn;

namespace Contador.Tests;

/// <summary>The real clients against the stand-in services and their shipped files, on loopback.</summary>
public sealed class ServiceTests : IDisposable
{
    readonly string address;
    readonly StandInServices services;
    int requests;

    public ServiceTests()
    {
        // The variables are process-wide and are set before any test body builds a client.
        var port = FreePort();
        address = $"http://127.0.0.1:{port}";
        services = new StandInServices(port, Path.Combine(AppContext.BaseDirectory, "data"));
        Environment.SetEnvironmentVariable("CONTADOR_RELEASES_URL", address);
        Environment.SetEnvironmentVariable("CONTADOR_STATS_URL", address);
    }

    public void Dispose() => services.Dispose();

    static int FreePort()
    {
        // Binding port 0 lets the system pick a free port; stopping the probe releases it, and the
        // server binds it just after.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>
    /// Counts every request actually sent before passing it on, so an answer served from cache
    /// shows up as a missing request.
    /// </summary>
    sealed class Counting(Action count) : DelegatingHandler(new HttpClientHandler())
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            count();
            return base.SendAsync(request, cancellationToken);
        }
    }

    [Fact]
    public async Task TheUpdateCheckFindsANewerOrTheSameReleaseOrNoHost()
    {
        var checker = new ReleaseChecker(new HttpClient());

        // The release data gives 1.4.0, so 1.0.0 finds an update available and 1.4.0 is Current.
        Assert.Equal(new ReleaseCheck(ReleaseCheckState.Available, new Version(1, 4, 0)), await checker.CheckAsync(new Version(1, 0, 0), default));
        Assert.Equal(ReleaseCheckState.Current, (await checker.CheckAsync(new Version(1, 4, 0), default)).State);
        // An already cancelled token throws instead of returning a state.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => checker.CheckAsync(new Version(1, 0, 0), new CancellationToken(true)));
        // A fresh free port has nothing listening on it, so the check reports Unavailable instead
        // of throwing.
        Environment.SetEnvironmentVariable("CONTADOR_RELEASES_URL", $"http://127.0.0.1:{FreePort()}");
        Assert.Equal(ReleaseCheckState.Unavailable, (await checker.CheckAsync(new Version(1, 0, 0), default)).State);
    }

    [Fact]
    public async Task StatisticsComeByNameOrIdAndAreKeptFiveMinutes()
    {
        var client = new PlayerStatisticsClient(new HttpClient(new Counting(() => requests++)));

        var byName = await client.FetchAsync(new PlayerStatisticsQuery("compa", false, "epic", "lifetime", "all"), default);
        var total = byName.Modes.First();
        Assert.Equal(("Compa", 87L), (byName.AccountName, byName.BattlePassLevel));
        // These are the figures the server computes: 23 wins in 310 matches gives 23 × 100 / 310 =
        // 7.419 %, and 555 kills over 310 − 23 = 287 non-wins gives a K/D of 1.934.
        Assert.Equal(new PlayerModeStatistics("General", 23, 310, 555, 1.934, 7.419, 4520), total);
        // The server sends null for any mode without matches; only these four come back, under
        // their display names.
        Assert.Equal(["General", "Solo", "Dúo", "Escuadrón"], byName.Modes.Select(mode => mode.Mode));

        var byId = await client.FetchAsync(new PlayerStatisticsQuery("4735ce9132924caf8a5b17789b40f79c", true, "epic", "season", "gamepad"), default);
        // The server sends null for an input with no matches in the window, so no modes are
        // returned.
        Assert.Empty(byId.Modes);

        await client.FetchAsync(new PlayerStatisticsQuery("compa", false, "epic", "lifetime", "all"), default);
        // The third call repeats the first query and is answered without a request, which leaves
        // two in all.
        Assert.Equal(2, requests);

        // For an unknown name, the server's 404 surfaces as the client's exception.
        await Assert.ThrowsAsync<PlayerStatisticsException>(() => client.FetchAsync(new PlayerStatisticsQuery("Nadie", false, "epic", "lifetime", "all"), default));
        // A private account gets a 403, and the message mentions privacy.
        var hidden = await Assert.ThrowsAsync<PlayerStatisticsException>(() => client.FetchAsync(new PlayerStatisticsQuery("Oculto", false, "psn", "lifetime", "all"), default));
        Assert.Contains("privado", hidden.Message);
    }

    [Fact]
    public void AQueryIsValidOnlyWithANameOrIdAndKnownFilters()
    {
        Assert.True(new PlayerStatisticsQuery("Compa", false, "xbl", "season", "touch").IsValid);
        Assert.False(new PlayerStatisticsQuery("  ", false, "epic", "lifetime", "all").IsValid);
        // An id search given a plain name is invalid, and so is an unknown account type.
        Assert.False(new PlayerStatisticsQuery("Compa", true, "epic", "lifetime", "all").IsValid);
        Assert.False(new PlayerStatisticsQuery("Compa", false, "steam", "lifetime", "all").IsValid);
    }
}
