namespace Contador.Engine;

/// <summary>Estimated chests in matches the player may have finished while the
/// app was closed. played is the total for the account;
/// subtracting recorded matches is still only an estimate, so callers must label it
/// as incomplete information.</summary>
public static class MissingMatchEstimate
{
    public sealed record Result(long MissingMatches, double Mean, double EstimatedChests);

    public static Result Calculate(long played, int recordedMatches, long recordedChests)
    {
        // At least one recorded match is required because the mean divides by it.
        if (played is < 0 or > 10_000_000 || recordedMatches <= 0 || recordedChests < 0)
            throw new ArgumentOutOfRangeException(nameof(played));

        // More recorded than played clamps to zero. Played 120, recorded 100 with 1500 chests
        // gives 20 missing, mean 15 and 300 estimated.
        long missing = Math.Max(0, played - recordedMatches);
        double mean = (double)recordedChests / recordedMatches;
        return new(missing, mean, missing * mean);
    }
}
