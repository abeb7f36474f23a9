/*
 * Three helpers that second-guess the yaw of an exported scan registration result. The first two
 * re-run RegisterScan from yaw-rotated seeds at the same translation, with the static
 * ScanRegShallowExploration flag set during the probes and reset to false in a finally block. The
 * seed probe looks for nonzero yaw when the best result has essentially none. The prediction-echo
 * probe looks for a smaller same-sign yaw when the result closely matches the prediction. The
 * local-map gate scores the step and a yaw-capped copy against a recent local map, then either
 * returns the capped pose or sets preserveYaw to keep the original yaw.
 */
using DetourCore.Algorithms;
using DetourCore.Debug;
using DetourDance.Lidar3DSLAM;
using System;
using System.Linq;
using System.Numerics;
using Console = System.Console;

namespace DetourLite;

internal static partial class Lidar3DReplayTool

{
    /// <summary>
    /// Runs only when the best pose has moved at least 220 in the XY plane, scores at least 0.18,
    /// is plausible, and has yaw within 0.004 deg of zero. Returns true only if some seed beat the
    /// running best; otherwise improved stays bestEvidence and reason stays empty.
    /// </summary>
    private static bool TryProbeExportYawSeeds(DetourDance.Lidar3DSLAM.Lidar3DOdometry.Queryer3D queryer, Vector3[] sampledCurrent, int[] types, QT_Transform bestQt, float bestScore, DetourDance.Lidar3DSLAM.Lidar3DOdometry.ICP3DResult bestEvidence, QT_Transform predicted, Options options, int nIters, out DetourDance.Lidar3DSLAM.Lidar3DOdometry.ICP3DResult improved, out string reason)
    {
        improved = bestEvidence;
        reason = "";
        // Matrices are built on both poses before any yaw is read from them.
        bestQt.computeMat();
        predicted.computeMat();
        float planarDistance = new Vector2(bestQt.T.X, bestQt.T.Y).Length();
        if (planarDistance < 220f || bestScore < 0.18f || IsExportImplausible(bestQt, options))
        {
            return false;
        }
        if (Math.Abs(NormalizeDegrees(YawDegrees(bestQt))) > 0.004)
        {
            return false;
        }
        // Seed size grows with planar distance: 300 gives 0.2 deg, 500 gives 0.38, and 1000 gives
        // 0.65.
        double seedYaw = ((planarDistance >= 900f) ? 0.65 : ((planarDistance >= 450f) ? 0.38 : 0.2));
        double predictedYaw = NormalizeDegrees(YawDegrees(predicted));
        // A nonzero predicted yaw (at least 0.006 deg) is tried first in both signs, then ±seedYaw
        // and ±half of it. For example, predicted 0.1 at distance 500 gives {0.1, -0.1, 0.38,
        // -0.38, 0.19, -0.19}.
        double[] seeds = ((Math.Abs(predictedYaw) >= 0.006) ? new double[6] { predictedYaw, 0.0 - predictedYaw, seedYaw, 0.0 - seedYaw, seedYaw * 0.5, (0.0 - seedYaw) * 0.5 } : new double[4] { seedYaw, 0.0 - seedYaw, seedYaw * 0.5, (0.0 - seedYaw) * 0.5 });
        DetourDance.Lidar3DSLAM.Lidar3DOdometry.ICP3DResult best = bestEvidence;
        float bestSeedScore = bestScore;
        // An RMSE that is not positive is treated as unknown, so any real candidate RMSE yields a
        // large rmseGain.
        float bestSeedRmse = ((bestEvidence.rmse > 0f) ? bestEvidence.rmse : float.MaxValue);
        bool improvedAny = false;
        // The flag is global state, and the finally block clears it even if RegisterScan throws.
        // It is set to false rather than restored to its previous value.
        DetourDance.Lidar3DSLAM.Lidar3DOdometry.ScanRegShallowExploration = true;
        DetourDance.Lidar3DSLAM.Lidar3DOdometry.ICP3DResult refined;
        try
        {
            foreach (double seedDeg in seeds)
            {
                // Near-zero seeds would just repeat the zero-yaw start, so they are skipped.
                if (Math.Abs(seedDeg) < 0.006)
                {
                    continue;
                }
                // The seed rotates about Z only and keeps the best translation.
                QT_Transform seedPose = QT_Transform.Create(Quaternion.CreateFromAxisAngle(Vector3.UnitZ, (float)(seedDeg * Math.PI / 180.0)), bestQt.T);
                seedPose.computeMat();
                DetourDance.Lidar3DSLAM.Lidar3DOdometry.ICP3DResult candidate = DetourDance.Lidar3DSLAM.Lidar3DOdometry.RegisterScan(queryer, sampledCurrent, types, seedPose, nIters, 2, false);
                if (!IsExportImplausible(candidate.qt, options))
                {
                    candidate.qt.computeMat();
                    // Candidates that converge back to near-zero yaw are discarded.
                    if (!(Math.Abs(NormalizeDegrees(YawDegrees(candidate.qt))) < 0.006))
                    {
                        float scoreGain = candidate.score - bestSeedScore;
                        float rmseGain = bestSeedRmse - candidate.rmse;
                        // There are three acceptance routes: a score gain of at least 0.004; a
                        // score drop of at most 0.001 with RMSE down by at least 8; or a near-tie
                        // (drop of at most 0.0005, RMSE not worse) backed by at least 850
                        // correspondences, yaw observability of at least 0.35, and a
                        // non-degenerate yaw. Each acceptance raises the bar for later seeds.
                        bool clearScoreGain = scoreGain >= 0.004f;
                        bool rmseImproved = scoreGain >= -0.001f && rmseGain >= 8f;
                        bool observableTie = scoreGain >= -0.0005f && rmseGain >= 0f && candidate.correspondenceCount >= 850 && candidate.yawObservability >= 0.35f && !candidate.yawDegenerate;
                        if (clearScoreGain || rmseImproved || observableTie)
                        {
                            best = candidate;
                            bestSeedScore = candidate.score;
                            bestSeedRmse = candidate.rmse;
                            improvedAny = true;
                        }
                    }
                }
            }
        }
        finally
        {
            DetourDance.Lidar3DSLAM.Lidar3DOdometry.ScanRegShallowExploration = false;
        }
        if (!improvedAny)
        {
            return false;
        }
        // A final full-exploration refinement from the winner is kept only if it is plausible and
        // loses no more than 0.002 score. Otherwise the seed result stands.
        refined = DetourDance.Lidar3DSLAM.Lidar3DOdometry.RegisterScan(queryer, sampledCurrent, types, best.qt, nIters, 2, false);
        if (refined.score >= bestSeedScore - 0.002f && !IsExportImplausible(refined.qt, options))
        {
            best = refined;
        }
        improved = best;
        reason = $"yaw seed improved zero-yaw scan score={bestScore:0.000}->{improved.score:0.000} rmse={bestEvidence.rmse:0.0}->{improved.rmse:0.0} yaw={Math.Abs(NormalizeDegrees(YawDegrees(improved.qt))):0.000}deg";
        return true;
    }

