namespace ChestCounter;

/// <summary>Registra una única interacción por contenedor a partir de los canales que lo abren, y atribuye el pawn que lo saqueó.</summary>
public sealed class ContainerInteractionLedger
{
    private readonly Dictionary<string, ContainerState> containers = new(StringComparer.Ordinal);
    private readonly Dictionary<uint, ChannelState> channels = [];
    private readonly List<Interaction> events = [];
    private long generation;

    public IReadOnlyList<Interaction> Events => events;
    /// <summary>
    /// Keys prefixed "guid:" or "ch:" count as unstable; Observe gives "ch:" keys to channels that
    /// were never opened.
    /// </summary>
    public static bool HasStableIdentity(string key) => !key.StartsWith("guid:", StringComparison.Ordinal) && !key.StartsWith("ch:", StringComparison.Ordinal);
    /// <summary>
    /// An interaction is left out only when it came from an initial snapshot and its key has no
    /// stable identity.
    /// </summary>
    public static bool IsCountable(Interaction entry) => !entry.InitialSnapshot || HasStableIdentity(entry.Key);

    /// <summary>
    /// Each open gets a new generation, so reopening a channel number is a new interaction source
    /// and cannot patch an event from an earlier opening.
    /// </summary>
    public void OpenChannel(uint channel, string key, float time) => channels[channel] = new(key, time, ++generation);

    public void Observe(uint channel, string label, float time, bool? searched, bool destroyed, uint? pawn, ChestPosition? position = null)
    {
        // NaN, infinite and negative times are rejected before any state changes.
        if (!float.IsFinite(time) || time < 0) throw new InvalidDataException("Tiempo de interacción no válido en la repetición.");
        if (!channels.TryGetValue(channel, out var channelState))
        {
            // A channel seen without an open is keyed by its number, which makes it unstable for
            // snapshot filtering.
            OpenChannel(channel, $"ch:{channel}", time);
            channelState = channels[channel];
        }
        if (!containers.TryGetValue(channelState.Key, out var state))
            containers.Add(channelState.Key, state = new ContainerState());
        // Desincronizar estado y repetición dejaba permanente el consumo posterior a un cierre sin saqueo.
        if (searched == false && !destroyed && state.Consumed) { state.Consumed = false; state.EventIndex = -1; }
        // El canal activo es el único capaz de descubrir al pawn al finalizar una interacción muy corta.
        if (pawn is { } attributed) channelState.Pawn = attributed == 0 ? null : attributed;
        if (state.Consumed)
        {
            // Las carreras con la replicación pueden entregar el saqueo solo en el cierre del canal.
            if (state.EventIndex >= 0 && state.EventGeneration == channelState.Generation)
            {
                var current = events[state.EventIndex];
                // 5 s protege contra pawns del lobby, pero admite agarres reales de principio de partida.
                if (current.Pawn is null && pawn is > 0 && time >= current.Time && time - current.Time <= 5f)
                    events[state.EventIndex] = current with { Pawn = pawn, LateAttribution = true };
            }
            return;
        }
        // Only a searched or destroyed state records an interaction. A null or false search is
        // just an observation.
        if (searched != true && !destroyed) return;
        state.Consumed = true;
        // The index and generation let a later observation on the same channel fill in a missing
        // pawn.
        state.EventIndex = events.Count;
        state.EventGeneration = channelState.Generation;
        // An event less than 0.5 s after its channel opened is an initial snapshot. For example,
        // opened at 10.0 and searched at 10.3.
        events.Add(new(time, channelState.Key, label, channelState.Pawn, destroyed, time - channelState.OpenedAt < .5f,
            position is { IsValid: true } ? position : null));
    }

    public sealed record Interaction(float Time, string Key, string Label, uint? Pawn, bool Destroyed, bool InitialSnapshot,
        ChestPosition? Position, bool LateAttribution = false);
    private sealed class ContainerState { public bool Consumed; public int EventIndex = -1; public long EventGeneration; }
    private sealed class ChannelState(string key, float openedAt, long generation)
    {
        public string Key { get; } = key; public float OpenedAt { get; } = openedAt; public long Generation { get; } = generation; public uint? Pawn;
    }
}
