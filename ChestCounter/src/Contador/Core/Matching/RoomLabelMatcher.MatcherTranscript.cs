using System.Text;
using Contador.Engine.Models;

namespace Contador.Core.Matching;

/// <summary>
/// Whole-transcript merging, diagnostics ordering, exotic chest filtering, and <see cref="Trace"/>.
/// </summary>
public sealed partial class RoomLabelMatcher
{
    /// <summary>
    /// Builds a temporary text buffer for trace logging (includes buffer overflow trailer when needed).
    /// </summary>
    public string Trace(IReadOnlyList<LongLabelBufferSegment> segments)
    {
        var builder = new StringBuilder();

        foreach (var segment in segments)
        {
            builder.Append(segment.Text);
            // A newline follows only non-empty text, so empty segments add no blank line but can
            // still add an outcome note.
            if (!string.IsNullOrEmpty(segment.Text))
            {
                builder.Append('\n');
            }

            if (segment.OcrOutcome != TesseractOcrAttemptOutcome.TextObserved)
            {
                // A null description falls back to the raw enum name.
                var suffix = RoomLabelProcess.DescribeWasteSuffix(segment.OcrOutcome)
                             ?? $"ocrOutcome={segment.OcrOutcome}";
                builder.Append("(not logged: ").Append(suffix).Append(")\n");
            }

            // Only the two merge kinds add a marker line; every other kind adds nothing.
            builder.Append(segment.BufferUpdateKind switch
            {
                RoomLabelProcess.TextBufferUpdateKind.MergedWithPrevious => "[Buffer merges with previous]\n",
                RoomLabelProcess.TextBufferUpdateKind.AppendedAfterTimeout => "[Buffer appends after timeout]\n",
                _ => string.Empty
            });
        }

        // Trim drops the trailing newline. An empty segment list gives an empty string.
        return builder.ToString().Trim();
    }

    /// <summary>
    /// Users only care about Rare / Sprite / Spirit / Buried Chests for quantity reporting.
    /// Everything else (Exotic, Grave) must not emit <c>Chest</c> rows.
    /// </summary>
    private static IReadOnlyList<LabelMatch> FilterExoticChestQuantityMatches(
        IReadOnlyList<LabelMatch> matches) =>
        matches.Where(static match =>
                match.Category is not LabelCategory.Chest
                || match.ExtractionKind != ExtractionKind.ChestQuantityCompact
                || IsWantedChestKindSegment(match.Text))
            .ToArray();

    /// <summary>
    /// A null match becomes an empty list, so nothing is appended.
    /// </summary>
    private void AppendRecord(
        List<LabelMatch> output,
        HashSet<string> seen,
        string segment,
        LabelMatch? match) =>
        AppendRecord(output, seen, segment, match is null ? [] : [match]);

