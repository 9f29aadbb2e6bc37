using System.Globalization;

namespace ChestCounter;

/// <summary>
/// Escape para CSV con hojas de cálculo. Los valores controlados por datos de replay, nombres o
/// contenido local no deben poder empezar por una fórmula.
/// </summary>
public static class CsvText
{
    public static string Cell(object? value)
    {
        var text = Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
        var i = 0;
        while (i < text.Length && (char.IsWhiteSpace(text[i]) || char.IsControl(text[i]))) i++;
        // Leading blanks and control characters are skipped, so " =1" is still caught. The
        // apostrophe makes a spreadsheet read the cell as text, so "-5" becomes "'-5".
        if (i < text.Length && "=+-@".Contains(text[i])) text = "'" + text;
        // Every cell is quoted and inner quotes are doubled, so commas and line breaks stay inside
        // the cell.
        return "\"" + text.Replace("\"", "\"\"") + "\"";
    }
}