    /// <summary>
    /// Targets results with yaw magnitude between 0.16 and 1.35 deg, distance between 360 and 1800,
    /// and score between 0.18 and 0.8, whose yaw and translation sit close to the prediction. It
    /// tries smaller same-sign yaw seeds and accepts one whose score and RMSE losses stay within
    /// score-tiered limits.
    /// </summary>
    private static bool TryProbeExportLowerYawForPredictionEcho(DetourDance.Lidar3DSLAM.Lidar3DOdometry.Queryer3D queryer, Vector3[] sampledCurrent, int[] types, QT_Transform bestQt, float bestScore, DetourDance.Lidar3DSLAM.Lidar3DOdometry.ICP3DResult bestEvidence, QT_Transform predicted, Options options, int nIters, int rawYawContinuationRun, double rawYawTrendDeg, out DetourDance.Lidar3DSLAM.Lidar3DOdometry.ICP3DResult adjusted, out string reason)
    {
        adjusted = bestEvidence;
        reason = "";
        if (queryer == null || sampledCurrent == null || sampledCurrent.Length < 120)
        {
            return false;
        }
        bestQt.computeMat();
        predicted.computeMat();
        double yaw = NormalizeDegrees(YawDegrees(bestQt));
        double absYaw = Math.Abs(yaw);
        float planarDistance = new Vector2(bestQt.T.X, bestQt.T.Y).Length();
        if (absYaw < 0.16 || absYaw > 1.35 || planarDistance < 360f || planarDistance >= 1800f || bestScore < 0.18f || bestScore >= 0.8f || IsExportImplausible(bestQt, options))
        {
            return false;
        }
        // Skips when a raw yaw trend of at least 0.45 deg has run for three or more steps in the
        // same direction as this yaw and the evidence is strong.
        if (Math.Abs(rawYawTrendDeg) >= 0.45 && rawYawContinuationRun >= 3 && Math.Sign(yaw) == Math.Sign(rawYawTrendDeg) && bestScore >= 0.36f && bestEvidence.correspondenceCount >= 540 && bestEvidence.yawObservability >= 0.82f)
        {
            return false;
        }
        double predictionYawDelta = Math.Abs(NormalizeDegrees(yaw - YawDegrees(predicted)));
        float predictionOffset = (bestQt.T - predicted.T).Length();
        // A predicted translation under 25 is too short to compare against, and a yaw gap above
        // 0.045 deg or an offset above 14 means the result is not echoing the prediction.
        if (predicted.T.Length() < 25f || predictionYawDelta > 0.045 || predictionOffset > 14f)
        {
            return false;
        }
        // A well-supported result (score at least 0.74, at least 980 correspondences) with yaw
        // under 0.45 deg is left alone.
        if (!(bestScore < 0.74f || bestEvidence.correspondenceCount < 980 || absYaw >= 0.45))
        {
            return false;
        }
        float baseRmse = ((bestEvidence.rmse > 0f && bestEvidence.rmse < float.MaxValue) ? bestEvidence.rmse : float.MaxValue);
        // Loss limits tighten as score rises: score 0.6 allows 0.018 score and 52 RMSE, and score
        // 0.7 allows 0.012 and 34. Adding at least 900 correspondences at 0.7 tightens this to
        // 0.01 and 28.
        float maxScoreLoss = ((bestScore >= 0.68f) ? 0.012f : ((bestScore >= 0.56f) ? 0.018f : 0.026f));
        float maxRmseLoss = ((bestScore >= 0.68f) ? 34f : ((bestScore >= 0.56f) ? 52f : 78f));
        if (bestEvidence.correspondenceCount >= 900 && bestScore >= 0.68f)
        {
            maxScoreLoss = Math.Min(maxScoreLoss, 0.01f);
            maxRmseLoss = Math.Min(maxRmseLoss, 28f);
        }
        DetourDance.Lidar3DSLAM.Lidar3DOdometry.ICP3DResult best = default(DetourDance.Lidar3DSLAM.Lidar3DOdometry.ICP3DResult);
        double bestAbsYaw = absYaw;
        float bestScoreLoss = 0f;
        float bestRmseLoss = 0f;
        bool found = false;
        DetourDance.Lidar3DSLAM.Lidar3DOdometry.ScanRegShallowExploration = true;
        try
        {
            // Scales are tried in this order. For yaw 0.8, the seeds are 0.4, 0.2, 0, and 0.6.
            float[] scales = new float[4] { 0.5f, 0.25f, 0f, 0.75f };
            foreach (float scale in scales)
            {
                double seedYaw = yaw * scale;
                if (Math.Abs(seedYaw) >= absYaw - 0.025)
                {
                    continue;
                }
                QT_Transform seedPose = QT_Transform.Create(Quaternion.CreateFromAxisAngle(Vector3.UnitZ, (float)(seedYaw * Math.PI / 180.0)), bestQt.T);
                seedPose.computeMat();
                DetourDance.Lidar3DSLAM.Lidar3DOdometry.ICP3DResult candidate = DetourDance.Lidar3DSLAM.Lidar3DOdometry.RegisterScan(queryer, sampledCurrent, types, seedPose, nIters, 2, false);
                if (!(candidate.score <= 0f) && !IsExportImplausible(candidate.qt, options))
                {
                    candidate.qt.computeMat();
                    double candidateYaw = NormalizeDegrees(YawDegrees(candidate.qt));
                    double candidateAbsYaw = Math.Abs(candidateYaw);
                    // A candidate must end at least 0.035 deg lower in magnitude than the input. A
                    // sign flip beyond 0.08 deg is rejected.
                    if (candidateAbsYaw >= absYaw - 0.035)
                    {
                        continue;
                    }
                    if (candidateAbsYaw > 0.08 && Math.Sign(candidateYaw) != Math.Sign(yaw))
                    {
                        continue;
                    }
                    float scoreLoss = bestScore - candidate.score;
                    float rmseLoss = candidate.rmse - baseRmse;
                    bool scoreAcceptable = scoreLoss <= maxScoreLoss;
                    bool rmseAcceptable = baseRmse >= float.MaxValue || candidate.rmse <= 0f || rmseLoss <= maxRmseLoss;
                    // A candidate survives if its score beats the base by more than 0.003, or if
                    // the base RMSE is known and drops by at least 18 while the score stays within
                    // 60% of the allowed loss, or if both losses are within their limits.
                    if (candidate.score <= bestScore + 0.003f && (!(baseRmse < float.MaxValue) || !(baseRmse - candidate.rmse >= 18f) || !(candidate.score >= bestScore - maxScoreLoss * 0.6f)) && (!scoreAcceptable || !rmseAcceptable))
                    {
                        continue;
                    }
                    // The first survivor is taken. A later one replaces it only if its yaw is
                    // lower by more than 0.02, or within 0.02 with a higher score.
                    if (found && !(candidateAbsYaw < bestAbsYaw - 0.02) && (!(Math.Abs(candidateAbsYaw - bestAbsYaw) <= 0.02) || candidate.score <= best.score))
                    {
                        continue;
                    }
                    best = candidate;
                    bestAbsYaw = candidateAbsYaw;
                    bestScoreLoss = scoreLoss;
                    bestRmseLoss = rmseLoss;
                    found = true;
                }
            }
        }
        finally
        {
            DetourDance.Lidar3DSLAM.Lidar3DOdometry.ScanRegShallowExploration = false;
        }
        if (!found)
        {
            return false;
        }
        adjusted = best;
        reason = $"prediction-echo lower-yaw probe yaw={yaw:0.000}->{NormalizeDegrees(YawDegrees(best.qt)):0.000} score={bestScore:0.000}->{best.score:0.000} rmse={baseRmse:0.0}->{best.rmse:0.0} loss={bestScoreLoss:0.000}/{bestRmseLoss:0.0} corr={bestEvidence.correspondenceCount}";
        return true;
    }

