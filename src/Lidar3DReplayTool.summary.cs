/*
 * Turns a list of per-sequence replay results into one Markdown report and writes it to the given
 * file. It first folds the results into totals and sample-weighted means. It then emits four parts
 * in order: a metric summary table, a per-stage latency table that pairs each measurement with its
 * threshold from Options, one row per sequence with links to image files, and a fixed list of
 * artifact descriptions. All text builds up in one StringBuilder and goes to disk in a single
 * write at the end, so an exception partway through leaves any existing file as it was.
 */
using System.Text;

namespace DetourLite;

internal static partial class Lidar3DReplayTool
{
    /// <summary>
    /// Every element of results must be a key in sequenceNames, or the dictionary indexer in the
    /// per-sequence loop throws. An empty results list still produces a complete report: every
    /// total is 0, every Min, Max and Average falls back to 0 through DefaultIfEmpty, and the
    /// sequence table has only its header rows.
    /// </summary>
    private static void WriteSummaryMarkdown(string filename, IReadOnlyList<SequenceResult> results, IReadOnlyDictionary<SequenceResult, string> sequenceNames, Options options)
    {
        // These totals serve as row values and as denominators for the weighted means below; each
        // mean checks its total for zero first, so a stage with no samples reports 0 instead of
        // NaN.
        int totalComparisons = results.Sum(r => r.Comparisons);
        int totalPreprocess = results.Sum(r => r.ScanPreprocessSamples);
        int totalLoad = results.Sum(r => r.ScanLoadSamples);
        int totalProjection2D = results.Sum(r => r.Projection2DSamples);
        int totalSemanticMask = results.Sum(r => r.SemanticMaskSamples);
        int totalExport = results.Sum(r => r.ExportFrames);
        int totalGpuScanRegComparisons = results.Sum(r => r.GpuScanRegComparisons);
        // A sample-weighted mean of per-sequence averages. If sequence A has 10 comparisons at 2
        // ms and B has 30 at 4 ms, the result is (20 + 120) / 40 = 3.5 ms, not the plain mean of
        // 3.0.
        double gpuScanRegCpuAvgMs = totalGpuScanRegComparisons == 0 ? 0.0 : results.Sum(r => r.GpuScanRegCpuAvgMs * r.GpuScanRegComparisons) / totalGpuScanRegComparisons;
        double gpuScanRegGpuAvgMs = totalGpuScanRegComparisons == 0 ? 0.0 : results.Sum(r => r.GpuScanRegGpuAvgMs * r.GpuScanRegComparisons) / totalGpuScanRegComparisons;
        int totalRandomLocalmap = results.Sum(r => r.RandomLocalmapComparisons);
        int totalRandomLocalmapSkipped = results.Sum(r => r.RandomLocalmapSkipped);
        int totalScanReg = results.Sum(r => r.ScanRegComparisons);
        int totalLocalmap = results.Sum(r => r.LocalmapComparisons);
        int totalSelfTune = results.Sum(r => r.LocalmapSelfComparisons);
        int totalScanLocalmap = results.Sum(r => r.ScanToLocalmapComparisons);
        // Only sequences with at least one quality voxel count here. Their after-scores are
        // averaged with equal weight per sequence, unlike the sample-weighted latency means.
        SequenceResult[] selfTuneRows = results.Where(r => r.LocalmapSelfQualityVoxels > 0).ToArray();
        double selfTuneQualityAvgScore = selfTuneRows.Length == 0
            ? 0.0
            : selfTuneRows.Average(r => r.LocalmapSelfQualityAfter);
        // Kept in locals because both the summary table and the performance table print these two
        // means.
        double totalProjection2DAvg = totalProjection2D == 0 ? 0.0 : results.Sum(r => r.Projection2DTotalAvgMs * r.Projection2DSamples) / totalProjection2D;
        double totalSemanticMaskAvg = totalSemanticMask == 0 ? 0.0 : results.Sum(r => r.SemanticMaskAvgMs * r.SemanticMaskSamples) / totalSemanticMask;

        StringBuilder sb = new();
        sb.AppendLine("# DetourLite 3D SLAM Results");
        sb.AppendLine();
        // Embeds the full process command line, so the report records which arguments produced it.
        sb.AppendLine($"Generated from `{Environment.CommandLine}`.");
        sb.AppendLine();
        sb.AppendLine("| Metric | Value |");
        sb.AppendLine("|---|---:|");
        sb.AppendLine($"| Sequences | {results.Count} |");
        sb.AppendLine($"| Coarse comparisons | {totalComparisons} |");
        // Four counters summed separately across sequences and shown slash-separated in one cell.
        sb.AppendLine($"| Coarse failures / low scores / slow / implausible | {results.Sum(r => r.Failures)} / {results.Sum(r => r.LowScores)} / {results.Sum(r => r.Slow)} / {results.Sum(r => r.Implausible)} |");
        // Sequences with no coarse comparisons are filtered out before taking the minimum, so
        // their per-sequence min score cannot affect the result. DefaultIfEmpty(0f) keeps Min from
        // throwing when no sequence qualifies.
        sb.AppendLine($"| Coarse min score | {F(results.Where(r => r.Comparisons > 0).Select(r => r.MinScore).DefaultIfEmpty(0f).Min())} |");
        sb.AppendLine($"| Coarse avg ms | {F(totalComparisons == 0 ? 0.0 : results.Sum(r => r.AvgMs * r.Comparisons) / totalComparisons)} |");
        sb.AppendLine($"| Scan preprocess samples / slow | {totalPreprocess} / {results.Sum(r => r.ScanPreprocessSlow)} |");
        sb.AppendLine($"| Scan preprocess avg ms | {F(totalPreprocess == 0 ? 0.0 : results.Sum(r => r.ScanPreprocessAvgMs * r.ScanPreprocessSamples) / totalPreprocess)} |");
        // Worst p95 is the largest per-sequence p95, not a p95 recomputed over all samples,
        // because only per-sequence summaries are available here.
        sb.AppendLine($"| Scan preprocess worst sequence p95 ms | {F(results.Where(r => r.ScanPreprocessSamples > 0).Select(r => r.ScanPreprocessP95Ms).DefaultIfEmpty(0.0).Max())} |");
        sb.AppendLine($"| Offline scan load samples / slow | {totalLoad} / {results.Sum(r => r.ScanLoadSlow)} |");
        sb.AppendLine($"| Offline scan load worst sequence p95 ms | {F(results.Where(r => r.ScanLoadSamples > 0).Select(r => r.ScanLoadP95Ms).DefaultIfEmpty(0.0).Max())} |");
        sb.AppendLine($"| 3D-to-2D projection samples / slow / low confidence | {totalProjection2D} / {results.Sum(r => r.Projection2DSlow)} / {results.Sum(r => r.Projection2DLowConfidence)} |");
        sb.AppendLine($"| 3D-to-2D projection avg / worst p95 ms | {F(totalProjection2DAvg)} / {F(results.Where(r => r.Projection2DSamples > 0).Select(r => r.Projection2DTotalP95Ms).DefaultIfEmpty(0.0).Max())} |");
        sb.AppendLine($"| Semantic mask samples / slow / reverted | {totalSemanticMask} / {results.Sum(r => r.SemanticMaskSlow)} / {results.Sum(r => r.SemanticMaskReverted)} |");
        // The probe part prints as filtered/tagged with no spaces, e.g. 12/40 for 12 of 40 tagged
        // probe points filtered.
        sb.AppendLine($"| Semantic mask filtered / probe filtered | {results.Sum(r => r.SemanticMaskFilteredPoints)} / {results.Sum(r => r.SemanticMaskProbeFiltered)}/{results.Sum(r => r.SemanticMaskProbeTagged)} |");
        sb.AppendLine($"| Semantic mask avg / worst p95 ms | {F(totalSemanticMaskAvg)} / {F(results.Where(r => r.SemanticMaskSamples > 0).Select(r => r.SemanticMaskP95Ms).DefaultIfEmpty(0.0).Max())} |");
        // The GPU means above are always computed, but this row appears only when the benchmark
        // option is on.
        if (options.ScanRegGpuBenchmark)
        {
            // Speedup is CPU mean divided by GPU mean, e.g. 12 ms / 3 ms gives 4x. A zero GPU mean
            // prints 0 rather than dividing by zero.
            sb.AppendLine($"| Scanreg GPU CPU/GPU avg ms/speedup | {F(gpuScanRegCpuAvgMs)} / {F(gpuScanRegGpuAvgMs)} / {F(gpuScanRegGpuAvgMs > 0.0 ? gpuScanRegCpuAvgMs / gpuScanRegGpuAvgMs : 0.0)}x |");
        }
        sb.AppendLine($"| Export trajectory frames | {totalExport} |");
        sb.AppendLine($"| Export fallback / rejected steps | {results.Sum(r => r.ExportFallbacks)} / {results.Sum(r => r.ExportRejected)} |");
        sb.AppendLine($"| Export preprocess worst sequence p95 ms | {F(results.Where(r => r.ExportFrames > 0).Select(r => r.ExportPreprocessP95Ms).DefaultIfEmpty(0.0).Max())} |");
        sb.AppendLine($"| Export offline load worst sequence p95 ms | {F(results.Where(r => r.ExportFrames > 0).Select(r => r.ExportLoadP95Ms).DefaultIfEmpty(0.0).Max())} |");
        sb.AppendLine($"| Export scanreg worst sequence p95 ms | {F(results.Where(r => r.ExportFrames > 0).Select(r => r.ExportScanRegP95Ms).DefaultIfEmpty(0.0).Max())} |");
        sb.AppendLine($"| Export fallback-inclusive step worst sequence p95 ms | {F(results.Where(r => r.ExportFrames > 0).Select(r => r.ExportStepP95Ms).DefaultIfEmpty(0.0).Max())} |");
        // Prints the same sum held in totalLocalmap.
        sb.AppendLine($"| Localmap comparisons | {results.Sum(r => r.LocalmapComparisons)} |");
        sb.AppendLine($"| Localmap min score | {F(results.Where(r => r.LocalmapComparisons > 0).Select(r => r.LocalmapMinScore).DefaultIfEmpty(0f).Min())} |");
        sb.AppendLine($"| Random localmap comparisons | {totalRandomLocalmap} |");
        sb.AppendLine($"| Random localmap skipped | {totalRandomLocalmapSkipped} |");
        sb.AppendLine($"| Random localmap failures / low scores / slow | {results.Sum(r => r.RandomLocalmapFailures)} / {results.Sum(r => r.RandomLocalmapLowScores)} / {results.Sum(r => r.RandomLocalmapSlow)} |");
        sb.AppendLine($"| Random localmap min score | {F(results.Where(r => r.RandomLocalmapComparisons > 0).Select(r => r.RandomLocalmapMinScore).DefaultIfEmpty(0f).Min())} |");
        // Counts sequences whose boolean flag is set, so each of the three values ranges from 0 to
        // the number of sequences.
        sb.AppendLine($"| Endpoint loop candidates / accepted / correction applied | {results.Count(r => r.LoopClosureCandidate)} / {results.Count(r => r.LoopClosureAccepted)} / {results.Count(r => r.LoopClosureApplied)} |");
        sb.AppendLine($"| Localmap quality avg after score | {F(selfTuneQualityAvgScore)} |");
        sb.AppendLine($"| Scan-to-localmap comparisons / rejected / regressions / slow | {totalScanLocalmap} / {results.Sum(r => r.ScanToLocalmapRejected)} / {results.Sum(r => r.ScanToLocalmapRegressions)} / {results.Sum(r => r.ScanToLocalmapSlow)} |");
        sb.AppendLine($"| Scan-to-localmap min score | {F(results.Where(r => r.ScanToLocalmapComparisons > 0).Select(r => r.ScanToLocalmapMinScore).DefaultIfEmpty(0f).Min())} |");
        sb.AppendLine();
        sb.AppendLine("## Performance Profile");
        sb.AppendLine();
        // Stages without a latency option leave the Target cell empty. The Notes column is fixed
        // text.
        sb.AppendLine("| Stage | Samples | Avg ms | P95 / worst-seq ms | Target ms | Notes |");
        sb.AppendLine("|---|---:|---:|---:|---:|---|");
        sb.AppendLine($"| Scan preprocessing | {totalPreprocess} | {F(totalPreprocess == 0 ? 0.0 : results.Sum(r => r.ScanPreprocessAvgMs * r.ScanPreprocessSamples) / totalPreprocess)} | {F(results.Where(r => r.ScanPreprocessSamples > 0).Select(r => r.ScanPreprocessP95Ms).DefaultIfEmpty(0.0).Max())} | {F(options.ScanPreprocessLatencyThresholdMs)} | in-memory point conversion, excludes file I/O |");
        sb.AppendLine($"| Offline scan load | {totalLoad} | {F(totalLoad == 0 ? 0.0 : results.Sum(r => r.ScanLoadAvgMs * r.ScanLoadSamples) / totalLoad)} | {F(results.Where(r => r.ScanLoadSamples > 0).Select(r => r.ScanLoadP95Ms).DefaultIfEmpty(0.0).Max())} |  | file read/parse diagnostic, not online preprocess |");
        sb.AppendLine($"| 3D static projection to 2D lidar | {totalProjection2D} | {F(totalProjection2DAvg)} | {F(results.Where(r => r.Projection2DSamples > 0).Select(r => r.Projection2DTotalP95Ms).DefaultIfEmpty(0.0).Max())} | {F(options.Projection2DLatencyThresholdMs)} | label/filter/project bridge for AGV 2D SLAM input |");
        sb.AppendLine($"| 3D semantic static mask | {totalSemanticMask} | {F(totalSemanticMaskAvg)} | {F(results.Where(r => r.SemanticMaskSamples > 0).Select(r => r.SemanticMaskP95Ms).DefaultIfEmpty(0.0).Max())} | {F(options.SemanticMaskLatencyThresholdMs)} | point labels mapped back to raw scan indices; dynamic/movable/noise probe reported separately |");
        // Export rows average the per-sequence averages with equal weight among sequences that
        // exported any frames, rather than weighting by frame count. Sequences with zero frames
        // are excluded.
        sb.AppendLine($"| Export preprocessing | {totalExport} | {F(results.Where(r => r.ExportFrames > 0).Select(r => r.ExportPreprocessAvgMs).DefaultIfEmpty(0.0).Average())} | {F(results.Where(r => r.ExportFrames > 0).Select(r => r.ExportPreprocessP95Ms).DefaultIfEmpty(0.0).Max())} | {F(options.ScanPreprocessLatencyThresholdMs)} | in-memory point conversion in trajectory export |");
        sb.AppendLine($"| Export offline load | {totalExport} | {F(results.Where(r => r.ExportFrames > 0).Select(r => r.ExportLoadAvgMs).DefaultIfEmpty(0.0).Average())} | {F(results.Where(r => r.ExportFrames > 0).Select(r => r.ExportLoadP95Ms).DefaultIfEmpty(0.0).Max())} |  | file read/parse diagnostic |");
        sb.AppendLine($"| Scan-to-scan RegisterScan | {totalScanReg} | {F(totalScanReg == 0 ? 0.0 : results.Sum(r => r.ScanRegAvgMs * r.ScanRegComparisons) / totalScanReg)} | {F(results.Where(r => r.ScanRegComparisons > 0).Select(r => r.ScanRegP95Ms).DefaultIfEmpty(0.0).Max())} | {F(options.ScanRegLatencyThresholdMs)} | smoke benchmark |");
        // The sample count is the total exported frames minus one for each sequence that exported
        // any. Two sequences with 10 and 5 frames give 15 - 2 = 13. Math.Max keeps the count from
        // going below zero.
        sb.AppendLine($"| Export scan-to-scan RegisterScan | {Math.Max(0, totalExport - results.Count(r => r.ExportFrames > 0))} | {F(results.Where(r => r.ExportFrames > 0).Select(r => r.ExportScanRegAvgMs).DefaultIfEmpty(0.0).Average())} | {F(results.Where(r => r.ExportFrames > 0).Select(r => r.ExportScanRegP95Ms).DefaultIfEmpty(0.0).Max())} | {F(options.ScanRegLatencyThresholdMs)} | fast trajectory-builder RegisterScan only |");
        sb.AppendLine($"| Export trajectory step total | {Math.Max(0, totalExport - results.Count(r => r.ExportFrames > 0))} | {F(results.Where(r => r.ExportFrames > 0).Select(r => r.ExportStepAvgMs).DefaultIfEmpty(0.0).Average())} | {F(results.Where(r => r.ExportFrames > 0).Select(r => r.ExportStepP95Ms).DefaultIfEmpty(0.0).Max())} |  | includes rare coarse fallback for visualization-map continuity |");
        sb.AppendLine($"| Scan-to-localmap/self tune total | {totalSelfTune} | {F(totalSelfTune == 0 ? 0.0 : results.Sum(r => r.LocalmapSelfAvgMs * r.LocalmapSelfComparisons) / totalSelfTune)} | {F(results.Where(r => r.LocalmapSelfComparisons > 0).Select(r => r.LocalmapSelfP95Ms).DefaultIfEmpty(0.0).Max())} | {F(options.LocalmapSelfLatencyThresholdMs)} | includes build/eval/quality |");
        // The third column here takes the largest per-sequence iteration average, because no
        // per-iteration p95 is read.
        sb.AppendLine($"| Localmap self tune per optimization iter | {totalSelfTune} | {F(totalSelfTune == 0 ? 0.0 : results.Sum(r => r.LocalmapSelfIterAvgMs * r.LocalmapSelfComparisons) / totalSelfTune)} | {F(results.Where(r => r.LocalmapSelfComparisons > 0).Select(r => r.LocalmapSelfIterAvgMs).DefaultIfEmpty(0.0).Max())} |  | 8 scan-reg iterations |");
        sb.AppendLine($"| Scan-to-localmap total | {totalScanLocalmap} | {F(totalScanLocalmap == 0 ? 0.0 : results.Sum(r => r.ScanToLocalmapAvgMs * r.ScanToLocalmapComparisons) / totalScanLocalmap)} | {F(results.Where(r => r.ScanToLocalmapComparisons > 0).Select(r => r.ScanToLocalmapP95Ms).DefaultIfEmpty(0.0).Max())} | {F(options.ScanToLocalmapLatencyThresholdMs)} | support map build + query + eval + RegisterScan |");
        // The register mean is weighted by scan-to-localmap comparisons, and the worst value is
        // the largest per-sequence register time.
        sb.AppendLine($"| Scan-to-localmap RegisterScan | {totalScanLocalmap} | {F(totalScanLocalmap == 0 ? 0.0 : results.Sum(r => r.ScanToLocalmapRegisterMs * r.ScanToLocalmapComparisons) / totalScanLocalmap)} | {F(results.Where(r => r.ScanToLocalmapComparisons > 0).Select(r => r.ScanToLocalmapRegisterMs).DefaultIfEmpty(0.0).Max())} | {F(options.ScanRegLatencyThresholdMs)} | 8 scan-reg iterations against localmap |");
        sb.AppendLine($"| Scan-to-localmap per optimization iter | {totalScanLocalmap} | {F(totalScanLocalmap == 0 ? 0.0 : results.Sum(r => r.ScanToLocalmapIterAvgMs * r.ScanToLocalmapComparisons) / totalScanLocalmap)} | {F(results.Where(r => r.ScanToLocalmapComparisons > 0).Select(r => r.ScanToLocalmapIterAvgMs).DefaultIfEmpty(0.0).Max())} |  | scan-to-localmap fine loop |");
        sb.AppendLine($"| Localmap-to-localmap sequential | {totalLocalmap} | {F(totalLocalmap == 0 ? 0.0 : results.Sum(r => r.LocalmapAvgMs * r.LocalmapComparisons) / totalLocalmap)} | {F(results.Where(r => r.LocalmapComparisons > 0).Select(r => r.LocalmapP95Ms).DefaultIfEmpty(0.0).Max())} | {F(options.LocalmapLatencyThresholdMs)} | build/coarse/fine total |");
        sb.AppendLine($"| Localmap-to-localmap random/distant | {totalRandomLocalmap} | {F(totalRandomLocalmap == 0 ? 0.0 : results.Sum(r => r.RandomLocalmapAvgMs * r.RandomLocalmapComparisons) / totalRandomLocalmap)} | {F(results.Where(r => r.RandomLocalmapComparisons > 0).Select(r => r.RandomLocalmapP95Ms).DefaultIfEmpty(0.0).Max())} | {F(options.RandomLocalmapLatencyThresholdMs)} | random init orientation/translation |");
        sb.AppendLine();
        sb.AppendLine("## Sequences");
        sb.AppendLine();
        // The header and alignment rows must keep the same column count as each row built in the
        // loop below, which is 18.
        sb.AppendLine("| Sequence | Files | Export frames | Coarse min | Coarse avg ms | Preprocess p95 ms | Projection pts/p95/low | Semantic kept/filter/probe/p95 | Load p95 ms | Export scanreg p95 ms | Export step p95 ms | Loop cand/accepted/applied | Localmap min | Self quality | Scan-map min | Random min | Random p95 ms | Visual |");
        sb.AppendLine("|---|---:|---:|---:|---:|---:|---:|---:|---:|---:|---:|---:|---:|---:|---:|---:|---:|---|");
        foreach (SequenceResult result in results)
        {
            // This indexer throws if a result has no name entry.
            string sequenceName = sequenceNames[result];
            // Sequences with no projection samples show a single 0 instead of the min
            // points/p95/low-confidence triple. The semantic cell below follows the same rule.
            string projection = result.Projection2DSamples == 0
                ? "0"
                : $"{result.Projection2DMinProjectedPoints}/{F(result.Projection2DTotalP95Ms)}/{result.Projection2DLowConfidence}";
            string semanticMask = result.SemanticMaskSamples == 0
                ? "0"
                : $"{result.SemanticMaskKeptPoints}/{result.SemanticMaskFilteredPoints}/{result.SemanticMaskProbeFiltered}/{F(result.SemanticMaskP95Ms)}";
            // Min scores equal to float.MaxValue are printed as 0, which keeps sequences with no
            // comparisons from showing a huge number. Loop-closure flags become 1 or 0. The name
            // passes through EscapeMarkdown for the first cell, but the visual link paths use the
            // raw name.
            sb.AppendLine($"| {EscapeMarkdown(sequenceName)} | {result.Files} | {result.ExportFrames} | {F(result.MinScore == float.MaxValue ? 0f : result.MinScore)} | {F(result.AvgMs)} | {F(result.ScanPreprocessP95Ms)} | {projection} | {semanticMask} | {F(result.ScanLoadP95Ms)} | {F(result.ExportScanRegP95Ms)} | {F(result.ExportStepP95Ms)} | {(result.LoopClosureCandidate ? 1 : 0)}/{(result.LoopClosureAccepted ? 1 : 0)}/{(result.LoopClosureApplied ? 1 : 0)} | {F(result.LocalmapMinScore == float.MaxValue ? 0f : result.LocalmapMinScore)} | {F(result.LocalmapSelfQualityBefore)}->{F(result.LocalmapSelfQualityAfter)} | {F(result.ScanToLocalmapMinScore == float.MaxValue ? 0f : result.ScanToLocalmapMinScore)} | {F(result.RandomLocalmapMinScore == float.MaxValue ? 0f : result.RandomLocalmapMinScore)} | {F(result.RandomLocalmapP95Ms)} | [svg](visuals/{sequenceName}.svg) [traj-png](visuals/{sequenceName}_trajectory.png) [map-png](visuals/{sequenceName}_full_map.png) |");
        }
        sb.AppendLine();
        // This artifact list is fixed text written unchanged on every run, whatever the options.
        sb.AppendLine("Artifacts:");
        sb.AppendLine("- `metrics.csv`: per-sequence aggregate metrics.");
        sb.AppendLine("- `projection2d.csv`: sampled 3D static-label projection metrics and 2D lidar bridge diagnostics.");
        sb.AppendLine("- `semantic-mask.csv`: sampled 3D semantic static-mask metrics, including dynamic/movable/noise raw-index probe counts.");
        sb.AppendLine("- `deep-semantic.csv`: sampled neural semantic segmentation metrics (label histogram, inference ms, deep vs geometric 2D-lization) when `--deep-semantic-smoke` is on.");
        sb.AppendLine("- `visuals/deepsem/*_semantic.png` + `*_planar2d.png`: per-sample neural label previews and deep vs geometric 2D projection comparisons.");
        sb.AppendLine("- `random-localmap.csv`: per-trial random/distant localmap registration records.");
        sb.AppendLine("- `trajectory/*.csv`: legacy exported trajectory samples.");
        sb.AppendLine("- `trajectories/*.csv` plus `trojectories/*.csv` and `trojectories/*_trajectory.ply`: viewer-ready trajectory samples.");
        sb.AppendLine("- `visuals/*.svg`: DetourLite-generated top-down map and trajectory previews.");
        sb.AppendLine("- `visuals/*_trajectory.png`: trajectory previews with metric axes and scale bars.");
        sb.AppendLine("- `visuals/*_full_map.png`: rescaled top-view z-span overview with trajectory overlay, metric axes, and scale bars; shade = per-0.2m-cell z-span, white 0 m -> black >= 5 m.");
        sb.AppendLine("- `visuals/zspan_0p2m/*_zspan_0p2m_*.png`: exact-scale map z-span tiles, 1 px = 0.2 m, darker pixels mean taller vertical span in that XY cell (>= 5 m is black); each sequence has a `*_tiles.csv` index.");
        sb.AppendLine("- `export_steps/*.csv`: per-frame export odometry diagnostics, including zero-yaw equivalence checks and cumulative yaw.");
        sb.AppendLine("- `maps/*.ply`: sequence map and trajectory point-cloud layers.");
        sb.AppendLine("- `coarse_reg/*.ply`: coarse, random/distant localmap, and self-tuning registration point-cloud layers.");
        sb.AppendLine("- `scan_to_localmap/*.ply`: current scan before/after fine alignment against a multi-frame localmap.");
        sb.AppendLine("- `maps3d/*.3dlm`: dense, pose-bearing pure 3D lidar map files loadable from the 3D lidar map tab.");
        sb.AppendLine("- `visual3d/index.html`: Three.js diagnostic viewer for trajectories, coarse localmap registration, random distant localmap registration, and self-tuned localmaps.");
        sb.AppendLine("- `visual3d/vendor`: local Three.js dependencies for offline viewer use.");
        sb.AppendLine("- `util.viewer/server.py`: reusable HTTP server for serving generated 3D viewer artifacts.");
        // Replaces any existing file at filename with the full report.
        File.WriteAllText(filename, sb.ToString());
    }
}
