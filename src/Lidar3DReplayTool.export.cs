/*
 * Estimates one frame-to-frame motion step between two lidar point clouds for export, picks among
 * scan registration, coarse registration, a recent localmap, the motion prediction and zero
 * fallbacks, and records why in a diagnostics record. RegisterExportStep is the entry point. It
 * screens the inputs, registers the sampled current scan against the previous one, runs yaw probes
 * and retries, and checks the result against the prediction. It then decides whether the yaw is
 * preserved, suppressed or passed through before returning. BuildExportStepDiagnostics packs each
 * outcome. The two yaw helpers use raw yaw continuation history (run length, sign, trend) supplied
 * by the caller: one widens a supported turn against a localmap, the other gates yaw preservation.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Numerics;
using DetourCore.Algorithms;
using DetourDance.Lidar3DSLAM;

namespace DetourLite;

internal static partial class Lidar3DReplayTool
{
    /// <summary>
    /// Returns the accepted step. usedFallback is set when a prediction, zero, dampened or coarse
    /// path was taken, and rejected is set only when the final check returns Zero. The trailing
    /// continuation arguments default to 0, so a caller without yaw history gets no raw-trend
    /// support.
    /// </summary>
    private static DetourCore.Algorithms.QT_Transform RegisterExportStep(
        Vector3[] previous,
        Vector3[] current,
        DetourCore.Algorithms.QT_Transform predicted,
        Options options,
        Func<Vector3[]>? recentLocalmapFactory,
        out bool usedFallback,
        out bool rejected,
        out double fastScanRegMs,
        out string reason,
        out ExportStepDiagnostics diagnostics,
        int yawContinuationRun = 0,
        int rawYawContinuationRun = 0,
        int rawYawContinuationSign = 0,
        double rawYawTrendDeg = 0)
    {
        // All out parameters are assigned before any early return, so every exit leaves them
        // defined.
        usedFallback = false;
        rejected = false;
        fastScanRegMs = 0;
        reason = "";
        diagnostics = new ExportStepDiagnostics();
        // Below 30 points on either side no registration runs. The prediction is used only if its
        // translation is at least 25 and it passes the plausibility check, otherwise Zero; the
        // same condition is repeated for the reason text and both must stay in sync.
        if (previous == null || current == null || previous.Length < 30 || current.Length < 30)
        {
            usedFallback = true;
            var fallbackStep = predicted.T.Length() >= 25f && !IsExportImplausible(predicted, options)
                ? StabilizeGroundVehicleStep(predicted)
                : DetourCore.Algorithms.QT_Transform.Zero;
            fallbackStep.computeMat();
            reason = predicted.T.Length() >= 25f && !IsExportImplausible(predicted, options)
                ? $"too few points prev={previous?.Length ?? 0} cur={current?.Length ?? 0}; using predicted step"
                : $"too few points prev={previous?.Length ?? 0} cur={current?.Length ?? 0}; using zero fallback";
            // Score 0 and a default ICP result mark the absence of registration evidence in the
            // diagnostics.
            diagnostics = BuildExportStepDiagnostics(fallbackStep, 0f, default(Lidar3DOdometry.ICP3DResult), reason);
            return fallbackStep;
        }

        if (IsLikelyDuplicateScan(previous, current))
        {
            usedFallback = true;
            var usedPrediction = TryBuildDuplicateScanFallback(predicted, options, out var fallbackStep);
            fallbackStep.computeMat();
            reason = usedPrediction
                ? $"duplicate scan evidence prev={previous.Length} cur={current.Length}; using predicted step"
                : $"duplicate scan evidence prev={previous.Length} cur={current.Length}; using zero fallback";
            // The duplicate-scan path reports score 1, unlike the zero score of the too-few-points
            // and sparse paths.
            diagnostics = BuildExportStepDiagnostics(fallbackStep, 1f, default(Lidar3DOdometry.ICP3DResult), reason);
            return fallbackStep;
        }

        // The sparse-evidence helper decides both the step and its reason text; its step is
        // returned unchanged.
        if (TryUseSparseEvidenceFallback(previous.Length, current.Length, predicted, options, out var sparseStep, out var sparseReason))
        {
            usedFallback = true;
            reason = sparseReason;
            diagnostics = BuildExportStepDiagnostics(sparseStep, 0f, default(Lidar3DOdometry.ICP3DResult), reason);
            return sparseStep;
        }

        var fastWatch = Stopwatch.StartNew();
        // The query size is capped at 2000 whatever options.MaxPoints says; the previous scan is
        // indexed at a 450 spacing and the current scan is downsampled at 350.
        var queryMax = Math.Min(options.MaxPoints, 2000);
        var queryer = new BenchmarkPointQueryer(previous, queryMax, 450f, false, false);
        var sampledCurrent = Downsample(current, 350f, queryMax);
        // Every sampled point gets type 1; the same array is reused by all later registrations
        // that use sampledCurrent.
        var types = Enumerable.Repeat(1, sampledCurrent.Length).ToArray();
        // The first registration is seeded with the prediction; its time alone is reported as
        // fastScanRegMs.
        var fastScanReg = Lidar3DOdometry.RegisterScan(queryer, sampledCurrent, types, predicted, 3, 2, false);
        fastWatch.Stop();
        fastScanRegMs = fastWatch.Elapsed.TotalMilliseconds;
        var bestScore = fastScanReg.score;
        var bestStep = fastScanReg.qt;
        var bestEvidence = fastScanReg;
        // A yaw probe replaces the best step, score and evidence only when it succeeds; reasons
        // accumulate joined by "; ".
        if (TryProbeExportYawSeeds(queryer, sampledCurrent, types, bestStep, bestScore, bestEvidence, predicted, options, 3, out var yawProbe, out var yawProbeReason))
        {
            bestScore = yawProbe.score;
            bestStep = yawProbe.qt;
            bestEvidence = yawProbe;
            reason = string.IsNullOrWhiteSpace(reason) ? yawProbeReason : $"{reason}; {yawProbeReason}";
        }
        // The second probe also receives the raw continuation run and trend, so it can prefer a
        // lower yaw when the prediction is repeated.
        if (TryProbeExportLowerYawForPredictionEcho(queryer, sampledCurrent, types, bestStep, bestScore, bestEvidence, predicted, options, 3, rawYawContinuationRun, rawYawTrendDeg, out var supportedYawProbe, out var supportedYawReason))
        {
            bestScore = supportedYawProbe.score;
            bestStep = supportedYawProbe.qt;
            bestEvidence = supportedYawProbe;
            reason = string.IsNullOrWhiteSpace(reason) ? supportedYawReason : $"{reason}; {supportedYawReason}";
        }
        // Weak means a translation under 25 with score under 0.35, or a score under 0.65 when the
        // prediction is also under 25. Example: step 10, score 0.5 is weak with prediction 10 but
        // not with prediction 40.
        var weakScanReg = bestStep.T.Length() < 25f && (bestScore < 0.35f || (predicted.T.Length() < 25f && bestScore < 0.65f));
        if (weakScanReg)
        {
            var staticGuess = DetourCore.Algorithms.QT_Transform.Zero;
            // The static guess has identity rotation and the centroid difference as translation:
            // previous centroid (100,0,0) and current centroid (60,0,0) give T=(40,0,0).
            staticGuess.T = MeanPoint(previous) - MeanPoint(current);
            staticGuess.computeMat();
            if (!IsExportImplausible(staticGuess, options))
            {
                var staticReg = Lidar3DOdometry.RegisterScan(queryer, sampledCurrent, types, staticGuess, 3, 2, false);
                // The retry wins by beating the score by more than 0.02, or by moving at least 25
                // while keeping max(0.18, 0.8×best). With best 0.3 that is above 0.32, or at least
                // 0.24 for a long step.
                if (!IsExportImplausible(staticReg.qt, options)
                    && (staticReg.score > bestScore + 0.02f || staticReg.qt.T.Length() >= 25f && staticReg.score >= Math.Max(0.18f, bestScore * 0.8f)))
                {
                    bestScore = staticReg.score;
                    bestStep = staticReg.qt;
                    bestEvidence = staticReg;
                    // Weakness is re-evaluated for the replaced step so the fallback check below
                    // sees the new state.
                    weakScanReg = bestStep.T.Length() < 25f && (bestScore < 0.35f || (predicted.T.Length() < 25f && bestScore < 0.65f));
                }
            }
        }
        if (bestScore < 0.18f || weakScanReg || IsExportImplausible(bestStep, options))
        {
            usedFallback = true;
            // The reason names the first matching cause, in the order low score, weak step,
            // implausible step.
            var fallbackReason = bestScore < 0.18f
                ? $"low scanreg score {bestScore:0.000}"
                : weakScanReg
                    ? $"weak static step score={bestScore:0.000} t={bestStep.T.Length():0.0}"
                    : $"implausible scanreg t={bestStep.T.Length():0.0} rot={RotationDegrees(bestStep):0.00}";
            // With fewer than 600 points on either side and a usable prediction, the prediction is
            // returned before the coarse search is tried.
            if (previous.Length < 600 || current.Length < 600)
            {
                if (predicted.T.Length() >= 25f && !IsExportImplausible(predicted, options))
                {
                    reason = $"{fallbackReason}; sparse scan evidence prev={previous.Length} cur={current.Length}; using predicted step";
                    var sparsePrediction = StabilizeGroundVehicleStep(predicted);
                    sparsePrediction.computeMat();
                    diagnostics = BuildExportStepDiagnostics(sparsePrediction, bestScore, bestEvidence, reason);
                    return sparsePrediction;
                }
            }
            var coarsePoints = Math.Min(queryMax, 1800);
            // The coarse budget is options.BudgetMs clamped to 40–90 ms, and its early-accept
            // score never exceeds 0.68.
            var coarse = CoarsePointCloudRegistration3D.Register(previous, current, predicted, new CoarsePointCloudRegistration3D.Options
            {
                MaxPoints = coarsePoints,
                VoxelSize = 450f,
                MatchVoxelSize = 600f,
                MaxMatchDistance = 1800f,
                IcpIterations = 3,
                TimeBudgetMs = Math.Min(90, Math.Max(40, options.BudgetMs)),
                EarlyAcceptScore = Math.Min(0.68f, options.EarlyAcceptScore)
            });
            // Coarse is taken if plausible and either the best score was below 0.12 or coarse
            // reaches 75% of it; e.g. best 0.16 needs coarse ≥ 0.12.
            if (coarse.success && !IsExportImplausible(coarse.qt, options) && (bestScore < 0.12f || coarse.score >= bestScore * 0.75f))
            {
                // bestEvidence is not replaced here, so if refinement fails the coarse score
                // travels with the earlier ICP evidence.
                bestScore = coarse.score;
                bestStep = coarse.qt;
                // The coarse step is refined against the previous scan and kept only at 70% or
                // more of the coarse score.
                var refined = Lidar3DOdometry.RegisterScan(queryer, sampledCurrent, types, bestStep, 3, 2, false);
                if (!IsExportImplausible(refined.qt, options) && refined.score >= bestScore * 0.7f)
                {
                    bestScore = refined.score;
                    bestStep = refined.qt;
                    bestEvidence = refined;
                }
            }
            else
            {
                // Only a rejected coarse result overwrites the reason; when coarse is accepted the
                // fallback cause is not added to the reason, and the step can still be rejected by
                // the final check.
                reason = $"{fallbackReason}; coarse success={coarse.success} score={coarse.score:0.000} t={coarse.qt.T.Length():0.0} rot={RotationDegrees(coarse.qt):0.00} reason={coarse.reason}";
            }
        }
        // A severe inconsistency returns the stabilized prediction at once, without trying the
        // localmap.
        if (IsExportMotionInconsistent(bestStep, predicted, out var inconsistencyReason))
        {
            if (ShouldUsePredictionFallback(bestStep, predicted))
            {
                usedFallback = true;
                var hardPrediction = StabilizeGroundVehicleStep(predicted);
                hardPrediction.computeMat();
                reason = $"{inconsistencyReason}; severe inconsistency, using predicted step without localmap rescue";
                diagnostics = BuildExportStepDiagnostics(hardPrediction, bestScore, bestEvidence, reason);
                return hardPrediction;
            }
            // A localmap rescue has no ICP result here, so evidence is reset to default and
            // diagnostics lose observability fields.
            if (TryRegisterExportLocalmap(current, sampledCurrent, types, predicted, recentLocalmapFactory, options, bestScore, out var localmapStep, out var localmapScore, out var localmapReason))
            {
                bestStep = localmapStep;
                bestScore = localmapScore;
                bestEvidence = default(Lidar3DOdometry.ICP3DResult);
                reason = $"{inconsistencyReason}; recent localmap accepted score={localmapScore:0.000} {localmapReason}";
            }
            else if (predicted.T.Length() >= 25f && !IsExportImplausible(predicted, options))
            {
                if (ShouldUsePredictionFallback(bestStep, predicted))
                {
                    usedFallback = true;
                    var predictionStep = StabilizeGroundVehicleStep(predicted);
                    predictionStep.computeMat();
                    reason = $"{inconsistencyReason}; recent localmap rejected {localmapReason}; using predicted step";
                    diagnostics = BuildExportStepDiagnostics(predictionStep, bestScore, bestEvidence, reason);
                    return predictionStep;
                }
                // Without a prediction fallback the inconsistent scan step is kept and continues
                // to the final checks.
                reason = $"{inconsistencyReason}; recent localmap rejected {localmapReason}; keeping scan step";
            }
            else
            {
                reason = $"{inconsistencyReason}; recent localmap rejected {localmapReason}; no valid prediction";
            }
        }
        else if (TryDampenWeakExportTranslation(bestStep, predicted, bestScore, out var weakDampenedStep, out var weakMoveReason))
        {
            usedFallback = true;
            bestStep = weakDampenedStep;
            reason = string.IsNullOrWhiteSpace(reason) ? weakMoveReason : $"{reason}; {weakMoveReason}";
        }
        else if (TryDampenExportMotion(bestStep, predicted, bestScore, out var dampenedStep, out var dampenedReason))
        {
            usedFallback = true;
            bestStep = dampenedStep;
            // General dampening replaces the reason, dropping earlier probe reasons.
            reason = dampenedReason;
        }
        // A score under 0.05 or an implausible step returns Zero with rejected set; an existing
        // reason is kept instead of the generic one.
        if (bestScore < 0.05f || IsExportImplausible(bestStep, options))
        {
            rejected = true;
            if (string.IsNullOrWhiteSpace(reason))
                reason = bestScore < 0.05f
                    ? $"final score {bestScore:0.000} below 0.050"
                    : $"final implausible t={bestStep.T.Length():0.0} rot={RotationDegrees(bestStep):0.00}";
            diagnostics = BuildExportStepDiagnostics(DetourCore.Algorithms.QT_Transform.Zero, bestScore, bestEvidence, reason);
            return DetourCore.Algorithms.QT_Transform.Zero;
        }

        bestStep.computeMat();
        // The yaw is captured before suppression and stabilization so diagnostics report the
        // registered yaw.
        var acceptedYaw = NormalizeDegrees(YawDegrees(bestStep));
        var preserveWeakYaw = ShouldPreserveContinuingRawExportYaw(bestStep, bestScore, bestEvidence, predicted, yawContinuationRun, rawYawContinuationRun, rawYawContinuationSign, rawYawTrendDeg, out var weakYawReason);
        if (preserveWeakYaw)
        {
            reason = string.IsNullOrWhiteSpace(reason) ? weakYawReason : $"{reason}; {weakYawReason}";
        }
        // Suppression is skipped when raw continuity preserves the yaw. When it fires, rotation
        // becomes identity and translation is kept, but usedFallback is set only if the zero-yaw
        // candidate was selected.
        if (!preserveWeakYaw && TrySuppressUnobservedExportYaw(queryer, sampledCurrent, types, bestStep, bestScore, bestEvidence, predicted, yawContinuationRun, out var yawReason, out var yawZeroSelected, out var yawUsedZeroEquivalent, out var acceptedEval, out var zeroEval))
        {
            if (yawZeroSelected)
                usedFallback = true;
            bestStep = DetourCore.Algorithms.QT_Transform.Create(Quaternion.Identity, bestStep.T);
            reason = string.IsNullOrWhiteSpace(reason) ? yawReason : $"{reason}; {yawReason}";
            // These diagnostics record the step before StabilizeGroundVehicleStep runs.
            diagnostics = BuildExportStepDiagnostics(bestStep, bestScore, bestEvidence, reason, yawUsedZeroEquivalent, acceptedEval, zeroEval, false, acceptedYaw, rawYawTrendDeg);
        }
        // Every non-rejected result that reaches this line is stabilized, including suppressed and
        // dampened steps.
        bestStep = StabilizeGroundVehicleStep(bestStep);
        bestStep.computeMat();
        // BuildExportStepDiagnostics turns a null reason into "", so a null Reason means
        // diagnostics were not built at the suppression step.
        if (diagnostics.Reason == null)
            diagnostics = BuildExportStepDiagnostics(bestStep, bestScore, bestEvidence, reason, rawStepYawDeg: acceptedYaw, rawYawTrendDeg: rawYawTrendDeg, preserveWeakYaw: preserveWeakYaw);
        else if (preserveWeakYaw)
            diagnostics.PreserveWeakYaw = true;
        return bestStep;
    }

    /// <summary>
    /// Evaluations with success false contribute 0 score and rmse. rawStepYawDeg defaults to NaN,
    /// which makes the method derive yaw from the step itself.
    /// </summary>
    private static ExportStepDiagnostics BuildExportStepDiagnostics(
        DetourCore.Algorithms.QT_Transform step,
        float score,
        Lidar3DOdometry.ICP3DResult evidence,
        string reason,
        bool zeroYawEquivalent = false,
        Lidar3DOdometry.ScanRegPoseEvaluation acceptedYawEval = default,
        Lidar3DOdometry.ScanRegPoseEvaluation zeroYawEval = default,
        bool preserveWeakYaw = false,
        double rawStepYawDeg = double.NaN,
        double rawYawTrendDeg = 0.0)
    {
        if (double.IsNaN(rawStepYawDeg) || double.IsInfinity(rawStepYawDeg))
        {
            // The yaw is read only after computeMat has run on the step.
            step.computeMat();
            rawStepYawDeg = NormalizeDegrees(YawDegrees(step));
        }
        return new ExportStepDiagnostics
        {
            Score = score,
            AcceptedScore = acceptedYawEval.success ? acceptedYawEval.score : 0f,
            AcceptedRmse = acceptedYawEval.success ? acceptedYawEval.rmse : 0f,
            ZeroYawScore = zeroYawEval.success ? zeroYawEval.score : 0f,
            ZeroYawRmse = zeroYawEval.success ? zeroYawEval.rmse : 0f,
            ZeroYawEquivalent = zeroYawEquivalent,
            RawStepYawDeg = rawStepYawDeg,
            RawYawTrendDeg = rawYawTrendDeg,
            YawObservability = evidence.yawObservability,
            YawInformation = evidence.yawInformation,
            CorrespondenceCount = evidence.correspondenceCount,
            YawDegenerate = evidence.yawDegenerate,
            PreserveWeakYaw = preserveWeakYaw,
            Reason = reason ?? ""
        };
    }

    /// <summary>
    /// Tries to widen the yaw of a scan step that a long raw yaw run already supports, scoring
    /// larger-yaw candidates against a recent localmap. On any failed gate it returns false with
    /// the outputs equal to the scan inputs.
    /// </summary>
    private static bool TryRefineSupportedTurnWithRecentLocalmap(
        Vector3[] current,
        Vector3[] sampledCurrent,
        int[] types,
        DetourCore.Algorithms.QT_Transform scanStep,
        float scanScore,
        Lidar3DOdometry.ICP3DResult scanEvidence,
        DetourCore.Algorithms.QT_Transform predicted,
        Func<Vector3[]>? recentLocalmapFactory,
        Options options,
        int rawYawContinuationRun,
        double rawYawTrendDeg,
        out DetourCore.Algorithms.QT_Transform adjusted,
        out float adjustedScore,
        out Lidar3DOdometry.ICP3DResult adjustedEvidence,
        out string reason)
    {
        adjusted = scanStep;
        adjustedScore = scanScore;
        adjustedEvidence = scanEvidence;
        reason = "";

        // Needs a localmap factory, at least 300 current points and a prediction moving at least
        // 8.
        if (recentLocalmapFactory == null || current == null || current.Length < 300 || predicted.T.Length() < 8f)
            return false;

        scanStep.computeMat();
        predicted.computeMat();
        var stepYaw = NormalizeDegrees(YawDegrees(scanStep));
        var stepAbs = Math.Abs(stepYaw);
        var predictionYaw = NormalizeDegrees(YawDegrees(predicted));
        var predictionAbs = Math.Abs(predictionYaw);

        // Step yaw must lie in 0.18–1.65 degrees, prediction yaw at least 0.12, and both must turn
        // the same way.
        if (stepAbs < 0.18 || stepAbs > 1.65 || predictionAbs < 0.12 || Math.Sign(stepYaw) != Math.Sign(predictionYaw))
            return false;

        var rawSupportsStep = Math.Abs(rawYawTrendDeg) >= 0.8 && Math.Sign(stepYaw) == Math.Sign(rawYawTrendDeg);
        // Requires a raw run of at least 8 and a raw trend of at least 0.8 degrees matching the
        // step's sign.
        if (!(rawYawContinuationRun >= 8 && rawSupportsStep))
            return false;

        // Only even run lengths pass: run 8 or 10 continues, run 9 returns false.
        if ((rawYawContinuationRun & 1) != 0)
            return false;

        var scanXy = new Vector2(scanStep.T.X, scanStep.T.Y).Length();
        // A correspondence count of 0 skips the 620 minimum; otherwise the translation must stay
        // within 900 and the score at least 0.34.
        if (scanXy > 900f || scanScore < 0.34f || (scanEvidence.correspondenceCount > 0 && scanEvidence.correspondenceCount < 620))
            return false;

        // The factory is called only after the cheap gates, and the localmap must hold at least
        // 2200 points.
        var recentLocalmap = recentLocalmapFactory();
        if (recentLocalmap.Length < 2200)
            return false;

        var localQueryMax = Math.Min(options.MaxPoints, 2200);
        var sampledLocal = sampledCurrent != null && sampledCurrent.Length > 0
            ? sampledCurrent
            : Downsample(current, 350f, localQueryMax);
        if (sampledLocal.Length < 360)
            return false;

        // Given types are reused only when they match the sample length, else all points get type
        // 1.
        var localTypes = types != null && types.Length == sampledLocal.Length
            ? types
            : Enumerable.Repeat(1, sampledLocal.Length).ToArray();
        var localmapQueryer = new BenchmarkPointQueryer(recentLocalmap, Math.Max(localQueryMax, 3200), 420f, false, false);
        // The correspondence minimum is half the samples clamped to 360–1200: 1000 samples give
        // 500, 3000 give 1200.
        var minCorr = Math.Min(1200, Math.Max(360, sampledLocal.Length / 2));
        // The unmodified scan step scored on the localmap is the baseline all gains are measured
        // from.
        if (!Lidar3DOdometry.TryEvaluateScanRegPoseScore(localmapQueryer, sampledLocal, localTypes, scanStep, minCorr, out var scanPoseLocal))
            return false;

        var sign = Math.Sign(stepYaw);
        // extraDeg is 14% of the step yaw clamped to 0.04–0.14. Example stepAbs 0.5 gives extra
        // 0.07, maxYaw 0.57, and candidates 0.5245, 0.5455, 0.57, 0.54 and min(0.57, prediction +
        // 0.0455).
        var extraDeg = Math.Min(0.14, Math.Max(0.04, stepAbs * 0.14));
        var maxYaw = Math.Min(1.85, stepAbs + extraDeg);
        var candidates = new List<double>
        {
            stepAbs + extraDeg * 0.35,
            stepAbs + extraDeg * 0.65,
            stepAbs + extraDeg,
            Math.Min(maxYaw, stepAbs * 1.08),
            Math.Min(maxYaw, predictionAbs + extraDeg * 0.65)
        };

        var best = scanStep;
        var bestScore = scanScore;
        var bestEvidence = scanEvidence;
        var bestPoseLocal = scanPoseLocal;
        var bestLocalScoreGain = 0f;
        var bestLocalRmseGain = 0f;
        var bestAbs = stepAbs;
        var bestChanged = false;

        foreach (var candidateAbsRaw in candidates)
        {
            var candidateAbs = Math.Min(maxYaw, candidateAbsRaw);
            // Candidates must exceed the step yaw by more than 0.025; in the example above 0.5245
            // is skipped.
            if (candidateAbs <= stepAbs + 0.025 || candidateAbs > 2.35)
                continue;

            var candidateYaw = sign * candidateAbs;
            // Each seed is a pure rotation about Z with the scan translation, registered against
            // the localmap.
            var seed = DetourCore.Algorithms.QT_Transform.Create(Quaternion.CreateFromAxisAngle(Vector3.UnitZ, (float)(candidateYaw * Math.PI / 180.0)), scanStep.T);
            seed.computeMat();
            var localScan = Lidar3DOdometry.RegisterScan(localmapQueryer, sampledLocal, localTypes, seed, 4, 2, false);
            if (localScan.score <= 0f || IsExportImplausible(localScan.qt, options))
                continue;

            var candidate = StabilizeGroundVehicleStep(localScan.qt);
            candidate.computeMat();
            var candidateYawDeg = NormalizeDegrees(YawDegrees(candidate));
            var candidateYawAbs = Math.Abs(candidateYawDeg);
            // After registration the yaw must still exceed the step by more than 0.02, stay within
            // maxYaw + 0.025 and keep the sign.
            if (candidateYawAbs <= stepAbs + 0.02 || candidateYawAbs > maxYaw + 0.025 || Math.Sign(candidateYawDeg) != sign)
                continue;

            if (IsExportMotionInconsistent(candidate, predicted, out _))
                continue;

            if (!Lidar3DOdometry.TryEvaluateScanRegPoseScore(localmapQueryer, sampledLocal, localTypes, candidate, minCorr, out var candidateLocal))
                continue;

            // Positive gains mean improvement: score up, rmse down.
            var localScoreGain = candidateLocal.score - scanPoseLocal.score;
            var localRmseGain = scanPoseLocal.rmse - candidateLocal.rmse;
            var clearLocalWin = localScoreGain >= 0.010f;
            // Treat flat localmap replay as a must-win case: keep scanreg when
            // the extra yaw is cosmetic.
            var sameLocalHandoff = localScoreGain >= -0.001f && localRmseGain >= 25f;
            // This route also requires the localmap registration score to stay at least 0.38 and
            // within 0.05 of the scan score.
            var strongFlatLocalWin = localScoreGain >= 0.002f && localRmseGain >= 10f && localScan.score >= Math.Max(0.38f, scanScore - 0.05f);
            if (!(clearLocalWin || sameLocalHandoff || strongFlatLocalWin))
                continue;

            // The first winning candidate is taken. A later one replaces it with a score higher by
            // over 0.001, or a score within 0.001 and rmse lower by over 2, or both tied and a
            // larger yaw.
            if (!bestChanged
                || candidateLocal.score > bestPoseLocal.score + 0.001f
                || (Math.Abs(candidateLocal.score - bestPoseLocal.score) <= 0.001f && candidateLocal.rmse < bestPoseLocal.rmse - 2f)
                || (Math.Abs(candidateLocal.score - bestPoseLocal.score) <= 0.001f && Math.Abs(candidateLocal.rmse - bestPoseLocal.rmse) <= 2f && candidateYawAbs > bestAbs))
            {
                best = candidate;
                // The reported score is the larger of the registration and pose-evaluation scores.
                bestScore = Math.Max(localScan.score, candidateLocal.score);
                bestEvidence = localScan;
                bestPoseLocal = candidateLocal;
                // Logged as the first value of "gain=".
                bestLocalScoreGain = localScoreGain;
                bestLocalRmseGain = localRmseGain;
                bestAbs = candidateYawAbs;
                bestChanged = true;
            }
        }

        if (!bestChanged)
            return false;

        adjusted = best;
        adjustedScore = bestScore;
        adjustedEvidence = bestEvidence;
        reason = $"turn-localmap yaw refined yaw={stepYaw:0.000}->{NormalizeDegrees(YawDegrees(best)):0.000}deg rawRun={rawYawContinuationRun} rawTrend={rawYawTrendDeg:0.000} xy={scanXy:0.0} scanScore={scanScore:0.000} lmPts={recentLocalmap.Length} lmScore={scanPoseLocal.score:0.000}->{bestPoseLocal.score:0.000} lmRmse={scanPoseLocal.rmse:0.0}->{bestPoseLocal.rmse:0.0} gain={bestLocalScoreGain:0.000}/{bestLocalRmseGain:0.0}";
        return true;
    }
    /// <summary>
    /// Decides whether the accepted yaw is kept, which makes the caller skip yaw suppression. The
    /// yaw must have raw-continuity support, survive several vetoes and match at least one bounded
    /// switch pattern.
    /// </summary>
    private static bool ShouldPreserveContinuingRawExportYaw(
        DetourCore.Algorithms.QT_Transform step,
        float score,
        Lidar3DOdometry.ICP3DResult evidence,
        DetourCore.Algorithms.QT_Transform predicted,
        int acceptedYawContinuationRun,
        int rawYawContinuationRun,
        int rawYawContinuationSign,
        double rawYawTrendDeg,
        out string reason)
    {
        reason = "";
        step.computeMat();
        predicted.computeMat();

        var yawDeg = NormalizeDegrees(YawDegrees(step));
        var yawAbs = Math.Abs(yawDeg);
        // Only yaws between 0.035 and 3.0 degrees are considered.
        if (yawAbs < 0.035 || yawAbs > 3.0)
            return false;

        var yawSign = Math.Sign(yawDeg);
        var rawAbs = Math.Abs(rawYawTrendDeg);
        // Support comes from a run of at least 2 with a matching sign, or a raw trend of at least
        // 0.28 degrees with the same sign.
        var rawSupportsYaw = rawYawContinuationRun >= 2 && rawYawContinuationSign != 0 && yawSign == rawYawContinuationSign;
        var strongRawSupportsYaw = rawAbs >= 0.28 && yawSign == Math.Sign(rawYawTrendDeg);
        if (!rawSupportsYaw && !strongRawSupportsYaw)
            return false;

        var xy = new Vector2(step.T.X, step.T.Y).Length();
        if (xy >= 1900f)
            return false;

        var predictionYaw = NormalizeDegrees(YawDegrees(predicted));
        var predictionAbs = Math.Abs(predictionYaw);
        var yawDiff = Math.Abs(NormalizeDegrees(yawDeg - predictionYaw));
        var predictionSameSign = predictionAbs >= 0.035 && yawSign == Math.Sign(predictionYaw);
        // An echo is a step almost equal to the prediction (yaw within 0.035, translation within
        // 10) with score under 0.78 and an accepted run under 4; it is checked at the end.
        var repeatedHandoffEcho = predicted.T.Length() >= 25f
            && yawDiff < 0.035
            && (step.T - predicted.T).Length() < 10f
            && yawAbs >= 0.08
            && score < 0.78f
            && acceptedYawContinuationRun < 4;
        // With at least 30 correspondences, degenerate or weakly observed yaw vetoes preservation;
        // below 30 this check is skipped.
        if (evidence.correspondenceCount >= 30
            && (evidence.yawDegenerate || evidence.yawObservability < 0.10f || evidence.yawInformation < 8f))
        {
            return false;
        }
        var lowObservabilityMidYawReplay = yawAbs >= 0.08 && yawAbs <= 0.22
                                           && xy < 90f
                                           && score >= 0.78f
                                           && evidence.yawObservability < 0.76f
                                           && score < 0.93f
                                           && evidence.correspondenceCount < 1600;
        if (lowObservabilityMidYawReplay)
            return false;

        // Since strong support needs a matching trend sign, this veto can only apply when support
        // came from the run sign while a trend of at least 0.45 points the other way.
        var canReinterpretWeakRaw = rawAbs >= 0.45
                                    && yawSign != Math.Sign(rawYawTrendDeg)
                                    && xy < 100f
                                    && yawAbs <= 1.65;
        if (canReinterpretWeakRaw)
            return false;

        // A well-matched step near zero translation with observability under 0.95 is not preserved
        // and goes to the suppression check instead.
        var strongScanReplay = yawAbs >= 0.08
                               && yawAbs <= 1.65
                               && xy < 100f
                               && score >= 0.58f
                               && evidence.correspondenceCount >= 900
                               && evidence.yawObservability < 0.95f;
        if (strongScanReplay)
            return false;

        // Large raw yaw can be a real turn-in-place, a deformed map, or a bad
        // line association. Do not let the continuing-yaw shortcut admit only a
        // weakly observed large yaw; require strong scanreg evidence together
        // with a sufficiently long raw run.
        var trustedLargeRawRun = yawAbs <= 2.6
                                 || (score >= 0.38f && evidence.correspondenceCount >= 620 && evidence.yawObservability >= 0.92f);
        var largeRawTurnAllowed = (yawAbs > 1.65
                                   && rawYawContinuationRun >= 5
                                   && xy < 650f
                                   && score >= 0.32f
                                   && evidence.correspondenceCount >= 500
                                   && evidence.yawObservability >= 0.82f
                                   && trustedLargeRawRun);
        // Above 1.65 degrees only the large-turn route can keep the yaw.
        if (yawAbs > 1.65 && !largeRawTurnAllowed)
            return false;

        // This route requires the same-sign strong trend, a small yaw of 0.04–0.35 and a
        // translation between 180 and 1300.
        var strongOppositeRawTurn = strongRawSupportsYaw
                                    && yawAbs >= 0.04
                                    && yawAbs <= 0.35
                                    && xy >= 180f
                                    && xy < 1300f
                                    && score >= 0.36f
                                    && evidence.correspondenceCount >= 540
                                    && evidence.yawObservability >= 0.82f;
        // Any one of five routes suffices; longer raw runs allow smaller yaws but ask for more
        // score, correspondences and observability.
        var boundedObservableSwitch = largeRawTurnAllowed
                                      || strongOppositeRawTurn || (yawAbs >= 0.18
                                                                 && yawAbs <= 1.65
                                                                 && rawYawContinuationRun >= 2
                                                                 && score >= 0.36f
                                                                 && evidence.correspondenceCount >= 500
                                                                 && evidence.yawObservability >= 0.62f)
                                                || (yawAbs >= 0.08
                                                    && yawAbs <= 1.65
                                                    && rawYawContinuationRun >= 3
                                                    && score >= 0.38f
                                                    && evidence.correspondenceCount >= 540
                                                    && evidence.yawObservability >= 0.70f)
                                                || (yawAbs >= 0.035
                                                    && yawAbs <= 1.65
                                                    && rawYawContinuationRun >= 5
                                                    && score >= 0.42f
                                                    && evidence.correspondenceCount >= 580
                                                    && evidence.yawObservability >= 0.78f);
        if (!boundedObservableSwitch)
            return false;
        // An echo with score below 0.46 still passes with observability 0.86 and 680
        // correspondences, or a same-sign prediction, run of at least 5 and yaw difference within
        // 0.18.
        if (repeatedHandoffEcho && !(score >= 0.46f))
        {
            if (!(evidence.yawObservability >= 0.86f && evidence.correspondenceCount >= 680)
                && !(predictionSameSign && rawYawContinuationRun >= 5 && yawDiff <= 0.18))
            {
                return false;
            }
        }

        reason = $"raw-continuity yaw preserved yaw={yawAbs:0.000}deg rawRun={rawYawContinuationRun} rawTrend={rawYawTrendDeg:0.000} acceptedRun={acceptedYawContinuationRun} xy={xy:0.0} score={score:0.000} yawObs={evidence.yawObservability:0.000} corr={evidence.correspondenceCount} predDiff={yawDiff:0.000}";
        return true;
    }
}