    /// <summary>
    /// Adds records without duplicates. Overlapping XII and VII chest readings become one VIIXII record while
    /// the canonical `Vll` text remains available in ExtractedText.
    /// Numeric segments can also match the chest regex for splintered glyph labels; when they are recognized,
    /// only numeric contained-duplicate logic applies (chest outranks XP).
    /// </summary>
    private static void AppendRecord(
        List<LabelMatch> output,
        HashSet<string> seen,
        string segment,
        IReadOnlyList<LabelMatch> matches)
    {
        // At most one record is written per call. Every path that writes ends with break, and
        // continue only moves on to the next candidate.
        foreach (var match in matches)
        {
            // Abandon lines and lines carrying the splint prefix never produce a record for any
            // match.
            if (RoomTranscriptControlLine.IsAbandon(segment)
                || segment.Contains(SplintNumericCategoryPrefix, StringComparison.Ordinal))
            {
                continue;
            }

            var isNumericSegment = RoomRegexPatterns.NumericXpLineRegex().IsMatch(segment);
            var isChestSegment = RoomRegexPatterns.ChestCountOrQuantityRegex().IsMatch(segment);

            // A segment that matches both the XP line and the chest pattern writes nothing and
            // stops.
            if (isNumericSegment && isChestSegment)
            {
                break;
            }

            if (isNumericSegment)
            {
                // On a numeric line only Score matches can be recorded.
                if (match.Category != LabelCategory.Score)
                {
                    continue;
                }

                // If an existing chest row of the count-with-quantity or compact kind wins for
                // this segment, stop without writing.
                if (HasDuplicateChestPassWinner(
                        segment,
                        output,
                        seen,
                        static containerMatch =>
                        {
                            if (containerMatch.Category != LabelCategory.Chest)
                            {
                                return false;
                            }

                            return containerMatch.ExtractionKind
                                is ExtractionKind.ChestCountWithQuantity
                                or ExtractionKind.ChestQuantityCompact;
                        }))
                {
                    break;
                }
            }
            else if (isChestSegment && match.Category == LabelCategory.Score)
            {
                // A Score match on a chest-pattern line is skipped.
                continue;
            }

            var recordAction = GetContainedDuplicateAction(segment, match.Category, output);

            if (recordAction.ShouldSkip)
            {
                continue;
            }

            // Promotion replaces the existing row in place and keeps its position. The seen set is
            // not updated here.
            if (recordAction.PromotedIndex is { } promotedIndex)
            {
                output[promotedIndex] = match;
                break;
            }

            // When merged-band handling returns true, it has written its own rows and the merged
            // match itself is not added.
            if (AppendMergedChestRecord(
                    match,
                    output,
                    seen,
                    segment,
                    isChestSegment))
            {
                break;
            }

            // The seen set is keyed by match text, so a text already recorded is not added again.
            if (seen.Add(match.Text))
            {
                output.Add(match);
            }

            break;
        }
    }

    private static RecordAction GetContainedDuplicateAction(
        string segment,
        LabelCategory category,
        IReadOnlyList<LabelMatch> currentMatches)
    {
        if (category == LabelCategory.Chest)
        {
            return GetChestContainedDuplicateAction(segment, currentMatches);
        }

        if (category == LabelCategory.Score)
        {
            return GetScoreContainedDuplicateAction(segment, currentMatches);
        }

        // Only Chest and Score have containment rules; every other category is kept.
        return RecordAction.Keep;
    }

    private static RecordAction GetChestContainedDuplicateAction(
        string segment,
        IReadOnlyList<LabelMatch> currentMatches)
    {
        var isCompactQuantity = RoomLabelMatcherHelpers.TryExtractPostWordChestQuantity(segment, out _);
        var existingMatches = currentMatches
            .Select((match, index) => (match, index))
            .Where(found => found.match.Category == LabelCategory.Chest)
            .ToArray();
        // The first chest row is always kept.
        if (existingMatches.Length == 0)
        {
            return RecordAction.Keep;
        }

        var hasRoomAwayChestQuantity = existingMatches
            .Any(found => HasDistinctChestRoomAwayNeighbor(currentMatches, found.match, segment));

        // Glyph-collapsed tokens like `X` are quantity-only carriers. Once any chest quantity-with-kind
        // row exists (XII Buried Chest Searched), drop the bare `X` line instead of emitting a second row
        // or letting the transcript-global score pass reinterpret glyphy XII as XP. × glyphs
        // (U+00D7) belong with the `X` carrier branch here — `CelticKappaPostWordChestQuantityRegex` otherwise
        // gets keyed as "isCompactQuantity" and skips suppression against kind-bearing recalls.
        if (!isCompactQuantity || HasStandaloneAmountOnlySearchBoard(segment))
        {
            // The count is nonzero here, so this branch always skips.
            return existingMatches.Length > 0
                ? RecordAction.Skip
                : RecordAction.Keep;
        }

        // A digit glued to a rare chest kind is kept even when chest rows already exist.
        if (RoomLabelMatcherHelpers.HasDigitAppendedToRareChestKind(segment, emitRareSplice: false))
        {
            return RecordAction.Keep;
        }

        // Without a distinct neighbour in another room, a second compact chest is dropped.
        if (!hasRoomAwayChestQuantity)
        {
            return RecordAction.Skip;
        }

        // Only the first existing chest is compared for stutter.
        var owner = existingMatches[0];

        return RoomLabelMatcherHelpers.IsDuplicateOcrStutter(owner.match.Text, segment)
            ? RecordAction.Skip
            : RecordAction.Keep;
    }

