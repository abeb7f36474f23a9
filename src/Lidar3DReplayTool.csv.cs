/*
 * Writes replay results to CSV files: a per-sequence metrics summary, per-trial records, per-frame
 * 2D projection, semantic mask and deep semantic records, a pose trajectory, and export step
 * records. Each writer builds the whole text in a StringBuilder, with the header line first and
 * then one line per record in input order. It then writes everything with a single
 * File.WriteAllText, which creates or replaces the file only after every row has been formatted.
 * Integers are written with InvariantCulture, most fractional values go through F, text fields go
 * through Csv, and booleans become "1" or "0".
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Numerics;
using System.Runtime.Loader;
using System.Text;
using System.Text.Json;
using Newtonsoft.Json;
using DetourCore;
using DetourDance;

namespace DetourLite
{
    internal static partial class Lidar3DReplayTool
    {
        /// <summary>
        /// Writes one summary row per SequenceResult, in list order. The sequence name comes from
        /// sequenceNames, so every result in the list must be a key there, or the indexer throws
        /// KeyNotFoundException before anything is written.
        /// </summary>
        private static void WriteMetricsCsv(string filename, IReadOnlyList<SequenceResult> results, IReadOnlyDictionary<SequenceResult, string> sequenceNames)
        {
            // All rows are collected in memory first, so an exception while formatting leaves any
            // existing file untouched.
            var sb = new StringBuilder();
            // The header and the value array below are kept in the same column order, grouped as
            // coarse, scan preprocess, scan load, 2D projection, semantic mask, scan registration,
            // GPU scan registration, fine, export, localmap, scan-to-localmap, random localmap,
            // loop closure, localmap timing and quality, plane guard and circular smear. Adding,
            // removing or moving a column means changing both places at the same position, or
            // every later value lands under the wrong header.
            sb.AppendLine("sequence,path,files,coarse_comparisons,coarse_failures,coarse_low_scores,coarse_slow,coarse_implausible,coarse_min_score,coarse_avg_ms,coarse_p95_ms,scan_preprocess_samples,scan_preprocess_slow,scan_preprocess_avg_ms,scan_preprocess_p95_ms,scan_load_samples,scan_load_slow,scan_load_avg_ms,scan_load_p95_ms,projection2d_samples,projection2d_slow,projection2d_low_confidence,projection2d_min_points,projection2d_preprocess_avg_ms,projection2d_preprocess_p95_ms,projection2d_project_avg_ms,projection2d_project_p95_ms,projection2d_total_avg_ms,projection2d_total_p95_ms,projection2d_ground_points,projection2d_vertical_points,projection2d_static_points,projection2d_dynamic_points,semantic_mask_samples,semantic_mask_slow,semantic_mask_reverted,semantic_mask_avg_ms,semantic_mask_p95_ms,semantic_mask_valid_points,semantic_mask_kept_points,semantic_mask_filtered_points,semantic_mask_noise_points,semantic_mask_dynamic_points,semantic_mask_movable_points,semantic_mask_probe_tagged,semantic_mask_probe_filtered,scanreg_comparisons,scanreg_avg_ms,scanreg_p95_ms,scanreg_gpu_comparisons,scanreg_gpu_used,scanreg_gpu_fallback_pairs,scanreg_gpu_fallbacks,scanreg_gpu_slow,scanreg_gpu_mismatches,scanreg_gpu_cpu_avg_ms,scanreg_gpu_gpu_avg_ms,scanreg_gpu_cpu_p95_ms,scanreg_gpu_gpu_p95_ms,scanreg_gpu_speedup,fine_comparisons,fine_regressions,export_frames,export_fallbacks,export_rejected,export_preprocess_avg_ms,export_preprocess_p95_ms,export_load_avg_ms,export_load_p95_ms,export_scanreg_avg_ms,export_scanreg_p95_ms,export_step_avg_ms,export_step_p95_ms,localmap_comparisons,localmap_failures,localmap_low_scores,localmap_min_score,localmap_avg_ms,localmap_p95_ms,localmap_self_comparisons,localmap_self_rejected,localmap_self_regressions,localmap_self_before_rmse,localmap_self_after_rmse,scan_to_localmap_comparisons,scan_to_localmap_failures,scan_to_localmap_rejected,scan_to_localmap_regressions,scan_to_localmap_slow,scan_to_localmap_min_score,scan_to_localmap_before_rmse,scan_to_localmap_after_rmse,scan_to_localmap_avg_ms,scan_to_localmap_p95_ms,scan_to_localmap_build_ms,scan_to_localmap_query_ms,scan_to_localmap_register_ms,scan_to_localmap_eval_ms,scan_to_localmap_iter_avg_ms,random_localmap_comparisons,random_localmap_failures,random_localmap_low_scores,random_localmap_skipped,random_localmap_rejected,random_localmap_min_score,random_localmap_avg_ms,random_localmap_p95_ms,loop_candidate,loop_accepted,loop_correction_applied,loop_score,loop_rmse,loop_endpoint_t_mm,loop_drift_mm,localmap_build_ms,localmap_coarse_ms,localmap_eval_ms,localmap_fine_ms,localmap_self_build_ms,localmap_self_register_ms,localmap_self_eval_ms,localmap_self_iter_avg_ms,localmap_quality_voxels,localmap_quality_before,localmap_quality_after,localmap_quality_delta,localmap_quality_planarity_after,localmap_quality_linearity_after,localmap_quality_thinness_after,plane_guard_checks,plane_guard_overrides,circular_smear_checks,circular_smear_alerts,circular_smear_worst_ratio");
            // Each row gets its integers from ToString(CultureInfo.InvariantCulture), so no
            // locale-specific grouping characters end up in the output. The minimum-score fields
            // still at float.MaxValue are written as 0 instead of that huge number.
            // scanreg_gpu_speedup is CPU average divided by GPU average, so 12 ms over 4 ms gives
            // 3, and 0 is written when the GPU average is not positive, which avoids a division by
            // zero. localmap_quality_delta is after minus before, so 0.40 before and 0.55 after
            // gives 0.15. circular_smear_worst_ratio uses the "0.###" pattern, so 1.23456 prints
            // as 1.235 and 2 prints as 2.
            foreach (var r in results)
                sb.AppendLine(string.Join(",", new[]
                {
                    Csv(sequenceNames[r]), Csv(r.Dir), r.Files.ToString(CultureInfo.InvariantCulture), r.Comparisons.ToString(CultureInfo.InvariantCulture), r.Failures.ToString(CultureInfo.InvariantCulture), r.LowScores.ToString(CultureInfo.InvariantCulture), r.Slow.ToString(CultureInfo.InvariantCulture), r.Implausible.ToString(CultureInfo.InvariantCulture), F(r.MinScore == float.MaxValue ? 0 : r.MinScore), F(r.AvgMs), F(r.P95Ms),
                    r.ScanPreprocessSamples.ToString(CultureInfo.InvariantCulture), r.ScanPreprocessSlow.ToString(CultureInfo.InvariantCulture), F(r.ScanPreprocessAvgMs), F(r.ScanPreprocessP95Ms),
                    r.ScanLoadSamples.ToString(CultureInfo.InvariantCulture), r.ScanLoadSlow.ToString(CultureInfo.InvariantCulture), F(r.ScanLoadAvgMs), F(r.ScanLoadP95Ms),
                    r.Projection2DSamples.ToString(CultureInfo.InvariantCulture), r.Projection2DSlow.ToString(CultureInfo.InvariantCulture), r.Projection2DLowConfidence.ToString(CultureInfo.InvariantCulture), r.Projection2DMinProjectedPoints.ToString(CultureInfo.InvariantCulture), F(r.Projection2DPreprocessAvgMs), F(r.Projection2DPreprocessP95Ms), F(r.Projection2DProjectAvgMs), F(r.Projection2DProjectP95Ms), F(r.Projection2DTotalAvgMs), F(r.Projection2DTotalP95Ms), r.Projection2DGroundPoints.ToString(CultureInfo.InvariantCulture), r.Projection2DVerticalPoints.ToString(CultureInfo.InvariantCulture), r.Projection2DStaticPoints.ToString(CultureInfo.InvariantCulture), r.Projection2DDynamicPoints.ToString(CultureInfo.InvariantCulture),
                    r.SemanticMaskSamples.ToString(CultureInfo.InvariantCulture), r.SemanticMaskSlow.ToString(CultureInfo.InvariantCulture), r.SemanticMaskReverted.ToString(CultureInfo.InvariantCulture), F(r.SemanticMaskAvgMs), F(r.SemanticMaskP95Ms), r.SemanticMaskValidPoints.ToString(CultureInfo.InvariantCulture), r.SemanticMaskKeptPoints.ToString(CultureInfo.InvariantCulture), r.SemanticMaskFilteredPoints.ToString(CultureInfo.InvariantCulture), r.SemanticMaskNoisePoints.ToString(CultureInfo.InvariantCulture), r.SemanticMaskDynamicPoints.ToString(CultureInfo.InvariantCulture), r.SemanticMaskMovablePoints.ToString(CultureInfo.InvariantCulture), r.SemanticMaskProbeTagged.ToString(CultureInfo.InvariantCulture), r.SemanticMaskProbeFiltered.ToString(CultureInfo.InvariantCulture),
                    r.ScanRegComparisons.ToString(CultureInfo.InvariantCulture), F(r.ScanRegAvgMs), F(r.ScanRegP95Ms),
                    r.GpuScanRegComparisons.ToString(CultureInfo.InvariantCulture), r.GpuScanRegUsed.ToString(CultureInfo.InvariantCulture), r.GpuScanRegFallbackPairs.ToString(CultureInfo.InvariantCulture), r.GpuScanRegFallbacks.ToString(CultureInfo.InvariantCulture), r.GpuScanRegSlow.ToString(CultureInfo.InvariantCulture), r.GpuScanRegMismatches.ToString(CultureInfo.InvariantCulture), F(r.GpuScanRegCpuAvgMs), F(r.GpuScanRegGpuAvgMs), F(r.GpuScanRegCpuP95Ms), F(r.GpuScanRegGpuP95Ms), F(r.GpuScanRegGpuAvgMs > 0 ? r.GpuScanRegCpuAvgMs / r.GpuScanRegGpuAvgMs : 0),
                    r.FineComparisons.ToString(CultureInfo.InvariantCulture), r.FineRegressions.ToString(CultureInfo.InvariantCulture),
                    r.ExportFrames.ToString(CultureInfo.InvariantCulture), r.ExportFallbacks.ToString(CultureInfo.InvariantCulture), r.ExportRejected.ToString(CultureInfo.InvariantCulture),
                    F(r.ExportPreprocessAvgMs), F(r.ExportPreprocessP95Ms), F(r.ExportLoadAvgMs), F(r.ExportLoadP95Ms), F(r.ExportScanRegAvgMs), F(r.ExportScanRegP95Ms), F(r.ExportStepAvgMs), F(r.ExportStepP95Ms),
                    r.LocalmapComparisons.ToString(CultureInfo.InvariantCulture), r.LocalmapFailures.ToString(CultureInfo.InvariantCulture), r.LocalmapLowScores.ToString(CultureInfo.InvariantCulture), F(r.LocalmapMinScore == float.MaxValue ? 0 : r.LocalmapMinScore), F(r.LocalmapAvgMs), F(r.LocalmapP95Ms), r.LocalmapSelfComparisons.ToString(CultureInfo.InvariantCulture), r.LocalmapSelfRejected.ToString(CultureInfo.InvariantCulture), r.LocalmapSelfRegressions.ToString(CultureInfo.InvariantCulture), F(r.LocalmapSelfBeforeRmse), F(r.LocalmapSelfAfterRmse),
                    r.ScanToLocalmapComparisons.ToString(CultureInfo.InvariantCulture), r.ScanToLocalmapFailures.ToString(CultureInfo.InvariantCulture), r.ScanToLocalmapRejected.ToString(CultureInfo.InvariantCulture), r.ScanToLocalmapRegressions.ToString(CultureInfo.InvariantCulture), r.ScanToLocalmapSlow.ToString(CultureInfo.InvariantCulture), F(r.ScanToLocalmapMinScore == float.MaxValue ? 0 : r.ScanToLocalmapMinScore), F(r.ScanToLocalmapBeforeRmse), F(r.ScanToLocalmapAfterRmse), F(r.ScanToLocalmapAvgMs), F(r.ScanToLocalmapP95Ms), F(r.ScanToLocalmapBuildMs), F(r.ScanToLocalmapQueryMs), F(r.ScanToLocalmapRegisterMs), F(r.ScanToLocalmapEvalMs), F(r.ScanToLocalmapIterAvgMs),
                    r.RandomLocalmapComparisons.ToString(CultureInfo.InvariantCulture), r.RandomLocalmapFailures.ToString(CultureInfo.InvariantCulture), r.RandomLocalmapLowScores.ToString(CultureInfo.InvariantCulture), r.RandomLocalmapSkipped.ToString(CultureInfo.InvariantCulture), r.RandomLocalmapRejected.ToString(CultureInfo.InvariantCulture), F(r.RandomLocalmapMinScore == float.MaxValue ? 0 : r.RandomLocalmapMinScore), F(r.RandomLocalmapAvgMs), F(r.RandomLocalmapP95Ms),
                    r.LoopClosureCandidate ? "1" : "0", r.LoopClosureAccepted ? "1" : "0", r.LoopClosureApplied ? "1" : "0", F(r.LoopClosureScore), F(r.LoopClosureRmse), F(r.LoopClosureEndpointMm), F(r.LoopClosureDriftMm),
                    F(r.LocalmapBuildMs), F(r.LocalmapCoarseMs), F(r.LocalmapEvalMs), F(r.LocalmapFineMs), F(r.LocalmapSelfBuildMs), F(r.LocalmapSelfRegisterMs), F(r.LocalmapSelfEvalMs), F(r.LocalmapSelfIterAvgMs), r.LocalmapSelfQualityVoxels.ToString(CultureInfo.InvariantCulture), F(r.LocalmapSelfQualityBefore), F(r.LocalmapSelfQualityAfter), F(r.LocalmapSelfQualityAfter - r.LocalmapSelfQualityBefore), F(r.LocalmapSelfQualityPlanarityAfter), F(r.LocalmapSelfQualityLinearityAfter), F(r.LocalmapSelfQualityThinnessAfter), r.PlaneGuardChecks.ToString(CultureInfo.InvariantCulture), r.PlaneGuardOverrides.ToString(CultureInfo.InvariantCulture), r.CircularSmearChecks.ToString(CultureInfo.InvariantCulture), r.CircularSmearAlerts.ToString(CultureInfo.InvariantCulture), r.CircularSmearWorstRatio.ToString("0.###", CultureInfo.InvariantCulture)
                }));
            // WriteAllText overwrites any existing file at this path. With an empty results list
            // the file still gets the header line.
            File.WriteAllText(filename, sb.ToString());
        }

        /// <summary>
        /// Writes one row per TrialRecord in list order. The sequence name is read from the record
        /// itself, so this writer needs no name dictionary.
        /// </summary>
        private static void WriteTrialsCsv(string filename, IReadOnlyList<TrialRecord> trials)
        {
            // The text is built whole in memory before the single write at the end.
            var sb = new StringBuilder();
            // This header order must match the value array below, column for column.
            sb.AppendLine("sequence,kind,trial,start_a,start_b,frames,gap,seed,orientation_mode,success,low_score,slow,score,rmse,inliers,tested,ms,translation_mm,rotation_deg,reason");
            // The flags Success, LowScore and Slow become "1" or "0". Sequence, Kind,
            // OrientationMode and Reason are free text and go through Csv, while the numeric
            // fields do not.
            foreach (var r in trials)
                sb.AppendLine(string.Join(",", new[]
                {
                    Csv(r.Sequence), Csv(r.Kind), r.Trial.ToString(CultureInfo.InvariantCulture), r.StartA.ToString(CultureInfo.InvariantCulture), r.StartB.ToString(CultureInfo.InvariantCulture),
                    r.Frames.ToString(CultureInfo.InvariantCulture), r.Gap.ToString(CultureInfo.InvariantCulture), r.Seed.ToString(CultureInfo.InvariantCulture), Csv(r.OrientationMode), r.Success ? "1" : "0", r.LowScore ? "1" : "0", r.Slow ? "1" : "0",
                    F(r.Score), F(r.Rmse), r.Inliers.ToString(CultureInfo.InvariantCulture), r.Tested.ToString(CultureInfo.InvariantCulture), F(r.Ms), F(r.TranslationMm), F(r.RotationDeg), Csv(r.Reason)
                }));
            // The file is replaced on each call. If trials is empty, only the header is written.
            File.WriteAllText(filename, sb.ToString());
        }

        /// <summary>
        /// Flattens the per-frame 2D projection records of every sequence into a single table. The
        /// outer loop keeps the sequence order and the inner loop keeps each sequence's record
        /// order.
        /// </summary>
        private static void WriteProjection2DCsv(string filename, IReadOnlyList<SequenceResult> results, IReadOnlyDictionary<SequenceResult, string> sequenceNames)
        {
            // Rows from every sequence are collected into this one builder.
            var sb = new StringBuilder();
            // The column order here must match the value array in the inner loop.
            sb.AppendLine("sequence,file,frame_index,input_points,valid_points,ground_points,vertical_points,static_points,dynamic_points,projected_points,candidate_points,angular_bins,horizontal_fallback,low_confidence,preprocess_ms,project_ms,total_ms,reason");
            // A sequence with no Projection2DRecords adds no rows, but its name is looked up only
            // when a row is written. For that reason, a missing dictionary key only throws for
            // sequences that actually have records.
            foreach (var r in results)
                foreach (var row in r.Projection2DRecords)
                    sb.AppendLine(string.Join(",", new[]
                    {
                        Csv(sequenceNames[r]), Csv(row.File), row.FrameIndex.ToString(CultureInfo.InvariantCulture), row.InputPoints.ToString(CultureInfo.InvariantCulture), row.ValidPoints.ToString(CultureInfo.InvariantCulture), row.GroundPoints.ToString(CultureInfo.InvariantCulture), row.VerticalPoints.ToString(CultureInfo.InvariantCulture), row.StaticPoints.ToString(CultureInfo.InvariantCulture), row.DynamicPoints.ToString(CultureInfo.InvariantCulture), row.ProjectedPoints.ToString(CultureInfo.InvariantCulture), row.CandidatePoints.ToString(CultureInfo.InvariantCulture), row.AngularBins.ToString(CultureInfo.InvariantCulture), row.HorizontalFallback ? "1" : "0", row.LowConfidence ? "1" : "0", F(row.PreprocessMs), F(row.ProjectMs), F(row.TotalMs), Csv(row.Reason)
                    }));
            // The file is always written, even when no sequence has records. In that case it holds
            // only the header.
            File.WriteAllText(filename, sb.ToString());
        }

        /// <summary>
        /// Same flattening as the 2D projection table, but over SemanticMaskRecords: one row per
        /// frame record, grouped by sequence in list order.
        /// </summary>
        private static void WriteSemanticMaskCsv(string filename, IReadOnlyList<SequenceResult> results, IReadOnlyDictionary<SequenceResult, string> sequenceNames)
        {
            // The rows are gathered in memory and written once at the end.
            var sb = new StringBuilder();
            // This header must stay aligned with the value array below. Reverted is the only
            // boolean column, and the rest are counts and millisecond timings.
            sb.AppendLine("sequence,file,frame_index,input_points,valid_points,kept_points,filtered_points,noise_points,dynamic_points,movable_points,reverted,probe_tagged,probe_filtered,preprocess_ms,mask_ms,total_ms");
            // The nested loops keep sequence order first and record order second, so the frames of
            // one sequence stay together in the file.
            foreach (var r in results)
                foreach (var row in r.SemanticMaskRecords)
                    sb.AppendLine(string.Join(",", new[]
                    {
                        Csv(sequenceNames[r]), Csv(row.File), row.FrameIndex.ToString(CultureInfo.InvariantCulture), row.InputPoints.ToString(CultureInfo.InvariantCulture), row.ValidPoints.ToString(CultureInfo.InvariantCulture), row.KeptPoints.ToString(CultureInfo.InvariantCulture), row.FilteredPoints.ToString(CultureInfo.InvariantCulture), row.NoisePoints.ToString(CultureInfo.InvariantCulture), row.DynamicPoints.ToString(CultureInfo.InvariantCulture), row.MovablePoints.ToString(CultureInfo.InvariantCulture), row.Reverted ? "1" : "0", row.ProbeTagged.ToString(CultureInfo.InvariantCulture), row.ProbeFiltered.ToString(CultureInfo.InvariantCulture), F(row.PreprocessMs), F(row.MaskMs), F(row.TotalMs)
                    }));
            // This always creates or replaces the file, even if the result is header-only.
            File.WriteAllText(filename, sb.ToString());
        }

        /// <summary>
        /// Writes per-frame deep semantic records, but unlike the other per-frame writers it may
        /// produce no file at all.
        /// </summary>
        private static void WriteDeepSemanticCsv(string filename, IReadOnlyList<SequenceResult> results, IReadOnlyDictionary<SequenceResult, string> sequenceNames)
        {
            // All returns true for an empty results list as well. So when there are no results, or
            // no sequence has any DeepSemanticRecords, the method returns without creating the
            // file, and any file already at that path is left as it was.
            if (results.All(r => r.DeepSemanticRecords.Count == 0))
                return;
            // Builds the text only after the check above has found at least one record.
            var sb = new StringBuilder();
            // The columns run from label counts and timings, through accumulation and tracking, to
            // deep and geometric projection figures, then the two image paths and info. Keep this
            // order matched to the value array.
            sb.AppendLine("sequence,file,input_points,labeled_points,unknown,noise,dynamic,movable,static_ref,ground,horizontal,vertical,infer_ms,total_ms,slow,failed,accum_frames,accum_points,track_ms,track_labeled_ratio,track_agreement,deep_projected,deep_low_confidence,geo_projected,geo_low_confidence,semantic_png,planar_png,info");
            // One row per record, with sequences in list order. The image paths and Info are text
            // and go through Csv, and Slow, Failed and the two low-confidence flags become "1" or
            // "0".
            foreach (var r in results)
                foreach (var row in r.DeepSemanticRecords)
                    sb.AppendLine(string.Join(",", new[]
                    {
                        Csv(sequenceNames[r]), Csv(row.File), row.InputPoints.ToString(CultureInfo.InvariantCulture), row.LabeledPoints.ToString(CultureInfo.InvariantCulture), row.UnknownPoints.ToString(CultureInfo.InvariantCulture), row.NoisePoints.ToString(CultureInfo.InvariantCulture), row.DynamicPoints.ToString(CultureInfo.InvariantCulture), row.MovablePoints.ToString(CultureInfo.InvariantCulture), row.StaticRefPoints.ToString(CultureInfo.InvariantCulture), row.GroundPoints.ToString(CultureInfo.InvariantCulture), row.HorizontalPoints.ToString(CultureInfo.InvariantCulture), row.VerticalPoints.ToString(CultureInfo.InvariantCulture), F(row.InferMs), F(row.TotalMs), row.Slow ? "1" : "0", row.Failed ? "1" : "0",
                        row.AccumFrames.ToString(CultureInfo.InvariantCulture), row.AccumPoints.ToString(CultureInfo.InvariantCulture), F(row.TrackMs), F(row.TrackLabeledRatio), F(row.TrackAgreement),
                        row.DeepProjectedPoints.ToString(CultureInfo.InvariantCulture), row.DeepProjLowConfidence ? "1" : "0", row.GeoProjectedPoints.ToString(CultureInfo.InvariantCulture), row.GeoProjLowConfidence ? "1" : "0", Csv(row.SemanticPng), Csv(row.PlanarPng), Csv(row.Info)
                    }));
            // Reached only when at least one sequence has deep semantic records.
            File.WriteAllText(filename, sb.ToString());
        }

        /// <summary>
        /// Writes one row per pose: the translation as stored and the rotation as three angles in
        /// degrees, followed by the point count.
        /// </summary>
        private static void WriteTrajectoryCsv(string filename, IReadOnlyList<PoseRecord> trajectory)
        {
            // The whole trajectory is formatted before the file is touched.
            var sb = new StringBuilder();
            // The x, y and z columns take Pose.T unchanged, so they are in whatever unit the poses
            // carry; the header labels them millimetres.
            sb.AppendLine("frame_index,x_mm,y_mm,z_mm,roll_deg,pitch_deg,yaw_deg,points");
            // Rows follow the trajectory list order, not a sort by FrameIndex.
            foreach (var row in trajectory)
            {
                // The three components of the value returned from the quaternion are scaled by
                // 180/π below, so they are treated as radians. For example, π/2 becomes 90
                // degrees. X, Y and Z fill the roll, pitch and yaw columns in that order.
                var e = LessMath.EulerFromQ(row.Pose.Q);
                // Each row is frame index, translation, the three converted angles, and then the
                // point count.
                sb.AppendLine(string.Join(",", new[]
                {
                    row.FrameIndex.ToString(CultureInfo.InvariantCulture), F(row.Pose.T.X), F(row.Pose.T.Y), F(row.Pose.T.Z), F(e.X * 180.0 / Math.PI), F(e.Y * 180.0 / Math.PI), F(e.Z * 180.0 / Math.PI), row.Points.ToString(CultureInfo.InvariantCulture)
                }));
            }
            // The file is replaced on each call. An empty trajectory yields only the header.
            File.WriteAllText(filename, sb.ToString());
        }

        /// <summary>
        /// Writes one row per export step, in list order, with the frame's point counts, fallback
        /// and rejection flags, timings, scores, yaw figures and a free-text reason.
        /// </summary>
        private static void WriteExportStepsCsv(string filename, IReadOnlyList<ExportStepRecord> steps)
        {
            // Collects every step before writing, like the other writers.
            var sb = new StringBuilder();
            // The column order must match the value array below. The four yaw-in-degree columns
            // and the two yaw-quality columns are written as given, with no conversion here.
            sb.AppendLine("frame_index,previous_points,current_points,used_fallback,rejected,fast_scanreg_ms,step_ms,score,accepted_score,accepted_rmse,zero_yaw_score,zero_yaw_rmse,zero_yaw_equivalent,step_translation_mm,raw_step_yaw_deg,raw_yaw_trend_deg,step_yaw_deg,cumulative_yaw_deg,yaw_observability,yaw_information,correspondence_count,yaw_degenerate,reason");
            // Each ExportStepRecord becomes exactly one line.
            foreach (var row in steps)
            {
                // UsedFallback, Rejected, ZeroYawEquivalent and YawDegenerate become "1" or "0",
                // CorrespondenceCount is written as an invariant integer, and Reason, the only
                // text column, goes through Csv.
                sb.AppendLine(string.Join(",", new[]
                {
                    row.FrameIndex.ToString(CultureInfo.InvariantCulture), row.PreviousPoints.ToString(CultureInfo.InvariantCulture), row.CurrentPoints.ToString(CultureInfo.InvariantCulture), row.UsedFallback ? "1" : "0", row.Rejected ? "1" : "0",
                    F(row.FastScanRegMs), F(row.StepMs),
                    F(row.Score), F(row.AcceptedScore), F(row.AcceptedRmse), F(row.ZeroYawScore), F(row.ZeroYawRmse), row.ZeroYawEquivalent ? "1" : "0", F(row.StepTranslationMm), F(row.RawStepYawDeg), F(row.RawYawTrendDeg), F(row.StepYawDeg), F(row.CumulativeYawDeg), F(row.YawObservability), F(row.YawInformation), row.CorrespondenceCount.ToString(CultureInfo.InvariantCulture), row.YawDegenerate ? "1" : "0", Csv(row.Reason)
                }));
            }
            // This overwrites the file at filename. An empty steps list leaves just the header.
            File.WriteAllText(filename, sb.ToString());
        }
    }
}
