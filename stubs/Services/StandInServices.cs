// Stand-in for the release host and the public player statistics service, on 127.0.0.1. Not the
// real services: it answers their two calls from the files it holds.
//   GET /repos/{owner}/{repo}/releases/latest       from release.json: { "owner/repo": { "tag_name", "html_url" } }
//   GET /v2/stats/br/v2?name=&accountType=&timeWindow=   or   GET /v2/stats/br/v2/{accountId}?timeWindow=
//     from players.json: [{ id, name, accountType, private, battlePass, stats: { window: { input: { mode: counts } } } }]
// The counts it stores are wins, kills, matches and minutesPlayed; it adds up the modes into
// "overall" and the inputs into "all", and computes K/D and win rate from them. An unknown player
// is a 404, a private one a 403.
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Contador.StandIn;

public sealed class StandInServices : IDisposable
{
    private static readonly string[] Inputs = ["keyboardMouse", "gamepad", "touch"];
    private static readonly string[] Modes = ["solo", "duo", "trio", "squad", "ltm"];
    private static readonly string[] Counts = ["wins", "kills", "matches", "minutesPlayed"];
    private readonly HttpListener listener = new();
    private readonly string folder;

    public StandInServices(int port, string folder)
    {
        this.folder = folder;
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public void Dispose() => listener.Close();

    private async Task ServeAsync()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException) { return; }
            var (status, body) = Answer(context.Request);
            var bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    private (int Status, JsonNode Body) Answer(HttpListenerRequest request)
    {
        var path = request.Url!.AbsolutePath.TrimEnd('/');
        if (Regex.Match(path, "^/repos/([^/]+/[^/]+)/releases/latest$") is { Success: true } release)
            return Load("release.json")?[release.Groups[1].Value] is { } latest
                ? (200, latest.DeepClone())
                : (404, new JsonObject { ["message"] = "Not Found" });
        if (!path.StartsWith("/v2/stats/br/v2", StringComparison.Ordinal))
            return (404, new JsonObject { ["status"] = 404, ["error"] = "unknown path" });
        var id = path.Length > "/v2/stats/br/v2/".Length ? Uri.UnescapeDataString(path["/v2/stats/br/v2/".Length..]) : null;
        var name = request.QueryString["name"];
        var accountType = request.QueryString["accountType"] ?? "epic";
        var player = (Load("players.json") as JsonArray ?? []).OfType<JsonObject>().FirstOrDefault(candidate => id != null
            ? string.Equals((string?)candidate["id"], id, StringComparison.OrdinalIgnoreCase)
            : string.Equals((string?)candidate["name"], name, StringComparison.OrdinalIgnoreCase) && (string?)candidate["accountType"] == accountType);
        if (player == null)
            return (404, new JsonObject { ["status"] = 404, ["error"] = "the requested account does not exist" });
        if ((bool?)player["private"] == true)
            return (403, new JsonObject { ["status"] = 403, ["error"] = "the requested account's stats are private" });
        var stored = player["stats"]?[request.QueryString["timeWindow"] ?? "lifetime"];
        var stats = new JsonObject();
        var inputs = Inputs.ToDictionary(input => input, input => Section(Modes.ToDictionary(mode => mode, mode => Counts.ToDictionary(
            count => count, count => (long?)stored?[input]?[mode]?[count] ?? 0))));
        stats["all"] = Section(Modes.ToDictionary(mode => mode, mode => Counts.ToDictionary(
            count => count, count => Inputs.Sum(input => (long?)stored?[input]?[mode]?[count] ?? 0))));
        foreach (var (input, section) in inputs) stats[input] = section;
        return (200, new JsonObject
        {
            ["status"] = 200,
            ["data"] = new JsonObject
            {
                ["account"] = new JsonObject { ["id"] = (string?)player["id"], ["name"] = (string?)player["name"] },
                ["battlePass"] = player["battlePass"]?.DeepClone(),
                ["stats"] = stats
            }
        });
    }

    /// <summary>One input's modes plus their sum as "overall"; null when it has no matches.</summary>
    private static JsonObject? Section(Dictionary<string, Dictionary<string, long>> modes)
    {
        var overall = Counts.ToDictionary(count => count, count => modes.Values.Sum(mode => mode[count]));
        if (overall["matches"] == 0) return null;
        var section = new JsonObject { ["overall"] = Figures(overall) };
        foreach (var (mode, counts) in modes) section[mode] = counts["matches"] == 0 ? null : Figures(counts);
        return section;
    }

    /// <summary>The counts, with K/D (kills per death; a match not won is a death) and win rate in %.</summary>
    private static JsonObject Figures(Dictionary<string, long> counts)
    {
        var figures = new JsonObject();
        foreach (var (count, value) in counts) figures[count] = value;
        figures["kd"] = Math.Round((double)counts["kills"] / Math.Max(1, counts["matches"] - counts["wins"]), 3);
        figures["winRate"] = Math.Round(counts["wins"] * 100.0 / counts["matches"], 3);
        return figures;
    }

    private JsonNode? Load(string file)
    {
        var path = Path.Combine(folder, file);
        return File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)) : null;
    }
}
