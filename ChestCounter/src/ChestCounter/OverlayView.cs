namespace ChestCounter;

/// <summary>Lo que muestran el overlay y la página de OBS.</summary>
public sealed record OverlayView(string Total, string? Current, string CurrentCaption, bool CurrentLive, string? Badge,
    IReadOnlyList<OverlayRow> Rows, string Treasures, string Session, string? Last)
{
    public string? LastTeamChests { get; init; }
    public string? VisualEstimate { get; init; }

    /// <summary>Record equality compares the row list by reference; this compares the rows item by item.</summary>
    public bool HasSameContent(OverlayView other) =>
        this with { Rows = other.Rows } == other && Rows.SequenceEqual(other.Rows);
}

public sealed record OverlayRow(string Label, string Value, bool Treasure, string? Detail = null);
