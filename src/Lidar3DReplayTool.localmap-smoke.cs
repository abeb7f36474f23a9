/*
 * Runs three optional smoke checks of localmap registration over a replayed lidar sequence and
 * adds their counts, timings and error figures to a shared SequenceResult, printing a line per
 * comparison or trial. The localmap check chains the opening frames, builds two overlapping
 * segments, and registers the later segment onto the earlier one. It does this with a coarse
 * search, then an optional fine pass, and can fall back to the chained pose seed. The
 * self-improvement check registers a selected window's moving segment onto its support segment and
 * keeps the result only if score and RMSE hold. The scan-to-localmap check perturbs one scan's
 * known pose in fixed ways, refines each trial and passes the result through a stabilizer that can
 * drop the rotation or the whole correction.
 */
using DetourCore.Algorithms;
using DetourDance.Lidar3DSLAM;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Numerics;
using System.Text.Json;

namespace DetourLite
{
    internal static partial class Lidar3DReplayTool
    {
        /// <summary>
        /// Upper bound on the points handed to SampleFor3D for each cloud stored in an exported
        /// visualization record.
        /// </summary>
        private const int Export3DComponentPoints = 12000;

        /// <summary>
        /// Compares a reference localmap built from frames 0..size-1 with a current localmap
        /// starting stride frames later. Seeds the comparison with the relative chained pose,
        /// refines it coarsely and optionally finely, and records a single comparison's score,
        /// latency and correction size.
        /// </summary>
        private static void EvaluateLocalmaps(
        string[] allFiles,
        Options options,
        SequenceResult result)
        {
            if (!options.LocalmapSmoke)
            {
                return;
            }

            // Worked sizing: LocalmapFrames 10 and overlap 3 give size 10, stride 7 and
            // minimumFrames 17, so the segments are frames 0-9 and 7-16. Overlap is clamped to
            // size-1, so a request of 20 becomes 9 and stride becomes 1. A negative overlap
            // becomes 0, which gives stride 10.
            int localmapSize = Math.Max(2, options.LocalmapFrames);
            int overlap = Math.Min(localmapSize - 1, Math.Max(0, options.LocalmapOverlap));
            int stride = localmapSize - overlap;
            int minimumFrames = stride + localmapSize;
            if (allFiles.Length < minimumFrames)
            {
                Console.WriteLine($"  localmap: skipped, need {minimumFrames} frames");
                return;
            }

            // Loads and chains exactly the first minimumFrames files so that both segments share
            // one pose frame. A chaining failure counts as a comparison and a failure, so the
            // failure rate still reflects skipped work.
            if (!TryBuildSequentialWindow(
                    allFiles,
                    0,
                    minimumFrames,
                    options,
                    out Vector3[][] points,
                    out QT_Transform[] poses,
                    out string buildReason))
            {
                result.LocalmapComparisons++;
                result.LocalmapFailures++;
                Console.WriteLine($"  localmap: failed while chaining, {buildReason}");
                return;
            }

            Stopwatch sw = Stopwatch.StartNew();

            Stopwatch buildSw = Stopwatch.StartNew();
            // Index sets are local to the chained window. The current segment is built with base
            // index stride, and its indices start there too.
            int[] refIndices = Enumerable.Range(0, localmapSize).ToArray();
            int[] curIndices = Enumerable.Range(stride, localmapSize).ToArray();
            var reference = BuildLocalmapSegment(points, poses, 0, refIndices, options);
            var current = BuildLocalmapSegment(points, poses, stride, curIndices, options);
            buildSw.Stop();
            Vector3[] refMap = reference.Points;
            Vector3[] curMap = current.Points;
            // Eighty points per map is the floor for attempting registration. Below it the run is
            // counted as a failed comparison and no timings are stored.
            if (refMap.Length < 80 || curMap.Length < 80)
            {
                result.LocalmapComparisons++;
                result.LocalmapFailures++;
                Console.WriteLine($"  localmap: failed, too few map points {refMap.Length}/{curMap.Length}");
                return;
            }

            // The seed is the current segment's start pose solved against the reference start, so
            // with perfect odometry no correction should be needed. Every solved transform in this
            // file gets computeMat before its fields are read.
            QT_Transform poseInitial = poses[stride].Solve(poses[0]);
            poseInitial.computeMat();

            // Coarse point cap is MaxPoints clamped into 3500..4200: for example 2000 becomes 3500
            // and 6000 becomes 4200. The refined and evaluation cap is never below 5000.
            int coarseMaxPoints = Math.Min(Math.Max(options.MaxPoints, 3500), 4200);
            int refinedMaxPoints = Math.Max(options.MaxPoints, 5000);

            Stopwatch coarseSw = Stopwatch.StartNew();
            // The time budget is BudgetMs clamped to 120..360 ms. Early acceptance needs at least
            // score 0.60, or threshold plus 0.10 when higher, so a threshold of 0.55 yields 0.65.
            // Phase translation search is on and grid translation search is off.
            var bestCoarse = CoarsePointCloudRegistration3D.Register(
                refMap,
                curMap,
                poseInitial,
                new CoarsePointCloudRegistration3D.Options
                {
                    MaxPoints = coarseMaxPoints,
                    VoxelSize = 300f,
                    MatchVoxelSize = 550f,
                    MaxMatchDistance = 1400f,
                    IcpIterations = 3,
                    TimeBudgetMs = Math.Min(Math.Max(120, options.BudgetMs), 360),
                    EarlyAcceptScore = Math.Max(0.60f, options.LocalmapScoreThreshold + 0.10f),
                    EarlyAcceptRmse = 700f,
                    EarlyAcceptInlierRatio = 0.35f,
                    MaxPcaCandidates = 8,
                    TryGridTranslation = false,
                    TryPhaseTranslation = true,
                    TranslationCandidates = 2,
                    PhaseTranslationCellSize = 450f,
                    PhaseTranslationMaxCells = 240,
                    PhaseMinSupportCells = 8
                });
            coarseSw.Stop();

            // IcpIterations 0 makes these options evaluation-only. The same options score the
            // seed, the coarse result and the fine result, so their scores and RMSE values are
            // directly comparable.
            var evalOptions = new CoarsePointCloudRegistration3D.Options
            {
                MaxPoints = refinedMaxPoints,
                VoxelSize = 300f,
                MatchVoxelSize = 550f,
                MaxMatchDistance = 1400f,
                IcpIterations = 0
            };

            Stopwatch evalSw = Stopwatch.StartNew();
            // The seed's own evaluation is kept apart, because the implausibility fallback further
            // down may switch back to it.
            var poseSeedEval = CoarsePointCloudRegistration3D.EvaluateAlignment(refMap, curMap, poseInitial, evalOptions);
            // A failed coarse search does not abort. Refinement then starts from the chained seed.
            QT_Transform initial = bestCoarse.success ? bestCoarse.qt : poseInitial;
            var initialEval = CoarsePointCloudRegistration3D.EvaluateAlignment(refMap, curMap, initial, evalOptions);
            evalSw.Stop();

            QT_Transform qt = initial;
            CoarsePointCloudRegistration3D.Result pointEval = initialEval;

            // The negated comparisons make a NaN score or RMSE also trigger the fine pass, since
            // any comparison with NaN is false. A result with success, score at or above threshold
            // and RMSE of 850 or less skips the fine step.
            bool shouldTryFine = !pointEval.success
                || !(pointEval.score >= options.LocalmapScoreThreshold)
                || !(pointEval.rmse <= 850f);

            double fineMs = 0.0;
            double refineTranslationMm = 0.0;
            double refineRotationDeg = 0.0;
            bool refineImplausible = false;
            if (shouldTryFine)
            {
                // The fine pass queries the reference map with a downsampled current map. It
                // passes a weight array of ones, one per sampled point, to RegisterScan, starting
                // from the coarse or seed pose.
                var fineLidar = new BenchmarkPointQueryer(refMap, refinedMaxPoints, 450f, false, false);
                Vector3[] fineScan = Downsample(curMap, 300f, refinedMaxPoints, 200000f);
                int[] ones = Enumerable.Repeat(1, fineScan.Length).ToArray();
                Stopwatch fineSw = Stopwatch.StartNew();
                var fine = Lidar3DOdometry.RegisterScan(fineLidar, fineScan, ones, initial, 10, 2, false);
                var fineEval = CoarsePointCloudRegistration3D.EvaluateAlignment(refMap, curMap, fine.qt, evalOptions);
                fineSw.Stop();
                fineMs = fineSw.Elapsed.TotalMilliseconds;
                // Fine wins when its score is more than 0.001 higher, or when the scores lie
                // within 0.001 and its RMSE is not worse. For example, 0.7205 against 0.7200 is a
                // tie on score, so RMSE decides.
                if (fineEval.success && (fineEval.score > pointEval.score + 0.001f ||
                        (Math.Abs(fineEval.score - pointEval.score) < 0.001f && fineEval.rmse <= pointEval.rmse)))
                {
                    qt = fine.qt;
                    pointEval = fineEval;
                }
            }

            // The total time covers segment building, coarse search, evaluations and the fine
            // pass. It excludes loading and chaining in TryBuildSequentialWindow.
            sw.Stop();
            bool poseSeedFallback = false;
            // The correction is the final pose solved against the seed. Its translation length and
            // rotation angle are what IsImplausible judges.
            QT_Transform refineCorrection = qt.Solve(poseInitial);
            refineCorrection.computeMat();
            refineTranslationMm = refineCorrection.T.Length();
            refineRotationDeg = RotationDegrees(refineCorrection);
            refineImplausible = IsImplausible(refineTranslationMm, refineRotationDeg, options);
            // The bar for reverting is the lower of the score threshold and 90% of the refined
            // score. With threshold 0.6, a refined score of 0.8 gives a bar of 0.6, while a
            // refined score of 0.5 gives 0.45.
            if (refineImplausible
                && poseSeedEval.success
                && poseSeedEval.score >= Math.Min(
                    options.LocalmapScoreThreshold,
                    Math.Max(0f, pointEval.score * 0.90f)))
            {
                // After reverting, the correction is recomputed from the seed against itself, so
                // the reported correction and the implausible flag reflect the pose that was
                // actually kept.
                qt = poseInitial;
                pointEval = poseSeedEval;
                refineCorrection = qt.Solve(poseInitial);
                refineCorrection.computeMat();
                refineTranslationMm = refineCorrection.T.Length();
                refineRotationDeg = RotationDegrees(refineCorrection);
                refineImplausible = IsImplausible(refineTranslationMm, refineRotationDeg, options);
                poseSeedFallback = true;
            }

            // The coarse score stands in only when the final evaluation failed. The run counts as
            // a failure only when both the coarse search and the final evaluation failed.
            float score = pointEval.success ? pointEval.score : bestCoarse.score;
            bool failed = !bestCoarse.success && !pointEval.success;
            bool lowScore = score < options.LocalmapScoreThreshold;
            double avgMs = sw.Elapsed.TotalMilliseconds;
            bool slow = avgMs > options.LocalmapLatencyThresholdMs;

            result.LocalmapComparisons++;
            // The minimum score is merged with whatever the result already holds. Average and P95
            // both receive the one measured latency, because this check makes a single comparison.
            result.LocalmapMinScore = Math.Min(result.LocalmapMinScore, score);
            result.LocalmapAvgMs = avgMs;
            result.LocalmapP95Ms = avgMs;
            result.LocalmapBuildMs = buildSw.Elapsed.TotalMilliseconds;
            result.LocalmapCoarseMs = coarseSw.Elapsed.TotalMilliseconds;
            result.LocalmapFineMs = fineMs;
            result.LocalmapEvalMs = evalSw.Elapsed.TotalMilliseconds;
            if (failed)
            {
                result.LocalmapFailures++;
            }

            if (lowScore)
            {
                result.LocalmapLowScores++;
            }

            if (slow)
            {
                result.LocalmapSlow++;
            }

            if (refineImplausible)
            {
                result.LocalmapImplausible++;
            }

            // The exported record shows the current map before and after applying the final pose,
            // each capped by Export3DComponentPoints.
            if (options.ExportResults)
            {
                result.LocalmapViz = new RegistrationVizRecord
                {
                    Kind = "localmap-coarse",
                    StartA = 0,
                    StartB = stride,
                    Frames = localmapSize,
                    Gap = stride,
                    Score = pointEval.score,
                    Rmse = pointEval.rmse,
                    Ms = avgMs,
                    TranslationMm = qt.T.Length(),
                    RotationDeg = RotationDegrees(qt),
                    TargetFrames = reference.FrameCount,
                    SourceFrames = current.FrameCount,
                    TargetPoseSpanMm = reference.PoseSpanMm,
                    SourcePoseSpanMm = current.PoseSpanMm,
                    TargetPointCount = refMap.Length,
                    SourcePointCount = curMap.Length,
                    Target = SampleFor3D(refMap, Export3DComponentPoints),
                    SourceBefore = SampleFor3D(curMap, Export3DComponentPoints),
                    SourceAfter = SampleFor3D(TransformPoints(curMap, qt), Export3DComponentPoints)
                };
            }

            // Status tags are appended in fixed order: fallback first, then FAIL, LOW, SLOW and
            // IMPLAUSIBLE, each only when its flag is set.
            Console.WriteLine(
                $"  localmap: frames=0-{localmapSize - 1}/{stride}-{stride + localmapSize - 1}, " +
                $"points={refMap.Length}/{curMap.Length}, span={reference.PoseSpanMm:0.0}/{current.PoseSpanMm:0.0}, " +
                $"coarseScore={bestCoarse.score:0.000}, evalScore={pointEval.score:0.000}, rmse={pointEval.rmse:0.0}, ms={avgMs:0.0}, " +
                $"buildMs={result.LocalmapBuildMs:0.0}, coarseMs={result.LocalmapCoarseMs:0.0}, " +
                $"fineMs={result.LocalmapFineMs:0.0}, t={qt.T.Length():0.0}, rot={RotationDegrees(qt):0.0}, " +
                $"corrT={refineTranslationMm:0.0}, corrRot={refineRotationDeg:0.0}" +
                $"{(poseSeedFallback ? " POSE_SEED_FALLBACK" : "")}" +
                $"{(failed ? " FAIL" : "")}{(lowScore ? " LOW" : "")}{(slow ? " SLOW" : "")}{(refineImplausible ? " IMPLAUSIBLE" : "")}");
        }

