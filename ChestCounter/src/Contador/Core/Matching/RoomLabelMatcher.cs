using Contador.Core.Domain;
using Contador.Engine.Models;
using Contador.Engine.Primitives;
using Contador.Engine.Buffering;

namespace Contador.Core.Matching;

/// <summary>
/// Extracts coarse Fortnite room metrics from one finalized transcript without Tesseract or I/O.
///
/// Architecture (helpers live in partial classes next to heuristic logic):
/// <list type="bullet">
/// <item><description><c>RoomLabelMatcher</c> — public API, matcher registry, <see cref="AppendRecord"/> fan-out</description></item>
/// <item><description><c>RoomLabelMatcher.RegexMatching</c> — generated regexes</description></item>
/// <item><description><c>RoomLabelMatcher.MatcherParsing</c> — numeric parsing + narrow chest-kind guards</description></item>
/// <item><description><c>RoomLabelMatcher.MatcherAlignment</c> — merge repair, prefix noise, Levenshtein, menus</description></item>
/// <item><description><c>RoomLabelMatcher.MatcherTranscript</c> — exotic filter, contained duplicates, <see cref="Trace"/></description></item>
/// </list>
/// High-level passes (<see cref="TryChestQuantityPass"/>, <see cref="TryNumberMetricPass"/>) are split into
/// focused <c>partial</c> extensions per quantity shape or per numeric gate so behavior stays traceable.
/// </summary>
public sealed partial class RoomLabelMatcher
{
    /// <summary>
    /// Plain text is wrapped as a screenshot record so it gets the same record-metadata step as any
    /// other source.
    /// </summary>
    public IReadOnlyList<LabelMatch> ExtractFromTranscript(string text) =>
        ExtractFromRecord(FrameRecord.Screenshot(text));

    /// <summary>
    /// Room matcher only: runs all regex passes on transcript segments but keeps the record's
    /// source/reason/metadata — correct for screenshots and expedition board OCR. When the OCR already
    /// observed a Σ= board with inclusive remaining=hand total (for example X14 with XP Σ=37.80k from
    /// 51.80k), chest counters win over the duplicate XP score.
    /// </summary>
    public IReadOnlyList<LabelMatch> ExtractFromRecord(FrameRecord record) =>
        ApplyRecordMetadataToMatches(
            ExtractFromTranscript(record.CombinedTranscript, record.RoundObjectiveBatch()),
            record);

    public IReadOnlyList<LabelMatch> ExtractFromTranscript(
        string text,
        IReadOnlyList<DecodedRoundObjective>? roundObjectives)
    {
        // This is instance state, so calls on one matcher must not overlap. The finally block
        // clears it even when extraction throws, so objectives never carry into the next call.
        CurrentRoundObjectives = roundObjectives;
        try
        {
            return ExtractFromTranscript(text);
        }
        finally
        {
            CurrentRoundObjectives = null;
        }
    }

    /// <summary>
    /// Peer-room OCR has already decoded Fortnite expedition tokens (for example `12B9` → 20 chest,
    /// 10.00k XP/PE, 50 loot). Feed those semantic objectives into the same room matcher instead of
    /// asking it to guess from transliterated sprite glyph text.
    /// </summary>
    public IReadOnlyList<LabelMatch> ExtractFromRoundObjectives(
        IReadOnlyList<DecodedRoundObjective> roundObjectives)
    {
        // Empty input returns an empty list without building a record.
        if (roundObjectives.Count == 0)
        {
            return [];
        }

        // Lines go top to bottom, then left to right. A box at Y=10, X=50 comes before one at
        // Y=20, X=0. OrderBy is stable, so exact ties keep their input order.
        var lines = roundObjectives
            .OrderBy(static objective => objective.BoundingBox.Y)
            .ThenBy(static objective => objective.BoundingBox.X)
            .Select(static objective => objective.TranscriptText)
            .ToArray();
        // Lines are joined with the platform newline.
        var transcript = MarkAsRoundObjectives(string.Join(Environment.NewLine, lines));
        // The source name and the segment kind are both the enum name. One segment holds the whole
        // transcript, carries the objectives and is flagged as a stable centred block.
        return ExtractFromRecord(new FrameRecord(
            RecordSource.RoundObjective,
            RecordSource.RoundObjective.ToString(),
            transcript,
            segments: [new OcrSegment(
                transcript,
                segmentKind: RecordSource.RoundObjective.ToString(),
                roundObjectives: roundObjectives,
                hasStableCenteredTextBlock: true)]));
    }
}
