using Contador.Core.Matching;

namespace Contador.Engine.Live;

/// <summary>
/// Estimación en directo de los cofres de una partida a partir de los avisos XP/PE que lee el OCR.
/// La pantalla se lee cada 150 ms, así que un aviso aparece en muchos fotogramas seguidos: cuenta
/// una vez, y otro aviso cuenta solo cuando el anterior ha salido de la pantalla.
/// </summary>
public sealed class VisualChestCounter
{
    private bool noticeShown;

    public int Count { get; private set; }

    /// <summary>Chests named by the XP/PE notice in these lines: each chest line counts its
    /// quantity (×3, x3, K3), or 1 without one. No XP/PE amount line, or no chest line, gives 0.</summary>
    public static int ReadPopup(string[] lines)
    {
        if (!lines.Any(line => RoomLabelMatcher.NumberMetricRegexMatcher().IsMatch(line))) return 0;
        return lines.Select(line => RoomLabelMatcher.ChestQuantityRegexMatcher().Match(line.Trim()))
            .Where(match => match.Success)
            .Sum(match => match.Groups["amount"].Success ? int.Parse(match.Groups["amount"].Value) : 1);
    }

    public void Observe(string[] lines)
    {
        var chests = ReadPopup(lines);
        if (chests > 0 && !noticeShown) Count += chests;
        noticeShown = chests > 0;
    }

    public void Reset()
    {
        Count = 0;
        noticeShown = false;
    }
}

/// <summary>Los nombres del equipo leídos en la esquina del grupo.</summary>
public static class VisualRoster
{
    /// <summary>Names in their order, trimmed of the symbols around them, without blanks, lines
    /// with no letter, lengths no display name has (3 to 16) or repeats.</summary>
    public static IReadOnlyList<string> Parse(string[] lines) =>
        lines.Select(line => line.Trim().Trim(line.Where(c => !char.IsLetterOrDigit(c)).ToArray()))
            .Where(name => name.Length is >= 3 and <= 16 && name.Any(char.IsLetter))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
}
