/*
 * Builds a trajectory and map preview by registering each exported lidar frame against the
 * previous one, with optional deskew, a plane check and world-step dampening, then chaining the
 * accepted steps into cumulative poses. Each frame's points are merged into a capped voxel grid
 * and kept in a six-frame rolling window; RecentSubmap turns that window into a local submap for
 * registration and checks. Yaw-run and yaw-trend counters carry over between iterations and feed
 * the next registration. After the loop, timing statistics are summarised and an endpoint loop
 * closure can correct the poses, which also replaces the voxel-based map preview.
 */
using DetourCore.Algorithms;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Numerics;

namespace DetourLite
{
    internal static partial class Lidar3DReplayTool
    {
        private static void BuildExportPreview(string[] allFiles, Options options, SequenceResult result)
        {
            // With fewer than two frames there is no step to register, so the method returns and
            // leaves result untouched.
            int targetFrames = EffectiveExportFrames(options, allFiles.Length);
            if (targetFrames < 2)
                return;

            List<double> loadTimes = new();
            List<double> preprocessTimes = new();
            List<double> scanRegTimes = new();
            List<double> stepTimes = new();
            List<PoseRecord> poses = new(Math.Min(targetFrames, 100000));
            // Sequences over 1000 frames use coarser voxels and fewer points per frame. For
            // example, with MaxPoints 2000 on a short run, the final map gets max(20000, 30000) =
            // 30000 points and each frame contributes about 3000 samples.
            float mapVoxel = targetFrames > 1000 ? 500f : 180f;
            int mapMaxVoxels = targetFrames > 1000 ? 180000 : 60000;
            int mapFinalPoints = targetFrames > 1000 ? 60000 : Math.Max(options.MaxPoints * 10, 30000);
            int mapPointsPerFrame = targetFrames > 1000 ? 180 : Math.Max(options.MaxPoints, 3000);
            // Each cell keeps a running sum and count so the preview can later use the centroid.
            // Initial capacity is capped at 60000 even when the voxel limit is 180000.
            Dictionary<int, (Vector3 Sum, int Count)> mapVoxels = new(Math.Min(mapMaxVoxels, 60000));
            // The stride thins each frame to about mapPointsPerFrame samples: 30000 points with a
            // budget of 3000 gives stride 10. Once the grid reaches mapMaxVoxels the loop stops,
            // so no further cells are created or updated.
            void MergeMapPoints(Vector3[] points, QT_Transform pose)
            {
                // The matrix is computed before pose * point is used below.
                pose.computeMat();
                var stride = Math.Max(1, points.Length / Math.Max(1, mapPointsPerFrame));
                for (var i = 0; i < points.Length && mapVoxels.Count < mapMaxVoxels; i += stride)
                {
                    var world = pose * points[i];
                    var key = RegistrationKey(world, mapVoxel);
                    if (mapVoxels.TryGetValue(key, out var cell))
                        mapVoxels[key] = (cell.Sum + world, cell.Count + 1);
                    else if (mapVoxels.Count < mapMaxVoxels)
                        mapVoxels[key] = (world, 1);
                }
            }

            // The first frame defines the origin. Its pose is Zero, and it seeds both the map and
            // the rolling window.
            QT_Transform poseWorld = QT_Transform.Zero;
            Vector3[] previousFiltered = LoadPreview(allFiles[0]);
            List<Vector3[]> recentFrames = new() { previousFiltered };
            QT_Transform prevStepPose = QT_Transform.Zero;
            QT_Transform predictedStep = QT_Transform.Zero;
            Vector3 prevTranslation = Vector3.Zero;
            // recentPoses and recentFrames are kept index-aligned, with entry j of one matching
            // entry j of the other.
            List<QT_Transform> recentPoses = new() { prevStepPose };
            // These counters are updated at the end of each iteration and passed to every
            // RegisterExportStep call for the next frame.
            int yawRun = 0;
            int yawSign = 0;
            int opportunisticYawRun = 0;
            int opportunisticYawSign = 0;
            double yawTrendDeg = 0d;

            // Uses 4 recent frames when MaxPoints is at least 6000, otherwise 3. Each frame is
            // mapped through its pose solved against the newest pose, so the submap lies in the
            // newest frame's coordinates.
            Vector3[] RecentSubmap()
            {
                var count = options.MaxPoints >= 6000 ? 4 : 3;
                var start = Math.Max(0, recentFrames.Count - count);
                var anchor = recentPoses[recentPoses.Count - 1];
                var submap = new List<Vector3>();
                for (var j = start; j < recentFrames.Count; j++)
                {
                    var relative = recentPoses[j].Solve(anchor);
                    relative.computeMat();
                    foreach (var point in recentFrames[j])
                        submap.Add(relative * point);
                }
                return submap.ToArray();
            }

            // Both lists are trimmed together to six entries so their indices stay aligned for
            // RecentSubmap.
            void AddRecentFrame(Vector3[] points, QT_Transform pose)
            {
                recentFrames.Add(points);
                recentPoses.Add(pose);
                if (recentFrames.Count > 6)
                    recentFrames.RemoveAt(0);
                if (recentPoses.Count > 6)
                    recentPoses.RemoveAt(0);
            }

            poses.Add(new PoseRecord { FrameIndex = 0, Pose = prevStepPose, Points = previousFiltered.Length });
            MergeMapPoints(previousFiltered, QT_Transform.Zero);

            for (var i = 1; i < targetFrames; i++)
            {
                var file = allFiles[i];
                // progression comes back with the points and is needed only if deskewing runs
                // below. The load and preprocess timings are appended to the two lists.
                var (points, progression) = LoadPreviewWithProgression(file, loadTimes, preprocessTimes);
                var filtered = points;
                var frameStopwatch = Stopwatch.StartNew();
                // The previous step is passed as the motion prediction. It is Zero after a
                // rejected step or on the first frame.
                var step = RegisterExportStep(previousFiltered, filtered, predictedStep, options,
                    RecentSubmap,
                    out var fallback, out var rejected, out var fastMs, out var scoreReason, out var scanRegDiag,
                    yawRun, opportunisticYawRun, opportunisticYawSign, yawTrendDeg);

                // Deskew is tried only when the raw step turns by more than 0.15 degrees, because
                // the correction depends on the rotation estimate. The raw results are saved so
                // they can be restored.
                if (options.Deskew && !rejected && Math.Abs(NormalizeDegrees(YawDegrees(step))) > 0.15)
                {
                    var rawStep = step;
                    var rawFiltered = filtered;
                    var rawFallback = fallback;
                    var rawScoreReason = scoreReason;
                    var rawDiag = scanRegDiag;
                    var rawFastMs = fastMs;
                    // Runs up to two refinements. Each deskews the raw points with the latest step
                    // estimate and re-registers them, seeded with that step.
                    for (var refEstimateIteration = 0; refEstimateIteration < 2; refEstimateIteration++)
                    {
                        var deskewed = DeskewPoints(points, progression, step, options.DeskewReverse);
                        var refined = RegisterExportStep(previousFiltered, deskewed, step, options,
                            RecentSubmap,
                            out var refinedFallback, out var refinedRejected, out var refinedFastMs, out var refinedScoreReason, out var refinedDiag,
                            yawRun, opportunisticYawRun, opportunisticYawSign, yawTrendDeg);
                        // If the very first refinement is rejected, the loop breaks before any
                        // assignment and every raw result is kept.
                        if (refinedRejected)
                            break;
                        var delta = Math.Abs(NormalizeDegrees(YawDegrees(refined) - YawDegrees(step)));
                        filtered = deskewed;
                        step = refined;
                        fallback = refinedFallback;
                        rejected = refinedRejected;
                        fastMs = refinedFastMs;
                        scoreReason = refinedScoreReason;
                        scanRegDiag = refinedDiag;
                        // Stops early once yaw changes by less than 0.05 degrees between passes.
                        if (delta < 0.05)
                            break;
                    }

                    // If deskewing shrinks the turn by more than 0.05 degrees, the raw
                    // registration is restored. For example, raw 0.80 and refined 0.70 gives 0.70
                    // < 0.75, so it reverts. Reaching this point means the raw registration was
                    // not rejected, so rejected is set back to false.
                    if (Math.Abs(NormalizeDegrees(YawDegrees(step))) < Math.Abs(NormalizeDegrees(YawDegrees(rawStep))) - 0.05)
                    {
                        result.DeskewShrinkReverts++;
                        filtered = rawFiltered;
                        step = rawStep;
                        fallback = rawFallback;
                        rejected = false;
                        fastMs = rawFastMs;
                        scanRegDiag = rawDiag;
                        scoreReason = string.IsNullOrWhiteSpace(rawScoreReason)
                            ? "deskew shrank rotation; reverted to raw registration"
                            : rawScoreReason + "; deskew shrank rotation; reverted to raw registration";
                    }
                }

                if (options.PlaneConsistencyGuard && !rejected)
                {
                    // The submap here still ends at the previous frame, because the current frame
                    // is added only after the pose is committed. A returned value replaces the
                    // step and counts as a fallback.
                    var planeCheck = TryPlaneConsistencyGuard(RecentSubmap(), filtered, step, predictedStep, options, out var planeReason, out var deltaYawLarge);
                    if (deltaYawLarge)
                        result.PlaneGuardChecks++;
                    if (planeCheck.HasValue)
                    {
                        result.PlaneGuardOverrides++;
                        fallback = true;
                        step = planeCheck.Value;
                        scoreReason = string.IsNullOrWhiteSpace(scoreReason) ? planeReason : scoreReason + "; " + planeReason;
                        scanRegDiag.Reason = string.IsNullOrWhiteSpace(scanRegDiag.Reason)
                            ? planeReason
                            : scanRegDiag.Reason + "; " + planeReason;
                    }
                }

                frameStopwatch.Stop();
                // A zero or negative fastMs adds no scan-registration sample, but the whole frame
                // time is always recorded.
                if (fastMs > 0)
                    scanRegTimes.Add(fastMs);
                stepTimes.Add(frameStopwatch.Elapsed.TotalMilliseconds);
                result.ExportScanRegSamples++;

                if (rejected)
                {
                    Console.WriteLine(
                        $"  export rejected step: idx={i - 1}->{i}, reason={scoreReason}, " +
                        $"prevPoints={previousFiltered.Length}, curPoints={filtered.Length}, " +
                        $"predictedT={predictedStep.T.Length():0.0}, predictedRot={RotationDegrees(predictedStep):0.00}, " +
                        $"usedFallback={(fallback ? 1 : 0)}, elapsedMs={frameStopwatch.Elapsed.TotalMilliseconds:0.0}");
                }

                // Composes the relative step onto the previous cumulative pose to get the new
                // cumulative pose.
                var previousPose = prevStepPose;
                var full = previousPose * step;
                full.computeMat();

                // When dampening applies, the relative step is recovered from the dampened pose
                // with Solve, passed through StabilizeGroundVehicleStep, and then composed again
                // so step and full stay consistent.
                if (TryDampenWorldExportStep(previousPose, full, prevTranslation, scanRegDiag.Score, scanRegDiag.CorrespondenceCount,
                        rejected, scanRegDiag.PreserveWeakYaw, out var dampenedFull, out var dampReason))
                {
                    fallback = true;
                    step = dampenedFull.Solve(previousPose);
                    step = StabilizeGroundVehicleStep(step);
                    step.computeMat();
                    full = previousPose * step;
                    full.computeMat();
                    scoreReason = string.IsNullOrWhiteSpace(scoreReason) ? dampReason : scoreReason + "; " + dampReason;
                    scanRegDiag.Reason = string.IsNullOrWhiteSpace(scanRegDiag.Reason) ? dampReason : scanRegDiag.Reason + "; " + dampReason;
                }

                // Rejected steps are still chained into the trajectory, using whatever step
                // registration returned. The counters only record them.
                if (fallback)
                    result.ExportFallbacks++;
                if (rejected)
                    result.ExportRejected++;
                prevStepPose = full;
                poses.Add(new PoseRecord { FrameIndex = i, Pose = prevStepPose, Points = filtered.Length });
                result.ExportSteps.Add(new ExportStepRecord
                {
                    FrameIndex = i,
                    PreviousPoints = previousFiltered.Length,
                    CurrentPoints = filtered.Length,
                    UsedFallback = fallback,
                    Rejected = rejected,
                    FastScanRegMs = fastMs,
                    StepMs = frameStopwatch.Elapsed.TotalMilliseconds,
                    Score = scanRegDiag.Score,
                    AcceptedScore = scanRegDiag.AcceptedScore,
                    AcceptedRmse = scanRegDiag.AcceptedRmse,
                    ZeroYawScore = scanRegDiag.ZeroYawScore,
                    ZeroYawRmse = scanRegDiag.ZeroYawRmse,
                    ZeroYawEquivalent = scanRegDiag.ZeroYawEquivalent,
                    StepTranslationMm = step.T.Length(),
                    RawStepYawDeg = scanRegDiag.RawStepYawDeg,
                    RawYawTrendDeg = scanRegDiag.RawYawTrendDeg,
                    StepYawDeg = NormalizeDegrees(YawDegrees(step)),
                    CumulativeYawDeg = NormalizeDegrees(YawDegrees(prevStepPose)),
                    YawObservability = scanRegDiag.YawObservability,
                    YawInformation = scanRegDiag.YawInformation,
                    CorrespondenceCount = scanRegDiag.CorrespondenceCount,
                    YawDegenerate = scanRegDiag.YawDegenerate,
                    Reason = string.IsNullOrWhiteSpace(scanRegDiag.Reason) ? scoreReason : scanRegDiag.Reason
                });

                // The pose is re-expressed relative to poseWorld before the current frame is
                // merged into the voxel map.
                var mapPose = prevStepPose.Solve(poseWorld);
                MergeMapPoints(filtered, mapPose);
                AddRecentFrame(filtered, prevStepPose);
                // Every 200th frame, the rolling submap, which now includes this frame, is checked
                // for circular smear. The worst tangential ratio seen is kept.
                if ((i % 200) == 0)
                {
                    var smear = Lidar3DCircularSmearCheck.Evaluate(RecentSubmap());
                    result.CircularSmearChecks++;
                    if (smear.TangentialRatio > result.CircularSmearWorstRatio)
                        result.CircularSmearWorstRatio = smear.TangentialRatio;
                    if (smear.Alert)
                    {
                        result.CircularSmearAlerts++;
                        Console.WriteLine($"  CIRCULAR-SMEAR ALERT frame {i}: {smear.Detail} — rotating but not detected");
                    }
                }

                // After a rejection, the prediction and the translation history are reset to zero
                // so the next registration and dampening step do not extrapolate from a bad step.
                predictedStep = rejected ? QT_Transform.Zero : step;
                prevTranslation = rejected ? Vector3.Zero : prevStepPose.T - previousPose.T;
                UpdateYawContinuationRun(step, rejected, ref yawRun, ref yawSign);
                // Raw registration yaw uses a lower 0.035-degree threshold than the 0.12 degrees
                // applied to the final step, so its run counter can start on smaller turns.
                UpdateYawContinuationRun(scanRegDiag.RawStepYawDeg, rejected, ref opportunisticYawRun, ref opportunisticYawSign, 0.035);
                UpdateYawTrend(scanRegDiag.RawStepYawDeg, rejected, ref yawTrendDeg);
                previousFiltered = filtered;

                // Progress is printed every 500 frames and at the last frame.
                if ((i % 500) == 0 || i == targetFrames - 1)
                {
                    Console.WriteLine(
                        $"  export trajectory: {i + 1}/{targetFrames}, mapVoxels={mapVoxels.Count}, " +
                        $"fallback={result.ExportFallbacks}, rejected={result.ExportRejected}, " +
                        $"lastMs={frameStopwatch.Elapsed.TotalMilliseconds:0.0}");
                }
            }

            result.ExportFrames = targetFrames;
            // Averages fall back to 0 when a list is empty, for example when no frame reported a
            // positive fastMs.
            result.ExportPreprocessAvgMs = preprocessTimes.Count == 0 ? 0 : preprocessTimes.Average();
            result.ExportPreprocessP95Ms = Percentile(preprocessTimes, 0.95);
            result.ExportLoadAvgMs = loadTimes.Count == 0 ? 0 : loadTimes.Average();
            result.ExportLoadP95Ms = Percentile(loadTimes, 0.95);
            result.ExportScanRegAvgMs = scanRegTimes.Count == 0 ? 0 : scanRegTimes.Average();
            result.ExportScanRegP95Ms = Percentile(scanRegTimes, 0.95);
            result.ExportStepAvgMs = stepTimes.Count == 0 ? 0 : stepTimes.Average();
            result.ExportStepP95Ms = Percentile(stepTimes, 0.95);
            var loopClosureAccepted = false;
            float loopClosureScore = float.NaN;
            double loopClosureRmse = double.NaN;
            double loopClosureEndpointDistance = 0.0;
            double loopClosureDriftBefore = 0.0;
            var loopClosureCorrection = QT_Transform.Zero;
            // Loop closure fields are filled in only when a candidate is evaluated. The correction
            // is applied only if it was accepted and ApplyLoopCorrection is enabled.
            if (TryEvaluateEndpointLoopClosure(
                    allFiles,
                    options,
                    poses,
                    out loopClosureScore,
                    out loopClosureRmse,
                    out loopClosureEndpointDistance,
                    out loopClosureDriftBefore,
                    out loopClosureAccepted,
                    out loopClosureCorrection))
            {
                result.LoopClosureCandidate = true;
                result.LoopClosureAccepted = loopClosureAccepted;
                result.LoopClosureScore = loopClosureScore;
                result.LoopClosureRmse = loopClosureRmse;
                result.LoopClosureEndpointMm = loopClosureEndpointDistance;
                result.LoopClosureDriftMm = loopClosureDriftBefore;
                if (loopClosureAccepted && options.ApplyLoopCorrection)
                {
                    poses = ApplyWeightedLoopCorrection(poses, loopClosureCorrection);
                    result.LoopClosureApplied = true;
                    // The map is rebuilt from the corrected poses, so the voxel preview built
                    // during the loop is skipped below.
                    RebuildExportMapPreview(result, options, poses);
                }
            }

            result.Trajectory = poses;
            if (!result.LoopClosureApplied)
            {
                result.MapPreview = BuildExportMapPreview(mapVoxels, mapFinalPoints);
                result.MapDensityPreview = BuildDensityPreview(mapVoxels, mapVoxel, result.MapPreview);
            }

            // The loop-closure fields are appended to the summary line only when a candidate was
            // evaluated.
            Console.WriteLine($"  export trajectory summary: frames={result.ExportFrames}, mapPoints={result.MapPreview.Length}, fallback={result.ExportFallbacks}, rejected={result.ExportRejected}, loadAvgMs={result.ExportLoadAvgMs:0.0}, loadP95Ms={result.ExportLoadP95Ms:0.0}, preprocessAvgMs={result.ExportPreprocessAvgMs:0.0}, preprocessP95Ms={result.ExportPreprocessP95Ms:0.0}, scanregAvgMs={result.ExportScanRegAvgMs:0.0}, scanregP95Ms={result.ExportScanRegP95Ms:0.0}, stepAvgMs={result.ExportStepAvgMs:0.0}, stepP95Ms={result.ExportStepP95Ms:0.0}" +
                (result.LoopClosureCandidate
                    ? $", loopCandidate=1, loopAccepted={(result.LoopClosureAccepted ? 1 : 0)}, loopCorrectionApplied={(result.LoopClosureApplied ? 1 : 0)}, loopScore={result.LoopClosureScore:0.000}, loopRmse={result.LoopClosureRmse:0.0}, loopEndpoint={result.LoopClosureEndpointMm:0.0}, loopDrift={result.LoopClosureDriftMm:0.0}"
                    : string.Empty));
        }

