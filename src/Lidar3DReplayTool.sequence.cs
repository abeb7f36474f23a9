/*
 * Replays recorded 3D lidar frames as a series of sampled frame pairs. Each pair is registered
 * with the coarse point-cloud registration, and its failures, low scores, slow runs and
 * implausible motions are counted into a SequenceResult. A local loader reads and preprocesses
 * each frame and times both steps. It also runs the optional per-file smoke checks, and a cloud is
 * reused when the next pair starts on the frame just loaded. Option flags add per-pair checks
 * (scan registration, GPU benchmarks, semantic residual, fine refinement) that append to their own
 * timing lists, which become averages and 95th percentiles after the loop. Separate helpers push
 * synthetic clouds through the projection, coarse-registration and scan-registration paths.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Numerics;
using DetourCore.Algorithms;
using DetourDance.Lidar3D;
using DetourDance.Lidar3DSLAM;
using FundamentalLib;

namespace DetourLite
{
    internal static partial class Lidar3DReplayTool
    {
        /// <summary>
        /// Requires a non-empty allFiles, because the result's directory is taken from the first
        /// entry. The per-pair loop runs first and fills the counters and timing lists. Its
        /// aggregates are then stored before the localmap evaluations and the summary printing,
        /// which read the same result.
        /// </summary>
        private static SequenceResult EvaluateSequence(string[] allFiles, Options options)
        {
            // Materialized once so the pair count can be logged up front and pairs indexed by
            // position.
            var pairs = SamplePairs(allFiles, options).ToArray();
            var result = new SequenceResult
            {
                Dir = Path.GetDirectoryName(allFiles[0])!,
                Files = allFiles.Length,
                SourceFiles = allFiles
            };
            // Only elapsed and the scan-registration or fine lists are filled by the loop body
            // itself. The load, preprocess, projection and semantic-mask lists are filled through
            // the local loader or the smoke helpers it calls.
            var elapsed = new List<double>();
            var loadTimes = new List<double>();
            var preprocessTimes = new List<double>();
            var projectionPreprocessTimes = new List<double>();
            var projectionProjectTimes = new List<double>();
            var projectionTotalTimes = new List<double>();
            var semanticMaskTimes = new List<double>();
            var semanticResidualTimes = new List<double>();
            // These sets make each file's per-file smoke check run at most once, even when the
            // file appears in several pairs. Paths compare case-insensitively here.
            var projectedFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var semanticMaskFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var deepSemanticFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The adapter exists only under the projection smoke option. The local loader tests it
            // for null instead of re-reading the flag.
            var projectionAdapter = options.Projection2DSmoke
                ? new Lidar3DProjection2DAdapter(new Projection3DTo2DOptions
                {
                    MinProjectedPoints = options.Projection2DMinPoints,
                    MaxProjectedPoints = options.Projection2DMaxPoints
                })
                : null;
            // The warm-up runs once, before the loop, so it is never part of a timed projection
            // sample.
            if (projectionAdapter != null)
                WarmProjection2DAdapter(projectionAdapter);
            var scanRegTimes = new List<double>();
            var gpuScanRegCpuTimes = new List<double>();
            var gpuScanRegGpuTimes = new List<double>();
            var mixedGpuScanRegCpuTimes = new List<double>();
            var mixedGpuScanRegGpuTimes = new List<double>();
            var fineTimes = new List<double>();
            // Holds the last successful coarse transform and is used as the next initial guess
            // only in "first" sample mode. Other modes always start from zero.
            var prevT = QT_Transform.Zero;
            // An empty path and a null cloud force the first pair to load its previous frame.
            var previousPath = "";
            Vector3[]? previousCloud = null;
            Console.WriteLine($"sequence: {result.Dir}, available={allFiles.Length}, pairs={pairs.Length}");
            for (var i = 0; i < pairs.Length; i++)
            {
                var pair = pairs[i];
                // Reloads only when the pair does not start on the file that the last iteration
                // loaded as current. The check is an ordinal string comparison, and a reused cloud
                // adds no second load or preprocess timing sample.
                if (previousCloud == null || pair.Previous != previousPath)
                    (_, previousCloud) = LoadScanCloud(pair.Previous, options, "prev", result);
                var (current, currentCloud) = LoadScanCloud(pair.Current, options, "cur", result);
                if (options.Verbose)
                    Console.WriteLine($"  pair {i + 1}: {pair.PreviousIndex}->{pair.CurrentIndex}, {Path.GetFileName(pair.Previous)} -> {Path.GetFileName(pair.Current)}, tick={current.tick}, prevValid={previousCloud.Length}, curValid={currentCloud.Length}");
                // Example: in "first" mode, after a success with transform T on pair 1, pair 2
                // starts from T. In any other mode each pair starts from QT_Transform.Zero.
                var init = options.SampleMode == "first" ? prevT : QT_Transform.Zero;
                var sw = Stopwatch.StartNew();
                // The grid sizes and six ICP iterations are fixed here, and the time budget is
                // capped at 560 ms. A BudgetMs of 1000 becomes 560, while 300 stays 300. The
                // stopwatch brackets only this call.
                var cand = CoarsePointCloudRegistration3D.Register(
                    previousCloud,
                    currentCloud,
                    init,
                    new CoarsePointCloudRegistration3D.Options
                    {
                        MaxPoints = options.MaxPoints,
                        VoxelSize = 350,
                        MatchVoxelSize = 450,
                        IcpIterations = 6,
                        TimeBudgetMs = Math.Min(options.BudgetMs, 560),
                        EarlyAcceptScore = options.EarlyAcceptScore
                    });
                sw.Stop();
                result.Comparisons++;
                elapsed.Add(sw.Elapsed.TotalMilliseconds);
                result.MinScore = Math.Min(result.MinScore, cand.score);
                // The four flags are independent, so one pair can count as failed, low, slow and
                // implausible at once. Translation length and rotation are measured even on
                // failure and feed the maxima below.
                var fail = !cand.success;
                var low = cand.score < options.ScoreThreshold;
                var slow = sw.Elapsed.TotalMilliseconds > options.LatencyThresholdMs;
                var translation = cand.qt.T.Length();
                var rotationDeg = RotationDegrees(cand.qt);
                var implausible = IsImplausible(translation, rotationDeg, options);
                if (fail) result.Failures++;
                if (low) result.LowScores++;
                if (slow) result.Slow++;
                if (implausible) result.Implausible++;
                result.MaxTranslationMm = Math.Max(result.MaxTranslationMm, translation);
                result.MaxRotationDeg = Math.Max(result.MaxRotationDeg, rotationDeg);
                // A failed registration leaves prevT at the last good transform rather than
                // resetting it.
                if (!fail && options.SampleMode == "first") prevT = cand.qt;
                // Printed for every pair whether or not verbose output is on. The trailing markers
                // appear only for the flags that were set.
                Console.WriteLine($"  pair {i + 1}: idx={pair.PreviousIndex}->{pair.CurrentIndex}, success={cand.success}, score={cand.score:0.000}, rmse={cand.rmse:0.0}, inliers={cand.inliers}, ms={sw.Elapsed.TotalMilliseconds:0.0}, t={translation:0.0}, rot={rotationDeg:0.0}, v=({cand.qt.T.X:0.0},{cand.qt.T.Y:0.0},{cand.qt.T.Z:0.0}), q=({cand.qt.Q.X:0.000000},{cand.qt.Q.Y:0.000000},{cand.qt.Q.Z:0.000000},{cand.qt.Q.W:0.000000}){(low ? " LOW" : "")}{(slow ? " SLOW" : "")}{(implausible ? " IMPLAUSIBLE" : "")}{(fail ? " FAIL " + cand.reason : "")}");
                // Registers the downsampled current cloud against a queryer over the previous
                // cloud, starting from zero with every point given type 1. The queryer is built
                // and the scan downsampled before scanSw starts, so the timing covers RegisterScan
                // alone.
                if (options.ScanRegSmoke)
                {
                    // A new CPU-only queryer is built for each pair, because the previous cloud
                    // changes every iteration.
                    var q = new BenchmarkPointQueryer(previousCloud, options.MaxPoints, 450, enableGpu: false);
                    var scan = Downsample(currentCloud, 350, options.MaxPoints, 200000);
                    var types = Enumerable.Repeat(1, scan.Length).ToArray();
                    var scanSw = Stopwatch.StartNew();
                    var scanRes = Lidar3DOdometry.RegisterScan(q, scan, types, QT_Transform.Zero, iteration: 8, minMatchesPerType: 2);
                    scanSw.Stop();
                    result.ScanRegComparisons++;
                    scanRegTimes.Add(scanSw.Elapsed.TotalMilliseconds);
                    var scanRegSlow = scanSw.Elapsed.TotalMilliseconds > options.ScanRegLatencyThresholdMs;
                    var scanRegTranslation = scanRes.qt.T.Length();
                    var scanRegRotationDeg = RotationDegrees(scanRes.qt);
                    var scanRegImplausible = IsImplausible(scanRegTranslation, scanRegRotationDeg, options);
                    if (scanRegSlow) result.ScanRegSlow++;
                    if (scanRegImplausible) result.ScanRegImplausible++;
                    Console.WriteLine($"    scanreg: score={scanRes.score:0.000}, ms={scanSw.Elapsed.TotalMilliseconds:0.0}, t={scanRegTranslation:0.0}, rot={scanRegRotationDeg:0.0}, v=({scanRes.qt.T.X:0.0},{scanRes.qt.T.Y:0.0},{scanRes.qt.T.Z:0.0}), q=({scanRes.qt.Q.X:0.000000},{scanRes.qt.Q.Y:0.000000},{scanRes.qt.Q.Z:0.000000},{scanRes.qt.Q.W:0.000000}){(scanRegSlow ? " SLOW" : "")}{(scanRegImplausible ? " IMPLAUSIBLE" : "")}");
                }
                // Both GPU benchmarks receive their own CPU and GPU timing lists, which are
                // averaged after the loop.
                if (options.ScanRegGpuBenchmark)
                    RunScanRegGpuBenchmark(previousCloud, currentCloud, options, result, gpuScanRegCpuTimes, gpuScanRegGpuTimes);
                if (options.ScanRegMixedGpuBenchmark)
                    RunScanRegMixedGpuBenchmark(previousCloud, currentCloud, options, result, mixedGpuScanRegCpuTimes, mixedGpuScanRegGpuTimes);
                // Runs only when the coarse registration succeeded, because it is seeded with the
                // coarse transform.
                if (options.SemanticResidualSmoke && cand.success)
                    RunSemanticResidualSmoke(previousCloud, currentCloud, cand.qt, options, result, semanticResidualTimes);
                // Checks whether refining the coarse transform with RegisterScan keeps or worsens
                // the alignment. Both transforms are scored by EvaluateAlignment with the same
                // options, so before and after are comparable.
                if (options.FineMonotonicSmoke && cand.success)
                {
                    var q = new BenchmarkPointQueryer(previousCloud, options.MaxPoints, 450, enableGpu: false);
                    var scan = Downsample(currentCloud, 350, options.MaxPoints, 200000);
                    var types = Enumerable.Repeat(1, scan.Length).ToArray();
                    // These scoring options are shared by both EvaluateAlignment calls and are not
                    // passed to the refinement.
                    var scoringOptions = new CoarsePointCloudRegistration3D.Options
                    {
                        MaxPoints = options.MaxPoints,
                        VoxelSize = 350,
                        MatchVoxelSize = 450,
                        MaxMatchDistance = 1200,
                        IcpIterations = 0
                    };
                    var coarseAfter = CoarsePointCloudRegistration3D.EvaluateAlignment(previousCloud, currentCloud, cand.qt, scoringOptions);
                    var fineSw = Stopwatch.StartNew();
                    // Seeded with the coarse transform. Only this call is timed; the two alignment
                    // evaluations are outside fineSw.
                    var fine = Lidar3DOdometry.RegisterScan(q, scan, types, cand.qt, iteration: 8, minMatchesPerType: 2);
                    fineSw.Stop();
                    var fineAfter = CoarsePointCloudRegistration3D.EvaluateAlignment(previousCloud, currentCloud, fine.qt, scoringOptions);
                    // Example with tolerance 1.1: a coarse RMSE of 100 allows at most 115, so a
                    // fine RMSE of 120 falls back. A coarse score of 0.60 allows no less than
                    // 0.55, so a fine score of 0.54 also falls back.
                    var fallback = fineAfter.rmse > coarseAfter.rmse * options.FineRmseGrowthTolerance + 5d || fineAfter.score < coarseAfter.score - 0.05f;
                    var fineFinal = fallback ? coarseAfter : fineAfter;
                    // The same test is applied to the chosen result. Without fallback it repeats
                    // the false fallback test, so a regression is flagged only on fallback, when
                    // the coarse result fails against itself. The score part never fails that way,
                    // and the RMSE part fails only with a tolerance below 1: tolerance 0.9 and
                    // RMSE 100 give a limit of 95.
                    var regression = fineFinal.rmse > coarseAfter.rmse * options.FineRmseGrowthTolerance + 5d || fineFinal.score < coarseAfter.score - 0.05f;
                    result.FineComparisons++;
                    fineTimes.Add(fineSw.Elapsed.TotalMilliseconds);
                    if (regression) result.FineRegressions++;
                    Console.WriteLine($"    fine: beforeRmse={coarseAfter.rmse:0.0}, afterRmse={fineFinal.rmse:0.0}, beforeScore={coarseAfter.score:0.000}, afterScore={fineFinal.score:0.000}, candidateRmse={fineAfter.rmse:0.0}, candidateScore={fineAfter.score:0.000}, ms={fineSw.Elapsed.TotalMilliseconds:0.0}{(fallback ? " FINE_FALLBACK" : "")}{(regression ? " REGRESSION" : "")}");
                }
                // The current cloud and its path become the next pair's previous, enabling the
                // reuse check at the top of the loop.
                previousCloud = currentCloud;
                previousPath = pair.Current;
            }
            // Empty lists give an average of 0. Percentile receives the list as is.
            result.AvgMs = elapsed.Count == 0 ? 0 : elapsed.Average();
            result.P95Ms = Percentile(elapsed, 0.95);
            result.ScanPreprocessSamples = preprocessTimes.Count;
            // Preprocess uses its own latency threshold. Scan loads below are judged against the
            // same threshold as pair registration.
            result.ScanPreprocessSlow = preprocessTimes.Count(ms => ms > options.ScanPreprocessLatencyThresholdMs);
            result.ScanPreprocessAvgMs = preprocessTimes.Count == 0 ? 0 : preprocessTimes.Average();
            result.ScanPreprocessP95Ms = Percentile(preprocessTimes, 0.95);
            result.ScanLoadSamples = loadTimes.Count;
            result.ScanLoadSlow = loadTimes.Count(ms => ms > options.LatencyThresholdMs);
            result.ScanLoadAvgMs = loadTimes.Count == 0 ? 0 : loadTimes.Average();
            result.ScanLoadP95Ms = Percentile(loadTimes, 0.95);
            result.Projection2DPreprocessAvgMs = projectionPreprocessTimes.Count == 0 ? 0 : projectionPreprocessTimes.Average();
            result.Projection2DPreprocessP95Ms = Percentile(projectionPreprocessTimes, 0.95);
            result.Projection2DProjectAvgMs = projectionProjectTimes.Count == 0 ? 0 : projectionProjectTimes.Average();
            result.Projection2DProjectP95Ms = Percentile(projectionProjectTimes, 0.95);
            result.Projection2DTotalAvgMs = projectionTotalTimes.Count == 0 ? 0 : projectionTotalTimes.Average();
            result.Projection2DTotalP95Ms = Percentile(projectionTotalTimes, 0.95);
            // If no projection sample lowered the minimum from int.MaxValue, it is reported as 0.
            if (result.Projection2DMinProjectedPoints == int.MaxValue)
                result.Projection2DMinProjectedPoints = 0;
            result.SemanticMaskAvgMs = semanticMaskTimes.Count == 0 ? 0 : semanticMaskTimes.Average();
            result.SemanticMaskP95Ms = Percentile(semanticMaskTimes, 0.95);
            result.SemanticResidualAvgMs = semanticResidualTimes.Count == 0 ? 0 : semanticResidualTimes.Average();
            result.SemanticResidualP95Ms = Percentile(semanticResidualTimes, 0.95);
            result.ScanRegAvgMs = scanRegTimes.Count == 0 ? 0 : scanRegTimes.Average();
            result.ScanRegP95Ms = Percentile(scanRegTimes, 0.95);
            result.GpuScanRegCpuAvgMs = gpuScanRegCpuTimes.Count == 0 ? 0 : gpuScanRegCpuTimes.Average();
            result.GpuScanRegCpuP95Ms = Percentile(gpuScanRegCpuTimes, 0.95);
            result.GpuScanRegGpuAvgMs = gpuScanRegGpuTimes.Count == 0 ? 0 : gpuScanRegGpuTimes.Average();
            result.GpuScanRegGpuP95Ms = Percentile(gpuScanRegGpuTimes, 0.95);
            result.MixedGpuScanRegCpuAvgMs = mixedGpuScanRegCpuTimes.Count == 0 ? 0 : mixedGpuScanRegCpuTimes.Average();
            result.MixedGpuScanRegCpuP95Ms = Percentile(mixedGpuScanRegCpuTimes, 0.95);
            result.MixedGpuScanRegGpuAvgMs = mixedGpuScanRegGpuTimes.Count == 0 ? 0 : mixedGpuScanRegGpuTimes.Average();
            result.MixedGpuScanRegGpuP95Ms = Percentile(mixedGpuScanRegGpuTimes, 0.95);
            result.FineAvgMs = fineTimes.Count == 0 ? 0 : fineTimes.Average();
            result.FineP95Ms = Percentile(fineTimes, 0.95);
            // These evaluations are called unconditionally and receive all files, not the sampled
            // pairs. Their summary lines below print only under their options.
            EvaluateLocalmaps(allFiles, options, result);
            EvaluateLocalmapSelfImprovement(allFiles, options, result);
            EvaluateScanToLocalmapFine(allFiles, options, result);
            EvaluateRandomLocalmaps(allFiles, options, result);
            if (options.ExportResults)
                BuildExportPreview(allFiles, options, result);
            // Runs after the localmap evaluations. A MinScore still at float.MaxValue, for example
            // with no pairs, is reported as 0.
            if (result.MinScore == float.MaxValue) result.MinScore = 0;
            Console.WriteLine($"  sequence summary: comparisons={result.Comparisons}, failures={result.Failures}, lowScores={result.LowScores}, slow={result.Slow}, implausible={result.Implausible}, minScore={result.MinScore:0.000}, maxT={result.MaxTranslationMm:0.0}, maxRotDeg={result.MaxRotationDeg:0.0}, avgMs={result.AvgMs:0.0}, p95Ms={result.P95Ms:0.0}");
            Console.WriteLine($"  scan preprocess sequence summary: scans={result.ScanPreprocessSamples}, slow={result.ScanPreprocessSlow}, avgMs={result.ScanPreprocessAvgMs:0.0}, p95Ms={result.ScanPreprocessP95Ms:0.0}");
            Console.WriteLine($"  scan load sequence summary: scans={result.ScanLoadSamples}, slow={result.ScanLoadSlow}, avgMs={result.ScanLoadAvgMs:0.0}, p95Ms={result.ScanLoadP95Ms:0.0}");
            if (options.ScanRegSmoke)
                Console.WriteLine($"  scanreg sequence summary: comparisons={result.ScanRegComparisons}, slow={result.ScanRegSlow}, implausible={result.ScanRegImplausible}, avgMs={result.ScanRegAvgMs:0.0}, p95Ms={result.ScanRegP95Ms:0.0}");
            if (options.Projection2DSmoke)
                Console.WriteLine($"  projection2d sequence summary: samples={result.Projection2DSamples}, slow={result.Projection2DSlow}, lowConfidence={result.Projection2DLowConfidence}, minProjected={result.Projection2DMinProjectedPoints}, preAvgMs={result.Projection2DPreprocessAvgMs:0.0}, projectAvgMs={result.Projection2DProjectAvgMs:0.0}, totalP95Ms={result.Projection2DTotalP95Ms:0.0}");
            if (options.SemanticMaskSmoke)
                Console.WriteLine($"  semantic mask sequence summary: samples={result.SemanticMaskSamples}, slow={result.SemanticMaskSlow}, reverted={result.SemanticMaskReverted}, filtered={result.SemanticMaskFilteredPoints}, probeFiltered={result.SemanticMaskProbeFiltered}/{result.SemanticMaskProbeTagged}, avgMs={result.SemanticMaskAvgMs:0.0}, p95Ms={result.SemanticMaskP95Ms:0.0}");
            if (options.SemanticResidualSmoke)
                Console.WriteLine($"  semantic residual sequence summary: samples={result.SemanticResidualSamples}, slow={result.SemanticResidualSlow}, rejected={result.SemanticResidualRejected}, candidates={result.SemanticResidualCandidates}, dynamic={result.SemanticResidualDynamicPoints}, movable={result.SemanticResidualMovablePoints}, maskFiltered={result.SemanticResidualMaskFiltered}, avgMs={result.SemanticResidualAvgMs:0.0}, p95Ms={result.SemanticResidualP95Ms:0.0}");
            // Speedup is CPU average over GPU average, shown as 0 when the GPU average is 0. For
            // example, 12 ms against 4 ms prints 3.00x.
            if (options.ScanRegGpuBenchmark)
                Console.WriteLine($"  scanreg gpu sequence summary: comparisons={result.GpuScanRegComparisons}, gpuUsed={result.GpuScanRegUsed}, fallbackPairs={result.GpuScanRegFallbackPairs}, fallbacks={result.GpuScanRegFallbacks}, slow={result.GpuScanRegSlow}, mismatches={result.GpuScanRegMismatches}, cpuAvgMs={result.GpuScanRegCpuAvgMs:0.0}, gpuAvgMs={result.GpuScanRegGpuAvgMs:0.0}, speedup={(result.GpuScanRegGpuAvgMs > 0 ? result.GpuScanRegCpuAvgMs / result.GpuScanRegGpuAvgMs : 0):0.00}x");
            if (options.ScanRegMixedGpuBenchmark)
                Console.WriteLine($"  scanreg mixed gpu sequence summary: comparisons={result.MixedGpuScanRegComparisons}, mixedUsed={result.MixedGpuScanRegUsed}, fallbackPairs={result.MixedGpuScanRegFallbackPairs}, fallbacks={result.MixedGpuScanRegFallbacks}, slow={result.MixedGpuScanRegSlow}, mismatches={result.MixedGpuScanRegMismatches}, cpuAvgMs={result.MixedGpuScanRegCpuAvgMs:0.0}, gpuAvgMs={result.MixedGpuScanRegGpuAvgMs:0.0}, speedup={(result.MixedGpuScanRegGpuAvgMs > 0 ? result.MixedGpuScanRegCpuAvgMs / result.MixedGpuScanRegGpuAvgMs : 0):0.00}x");
            if (options.FineMonotonicSmoke)
                Console.WriteLine($"  fine sequence summary: comparisons={result.FineComparisons}, regressions={result.FineRegressions}, avgMs={result.FineAvgMs:0.0}, p95Ms={result.FineP95Ms:0.0}");
            // The float.MaxValue-to-0 substitution is done inline for printing only. The stored
            // LocalmapMinScore keeps its value.
            if (options.LocalmapSmoke)
                Console.WriteLine($"  localmap sequence summary: comparisons={result.LocalmapComparisons}, failures={result.LocalmapFailures}, lowScores={result.LocalmapLowScores}, slow={result.LocalmapSlow}, implausible={result.LocalmapImplausible}, minScore={(result.LocalmapMinScore == float.MaxValue ? 0 : result.LocalmapMinScore):0.000}, avgMs={result.LocalmapAvgMs:0.0}, p95Ms={result.LocalmapP95Ms:0.0}");
            if (options.LocalmapSelfSmoke)
                Console.WriteLine($"  localmap self sequence summary: comparisons={result.LocalmapSelfComparisons}, failures={result.LocalmapSelfFailures}, rejected={result.LocalmapSelfRejected}, regressions={result.LocalmapSelfRegressions}, slow={result.LocalmapSelfSlow}, beforeRmse={result.LocalmapSelfBeforeRmse:0.0}, afterRmse={result.LocalmapSelfAfterRmse:0.0}, quality={result.LocalmapSelfQualityBefore:0.000}->{result.LocalmapSelfQualityAfter:0.000}, qVox={result.LocalmapSelfQualityVoxels}, avgMs={result.LocalmapSelfAvgMs:0.0}, iterMs={result.LocalmapSelfIterAvgMs:0.0}, p95Ms={result.LocalmapSelfP95Ms:0.0}");
            if (options.ScanToLocalmapSmoke)
                Console.WriteLine($"  scan-to-localmap sequence summary: comparisons={result.ScanToLocalmapComparisons}, failures={result.ScanToLocalmapFailures}, rejected={result.ScanToLocalmapRejected}, regressions={result.ScanToLocalmapRegressions}, slow={result.ScanToLocalmapSlow}, minScore={(result.ScanToLocalmapMinScore == float.MaxValue ? 0 : result.ScanToLocalmapMinScore):0.000}, beforeRmse={result.ScanToLocalmapBeforeRmse:0.0}, afterRmse={result.ScanToLocalmapAfterRmse:0.0}, avgMs={result.ScanToLocalmapAvgMs:0.0}, buildMs={result.ScanToLocalmapBuildMs:0.0}, queryMs={result.ScanToLocalmapQueryMs:0.0}, regMs={result.ScanToLocalmapRegisterMs:0.0}, iterMs={result.ScanToLocalmapIterAvgMs:0.0}, p95Ms={result.ScanToLocalmapP95Ms:0.0}");
            if (options.RandomLocalmapSmoke)
                Console.WriteLine($"  random localmap sequence summary: comparisons={result.RandomLocalmapComparisons}, failures={result.RandomLocalmapFailures}, lowScores={result.RandomLocalmapLowScores}, slow={result.RandomLocalmapSlow}, skipped={result.RandomLocalmapSkipped}, rejected={result.RandomLocalmapRejected}, minScore={(result.RandomLocalmapMinScore == float.MaxValue ? 0 : result.RandomLocalmapMinScore):0.000}, avgMs={result.RandomLocalmapAvgMs:0.0}, p95Ms={result.RandomLocalmapP95Ms:0.0}");
            return result;

            // Loads one frame, timing the file read and the in-memory conversion separately, and
            // runs the per-file checks on each file once. The cloud is the valid points thinned
            // on a 100 mm grid, capped at ten times the point limit.
            (LidarOutput3D frame, Vector3[] cloud) LoadScanCloud(string path, Options options, string label, SequenceResult result)
            {
                // Times only the file read. Conversion and downsampling have their own stopwatch
                // so the two costs are reported separately.
                var loadSw = Stopwatch.StartNew();
                var frame = LoadLidarFrame(path);
                loadSw.Stop();
                loadTimes.Add(loadSw.Elapsed.TotalMilliseconds);
                var preprocessSw = Stopwatch.StartNew();
                var xyz = ToXyz(frame.points, options.IgnoreDistMm);
                // Example: with MaxPoints 20000 the thinned cloud is capped at 200000 points.
                var cloud = Downsample(xyz, 100f, options.MaxPoints * 10);
                preprocessSw.Stop();
                preprocessTimes.Add(preprocessSw.Elapsed.TotalMilliseconds);
                if (options.Verbose)
                    Console.WriteLine($"    {label}: {Path.GetFileName(path)}, points={frame.points.Length}, valid={xyz.Length}, cloud={cloud.Length}");
                // With no adapter the short-circuit skips Add, so the set stays empty. Otherwise
                // Add returns false for a repeated path, which skips the check.
                if (projectionAdapter != null && projectedFiles.Add(path))
                    RunProjection2DSmoke(path, frame.tick, frame.points.Length, xyz, projectionAdapter, options, result, projectionPreprocessTimes, projectionProjectTimes, projectionTotalTimes);
                if (options.SemanticMaskSmoke && semanticMaskFiles.Add(path))
                    RunSemanticMaskSmoke(path, frame.tick, frame.points.Length, xyz, options, result, semanticMaskTimes);
                // The count is checked before Add, so at most DeepSemanticFrames distinct files
                // are sent. With 3, only the first three new files loaded are sent.
                if (options.DeepSemanticSmoke && deepSemanticFiles.Count < options.DeepSemanticFrames && deepSemanticFiles.Add(path))
                    RunDeepSemanticSmoke(path, frame.points, options, result, allFiles);
                return (frame, cloud);
            }
        }

        /// <summary>
        /// Builds 256 points on a ring and runs Preprocess, Project and ToLidarFrame in that order,
        /// discarding every result. The radius cycles in seven steps from 3000 to 3720, and z is
        /// 1200 for every third point and 100 otherwise.
        /// </summary>
        private static void WarmProjection2DAdapter(Lidar3DProjection2DAdapter adapter)
        {
            var warm = new Vector3[256];
            for (var i = 0; i < warm.Length; i++)
            {
                // Points are spaced evenly around a full turn; i = 64 gives a quarter turn (π/2).
                var angle = i * Math.PI * 2 / warm.Length;
                var radius = 3000 + (i % 7) * 120;
                warm[i] = new Vector3(
                    (float)(Math.Cos(angle) * radius),
                    (float)(Math.Sin(angle) * radius),
                    i % 3 == 0 ? 1200 : 100);
            }
            var preprocess = adapter.Preprocess(warm);
            var projection = adapter.Project(preprocess);
            adapter.ToLidarFrame(projection, 0);
        }

        /// <summary>
        /// Builds a 96-point grid of 12 columns by 8 rows, with x from -2100 to 1750, y from -1200
        /// to 900 and z from 0 to 540. The second cloud is the grid rotated 0.04 rad about Z plus a
        /// fixed shift, and both are registered once. Any exception is swallowed and the result is
        /// discarded.
        /// </summary>
        private static void WarmCoarseRegistrationPath()
        {
            try
            {
                var previous = new Vector3[96];
                var current = new Vector3[96];
                var rot = Matrix4x4.CreateFromQuaternion(Quaternion.CreateFromAxisAngle(Vector3.UnitZ, 0.04f));
                var shift = new Vector3(120, -80, 10);
                for (var i = 0; i < previous.Length; i++)
                {
                    var x = ((i % 12) - 6) * 350;
                    var y = ((i / 12) - 4) * 300;
                    var z = (i % 4) * 180;
                    var p = new Vector3(x, y, z);
                    previous[i] = p;
                    // TransformNormal applies only the rotation part of the matrix, so the shift
                    // is added separately.
                    current[i] = Vector3.TransformNormal(p, rot) + shift;
                }
                CoarsePointCloudRegistration3D.Register(
                    previous,
                    current,
                    QT_Transform.Zero,
                    new CoarsePointCloudRegistration3D.Options
                    {
                        MaxPoints = 128,
                        VoxelSize = 200,
                        MatchVoxelSize = 300,
                        MaxMatchDistance = 900,
                        IcpIterations = 1,
                        TopYawCandidates = 0,
                        TryPcaOrientations = true,
                        MaxPcaCandidates = 1,
                        TimeBudgetMs = 10000,
                        EarlyAcceptScore = 2.0f
                    });
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds two ring-shaped clouds offset by a small fixed translation and runs one scan
        /// registration on them. It uses a queryer with GPU enabled, unlike the CPU-only queryers
        /// in the per-pair checks. Exceptions are swallowed and the result is discarded.
        /// </summary>
        private static void WarmScanRegPath(int maxPoints)
        {
            try
            {
                // The count is never below 2048 and is half of maxPoints when that exceeds 2048.
                // For example, maxPoints 10000 gives 5000, and maxPoints 1000 gives 2048.
                var total = Math.Min(Math.Max(2048, maxPoints / 2), Math.Max(2048, maxPoints));
                var previous = new Vector3[total];
                var scan = new Vector3[total];
                for (var i = 0; i < total; i++)
                {
                    var a = i % 64;
                    var ring = i / 64;
                    var angle = a * Math.PI * 2 / 64.0;
                    var radius = 2500 + (ring % 11) * 180;
                    var p = new Vector3(
                        (float)(Math.Cos(angle) * radius),
                        (float)(Math.Sin(angle) * radius),
                        (ring % 9 - 4) * 120);
                    // Each ring holds 64 points at a radius from 2500 to 4300 in steps of 180.
                    // Heights cycle over nine levels from -480 to 480.
                    previous[i] = p;
                    scan[i] = p + new Vector3(12, -7, 3);
                }
                // RegisterScan runs with 4 iterations and a minimum of 2 matches per type, both
                // fewer than or equal to the per-pair settings.
                var q = new BenchmarkPointQueryer(previous, maxPoints, 450, enableGpu: true);
                var types = Enumerable.Repeat(1, scan.Length).ToArray();
                Lidar3DOdometry.RegisterScan(q, scan, types, QT_Transform.Zero, 4, 2);
            }
            catch
            {
            }
        }
    }
}
