/*
 * Checks the readers that work on lines of screen text, given as one string array per frame: the
 * chest counter, fed frame by frame, and the roster parser.
 */
using Contador.Engine.Live;

namespace Contador.Tests;

public class LiveEstimateTests
{
    [Fact]
    public void EachNoticeCountsOnceWhileItStaysOnScreen()
    {
        // Empty frames separate notices, and a notice repeated in consecutive frames is the same
        // notice.
        string[][] frames =
        [
            [], ["COFRE", "+50 XP"], ["COFRE", "+50 XP"], ["Eliminación", "+25 XP"], [],
            ["◇ COFRES RAROS ×3", "+1.250 PE"], ["◇ COFRES RAROS ×3", "+1.250 PE"], ["COFRE"], []
        ];
        var counter = new VisualChestCounter();

        foreach (var frame in frames) counter.Observe(frame);

        // These frames give 4; the elimination notice adds nothing.
        Assert.Equal(4, counter.Count);
        // A popup naming another kind of "cofre" reads as zero chests.
        Assert.Equal(0, VisualChestCounter.ReadPopup(["Cofre de espíritu x2"]));
        counter.Reset();
        Assert.Equal(0, counter.Count);
    }

    [Fact]
    public void TheRosterKeepsTheNamesInOrderWithoutNoise()
    {
        // Bullets, separators, blank lines, bare numbers, single letters and the trailing marker
        // are dropped. The case-insensitive repeat of "Compa_77" is dropped too, and first-seen
        // order is kept.
        Assert.Equal(["Compa_77", "Yo Mismo", "Rival"], VisualRoster.Parse(["• Compa_77", "", "|", "Yo Mismo ◆", "100", "compa_77", "Rival", "x"]));
    }
}
