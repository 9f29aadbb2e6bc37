using System.Net.Http;
using System.Text.Json;
using ChestCounter;

namespace Contador.Engine.Updates;

public sealed record ReleaseCheck(ReleaseCheckState State, Version? Version);

/// <summary>Asks the project's release host for its latest release.</summary>
public sealed class ReleaseChecker(HttpClient http)
{
    /// <summary>CONTADOR_RELEASES_URL points the check at another host, such as the stand-in service.</summary>
    private static string BaseAddress =>
        (Environment.GetEnvironmentVariable("CONTADOR_RELEASES_URL") is { Length: > 0 } url ? url : "https://api.github.com").TrimEnd('/');

    /// <summary>Available when the latest release is newer than <paramref name="installed"/>, Current
    /// when not, Unavailable when the answer can't be had or read. Cancelling the token throws.</summary>
    public async Task<ReleaseCheck> CheckAsync(Version installed, CancellationToken cancellationToken)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, $"{BaseAddress}/repos/{AppInfo.Repo}/releases/latest");
            request.Headers.UserAgent.ParseAdd("Contador/" + AppInfo.VersionText);
            request.Headers.Accept.ParseAdd("application/vnd.github+json");
            using var response = await http.SendAsync(request, cancellationToken);
            if (!response.IsSuccessStatusCode) return new(ReleaseCheckState.Unavailable, null);
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
            var tag = document.RootElement.GetProperty("tag_name").GetString() ?? "";
            if (!Version.TryParse(tag.TrimStart('v', 'V'), out var latest)) return new(ReleaseCheckState.Unavailable, null);
            return new(latest > installed ? ReleaseCheckState.Available : ReleaseCheckState.Current, latest);
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested &&
            ex is HttpRequestException or JsonException or KeyNotFoundException or InvalidOperationException or TaskCanceledException)
        {
            return new(ReleaseCheckState.Unavailable, null);
        }
    }
}