        /// <summary>
        /// Checks whether registering a window's moving segment onto its support segment improves
        /// on the chained pose without regressing. The outcome, timings and before and after
        /// structure quality are recorded as a single comparison.
        /// </summary>
        private static void EvaluateLocalmapSelfImprovement(
        string[] allFiles,
        Options options,
        SequenceResult result)
        {
            if (!options.LocalmapSelfSmoke)
            {
                return;
            }

            // At least 8 frames are required, whatever LocalmapFrames asks for. Unlike the other
            // checks, a short sequence here does not count as a failure.
            int frames = Math.Max(8, options.LocalmapFrames);
            if (allFiles.Length < frames)
            {
                Console.WriteLine($"  localmap self: skipped, need {frames} frames");
                return;
            }

            // Window selection supplies the poses, both segments, the split point and its own
            // build time. All indices taken from the window are local to window.Start.
            if (!TrySelectLocalmapSelfWindow(
                    allFiles,
                    frames,
                    options,
                    out SelfTuneWindow window,
                    out string selectionReason))
            {
                result.LocalmapSelfFailures++;
                Console.WriteLine($"  localmap self: failed while selecting multi-pose window, {selectionReason}");
                return;
            }

            QT_Transform[] segmentPoses = window.Poses;
            int movingFrames = window.MovingFrames;
            int movingStart = window.MovingStart;
            int supportFrames = window.SupportFrames;

            Stopwatch sw = Stopwatch.StartNew();
            LocalmapSegment support = window.SupportSegment;
            LocalmapSegment moving = window.MovingSegment;
            Vector3[] supportMap = support.Points;
            Vector3[] movingMap = moving.Points;
            // The same 80-point floor as the localmap check applies, but a failure here counts
            // only in the self-check failure counter.
            if (supportMap.Length < 80 || movingMap.Length < 80)
            {
                result.LocalmapSelfFailures++;
                Console.WriteLine($"  localmap self: failed, too few map points {supportMap.Length}/{movingMap.Length}");
                return;
            }

            var poseEvalOptions = new CoarsePointCloudRegistration3D.Options
            {
                MaxPoints = Math.Max(options.MaxPoints, 5000),
                VoxelSize = 300f,
                MatchVoxelSize = 550f,
                MaxMatchDistance = 1400f,
                IcpIterations = 0
            };

            // The seed is the moving segment's start pose solved against the window's first pose.
            // Its evaluation becomes the baseline that the refined result must not fall below.
            QT_Transform reference = segmentPoses[movingStart].Solve(segmentPoses[0]);
            reference.computeMat();
            Stopwatch evalSw = Stopwatch.StartNew();
            var poseEval = CoarsePointCloudRegistration3D.EvaluateAlignment(supportMap, movingMap, reference, poseEvalOptions);
            evalSw.Stop();
            // A failed baseline evaluation aborts the check, because the later rejection tests
            // need a valid RMSE and score to compare against.
            if (!poseEval.success)
            {
                result.LocalmapSelfFailures++;
                Console.WriteLine($"  localmap self: failed before segment {movingStart}-{frames - 1}, score={poseEval.score:0.000}, rmse={poseEval.rmse:0.0}, reason={poseEval.reason}");
                return;
            }

            // The point cap is at least 6000 for both the queryer over the support map and the
            // downsampled moving map. Fewer than 40 sampled points is treated as too few to
            // register.
            var fineLidar = new BenchmarkPointQueryer(supportMap, Math.Max(options.MaxPoints, 6000), 450f, false, false);
            Vector3[] fineScan = Downsample(movingMap, 300f, Math.Max(options.MaxPoints, 6000), 200000f);
            if (fineScan.Length < 40)
            {
                result.LocalmapSelfFailures++;
                Console.WriteLine($"  localmap self: failed, too few sampled moving-map points {fineScan.Length}");
                return;
            }

            int[] ones = Enumerable.Repeat(1, fineScan.Length).ToArray();
            Stopwatch regSw = Stopwatch.StartNew();
            // RegisterScan is given 8 and 2 here. The per-iteration time stored later divides
            // total registration time by that 8.
            var fine = Lidar3DOdometry.RegisterScan(fineLidar, fineScan, ones, reference, 8, 2, false);
            regSw.Stop();

            // Restarting the evaluation stopwatch adds the candidate evaluation to the baseline
            // evaluation time, so the total excludes registration time.
            evalSw.Start();
            var candidateEval = CoarsePointCloudRegistration3D.EvaluateAlignment(supportMap, movingMap, fine.qt, poseEvalOptions);
            evalSw.Stop();

            // A candidate is rejected if its evaluation fails, if its RMSE exceeds baseline RMSE
            // times the growth tolerance plus 0.25, or if its score drops more than 0.001. With
            // tolerance 1.02 and baseline 500, the RMSE limit is 510.25.
            bool rejected = !candidateEval.success
                || candidateEval.rmse > poseEval.rmse * options.LocalmapSelfRmseGrowthTolerance + 0.25
                || candidateEval.score < poseEval.score - 0.001f;
            var acceptedEval = rejected ? poseEval : candidateEval;
            QT_Transform acceptedQt = rejected ? reference : fine.qt;
            // Structure quality is computed on the support map merged with the moving map placed
            // by the seed pose, and again placed by the accepted pose. When the candidate is
            // rejected both use the same pose.
            LocalmapStructureQuality beforeQuality = EvaluateLocalmapStructureQuality(
                new[]
                {
                    supportMap,
                    TransformPoints(movingMap, reference)
                });
            LocalmapStructureQuality afterQuality = EvaluateLocalmapStructureQuality(
                new[]
                {
                    supportMap,
                    TransformPoints(movingMap, acceptedQt)
                });
            sw.Stop();
            // Regression applies the same two limits to the accepted evaluation instead of the
            // candidate evaluation.
            bool regression = acceptedEval.rmse > poseEval.rmse * options.LocalmapSelfRmseGrowthTolerance + 0.25
                || acceptedEval.score < poseEval.score - 0.001f;
            // The stopwatch starts only after window selection, so the window's build time is
            // added separately to give the full latency.
            double avgMs = sw.Elapsed.TotalMilliseconds + window.BuildMs;
            bool slow = avgMs > options.LocalmapSelfLatencyThresholdMs;

            result.LocalmapSelfComparisons++;
            result.LocalmapSelfBeforeRmse = poseEval.rmse;
            result.LocalmapSelfAfterRmse = acceptedEval.rmse;
            result.LocalmapSelfAvgMs = avgMs;
            result.LocalmapSelfP95Ms = avgMs;
            result.LocalmapSelfBuildMs = window.BuildMs;
            result.LocalmapSelfRegisterMs = regSw.Elapsed.TotalMilliseconds;
            result.LocalmapSelfEvalMs = evalSw.Elapsed.TotalMilliseconds;
            result.LocalmapSelfIterAvgMs = regSw.Elapsed.TotalMilliseconds / 8.0;
            result.LocalmapSelfQualityVoxels = afterQuality.Voxels;
            result.LocalmapSelfQualityBefore = beforeQuality.PlaneLineScore;
            result.LocalmapSelfQualityAfter = afterQuality.PlaneLineScore;
            result.LocalmapSelfQualityPlanarityAfter = afterQuality.Planarity;
            result.LocalmapSelfQualityLinearityAfter = afterQuality.Linearity;
            result.LocalmapSelfQualityThinnessAfter = afterQuality.Thinness;
            if (rejected)
            {
                result.LocalmapSelfRejected++;
            }

            if (regression)
            {
                result.LocalmapSelfRegressions++;
            }

            if (slow)
            {
                result.LocalmapSelfSlow++;
            }

            // Frame numbers passed for export are converted to sequence indices by adding
            // window.Start to the local offsets.
            if (options.ExportResults)
            {
                TryUpdateSelfTuneViz(
                    result,
                    window.Start,
                    supportFrames,
                    window.Start + movingStart,
                    movingFrames,
                    rejected,
                    poseEval,
                    acceptedEval,
                    avgMs,
                    support,
                    moving,
                    reference,
                    acceptedQt,
                    beforeQuality,
                    afterQuality);
            }

            // The moving range ends at window.Start + frames - 1, which assumes the window holds
            // exactly frames poses.
            Console.WriteLine(
                $"  localmap self segment: support={window.Start}-{window.Start + supportFrames - 1} moving={window.Start + movingStart}-{window.Start + frames - 1}, " +
                $"points={supportMap.Length}/{movingMap.Length}, span={support.PoseSpanMm:0.0}/{moving.PoseSpanMm:0.0}, " +
                $"beforeRmse={poseEval.rmse:0.0}, afterRmse={acceptedEval.rmse:0.0}, " +
                $"beforeScore={poseEval.score:0.000}, afterScore={acceptedEval.score:0.000}, " +
                $"quality={beforeQuality.PlaneLineScore:0.000}->{afterQuality.PlaneLineScore:0.000}, " +
                $"qVox={afterQuality.Voxels}, ms={avgMs:0.0}, buildMs={result.LocalmapSelfBuildMs:0.0}, " +
                $"regMs={result.LocalmapSelfRegisterMs:0.0}, iterMs={result.LocalmapSelfIterAvgMs:0.0}" +
                $"{(rejected ? " REJECTED" : "")}{(regression ? " REGRESSION" : "")}{(slow ? " SLOW" : "")}");
        }

