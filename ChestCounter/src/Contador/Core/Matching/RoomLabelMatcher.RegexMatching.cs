using System.Text.RegularExpressions;

namespace Contador.Core.Matching;

/// <summary>
/// Two regex passes over a room transcript.
///
/// Line 1: chest counter; optional quantity via <c>X</c> / <c>K</c> / <c>×</c>; case-insensitive, with
/// whitespace allowed before the digits; does not match Exotic / Rare Grave / similar names.
/// Leading and trailing decorations are skipped.
///
/// Line 2: numeric XP / score with optional <c>+</c>, separators (. , space), and a required
/// <c>XP</c>/<c>PE</c> suffix. Emitted as <c>Score</c> category.
/// </summary>
public sealed partial class RoomLabelMatcher
{
    /// <summary>
    /// Non-capturing, so the XP pattern gains no numbered group. With IgnoreCase, lower-case "xp"
    /// and "pe" also match.
    /// </summary>
    private const string XpPeSuffixRegexText = @"(?:XP|PE)";

    // Chest (group 1) + optional quantity (group 2: raw digits). Leading NBSP/decorations skipped so a
    // COFRES counter still matches when ◇ precedes the word on the same line as the number.
    private const string ChestQuantityPattern =
        @"^\W*(?:(?:REGISTRO|REGISTRAR|SEARCHED)\s+(?:DE\s+)?)?(?<kind>(?:(?:RARE|SPRITE|SPIRIT|BURIED)\s+)?CHE[S5]TS?|COFRES?(?:\s+(?:RAROS?|ENTERRADOS?|DE(?:L)?\s+ESPIRITU))?)(?:\s+(?:SEARCHED|ABIERTO|REGISTRADO))?\W*(?:[XK×]\s*(?<amount>\d{1,2}))?\W*$";

    /// <summary>
    /// The amount must start with a digit; dots, commas and spaces after that are kept for parsing.
    /// The \b rejects a suffix that runs on into a word, so "+1.250 XP" matches but "1250 XPS" does
    /// not.
    /// </summary>
    private const string NumberMetricXpPattern =
        @"\+?\s*\d[\d.,\s]*\s*" + XpPeSuffixRegexText + @"\b";

    /// <summary>First pass: chest counter line and optional compact quantity.</summary>
    [GeneratedRegex(ChestQuantityPattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    internal static partial Regex ChestQuantityRegexMatcher();

    /// <summary>Second pass: in-text XP / PE amount.</summary>
    [GeneratedRegex(NumberMetricXpPattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    internal static partial Regex NumberMetricRegexMatcher();
}