    private static RecordAction GetScoreContainedDuplicateAction(
        string segment,
        IReadOnlyList<LabelMatch> currentMatches)
    {
        // When OCR splinters Buried Chest Searched into XP, the containing match has already been
        // promoted to Buried Chest by MergeRecoveredSplitChestKind. A later XP recall must not append
        // a second Score row for the same digits, even if RecordAction for Buried Chest would otherwise
        // defer to an Exotic owner elsewhere on screen.
        var hasRecoveredBuriedKind = currentMatches.Any(match =>
            match.Category == LabelCategory.Chest
            && match.ExtractionKind == ExtractionKind.ChestBuriedExactFromCompact
            && RoomLabelMatcherHelpers.IsBuriedChestSplitRecoveryText(match.Text)
            && NumericXpLabelMatches(match.Text, segment));
        if (hasRecoveredBuriedKind)
        {
            return RecordAction.Skip;
        }

        var existingChest = currentMatches
            .Select((match, index) => (match, index))
            .Where(found => found.match.Category == LabelCategory.Chest)
            .ToArray();
        var hasCompactChest = existingChest.Any(found =>
            found.match.ExtractionKind == ExtractionKind.ChestQuantityCompact);
        var hasRoomAwayChest = existingChest.Any(found =>
            HasDistinctChestRoomAwayNeighbor(currentMatches, found.match, segment));
        // With no compact chest and no neighbour in another room, the score is kept.
        if (!hasCompactChest && !hasRoomAwayChest)
        {
            return RecordAction.Keep;
        }

        // When nothing matches, FirstOrDefault on a value tuple yields a default tuple with a null
        // match, which is why the next line checks for null.
        var ownerChest = existingChest.FirstOrDefault(found =>
            RoomLabelMatcherHelpers.IsDuplicateOcrStutter(found.match.Text, segment));
        if (ownerChest.match is not null)
        {
            // Same room tile as a rejected Grave/Exotic line: quantity stays on the chest counter, not score.
            if (IsRareGraveOrExoticChestExclusionLine(segment)
                && RoomLabelMatcherHelpers.TryExtractPostWordChestQuantity(ownerChest.match.Text, out _))
            {
                return RecordAction.Skip;
            }

            if (ownerChest.match.ExtractionKind == ExtractionKind.ChestQuantityCompact)
            {
                return RecordAction.Skip;
            }

            return RecordAction.Keep;
        }

        // The score is not a stutter of any chest, but a neighbour in another room still claims
        // the quantity.
        if (hasRoomAwayChest)
        {
            return RecordAction.Skip;
        }

        return RecordAction.Keep;
    }

    private static bool HasDistinctChestRoomAwayNeighbor(
        IReadOnlyList<LabelMatch> currentMatches,
        LabelMatch chestMatch,
        string segment)
    {
        // True only when the chest is compact, the segment is a standalone quantity line that does
        // not stutter it, and the chest belongs to room Vll.
        if (chestMatch.Category != LabelCategory.Chest
            || chestMatch.ExtractionKind != ExtractionKind.ChestQuantityCompact)
        {
            return false;
        }

        if (!IsStandaloneChestQuantityLine(segment)
            || RoomLabelMatcherHelpers.IsDuplicateOcrStutter(chestMatch.Text, segment))
        {
            return false;
        }

        // A bare X carrier + sibling CofreBuriedSpirit already establishes the Spirit chest;
        // let this X-only sibling stand as an independent Chest row (different text → distinct canonicalKeys).
        return chestMatch.OwningRoom == RoomIdentifier.Vll;
    }