        /// <summary>
        /// Checks scan-to-localmap refinement by starting one scan from several perturbed copies of
        /// its known pose. Each trial is refined, stabilized and judged against its own perturbed
        /// start, and the trial with the largest improvement is kept for preview.
        /// </summary>
        private static void EvaluateScanToLocalmapFine(
        string[] allFiles,
        Options options,
        SequenceResult result)
        {
            if (!options.ScanToLocalmapSmoke)
            {
                return;
            }

            // Needs frames + 1 files, the support frames plus one current scan. Here a short
            // sequence is counted as a failure.
            int frames = Math.Max(4, options.LocalmapFrames);
            if (allFiles.Length < frames + 1)
            {
                result.ScanToLocalmapFailures++;
                Console.WriteLine($"  scan-to-localmap: skipped, need {frames + 1} frames");
                return;
            }

            if (!TrySelectScanToLocalmapWindow(
                    allFiles,
                    frames,
                    options,
                    out ScanToLocalmapWindow window,
                    out string selectionReason))
            {
                result.ScanToLocalmapFailures++;
                Console.WriteLine($"  scan-to-localmap: failed while selecting localmap window, {selectionReason}");
                return;
            }

            Vector3[] supportMap = window.SupportSegment.Points;
            Vector3[] currentRaw = window.Current;
            // The support map needs at least 120 points and the raw scan at least 80, stricter
            // than the localmap checks' 80/80.
            if (supportMap.Length < 120 || currentRaw.Length < 80)
            {
                result.ScanToLocalmapFailures++;
                Console.WriteLine($"  scan-to-localmap: failed, too few points {supportMap.Length}/{currentRaw.Length}");
                return;
            }

            // These evaluation-only settings match the other checks, so before and after scores
            // here use the same scale.
            var evalOptions = new CoarsePointCloudRegistration3D.Options
            {
                MaxPoints = Math.Max(options.MaxPoints, 5000),
                VoxelSize = 300f,
                MatchVoxelSize = 550f,
                MaxMatchDistance = 1400f,
                IcpIterations = 0
            };

            // The query time covers building the queryer over the support map and downsampling the
            // scan. It is paid once but added to every trial's latency.
            Stopwatch query = Stopwatch.StartNew();
            var fineLidar = new BenchmarkPointQueryer(supportMap, Math.Max(options.MaxPoints, 6000), 450f, false, false);
            Vector3[] fineScan = Downsample(currentRaw, 300f, Math.Max(options.MaxPoints, 6000), 200000f);
            int[] ones = Enumerable.Repeat(1, fineScan.Length).ToArray();
            query.Stop();
            if (fineScan.Length < 40)
            {
                result.ScanToLocalmapFailures++;
                Console.WriteLine($"  scan-to-localmap: failed, too few sampled scan points {fineScan.Length}");
                return;
            }

            // Materialized once so that its length can share out the window build time, and so the
            // sequence is not re-enumerated.
            var perturbations = ScanToLocalmapPerturbations(options).ToArray();
            var latencies = new List<double>();
            // Starting at negative infinity guarantees the first trial becomes the preview. The
            // zero perturbation always exists, so bestViz is set whenever this point is reached.
            double maxImprovement = double.NegativeInfinity;
            ScanToLocalmapVizRecord bestViz = null;
            double beforeRmseSum = 0.0;
            double afterRmseSum = 0.0;
            double registerMsSum = 0.0;
            double evalMsSum = 0.0;
            foreach (var perturbation in perturbations)
            {
                // The initial error is the perturbed pose solved against the known pose. For the
                // zero trial it should be an identity, which makes that trial a baseline.
                QT_Transform perturbed = PerturbPose(window.InitialPose, perturbation.Translation, perturbation.YawDeg);
                QT_Transform initialError = perturbed.Solve(window.InitialPose);
                initialError.computeMat();
                float initErrorT = initialError.T.Length();
                double initErrorRot = RotationDegrees(initialError);

                Stopwatch sw = Stopwatch.StartNew();
                // The evaluation stopwatch covers the before evaluation, the candidate evaluation
                // and every evaluation made inside stabilization. Registration time is excluded
                // because the stopwatch is paused around it.
                Stopwatch beforeEvalSw = Stopwatch.StartNew();
                var before = CoarsePointCloudRegistration3D.EvaluateAlignment(supportMap, currentRaw, perturbed, evalOptions);
                beforeEvalSw.Stop();
                Stopwatch regSw = Stopwatch.StartNew();
                var fine = Lidar3DOdometry.RegisterScan(fineLidar, fineScan, ones, perturbed, 8, 2, false);
                regSw.Stop();
                beforeEvalSw.Start();
                QT_Transform candidatePose = fine.qt;
                var candidateAfter = CoarsePointCloudRegistration3D.EvaluateAlignment(supportMap, currentRaw, candidatePose, evalOptions);
                // Stabilization can replace the refined pose with a translation-only variant or
                // with the perturbed start. candidatePose is overwritten with the chosen pose.
                var after = StabilizeScanToLocalmapPose(
                    supportMap,
                    currentRaw,
                    perturbed,
                    candidatePose,
                    evalOptions,
                    before,
                    candidateAfter,
                    out candidatePose);
                beforeEvalSw.Stop();
                sw.Stop();

                // The acceptance test matches the self-improvement check, using the
                // scan-to-localmap tolerance, and measures against this trial's perturbed start
                // rather than the known pose.
                bool rejected = !after.success
                    || after.rmse > before.rmse * options.ScanToLocalmapRmseGrowthTolerance + 0.25
                    || after.score < before.score - 0.001f;
                var acceptedEval = rejected ? before : after;
                QT_Transform acceptedPose = rejected ? perturbed : candidatePose;
                bool regression = acceptedEval.rmse > before.rmse * options.ScanToLocalmapRmseGrowthTolerance + 0.25
                    || acceptedEval.score < before.score - 0.001f;
                // Pose error measures how far the accepted pose lies from the known pose, that is,
                // how much of the perturbation was undone.
                QT_Transform poseError = acceptedPose.Solve(window.InitialPose);
                poseError.computeMat();
                float poseErrT = poseError.T.Length();
                double poseErrRot = RotationDegrees(poseError);
                // Per-trial latency is trial time plus the shared query time plus an equal share
                // of window build time. With 6 trials and a 60 ms build, each trial gets 10 ms.
                double avgMs = sw.Elapsed.TotalMilliseconds + query.Elapsed.TotalMilliseconds + window.BuildMs / Math.Max(1, perturbations.Length);
                bool slow = avgMs > options.ScanToLocalmapLatencyThresholdMs;
                // The inlier count from the evaluation is divided by the downsampled scan size,
                // not by the raw scan size.
                double inlierRatio = fineScan.Length == 0 ? 0.0 : (double)acceptedEval.inliers / fineScan.Length;
                // The correction is the accepted pose solved against the perturbed start. A
                // rejected trial therefore reports a correction computed from the perturbed pose
                // against itself.
                QT_Transform correction = acceptedPose.Solve(perturbed);
                correction.computeMat();
                float corrT = correction.T.Length();
                double corrRot = RotationDegrees(correction);

                result.ScanToLocalmapComparisons++;
                if (rejected)
                {
                    result.ScanToLocalmapRejected++;
                }

                if (regression)
                {
                    result.ScanToLocalmapRegressions++;
                }

                if (slow)
                {
                    result.ScanToLocalmapSlow++;
                }

                result.ScanToLocalmapMinScore = Math.Min(result.ScanToLocalmapMinScore, acceptedEval.score);
                latencies.Add(avgMs);
                beforeRmseSum += before.rmse;
                afterRmseSum += acceptedEval.rmse;
                registerMsSum += regSw.Elapsed.TotalMilliseconds;
                evalMsSum += beforeEvalSw.Elapsed.TotalMilliseconds;

                // Improvement adds the RMSE drop to the score gain times 1000, and a score loss
                // counts as zero. For example, RMSE 600 to 520 with score 0.70 to 0.74 gives 80 +
                // 40 = 120.
                double improvement = (before.rmse - acceptedEval.rmse) + Math.Max(0f, acceptedEval.score - before.score) * 1000.0;
                if (improvement > maxImprovement)
                {
                    maxImprovement = improvement;
                    // The preview record is built whether or not export is enabled. The support
                    // frame count is the requested frames, not a count read back from the segment.
                    bestViz = new ScanToLocalmapVizRecord
                    {
                        Trial = perturbation.Name,
                        BeforeScore = before.score,
                        AfterScore = acceptedEval.score,
                        BeforeRmse = before.rmse,
                        AfterRmse = acceptedEval.rmse,
                        Improvement = improvement,
                        SupportStart = window.Start,
                        SupportFrames = frames,
                        CurrentFrame = window.Start + window.CurrentLocalIndex,
                        MapPointCount = supportMap.Length,
                        ScanPointCount = currentRaw.Length,
                        SampledPointCount = fineScan.Length,
                        SupportPoseSpanMm = window.SupportSegment.PoseSpanMm,
                        Ms = avgMs,
                        RegisterMs = regSw.Elapsed.TotalMilliseconds,
                        IterMs = regSw.Elapsed.TotalMilliseconds / 8.0,
                        InitErrorT = initErrorT,
                        InitErrorRot = initErrorRot,
                        PoseErrorT = poseErrT,
                        PoseErrorRot = poseErrRot,
                        Map = SampleFor3D(supportMap, Export3DComponentPoints),
                        ScanBefore = SampleFor3D(TransformPoints(currentRaw, perturbed), Export3DComponentPoints),
                        ScanAfter = SampleFor3D(TransformPoints(currentRaw, acceptedPose), Export3DComponentPoints)
                    };
                }

                Console.WriteLine(
                    $"  scan-to-localmap trial: name={perturbation.Name}, support={window.Start}-{window.Start + frames - 1}, " +
                    $"current={window.Start + window.CurrentLocalIndex}, points={supportMap.Length}/{currentRaw.Length}, sampled={fineScan.Length}, " +
                    $"span={window.SupportSegment.PoseSpanMm:0.0}, initErrT={initErrorT:0.0}, initErrRot={initErrorRot:0.0}, " +
                    $"beforeRmse={before.rmse:0.0}, afterRmse={acceptedEval.rmse:0.0}, beforeScore={before.score:0.000}, afterScore={acceptedEval.score:0.000}, " +
                    $"inlierRatio={inlierRatio:0.000}, ms={avgMs:0.0}, buildMs={window.BuildMs:0.0}, queryMs={query.Elapsed.TotalMilliseconds:0.0}, regMs={regSw.Elapsed.TotalMilliseconds:0.0}, evalMs={beforeEvalSw.Elapsed.TotalMilliseconds:0.0}, iterMs={regSw.Elapsed.TotalMilliseconds / 8.0:0.0}, " +
                    $"poseErrT={poseErrT:0.0}, poseErrRot={poseErrRot:0.0}, corrT={corrT:0.0}, corrRot={corrRot:0.0}" +
                    $"{(rejected ? " REJECTED" : "")}{(regression ? " REGRESSION" : "")}{(slow ? " SLOW" : "")}");
            }

            // Averages divide by the result's total comparison count, while the percentile uses
            // only the latencies collected in this call.
            if (result.ScanToLocalmapComparisons > 0)
            {
                int count = result.ScanToLocalmapComparisons;
                result.ScanToLocalmapAvgMs = latencies.Count == 0 ? 0.0 : latencies.Average();
                result.ScanToLocalmapP95Ms = Percentile(latencies, 0.95);
                result.ScanToLocalmapBuildMs = window.BuildMs;
                result.ScanToLocalmapQueryMs = query.Elapsed.TotalMilliseconds;
                result.ScanToLocalmapRegisterMs = registerMsSum / count;
                result.ScanToLocalmapEvalMs = evalMsSum / count;
                result.ScanToLocalmapIterAvgMs = result.ScanToLocalmapRegisterMs / 8.0;
                result.ScanToLocalmapBeforeRmse = beforeRmseSum / count;
                result.ScanToLocalmapAfterRmse = afterRmseSum / count;
            }

            // The preview is written only for the trial with the largest improvement.
            result.ScanToLocalmapViz = bestViz;
            if (bestViz != null)
            {
                WriteScanToLocalmapPreview(result, options, bestViz);
            }
        }

