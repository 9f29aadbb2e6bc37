using Contador.Engine.Buffering;
using Microsoft.Extensions.Logging;
using Contador.Core.Capture;
using Contador.Engine.Diagnostics;
using Contador.Core.Matching;
using Contador.Engine.Pendents;
using Contador.Engine.Primitives;
using Contador.Engine.Shell;
using Contador.Engine.OCR;

namespace Contador.Engine.Services;

/// <summary>
/// Core capture cycle, expedition handling, throttling, and observer emission.
/// </summary>
public sealed partial class FortniteOCRService
{
    /// <summary>
    /// Drives the cheap/slow capture loop: the lightweight desktop watermark gate runs every
    /// <see cref="LowRateWatermarkProbeInterval"/>, the room's Tesseract cascade runs at most once per
    /// settled watermark observation (otherwise throttled by
    /// <see cref="MinimumTesserRepeatInterval"/>), and the <c>recentWatermarkObservationSettlementMs</c>
    /// flag injected into the matcher is computed from the settlement clock rather than from a
    /// hard-coded sentinel.
    /// </summary>
    private async Task<CaptureCycleResult> RunCaptureCycleAsync()
    {
        // Prune before the gate so a long single-stop session cannot accumulate
        // hundreds of settled-watermark keys while the auxiliary gate stays off.
        _pruneWatermarkSettlementLedger(DateTimeOffset.UtcNow);

        // With the watermark enabled, the cycle returns after the gate and never reads the
        // expedition HUD here.
        if (AuxiliaryWatermarkEnabled)
        {
            var gate = await _probeLowRateWatermarkGate(false).ConfigureAwait(false);
            // Settlement needs both an open gate and a recall state that counts as settled.
            var settled = gate.Outcome == WatermarkGateOutcome.GateOpen && GateRecallStateMarksSettled(gate.CurrentRecallState);
            if (settled)
            {
                _registerPendingWatermarkSettlement();
            }

            // This is a cache hit only when the preview key equals the last cascade's key and an
            // outcome is stored. A null key never hits.
            var cachedResultForWatermark = gate.CurrentRecallPreviewDeduplicationCacheKey is { } prospectivePreviewKey
                                           && string.Equals(prospectivePreviewKey, _lastTesseractCascadePreviewDeduplicationKey, StringComparison.Ordinal)
                                           && _lastTesseractCascadeOutcome is { } cachedOutcomeWatermark
                ? cachedOutcomeWatermark
                : (CaptureTesseractCascadeResult?)null;

            // With a 2 s interval and a last evaluation 1.5 s ago, the cascade is not due unless
            // the candidate state changed.
            var lowRateDueNow = DateTimeOffset.UtcNow - _lastTesseractCascadeEvaluationUtc >= ResolveMinimumWatermarkTesserRepeatInterval();

            // A non-null pending gate blocks new bursts, so only one is outstanding at a time.
            if (gate.Outcome == WatermarkGateOutcome.GateOpen
                && (lowRateDueNow || gate.OpenReason == WatermarkGateOpenReason.CandidateStateChanged)
                && cachedResultForWatermark is null
                && _pendingLowRateWatermarkSettlementReorder is null)
            {
                _pendingLowRateWatermarkSettlementReorder = gate;

                // Trigger an immediate rapid probe burst to capture the settled text as soon as the watermark finishes fading in
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await Task.Delay(250).ConfigureAwait(false);
                        var burstGate = await _probeLowRateWatermarkGate(false).ConfigureAwait(false);
                        if (burstGate.Outcome == WatermarkGateOutcome.GateOpen)
                        {
                            await RunCaptureCycleAsync().ConfigureAwait(false);
                        }
                    }
                    catch
                    {
                        // Best effort
                    }
                });
            }

            // The next delay is the repeat interval in milliseconds, truncated to int.
            return new CaptureCycleResult(
                (int)ResolveMinimumWatermarkTesserRepeatInterval().TotalMilliseconds,
                gate.Outcome,
                gate.OpenReason,
                gate.CurrentRecallState,
                gate.CurrentRecallPreviewDeduplicationCacheKey);
        }

        var expeditionFrame = await ReadCurrentExpeditionRoundFrameAsync(CancellationToken.None)
            .ConfigureAwait(false);
        if (expeditionFrame is not null)
        {
            logger.LogDebug("{Label} Fortnite expedition HUD OCR produced chest text without desktop watermark gating.", FortniteDisplayName().LogTag);
            await IngestAndEmitAsync(expeditionFrame, CancellationToken.None).ConfigureAwait(false);
        }

        var (produced, _) = await ReadCurrentExpeditionRoundTextAsync().ConfigureAwait(false);
        if (produced)
        {
            logger.LogInformation(
                "{Label} [OCR cycle] {Cascade} peer-room OCR produced at least one essential/log-worthy Tesseract observation.",
                FortniteDisplayName().LogTag,
                TesseractCascadeDisplayName());
        }
        else
        {
            logger.LogInformation(
                "{Label} [OCR cycle] {Cascade} peer-room OCR produced no log-worthy observations this pass.",
                FortniteDisplayName().LogTag,
                TesseractCascadeDisplayName());
        }

        return new CaptureCycleResult(
            _idleTesseractCascadeStreakCycles is 1 ? _options.IdleStreakFirstPauseMilliseconds : _options.IntervalMilliseconds,
            WatermarkGateOutcome.Idle,
            WatermarkGateOpenReason.None,
            null,
            null);
    }
}