    /// <summary>
    /// When a Tesseract line merges adjacent Mist-pillar chest labels, emits both canonical rows so
    /// downstream recall and bleed diagnostics do not drop one chest type. Exotic-only merges stay
    /// single-row (matches exotic quantity filtering).
    /// </summary>
    private static bool AppendMergedChestRecord(
        LabelMatch match,
        List<LabelMatch> output,
        HashSet<string> seen,
        string segment,
        bool isFullChestLine)
    {
        if (match.Category != LabelCategory.Chest || !isFullChestLine)
        {
            return false;
        }

        if (match.ExtractionKind != ExtractionKind.MergedQuantityBands)
        {
            return false;
        }

        var kinds = MergedChestBandKinds(segment);
        // With one kind, or with no kind wanted, this returns false and the caller falls
        // through to the normal single append.
        if (kinds.Count <= 1 || !kinds.Any(IsWantedChestKindSegment))
        {
            return false;
        }

        foreach (var kind in kinds)
        {
            // Synthetic rows get confidence 1.0 and inherit the merged match's room.
            var kindMatch = new LabelMatch(LabelCategory.Chest, kind, 1.0, match.OwningRoom);
            var kindAction = GetContainedDuplicateAction(kind, LabelCategory.Chest, output);
            if (kindAction.ShouldSkip)
            {
                continue;
            }

            // Kinds that would be promoted are not written, and the existing row is left
            // unchanged. seen.Add blocks repeated text.
            if (kindAction.PromotedIndex is null && seen.Add(kindMatch.Text))
            {
                output.Add(kindMatch);
            }
        }

        // This returns true even when every kind was skipped, so the caller adds nothing for the
        // merged match.
        return true;
    }

    /// <summary>
    /// Best-effort ordering for <see cref="TesseractOcrAttemptObserver"/> so dashboards can follow
    /// pass chronology even though internal passes aggregate into one record.
    ///
    /// Stages intentionally interleave room passes because, for example, Spirit-only Grave lines
    /// should be discovered before the generic glyph-collapsed `X` carrier emits a redundant Spirit row.
    /// </summary>
    private static void SynthesizeTemporalOrder(List<RoomMatcherDiagnostic> diagnostics)
    {
        var sequence = 0;

        void Seal(RoomMatcherDiagnostic d)
        {
            // Only unnumbered diagnostics (below 0) get a number, so a diagnostic reached by
            // several stages keeps its first one.
            if (d.Provenance.RecognitionOrder < 0)
            {
                d.Provenance.RecognitionOrder = sequence++;
            }
        }

        // Definite chests are numbered before provisional Spirit X carriers.
        foreach (var chest in diagnostics.Where(static x => x.Category == HaikuStyleOcrGateTestSnapshot.CategoryChest))
        {
            if (!IsProvisionalSpiritChestGlyphX(chest.Text))
            {
                Seal(chest);
            }
        }

        foreach (var chest in diagnostics.Where(static x => x.Category == HaikuStyleOcrGateTestSnapshot.CategoryChest))
        {
            if (IsProvisionalSpiritChestGlyphX(chest.Text))
            {
                Seal(chest);
            }
        }

        foreach (var exotic in diagnostics.Where(static x =>
                     x.Category == HaikuStyleOcrGateTestSnapshot.CategoryChest
                     && IsRareGraveOrExoticChestExclusionLine(x.Text)))
        {
            Seal(exotic);
        }

        foreach (var score in diagnostics.Where(static x => x.Category == HaikuStyleOcrGateTestSnapshot.CategoryScore))
        {
            Seal(score);
        }

        // Within the other categories, menu-header overlap rejects come first. The stable sort
        // keeps list order otherwise.
        foreach (var other in diagnostics.Where(static x =>
                     x.Category != HaikuStyleOcrGateTestSnapshot.CategoryChest
                     && x.Category != HaikuStyleOcrGateTestSnapshot.CategoryScore)
                     .OrderBy(static d => d.Provenance.Kind == ExtractionKind.RejectedChestMenuHeaderOverlap ? 0 : 1))
        {
            Seal(other);
        }

        // Safety net — ensure monotonic sequence if a future category is missed above.
        foreach (var any in diagnostics.Where(static d => d.Provenance.RecognitionOrder < 0)
                     .OrderBy(static d => d.Text, StringComparer.Ordinal))
        {
            // Ordinal text order keeps the numbering deterministic across runs.
            Seal(any);
        }
    }
}
