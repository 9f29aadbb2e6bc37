namespace ChestCounter;

public readonly record struct Seg(string Text, ConsoleColor Fg = ConsoleColor.Gray, ConsoleColor? Bg = null);

/// <summary>A frame ready to paint: each line is a sequence of colored segments.</summary>
public sealed class Frame
{
    public List<Seg[]> Lines { get; } = [];

    /// <summary>
    /// Returns the frame so additions can be chained.
    /// </summary>
    public Frame Add(params Seg[] segs) { Lines.Add(segs); return this; }
    public Frame Add(string text, ConsoleColor fg = ConsoleColor.Gray) => Add(new Seg(text, fg));
    /// <summary>
    /// A blank line is a line with no segments.
    /// </summary>
    public Frame Blank() => Add([]);
}
