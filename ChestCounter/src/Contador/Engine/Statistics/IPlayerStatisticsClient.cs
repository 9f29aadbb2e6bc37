namespace Contador.Engine.Statistics;

/// <summary>
/// Source of official lifetime totals.
/// </summary>
public interface IPlayerStatisticsClient
{
    /// <summary>
    /// Asynchronous; the token lets the caller abandon the fetch.
    /// </summary>
    Task<PlayerStatisticsSnapshot> FetchAsync(PlayerStatisticsQuery query, CancellationToken cancellationToken);
}