    /// <summary>
    /// Applies to steps with at least 0.35 deg yaw and weak registration evidence. Returns true
    /// with a yaw-capped pose when the recent local map does not clearly favor the original yaw.
    /// Returns false with preserveYaw set when the map does favor it, and false with preserveYaw
    /// clear when the gate does not apply.
    /// </summary>
    private static bool TryGateWeakExportYawWithRecentLocalmap(Vector3[] current, Vector3[] sampledCurrent, int[] types, QT_Transform step, float score, DetourDance.Lidar3DSLAM.Lidar3DOdometry.ICP3DResult evidence, Func<Vector3[]?>? recentLocalmapFactory, Options options, out QT_Transform adjusted, out string reason, out bool preserveYaw)
    {
        adjusted = step;
        reason = "";
        preserveYaw = false;
        if (recentLocalmapFactory == null)
        {
            return false;
        }
        step.computeMat();
        double yaw = NormalizeDegrees(YawDegrees(step));
        double absYaw = Math.Abs(yaw);
        if (absYaw < 0.35)
        {
            return false;
        }
        float planarDistance = new Vector2(step.T.X, step.T.Y).Length();
        int correspondences = evidence.correspondenceCount;
        // A correspondence count of zero is not treated as low in the count-only clauses. Every
        // weakMotion case is also veryWeakMotion.
        bool weakMotion = (score < 0.48f && correspondences < 760) || score < 0.42f || (correspondences > 0 && correspondences < 580);
        bool veryWeakMotion = (score < 0.58f && correspondences < 820) || score < 0.52f || (correspondences > 0 && correspondences < 700);
        double cappedYaw;
        string motionKind;
        if (planarDistance < 220f)
        {
            if (!veryWeakMotion)
            {
                return false;
            }
            // The cap shrinks with distance: under 40 gives 0.04, under 120 gives 0.1, otherwise
            // 0.2. Yaw must exceed the cap by more than 0.03; for example, distance 100 with yaw
            // -0.5 caps to -0.1.
            double smallCap = ((planarDistance < 40f) ? 0.04 : ((planarDistance < 120f) ? 0.1 : 0.2));
            if (absYaw <= smallCap + 0.03)
            {
                return false;
            }
            cappedYaw = Math.Sign(yaw) * smallCap;
            motionKind = "small-motion";
        }
        else
        {
            // The medium path needs distance under 1500, yaw above 0.55, and weak evidence of at
            // least one of these kinds: score under 0.44, correspondences between 1 and 649, or
            // score under 0.48 with fewer than 760 correspondences.
            if (!weakMotion || planarDistance >= 1500f || absYaw <= 0.55 || (!(score < 0.44f) && (correspondences <= 0 || correspondences >= 650) && (!(score < 0.48f) || correspondences >= 760)))
            {
                return false;
            }
            // For example, yaw 0.9 with score 0.45 and 700 correspondences caps to 0.5.
            double mediumCap = ((score < 0.42f || correspondences < 620) ? 0.35 : 0.5);
            if (absYaw <= mediumCap + 0.03)
            {
                return false;
            }
            cappedYaw = Math.Sign(yaw) * mediumCap;
            motionKind = "medium-motion";
        }
        // The factory is called only after every cheap gate has passed. A map under 1600 points is
        // too sparse to judge yaw.
        Vector3[]? localmap = recentLocalmapFactory();
        if (localmap == null || localmap.Length < 1600)
        {
            return false;
        }
        int pointBudget = Math.Min(options.MaxPoints, 2600);
        // Falls back to downsampling the raw scan when no sampled points are given.
        Vector3[] scan = ((sampledCurrent != null && sampledCurrent.Length != 0) ? sampledCurrent : Downsample(current, 350f, pointBudget, 200000f));
        if (scan.Length < 300)
        {
            return false;
        }
        // The given types are reused only when they line up one-to-one with the scan; otherwise
        // every point gets type 1.
        int[] scanTypes = ((types != null && types.Length == scan.Length) ? types : Enumerable.ToArray(Enumerable.Repeat(1, scan.Length)));
        BenchmarkPointQueryer localmapQueryer = new BenchmarkPointQueryer(localmap, Math.Max(pointBudget, 3200), 420f, false, false);
        QT_Transform cappedPose = QT_Transform.Create(Quaternion.CreateFromAxisAngle(Vector3.UnitZ, (float)(cappedYaw * Math.PI / 180.0)), step.T);
        cappedPose.computeMat();
        // The evaluation budget is half the scan clamped to [260, 1000]: 400 points gives 260,
        // 1500 gives 750, and 2600 gives 1000.
        int maxPoints = Math.Min(1000, Math.Max(260, scan.Length / 2));
        // If either pose fails to evaluate, the step is returned unchanged.
        if (!DetourDance.Lidar3DSLAM.Lidar3DOdometry.TryEvaluateScanRegPoseScore(localmapQueryer, scan, scanTypes, step, maxPoints, out var originalEval) || !DetourDance.Lidar3DSLAM.Lidar3DOdometry.TryEvaluateScanRegPoseScore(localmapQueryer, scan, scanTypes, cappedPose, maxPoints, out var cappedEval))
        {
            return false;
        }
        bool strongWeakMotion = score < 0.42f || correspondences < 620;
        // Tolerances are looser for small motion and for the weaker evidence group.
        float scoreTolerance = ((motionKind == "small-motion") ? (strongWeakMotion ? 0.026f : 0.018f) : (strongWeakMotion ? 0.022f : 0.014f));
        float rmseTolerance = ((motionKind == "small-motion") ? (strongWeakMotion ? 95f : 65f) : (strongWeakMotion ? 80f : 52f));
        // When the capped pose fits the map about as well as the original, the smaller yaw is
        // taken.
        if (cappedEval.score + scoreTolerance >= originalEval.score && cappedEval.rmse <= originalEval.rmse + rmseTolerance)
        {
            adjusted = cappedPose;
            reason = $"recent-localmap {motionKind} yaw capped yaw={yaw:0.000}->{cappedYaw:0.000} score={score:0.000} corr={correspondences} xy={planarDistance:0.0} lmScore={originalEval.score:0.000}/{cappedEval.score:0.000} lmRmse={originalEval.rmse:0.0}/{cappedEval.rmse:0.0}";
            return true;
        }
        float scoreGain = originalEval.score - cappedEval.score;
        float rmseGain = cappedEval.rmse - originalEval.rmse;
        // The original yaw counts as strongly supported only if its local-map fit is good in
        // absolute terms and beats the capped pose by a clear score or RMSE margin.
        bool strongEvidence = originalEval.score >= ((motionKind == "small-motion") ? 0.54f : 0.56f) && originalEval.rmse <= ((motionKind == "small-motion") ? 520f : 500f) && (scoreGain >= 0.045f || rmseGain >= 70f || (originalEval.score >= 0.68f && scoreGain >= 0.02f));
        if (!strongEvidence)
        {
            adjusted = cappedPose;
            reason = $"recent-localmap weak {motionKind} yaw capped yaw={yaw:0.000}->{cappedYaw:0.000} score={score:0.000} corr={correspondences} xy={planarDistance:0.0} lmScore={originalEval.score:0.000}/{cappedEval.score:0.000} lmRmse={originalEval.rmse:0.0}/{cappedEval.rmse:0.0} lmGain={scoreGain:0.000}/{rmseGain:0.0}";
            return true;
        }
        // adjusted is still the original step here; preserveYaw tells the caller the yaw was
        // confirmed rather than rejected.
        preserveYaw = true;
        reason = $"recent-localmap preserved strong {motionKind} yaw={yaw:0.000} cap={cappedYaw:0.000} score={score:0.000} corr={correspondences} xy={planarDistance:0.0} lmScore={originalEval.score:0.000}/{cappedEval.score:0.000} lmRmse={originalEval.rmse:0.0}/{cappedEval.rmse:0.0} lmGain={scoreGain:0.000}/{rmseGain:0.0}";
        return false;
    }
}
