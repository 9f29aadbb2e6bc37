/*
 * Report rows: a day's chest count with its bar height, and labelled counts.
 */
namespace Contador.Engine;

public sealed record ReportDay(DateTime Day, long Count, double Height)
{
    public string Date => Day.ToString("dd/MM/yyyy");
    public string Description => $"{Date}: {Count:N0} cofres";
}

public sealed record ReportCount(string Label, long Count, string Note = "");
