/*
 * Checks the files written for viewers. ReportWriter writes the report, the CSV and the overlay
 * page. The publisher writes the overlay data script and page only when the model's content or the
 * presence changes. The store lives in a fresh temporary folder that Dispose deletes.
 */
using ChestCounter;
using Contador.Engine;

namespace Contador.Tests;

public sealed class OutputTests : IDisposable
{
    readonly Store store = new(Directory.CreateTempSubdirectory("contador-").FullName);

    public void Dispose() => Directory.Delete(store.Folder, true);

    /// <summary>
    /// One match of 7 chests with a replay file name, shared by both tests.
    /// </summary>
    static TrackerData Data() => new()
    {
        Matches = [new MatchRecord { SessionId = "s", PlayerName = "Yo", EpicId = "e1", ChestsOpened = 7, ReplayFile = "a.replay", MatchStartUtc = Replays.Start }]
    };

    [Fact]
    public void WriteAllWritesTheReportCsvAndOverlayPage()
    {
        ReportWriter.WriteAll(store, new Config(), Data());

        Assert.Contains("Yo", File.ReadAllText(store.ReportPath));
        // The default config has no date limits, so the report's period line shows the all-time
        // label.
        Assert.Contains("Période: Tout l", File.ReadAllText(store.ReportPath));
        Assert.EndsWith("\"7\";\"0\";\"\";\"a.replay\"", File.ReadAllLines(store.CsvPath)[1]);
        Assert.Contains("<b>7", File.ReadAllText(store.OverlayPath));
    }

    [Fact]
    public void TheObsPageIsWrittenOnlyWhenItsContentChanges()
    {
        var published = 0;
        var view = OverlayModel.Build(Data(), null, false);
        // The publisher starts from view as already shown and counts each write it makes.
        var publisher = new OverlayPublisher(view, model => { published++; ObsHud.Write(store, model); });

        // The same content in a new Rows list writes nothing, so the comparison is by content, not
        // by list reference.
        publisher.Publish(view with { Rows = [.. view.Rows] });
        Assert.Equal(0, published);
        // A changed total is written to the data script and to the page, which embeds an inline
        // PNG.
        publisher.Publish(view with { Total = "8" });
        Assert.Contains("\"total\":\"8\"", File.ReadAllText(Path.Combine(store.Folder, "overlay-data.js")));
        Assert.Contains("data:image/png;base64,iVBORw0KGgo", File.ReadAllText(store.OverlayPath));
        // A presence change alone also triggers a write, the second one.
        publisher.UpdatePresence(recording: true);
        Assert.Equal(2, published);
        Assert.Contains("\"inMatch\":true", File.ReadAllText(Path.Combine(store.Folder, "overlay-data.js")));
    }
}