        /// <summary>
        /// Chooses the pose to report after refinement. A failed refined result is returned
        /// unchanged. A small rotation correction may be swapped for a translation-only pose, and
        /// the outcome can still revert to the initial pose when its gains don't justify the
        /// correction size.
        /// </summary>
        private static DetourDance.Lidar3DSLAM.CoarsePointCloudRegistration3D.Result StabilizeScanToLocalmapPose(
        Vector3[] supportMap,
        Vector3[] current,
        DetourCore.Algorithms.QT_Transform initial,
        DetourCore.Algorithms.QT_Transform refined,
        DetourDance.Lidar3DSLAM.CoarsePointCloudRegistration3D.Options evalOptions,
        DetourDance.Lidar3DSLAM.CoarsePointCloudRegistration3D.Result initialEval,
        DetourDance.Lidar3DSLAM.CoarsePointCloudRegistration3D.Result refinedEval,
        out DetourCore.Algorithms.QT_Transform stabilized)
        {
            stabilized = refined;
            if (!refinedEval.success)
            {
                return refinedEval;
            }

            // The raw correction is the refined pose solved against the initial pose. Its rotation
            // decides whether a translation-only variant is worth trying.
            var rawCorrection = refined.Solve(initial);
            rawCorrection.computeMat();
            double rawRotDeg = RotationDegrees(rawCorrection);
            var best = refinedEval;
            var bestPose = refined;
            // Only rotation corrections from 0.05 up to but not including 1 degree are tried
            // without rotation. Smaller ones are already negligible, and larger ones go straight
            // to the keep-initial test.
            if (rawRotDeg >= 0.05 && rawRotDeg < 1.0)
            {
                var seedEval = initialEval;
                var seedPose = initial;
                // Built from the initial rotation and the refined translation, so the refined
                // translation is tested while the small rotation change is dropped.
                var translationOnly = DetourCore.Algorithms.QT_Transform.Create(initial.Q, refined.T);
                translationOnly.computeMat();
                var translationEval = DetourDance.Lidar3DSLAM.CoarsePointCloudRegistration3D.EvaluateAlignment(
                    supportMap,
                    current,
                    translationOnly,
                    evalOptions);
                // The seed stays the initial pose unless the translation-only pose evaluates
                // better. Either can then replace the refined pose.
                if (IsBetterAlignment(translationEval, seedEval))
                {
                    seedEval = translationEval;
                    seedPose = translationOnly;
                }

                // The seed replaces the refined pose if its score is at most 0.03 lower and its
                // RMSE at most 80 higher. For example, refined 0.80 with RMSE 400 loses to a seed
                // scoring 0.78 with RMSE 460.
                if (seedEval.success
                    && seedEval.score + 0.03f >= refinedEval.score
                    && seedEval.rmse <= refinedEval.rmse + 80f)
                {
                    bestPose = seedPose;
                    best = seedEval;
                }
            }

            // The keep-initial test uses the correction of whichever pose won above, measured from
            // the initial pose.
            var bestCorrection = bestPose.Solve(initial);
            bestCorrection.computeMat();
            bool keepInitialPose = ShouldKeepInitialScanToLocalmapPose(
                initialEval,
                best,
                bestCorrection.T.Length(),
                RotationDegrees(bestCorrection));

            if (keepInitialPose)
            {
                stabilized = initial;
                return initialEval;
            }

            stabilized = bestPose;
            return best;
        }