        /// <summary>
        /// Zero from ExportFramesPerSequence means all available frames. A positive value is raised
        /// to at least 2 and capped at what is available, for example 1 with 50 files gives 2. A
        /// negative value falls back to FramesPerSequence with the same bounds.
        /// </summary>
        private static int EffectiveExportFrames(Options options, int available)
        {
            if (available <= 0)
                return 0;
            if (options.ExportFramesPerSequence == 0)
                return available;
            if (options.ExportFramesPerSequence > 0)
                return Math.Min(Math.Max(2, options.ExportFramesPerSequence), available);
            return Math.Min(Math.Max(2, options.FramesPerSequence), available);
        }

        /// <summary>
        /// Measures the yaw of the final cumulative step with a 0.12-degree threshold.
        /// </summary>
        private static void UpdateYawContinuationRun(QT_Transform step, bool rejected, ref int run, ref int sign)
        {
            step.computeMat();
            UpdateYawContinuationRun(NormalizeDegrees(YawDegrees(step)), rejected, ref run, ref sign, 0.12);
        }

        /// <summary>
        /// Counts consecutive frames turning the same way. A rejection, a non-finite value or a
        /// turn smaller than minYawDeg resets the count to zero, and a change of sign restarts it
        /// at 1.
        /// </summary>
        private static void UpdateYawContinuationRun(
            double signedYawDeg,
            bool rejected,
            ref int run,
            ref int sign,
            double minYawDeg)
        {
            if (rejected || double.IsNaN(signedYawDeg) || double.IsInfinity(signedYawDeg))
            {
                run = 0;
                sign = 0;
                return;
            }

            var yawDeg = NormalizeDegrees(signedYawDeg);
            if (Math.Abs(yawDeg) < minYawDeg)
            {
                run = 0;
                sign = 0;
                return;
            }

            var currentSign = yawDeg > 0 ? 1 : -1;
            if (sign == currentSign)
            {
                // The run is capped at 1000 so a long steady turn cannot grow the count without
                // bound.
                run = Math.Min(run + 1, 1000);
                return;
            }

            sign = currentSign;
            run = 1;
        }

        /// <summary>
        /// Keeps a decaying sum of raw yaw, with each input clamped to ±0.35 degrees. For example,
        /// a trend of 1.0 followed by a 0.5-degree step gives 1.0·0.94 + 0.35 = 1.29. A rejection
        /// or non-finite input clears it.
        /// </summary>
        private static void UpdateYawTrend(double signedYawDeg, bool rejected, ref double trendDeg)
        {
            if (rejected || double.IsNaN(signedYawDeg) || double.IsInfinity(signedYawDeg))
            {
                trendDeg = 0;
                return;
            }

            var yawDeg = NormalizeDegrees(signedYawDeg);
            var clampedYaw = Math.Max(-0.35, Math.Min(0.35, yawDeg));
            trendDeg = trendDeg * 0.94 + clampedYaw;
            // Values below 0.01 snap to zero, and the magnitude is held at 4 degrees at most. A
            // steady 0.35-degree turn would otherwise approach 0.35/0.06 ≈ 5.8.
            if (Math.Abs(trendDeg) < 0.01)
                trendDeg = 0;
            else if (Math.Abs(trendDeg) > 4)
                trendDeg = Math.Sign(trendDeg) * 4;
        }
    }
}
