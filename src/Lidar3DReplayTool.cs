/*
 * Replays recorded 3D lidar sequences through coarse registration and a set of optional smoke
 * tests and benchmarks, then prints pooled summaries and sets the process exit code. Options come
 * from ParseOptions and drive EnumerateSequences. Each sequence then goes through
 * EvaluateSequence, which returns one SequenceResult. Run itself only aggregates those results,
 * prints summaries for the enabled modes, optionally exports, and sets the exit code. Plugin
 * loading and path warmup run once, after the sequence check and before the first EvaluateSequence
 * call.
 */
using System.Numerics;
using DetourCore.Algorithms;
using DetourCore.Debug;
using DetourCore.Types;

namespace DetourLite;

internal static partial class Lidar3DReplayTool
{
    /// <summary>
    /// Entry point for the replay tool. It sets Environment.ExitCode to 2 either when no sequence
    /// is found or when any gating counter in the pooled results is nonzero. It never assigns 0, so
    /// a clean run leaves the exit code as it was.
    /// </summary>
    public static void Run(string[] args)
    {
        var o = ParseOptions(args);
        // ToArray makes sure the enumeration is walked only once. Its Length then feeds both the
        // header line and the empty check below.
        var sequences = EnumerateSequences(o).ToArray();
        Console.WriteLine($"replay3d-coarse: version {ToolVersion}");
        // Echoes every option on one line so a log records the exact configuration. The pair count
        // is printed through EffectivePairsPerSequence(o) rather than a raw option field, so it
        // shows the value that method computes.
        Console.WriteLine($"replay3d-coarse: dir={o.Dir}, inputDirs={o.InputDirs.Count}, sequences={sequences.Length}, framesPerSequence={o.FramesPerSequence}, pairsPerSequence={EffectivePairsPerSequence(o)}, exportFrames={o.ExportFramesPerSequence}, sampleMode={o.SampleMode}, recursive={o.Recursive}, scoreThreshold={o.ScoreThreshold:0.000}, latencyThresholdMs={o.LatencyThresholdMs:0.0}, maxTranslationMm={o.MaxTranslationMm:0.0}, maxRotationDeg={o.MaxRotationDeg:0.0}, earlyAcceptScore={o.EarlyAcceptScore:0.000}, scanregSmoke={o.ScanRegSmoke}, projection2dSmoke={o.Projection2DSmoke}, semanticMaskSmoke={o.SemanticMaskSmoke}, semanticResidualSmoke={o.SemanticResidualSmoke}, scanregGpuBenchmark={o.ScanRegGpuBenchmark}, scanregMixedGpuBenchmark={o.ScanRegMixedGpuBenchmark}, fineMonotonicSmoke={o.FineMonotonicSmoke}, localmapSmoke={o.LocalmapSmoke}, localmapSelfSmoke={o.LocalmapSelfSmoke}, scanToLocalmapSmoke={o.ScanToLocalmapSmoke}, randomLocalmapSmoke={o.RandomLocalmapSmoke}, exportResults={o.ExportResults}, outputDir={o.OutputDir}");
        // With zero sequences the tool stops here with exit code 2. Plugins are not loaded, no
        // warmup runs, and no summary is printed.
        if (sequences.Length == 0) {
            Console.WriteLine("need at least one sequence containing two .lidar/.lidarzip frames");
            Environment.ExitCode = 2;
            return;
        }

        // Plugins are loaded before the deep-semantic registration flag is printed. That flag is
        // therefore read only after LoadReplayPlugins has run.
        LoadReplayPlugins();
        if (o.DeepSemanticSmoke)
            Console.WriteLine($"replay3d-coarse: deep semantic backend registered={DetourDance.SemanticUnderstanding.DeepBackendRegistered}");
        // Coarse-path warmup runs unconditionally. Scan-registration warmup runs only when one of
        // the four modes listed below is on, and it takes MaxPoints from the options.
        WarmCoarseRegistrationPath();
        if (o.ScanRegSmoke || o.ScanRegGpuBenchmark || o.ScanRegMixedGpuBenchmark || o.FineMonotonicSmoke)
            WarmScanRegPath(o.MaxPoints);
        var results = new List<SequenceResult>();
        // Sequences are evaluated one after another in enumeration order, so results[i] belongs to
        // sequences[i].
        foreach (var seq in sequences)
            results.Add(EvaluateSequence(seq, o));
        int comparisons = results.Sum(p => p.Comparisons);
        int failures = results.Sum(p => p.Failures);
        int lowScores = results.Sum(p => p.LowScores);
        int slow = results.Sum(p => p.Slow);
        int implausible = results.Sum(p => p.Implausible);
        // Pools per-sequence averages by weighting each with its comparison count. For example, A
        // with 10 comparisons at 20 ms and B with 30 at 40 ms gives (200 + 1200) / 40 = 35 ms, not
        // the plain mean of 30. A zero total yields 0 instead of dividing by zero. The other
        // pooled averages below follow the same pattern with their own counts.
        double avgMs = comparisons == 0 ? 0 : results.Sum(p => p.AvgMs * p.Comparisons) / comparisons;
        // Only sequences with at least one comparison take part, so a sequence that made no
        // comparisons cannot supply an extreme value. DefaultIfEmpty(0) makes the result 0 when no
        // sequence qualifies, because Min or Max on an empty sequence would throw.
        float minScore = results.Where(p => p.Comparisons > 0).Select(p => p.MinScore).DefaultIfEmpty(0).Min();
        double maxT = results.Where(p => p.Comparisons > 0).Select(p => p.MaxTranslationMm).DefaultIfEmpty(0).Max();
        double maxR = results.Where(p => p.Comparisons > 0).Select(p => p.MaxRotationDeg).DefaultIfEmpty(0).Max();
        // This is the largest of the per-sequence 95th-percentile latencies, not a percentile over
        // all comparisons pooled together. The summary label "worstSeqP95Ms" reflects that.
        double worstP95 = results.Where(p => p.Comparisons > 0).Select(p => p.P95Ms).DefaultIfEmpty(0).Max();
        int scanPreprocessScans = results.Sum(p => p.ScanPreprocessSamples);
        int scanPreprocessSlow = results.Sum(p => p.ScanPreprocessSlow);
        double scanPreprocessAvgMs = scanPreprocessScans == 0 ? 0 : results.Sum(p => p.ScanPreprocessAvgMs * p.ScanPreprocessSamples) / scanPreprocessScans;
        double worstScanPreprocessP95 = results.Where(p => p.ScanPreprocessSamples > 0).Select(p => p.ScanPreprocessP95Ms).DefaultIfEmpty(0).Max();
        int scanLoadScans = results.Sum(p => p.ScanLoadSamples);
        int scanLoadSlow = results.Sum(p => p.ScanLoadSlow);
        double scanLoadAvgMs = scanLoadScans == 0 ? 0 : results.Sum(p => p.ScanLoadAvgMs * p.ScanLoadSamples) / scanLoadScans;
        double worstScanLoadP95 = results.Where(p => p.ScanLoadSamples > 0).Select(p => p.ScanLoadP95Ms).DefaultIfEmpty(0).Max();
        int projection2dSamples = results.Sum(p => p.Projection2DSamples);
        int projection2dSlow = results.Sum(p => p.Projection2DSlow);
        int projection2dLowConfidence = results.Sum(p => p.Projection2DLowConfidence);
        double projection2dAvgMs = projection2dSamples == 0 ? 0 : results.Sum(p => p.Projection2DTotalAvgMs * p.Projection2DSamples) / projection2dSamples;
        double worstProjection2dP95 = results.Where(p => p.Projection2DSamples > 0).Select(p => p.Projection2DTotalP95Ms).DefaultIfEmpty(0).Max();
        // A per-sequence minimum of int.MaxValue is mapped to 0 before taking the overall minimum.
        // That keeps the sentinel out of the printed minProjected value.
        int minProjectedPoints = results.Where(p => p.Projection2DSamples > 0).Select(p => p.Projection2DMinProjectedPoints == int.MaxValue ? 0 : p.Projection2DMinProjectedPoints).DefaultIfEmpty(0).Min();
        int semanticMaskSamples = results.Sum(p => p.SemanticMaskSamples);
        int semanticMaskSlow = results.Sum(p => p.SemanticMaskSlow);
        int semanticMaskReverted = results.Sum(p => p.SemanticMaskReverted);
        double semanticMaskAvgMs = semanticMaskSamples == 0 ? 0 : results.Sum(p => p.SemanticMaskAvgMs * p.SemanticMaskSamples) / semanticMaskSamples;
        double worstSemanticMaskP95 = results.Where(p => p.SemanticMaskSamples > 0).Select(p => p.SemanticMaskP95Ms).DefaultIfEmpty(0).Max();
        int semanticResidualSamples = results.Sum(p => p.SemanticResidualSamples);
        int semanticResidualSlow = results.Sum(p => p.SemanticResidualSlow);
        int semanticResidualRejected = results.Sum(p => p.SemanticResidualRejected);
        double semanticResidualAvgMs = semanticResidualSamples == 0 ? 0 : results.Sum(p => p.SemanticResidualAvgMs * p.SemanticResidualSamples) / semanticResidualSamples;
        double worstSemanticResidualP95 = results.Where(p => p.SemanticResidualSamples > 0).Select(p => p.SemanticResidualP95Ms).DefaultIfEmpty(0).Max();
        int scanRegComparisons = results.Sum(p => p.ScanRegComparisons);
        int scanRegSlow = results.Sum(p => p.ScanRegSlow);
        int scanRegImplausible = results.Sum(p => p.ScanRegImplausible);
        double scanRegAvgMs = scanRegComparisons == 0 ? 0 : results.Sum(p => p.ScanRegAvgMs * p.ScanRegComparisons) / scanRegComparisons;
        double worstScanRegP95 = results.Where(p => p.ScanRegComparisons > 0).Select(p => p.ScanRegP95Ms).DefaultIfEmpty(0).Max();
        int gpuScanRegComparisons = results.Sum(p => p.GpuScanRegComparisons);
        double gpuScanRegCpuAvgMs = gpuScanRegComparisons == 0 ? 0 : results.Sum(p => p.GpuScanRegCpuAvgMs * p.GpuScanRegComparisons) / gpuScanRegComparisons;
        double gpuScanRegGpuAvgMs = gpuScanRegComparisons == 0 ? 0 : results.Sum(p => p.GpuScanRegGpuAvgMs * p.GpuScanRegComparisons) / gpuScanRegComparisons;
        // Speedup is the CPU average divided by the GPU average. For example, 12 ms on the CPU and
        // 4 ms on the GPU prints 3.00x. When the GPU average is not positive, 0 is printed instead
        // of dividing by it.
        double gpuScanRegSpeedup = gpuScanRegGpuAvgMs > 0 ? gpuScanRegCpuAvgMs / gpuScanRegGpuAvgMs : 0;
        int mixedGpuScanRegComparisons = results.Sum(p => p.MixedGpuScanRegComparisons);
        double mixedGpuScanRegCpuAvgMs = mixedGpuScanRegComparisons == 0 ? 0 : results.Sum(p => p.MixedGpuScanRegCpuAvgMs * p.MixedGpuScanRegComparisons) / mixedGpuScanRegComparisons;
        double mixedGpuScanRegGpuAvgMs = mixedGpuScanRegComparisons == 0 ? 0 : results.Sum(p => p.MixedGpuScanRegGpuAvgMs * p.MixedGpuScanRegComparisons) / mixedGpuScanRegComparisons;
        // Same speedup rule as above, applied to the mixed CPU/GPU benchmark's pooled averages.
        double mixedGpuScanRegSpeedup = mixedGpuScanRegGpuAvgMs > 0 ? mixedGpuScanRegCpuAvgMs / mixedGpuScanRegGpuAvgMs : 0;
        int fineComparisons = results.Sum(p => p.FineComparisons);
        int fineRegressions = results.Sum(p => p.FineRegressions);
        double fineAvgMs = fineComparisons == 0 ? 0 : results.Sum(p => p.FineAvgMs * p.FineComparisons) / fineComparisons;
        double worstFineP95 = results.Where(p => p.FineComparisons > 0).Select(p => p.FineP95Ms).DefaultIfEmpty(0).Max();
        int localmapComparisons = results.Sum(p => p.LocalmapComparisons);
        int localmapFailures = results.Sum(p => p.LocalmapFailures);
        int localmapLowScores = results.Sum(p => p.LocalmapLowScores);
        int localmapSlow = results.Sum(p => p.LocalmapSlow);
        int localmapImplausible = results.Sum(p => p.LocalmapImplausible);
        double localmapAvgMs = localmapComparisons == 0 ? 0 : results.Sum(p => p.LocalmapAvgMs * p.LocalmapComparisons) / localmapComparisons;
        double worstLocalmapP95 = results.Where(p => p.LocalmapComparisons > 0).Select(p => p.LocalmapP95Ms).DefaultIfEmpty(0).Max();
        float localmapMinScore = results.Where(p => p.LocalmapComparisons > 0).Select(p => p.LocalmapMinScore).DefaultIfEmpty(0).Min();
        int localmapSelfComparisons = results.Sum(p => p.LocalmapSelfComparisons);
        int localmapSelfFailures = results.Sum(p => p.LocalmapSelfFailures);
        int localmapSelfRejected = results.Sum(p => p.LocalmapSelfRejected);
        int localmapSelfRegressions = results.Sum(p => p.LocalmapSelfRegressions);
        int localmapSelfSlow = results.Sum(p => p.LocalmapSelfSlow);
        // Before and after RMSE are pooled with the same comparison-count weighting as the
        // timings. The printed values are therefore averages across all self-registration
        // comparisons, not across sequences.
        double localmapSelfBeforeRmse = localmapSelfComparisons == 0 ? 0 : results.Sum(p => p.LocalmapSelfBeforeRmse * p.LocalmapSelfComparisons) / localmapSelfComparisons;
        double localmapSelfAfterRmse = localmapSelfComparisons == 0 ? 0 : results.Sum(p => p.LocalmapSelfAfterRmse * p.LocalmapSelfComparisons) / localmapSelfComparisons;
        double localmapSelfAvgMs = localmapSelfComparisons == 0 ? 0 : results.Sum(p => p.LocalmapSelfAvgMs * p.LocalmapSelfComparisons) / localmapSelfComparisons;
        double worstLocalmapSelfP95 = results.Where(p => p.LocalmapSelfComparisons > 0).Select(p => p.LocalmapSelfP95Ms).DefaultIfEmpty(0).Max();
        int scanToLocalmapComparisons = results.Sum(p => p.ScanToLocalmapComparisons);
        int scanToLocalmapFailures = results.Sum(p => p.ScanToLocalmapFailures);
        int scanToLocalmapRejected = results.Sum(p => p.ScanToLocalmapRejected);
        int scanToLocalmapRegressions = results.Sum(p => p.ScanToLocalmapRegressions);
        int scanToLocalmapSlow = results.Sum(p => p.ScanToLocalmapSlow);
        double scanToLocalmapAvgMs = scanToLocalmapComparisons == 0 ? 0 : results.Sum(p => p.ScanToLocalmapAvgMs * p.ScanToLocalmapComparisons) / scanToLocalmapComparisons;
        double worstScanToLocalmapP95 = results.Where(p => p.ScanToLocalmapComparisons > 0).Select(p => p.ScanToLocalmapP95Ms).DefaultIfEmpty(0).Max();
        int randomLocalmapComparisons = results.Sum(p => p.RandomLocalmapComparisons);
        int randomLocalmapFailures = results.Sum(p => p.RandomLocalmapFailures);
        int randomLocalmapLowScores = results.Sum(p => p.RandomLocalmapLowScores);
        int randomLocalmapSlow = results.Sum(p => p.RandomLocalmapSlow);
        int randomLocalmapSkipped = results.Sum(p => p.RandomLocalmapSkipped);
        int randomLocalmapRejected = results.Sum(p => p.RandomLocalmapRejected);
        double randomLocalmapAvgMs = randomLocalmapComparisons == 0 ? 0 : results.Sum(p => p.RandomLocalmapAvgMs * p.RandomLocalmapComparisons) / randomLocalmapComparisons;
        double worstRandomLocalmapP95 = results.Where(p => p.RandomLocalmapComparisons > 0).Select(p => p.RandomLocalmapP95Ms).DefaultIfEmpty(0).Max();
        float randomLocalmapMinScore = results.Where(p => p.RandomLocalmapComparisons > 0).Select(p => p.RandomLocalmapMinScore).DefaultIfEmpty(0).Min();
        // Export counters are summed whether or not export is enabled. They are printed only when
        // ExportResults is on, and exportRejected counts toward the exit code only then.
        int exportFrames = results.Sum(p => p.ExportFrames);
        int exportFallbacks = results.Sum(p => p.ExportFallbacks);
        int exportRejected = results.Sum(p => p.ExportRejected);
        // The main, scan preprocess and scan load summaries are always printed. Every later
        // summary line appears only when its option is on, even though all counters were computed
        // above.
        Console.WriteLine($"summary: sequences={results.Count}, comparisons={comparisons}, failures={failures}, lowScores={lowScores}, slow={slow}, implausible={implausible}, minScore={minScore:0.000}, maxT={maxT:0.0}, maxRotDeg={maxR:0.0}, avgMs={avgMs:0.0}, worstSeqP95Ms={worstP95:0.0}");
        Console.WriteLine($"scan preprocess summary: scans={scanPreprocessScans}, slow={scanPreprocessSlow}, avgMs={scanPreprocessAvgMs:0.0}, worstSeqP95Ms={worstScanPreprocessP95:0.0}");
        Console.WriteLine($"scan load summary: scans={scanLoadScans}, slow={scanLoadSlow}, avgMs={scanLoadAvgMs:0.0}, worstSeqP95Ms={worstScanLoadP95:0.0}");
        if (o.Projection2DSmoke)
            Console.WriteLine($"projection2d summary: samples={projection2dSamples}, slow={projection2dSlow}, lowConfidence={projection2dLowConfidence}, minProjected={minProjectedPoints}, avgMs={projection2dAvgMs:0.0}, worstSeqP95Ms={worstProjection2dP95:0.0}");
        // Probe counts are printed as filtered over tagged, each summed across all sequences.
        if (o.SemanticMaskSmoke)
            Console.WriteLine($"semantic mask summary: samples={semanticMaskSamples}, slow={semanticMaskSlow}, reverted={semanticMaskReverted}, filtered={results.Sum(p => p.SemanticMaskFilteredPoints)}, probeFiltered={results.Sum(p => p.SemanticMaskProbeFiltered)}/{results.Sum(p => p.SemanticMaskProbeTagged)}, avgMs={semanticMaskAvgMs:0.0}, worstSeqP95Ms={worstSemanticMaskP95:0.0}");
        if (o.SemanticResidualSmoke)
            Console.WriteLine($"semantic residual summary: samples={semanticResidualSamples}, slow={semanticResidualSlow}, rejected={semanticResidualRejected}, candidates={results.Sum(p => p.SemanticResidualCandidates)}, dynamic={results.Sum(p => p.SemanticResidualDynamicPoints)}, movable={results.Sum(p => p.SemanticResidualMovablePoints)}, maskFiltered={results.Sum(p => p.SemanticResidualMaskFiltered)}, avgMs={semanticResidualAvgMs:0.0}, worstSeqP95Ms={worstSemanticResidualP95:0.0}");
        if (o.ScanRegSmoke)
            Console.WriteLine($"scanreg summary: comparisons={scanRegComparisons}, slow={scanRegSlow}, implausible={scanRegImplausible}, avgMs={scanRegAvgMs:0.0}, worstSeqP95Ms={worstScanRegP95:0.0}");
        if (o.ScanRegGpuBenchmark)
            Console.WriteLine($"scanreg gpu summary: comparisons={gpuScanRegComparisons}, gpuUsed={results.Sum(p => p.GpuScanRegUsed)}, fallbackPairs={results.Sum(p => p.GpuScanRegFallbackPairs)}, fallbacks={results.Sum(p => p.GpuScanRegFallbacks)}, slow={results.Sum(p => p.GpuScanRegSlow)}, mismatches={results.Sum(p => p.GpuScanRegMismatches)}, cpuAvgMs={gpuScanRegCpuAvgMs:0.0}, gpuAvgMs={gpuScanRegGpuAvgMs:0.0}, speedup={gpuScanRegSpeedup:0.00}x");
        if (o.ScanRegMixedGpuBenchmark)
            Console.WriteLine($"scanreg mixed gpu summary: comparisons={mixedGpuScanRegComparisons}, mixedUsed={results.Sum(p => p.MixedGpuScanRegUsed)}, fallbackPairs={results.Sum(p => p.MixedGpuScanRegFallbackPairs)}, fallbacks={results.Sum(p => p.MixedGpuScanRegFallbacks)}, slow={results.Sum(p => p.MixedGpuScanRegSlow)}, mismatches={results.Sum(p => p.MixedGpuScanRegMismatches)}, cpuAvgMs={mixedGpuScanRegCpuAvgMs:0.0}, gpuAvgMs={mixedGpuScanRegGpuAvgMs:0.0}, speedup={mixedGpuScanRegSpeedup:0.00}x");
        if (o.FineMonotonicSmoke)
            Console.WriteLine($"fine summary: comparisons={fineComparisons}, regressions={fineRegressions}, avgMs={fineAvgMs:0.0}, worstSeqP95Ms={worstFineP95:0.0}");
        if (o.LocalmapSmoke)
            Console.WriteLine($"localmap summary: comparisons={localmapComparisons}, failures={localmapFailures}, lowScores={localmapLowScores}, slow={localmapSlow}, implausible={localmapImplausible}, minScore={localmapMinScore:0.000}, avgMs={localmapAvgMs:0.0}, worstSeqP95Ms={worstLocalmapP95:0.0}");
        // Unlike the pooled figures above, qualityAfter and iterAvgMs are plain means of
        // per-sequence values. qualityAfter only includes sequences with LocalmapSelfQualityVoxels
        // above 0, and iterAvgMs only sequences with self comparisons. An empty selection averages
        // to 0 through DefaultIfEmpty.
        if (o.LocalmapSelfSmoke)
            Console.WriteLine($"localmap self summary: comparisons={localmapSelfComparisons}, failures={localmapSelfFailures}, rejected={localmapSelfRejected}, regressions={localmapSelfRegressions}, slow={localmapSelfSlow}, beforeRmse={localmapSelfBeforeRmse:0.0}, afterRmse={localmapSelfAfterRmse:0.0}, qualityAfter={(results.Where(p => p.LocalmapSelfQualityVoxels > 0).Select(p => p.LocalmapSelfQualityAfter).DefaultIfEmpty(0).Average()):0.000}, avgMs={localmapSelfAvgMs:0.0}, iterAvgMs={(results.Where(p => p.LocalmapSelfComparisons > 0).Select(p => p.LocalmapSelfIterAvgMs).DefaultIfEmpty(0).Average()):0.0}, worstSeqP95Ms={worstLocalmapSelfP95:0.0}");
        // The minimum score is computed inline over sequences that made scan-to-localmap
        // comparisons, with 0 when there are none.
        if (o.ScanToLocalmapSmoke)
            Console.WriteLine($"scan-to-localmap summary: comparisons={scanToLocalmapComparisons}, failures={scanToLocalmapFailures}, rejected={scanToLocalmapRejected}, regressions={scanToLocalmapRegressions}, slow={scanToLocalmapSlow}, minScore={results.Where(p => p.ScanToLocalmapComparisons > 0).Select(p => p.ScanToLocalmapMinScore).DefaultIfEmpty(0).Min():0.000}, avgMs={scanToLocalmapAvgMs:0.0}, worstSeqP95Ms={worstScanToLocalmapP95:0.0}");
        if (o.RandomLocalmapSmoke)
            Console.WriteLine($"random localmap summary: comparisons={randomLocalmapComparisons}, failures={randomLocalmapFailures}, lowScores={randomLocalmapLowScores}, slow={randomLocalmapSlow}, skipped={randomLocalmapSkipped}, rejected={randomLocalmapRejected}, minScore={randomLocalmapMinScore:0.000}, avgMs={randomLocalmapAvgMs:0.0}, worstSeqP95Ms={worstRandomLocalmapP95:0.0}");
        // results.Max is taken over every sequence without DefaultIfEmpty. This cannot throw here,
        // because the early return guarantees at least one sequence and so at least one result.
        // The plane guard fields are appended only when PlaneConsistencyGuard is on.
        if (o.ExportResults)
            Console.WriteLine($"export summary: frames={exportFrames}, fallbacks={exportFallbacks}, rejected={exportRejected}, circularSmearChecks={results.Sum(p => p.CircularSmearChecks)}, circularSmearAlerts={results.Sum(p => p.CircularSmearAlerts)}, circularSmearWorstRatio={results.Max(p => p.CircularSmearWorstRatio):0.00}, deskewShrinkReverts={results.Sum(p => p.DeskewShrinkReverts)}{(o.PlaneConsistencyGuard ? $", planeGuardChecks={results.Sum(p => p.PlaneGuardChecks)}, planeGuardOverrides={results.Sum(p => p.PlaneGuardOverrides)}" : "")}");
        // Reports the first non-empty backend description found in sequence order, or "none" if no
        // sequence produced one.
        if (o.DeepSemanticSmoke)
            Console.WriteLine($"deep-semantic summary: samples={results.Sum(p => p.DeepSemanticSamples)}, failures={results.Sum(p => p.DeepSemanticFailures)}, slow={results.Sum(p => p.DeepSemanticSlow)}, backend={results.Select(p => p.DeepSemanticBackendInfo).FirstOrDefault(s => !string.IsNullOrEmpty(s)) ?? "none"}");
        // Export runs after all summary lines have been printed and before the exit code is
        // decided.
        if (o.ExportResults)
            ExportResults(results, o);

        // Any nonzero counter in this list sets exit code 2, whichever smoke options were enabled.
        // Several printed counters are informational only and never change the exit code: GPU
        // fallbacks, mixed fallbacks (only mixed fallback pairs count), projection low confidence,
        // semantic mask reverts, semantic residual rejections, self and scan-to-localmap
        // rejections, scan-to-localmap regressions, and random localmap skips and rejections.
        if (failures > 0 || lowScores > 0 || slow > 0 || implausible > 0
            || scanRegSlow > 0 || scanRegImplausible > 0 || fineRegressions > 0
            || results.Sum(p => p.GpuScanRegSlow) > 0
            || results.Sum(p => p.GpuScanRegMismatches) > 0
            || results.Sum(p => p.MixedGpuScanRegFallbackPairs) > 0
            || results.Sum(p => p.MixedGpuScanRegSlow) > 0
            || results.Sum(p => p.MixedGpuScanRegMismatches) > 0
            || (o.ExportResults && exportRejected > 0)
            || results.Sum(p => p.CircularSmearAlerts) > 0
            || projection2dSlow > 0
            || semanticMaskSlow > 0
            || semanticResidualSlow > 0
            || localmapFailures > 0
            || localmapLowScores > 0
            || localmapSlow > 0
            || localmapImplausible > 0
            || localmapSelfFailures > 0
            || localmapSelfRegressions > 0
            || localmapSelfSlow > 0
            || scanToLocalmapFailures > 0
            || scanToLocalmapSlow > 0
            || randomLocalmapFailures > 0
            || randomLocalmapLowScores > 0
            || randomLocalmapSlow > 0)
            Environment.ExitCode = 2;
    }
}