        /// <summary>
        /// Returns true when the candidate's improvement over the initial evaluation is too small
        /// for the size of its correction, so the initial pose should be kept. It returns false
        /// outright when either evaluation failed, when the correction is under 45 translation
        /// units and under 1 degree, or when the initial result is already weak.
        /// </summary>
        private static bool ShouldKeepInitialScanToLocalmapPose(
        DetourDance.Lidar3DSLAM.CoarsePointCloudRegistration3D.Result initial,
        DetourDance.Lidar3DSLAM.CoarsePointCloudRegistration3D.Result candidate,
        float correctionMm,
        double correctionRotDeg)
        {
            if (!initial.success
                || !candidate.success
                || (correctionMm < 45.0f && correctionRotDeg < 1.0))
            {
                return false;
            }

            // An initial result with score below 0.70 or RMSE above 950 is too weak to defend, so
            // any correction is allowed.
            if (initial.score < 0.70f || initial.rmse > 950f)
            {
                return false;
            }

            float scoreGain = candidate.score - initial.score;
            float rmseGain = initial.rmse - candidate.rmse;
            // Required gains grow with translation. At 200 the score must rise 0.023 and RMSE must
            // fall 72. The caps of 0.070 and 180 are reached at about 1055 and 691 respectively.
            float minScoreGain = Math.Min(
                0.070f,
                0.012f + correctionMm * 0.000055f);
            float minRmseGain = Math.Min(
                180f,
                28f + correctionMm * 0.22f);
            // From 1 degree upward, rotation sets higher floors. At 2 degrees these are score
            // 0.052 and RMSE 145, capped at 0.090 and 220.
            if (correctionRotDeg >= 1.0)
            {
                minScoreGain = Math.Max(
                    minScoreGain,
                    Math.Min(0.090f, 0.040f + (float)(correctionRotDeg - 1.0) * 0.012f));
                minRmseGain = Math.Max(
                    minRmseGain,
                    Math.Min(220f, 110f + (float)(correctionRotDeg - 1.0) * 35f));
            }

            // Falling short on either the score gain or the RMSE gain keeps the initial pose. The
            // candidate must clear both to be kept.
            return scoreGain < minScoreGain || rmseGain < minRmseGain;
        }

