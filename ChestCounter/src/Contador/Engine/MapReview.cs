namespace Contador.Engine;

/// <summary>Per-replay map review: Checked = the maps loop must not flag "no
/// minimap". Empty = verified minimap-less (ruins) vs the junk that lacks both.</summary>
public enum MapReview
{
    /// <summary>
    /// First member, so a default MapReview is Pending.
    /// </summary>
    Pending,
    Checked,
    Empty,
}