        /// <summary>
        /// Orders two evaluations: a failed candidate never wins and a successful one beats a
        /// failed current. Otherwise a score higher by more than 0.001 wins, and scores within
        /// 0.001 fall to strictly lower RMSE.
        /// </summary>
        private static bool IsBetterAlignment(
        DetourDance.Lidar3DSLAM.CoarsePointCloudRegistration3D.Result candidate,
        DetourDance.Lidar3DSLAM.CoarsePointCloudRegistration3D.Result current)
        {
            if (!candidate.success)
            {
                return false;
            }

            if (!current.success)
            {
                return true;
            }

            return candidate.score > current.score + 0.001f
                || (Math.Abs(candidate.score - current.score) <= 0.001f && candidate.rmse < current.rmse);
        }

        /// <summary>
        /// Yields the zero trial always, four translation trials when the perturbation distance is
        /// positive, and one yaw trial when the yaw is positive, so between 1 and 6 trials. The xy+
        /// trial moves by t along both axes, about 1.41 t in total, for example about 283 when t is
        /// 200.
        /// </summary>
        private static IEnumerable<(string Name, Vector3 Translation, double YawDeg)> ScanToLocalmapPerturbations(Options options)
        {
            float t = (float)options.ScanToLocalmapPerturbMm;
            double y = options.ScanToLocalmapPerturbYawDeg;
            yield return ("zero", Vector3.Zero, 0.0);
            if (t > 0.0f)
            {
                yield return ("x+", new Vector3(t, 0.0f, 0.0f), 0.0);
                yield return ("x-", new Vector3(-t, 0.0f, 0.0f), 0.0);
                yield return ("y+", new Vector3(0.0f, t, 0.0f), 0.0);
                yield return ("xy+", new Vector3(t, t, 0.0f), 0.0);
            }

            if (y > 0.0)
            {
                yield return ("yaw+", Vector3.Zero, y);
            }
        }
    }
}
