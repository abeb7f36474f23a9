/*
 * Chains consecutive lidar frames by pairwise coarse registration into windows of poses relative
 * to the window's first frame, then cuts those windows into local-map segments for registration
 * experiments. TryBuildSequentialWindow is the shared step. The two selectors slide a start index
 * over the frame list and keep the first window whose links all register. EvaluateRandomLocalmaps
 * chains one span for each trial, registers a later local map onto an earlier one from a perturbed
 * start, and scores the result against the chained poses. Counters, records and the best preview
 * go into the SequenceResult passed in. PerturbPose and RandomOrientation build start poses, and
 * the preview writer only does anything when exporting.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Numerics;
using DetourCore.Algorithms;
using DetourDance.Lidar3DSLAM;

namespace DetourLite
{
    internal static partial class Lidar3DReplayTool
    {
        /// <summary>
        /// Loads frames start..start+count-1 and chains them by pair registration into poses
        /// relative to the first frame, each link seeded with the previous step. Fails with a reason
        /// when a frame is missing or a link does not register.
        /// </summary>
        private static bool TryBuildSequentialWindow(string[] allFiles, int start, int count, Options options,
            out Vector3[][] points, out QT_Transform[] poses, out string reason)
        {
            // The out arrays are created before any check because every return path must set them;
            // on failure they are left partly filled and the reason says why.
            points = new Vector3[count][];
            poses = new QT_Transform[count];
            reason = "";
            // Example: start 8 and count 4 with 10 files gives "window 8+4 outside 10 frames", and
            // no frame is loaded.
            if (start < 0 || count < 1 || start + count > allFiles.Length)
            {
                reason = $"window {start}+{count} outside {allFiles.Length} frames";
                return false;
            }
            // step holds the last successful link, so each pair registration is seeded with the
            // motion found for the pair before it; the first link starts from Zero.
            var step = QT_Transform.Zero;
            for (var i = 0; i < count; i++)
            {
                // Frames load in order, so points[i - 1] is always ready when link i is
                // registered.
                points[i] = ToXyz(LoadLidarFrame(allFiles[start + i]).points, options.IgnoreDistMm);
                if (i == 0)
                {
                    poses[0] = QT_Transform.Zero;
                    continue;
                }
                // The previous frame is the target and the current one the source, the same
                // argument order the random trials use. Each link's budget is capped at 560 ms
                // whatever BudgetMs says.
                var link = CoarsePointCloudRegistration3D.Register(points[i - 1], points[i], step, new CoarsePointCloudRegistration3D.Options
                {
                    MaxPoints = options.MaxPoints,
                    VoxelSize = 350,
                    MatchVoxelSize = 450,
                    IcpIterations = 6,
                    TimeBudgetMs = Math.Min(options.BudgetMs, 560),
                    EarlyAcceptScore = options.EarlyAcceptScore
                });
                // The first link that fails ends the whole window, and later frames are not
                // loaded.
                if (!link.success)
                {
                    reason = $"link {start + i - 1}->{start + i} failed: {link.reason}";
                    return false;
                }
                step = link.qt;
                // Composing each step onto the previous pose keeps every pose relative to frame 0,
                // which the segment builders use as the common frame.
                poses[i] = poses[i - 1] * step;
                poses[i].computeMat();
            }
            return true;
        }

        /// <summary>
        /// Picks the first window of the given length that chains: the last quarter (at least two
        /// frames) is the moving segment, anchored at its first frame, and the frames before it
        /// are the support map, anchored at the window's first frame.
        /// </summary>
        private static bool TrySelectLocalmapSelfWindow(string[] allFiles, int frames, Options options, out SelfTuneWindow window, out string reason)
        {
            window = null;
            reason = $"need {frames} frames";
            // The moving part is a quarter of the window, but at least two frames: 8 frames give 2
            // moving and 6 support, 12 give 3 and 9, and 5 give 2 and 3.
            var movingFrames = Math.Max(2, frames / 4);
            var supportFrames = frames - movingFrames;
            // Starts advance by half a window, at least 1: for 8 frames they are 0, 4, 8 and so
            // on. If no start fits, reason stays "need N frames"; otherwise it keeps the last
            // failed window's reason.
            for (var start = 0; start + frames <= allFiles.Length; start += Math.Max(1, frames / 2))
            {
                // The stopwatch restarts for each attempt, so BuildMs counts only the chaining and
                // segment building of the window that is returned.
                var sw = Stopwatch.StartNew();
                if (!TryBuildSequentialWindow(allFiles, start, frames, options, out var points, out var poses, out reason))
                    continue;
                // The support segment is anchored at local frame 0 and the moving segment at its
                // own first frame, index supportFrames, so each segment is expressed against a
                // different anchor.
                window = new SelfTuneWindow
                {
                    Start = start,
                    SupportFrames = supportFrames,
                    MovingStart = supportFrames,
                    MovingFrames = movingFrames,
                    Frames = points,
                    Poses = poses,
                    SupportSegment = BuildLocalmapSegment(points, poses, 0, Enumerable.Range(0, supportFrames).ToArray(), options),
                    MovingSegment = BuildLocalmapSegment(points, poses, supportFrames, Enumerable.Range(supportFrames, movingFrames).ToArray(), options),
                };
                window.BuildMs = sw.Elapsed.TotalMilliseconds;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Picks the first window of frames + 1 frames that chains: the first frames make the
        /// support map and the last one is the scan, with its chained pose as the initial pose.
        /// </summary>
        private static bool TrySelectScanToLocalmapWindow(string[] allFiles, int frames, Options options, out ScanToLocalmapWindow window, out string reason)
        {
            window = null;
            reason = $"need {frames + 1} frames";
            // Each window needs frames + 1 frames, the support frames plus one scan, and is
            // stepped like the self window.
            for (var start = 0; start + frames + 1 <= allFiles.Length; start += Math.Max(1, frames / 2))
            {
                var sw = Stopwatch.StartNew();
                if (!TryBuildSequentialWindow(allFiles, start, frames + 1, options, out var points, out var poses, out reason))
                    continue;
                // The support segment is anchored at frame 0, so the scan's chained pose solved
                // against frame 0 serves as the pose registration starts from.
                var initial = poses[frames].Solve(poses[0]);
                initial.computeMat();
                window = new ScanToLocalmapWindow
                {
                    Start = start,
                    SupportFrames = frames,
                    CurrentLocalIndex = frames,
                    Frames = points,
                    Poses = poses,
                    SupportSegment = BuildLocalmapSegment(points, poses, 0, Enumerable.Range(0, frames).ToArray(), options),
                    Current = points[frames],
                    InitialPose = initial,
                };
                window.BuildMs = sw.Elapsed.TotalMilliseconds;
                return true;
            }
            return false;
        }

        /// <summary>
        /// The pose moved by the translation and turned by the yaw about Z.
        /// </summary>
        private static QT_Transform PerturbPose(QT_Transform pose, Vector3 translation, double yawDeg)
        {
            // The yaw is converted from degrees to radians, so 90 becomes π/2. The translation is
            // added to T as given and is not turned by the yaw.
            var yaw = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, (float)(yawDeg * Math.PI / 180.0));
            var moved = QT_Transform.Create(Quaternion.Normalize(yaw * pose.Q), pose.T + translation);
            moved.computeMat();
            return moved;
        }

        /// <summary>
        /// Writes the best scan-to-localmap trial as before/after PLYs under scan_to_localmap/ of
        /// the output folder, where the 3D viewer export links them. Only when exporting.
        /// </summary>
        private static void WriteScanToLocalmapPreview(SequenceResult result, Options options, ScanToLocalmapVizRecord viz)
        {
            // Without ExportResults nothing is created, not even the folder.
            if (!options.ExportResults) return;
            var dir = Path.Combine(Path.GetFullPath(options.OutputDir), "scan_to_localmap");
            Directory.CreateDirectory(dir);
            var name = SanitizeFileName(RelativeSequenceName(result.Dir, options.Dir));
            WritePly(Path.Combine(dir, name + "_scan2map_before.ply"), ScanToLocalmapBeforePoints(viz));
            WritePly(Path.Combine(dir, name + "_scan2map_after.ply"), ScanToLocalmapAfterPoints(viz));
        }

        /// <summary>
        /// Registers a local map of a later window onto one of an earlier window, the two
        /// RandomLocalmapGap frames apart, from a seeded random start: a random orientation (yaw,
        /// tilt or a full rotation, as RandomOrientationMode says) and a random offset of up to
        /// RandomInitialTranslationMm. The chained poses across the whole span give the truth; a
        /// registered result far from it counts as rejected. Runs only with --random-localmap-smoke.
        /// </summary>
        private static void EvaluateRandomLocalmaps(string[] allFiles, Options options, SequenceResult result)
        {
            if (!options.RandomLocalmapSmoke) return;
            // Each local map has at least two frames. The span covers both maps and the gap
            // between them: 6 frames with a gap of 10 need 22 frames.
            var size = Math.Max(2, options.LocalmapFrames);
            var gap = Math.Max(0, options.RandomLocalmapGap);
            var span = size * 2 + gap;
            if (allFiles.Length < span)
            {
                Console.WriteLine($"  random localmap: skipped, need {span} frames");
                return;
            }
            // A seeded Random makes a run with the same seed draw the same starts, rotations and
            // offsets.
            var rng = new Random(options.RandomSeed);
            // A missing mode means yaw. Case is ignored, and any value other than yaw or tilt
            // gives a full random rotation.
            var mode = (options.RandomOrientationMode ?? "yaw").ToLowerInvariant();
            // With more than one candidate, a full yaw sweep is tried in steps of 360 /
            // candidates; 8 candidates give 45°.
            var candidates = Math.Max(1, options.RandomCoarseOrientationCandidates);
            var latencies = new List<double>();
            var sequenceName = SanitizeFileName(RelativeSequenceName(result.Dir, options.Dir));
            for (var trial = 0; trial < Math.Max(0, options.RandomLocalmapTrials); trial++)
            {
                // startA lies in 0..length − span, so the later map fits: 30 files and a span of
                // 22 allow 0 to 8.
                var startA = rng.Next(0, allFiles.Length - span + 1);
                var startB = startA + size + gap;
                var rotation = RandomOrientation(rng, mode);
                // The offset lies in the XY plane. A draw outside the unit disk is normalised onto
                // its rim, then scaled by a random fraction of RandomInitialTranslationMm.
                var offset = new Vector3((float)(rng.NextDouble() * 2 - 1), (float)(rng.NextDouble() * 2 - 1), 0);
                if (offset.Length() > 1) offset = Vector3.Normalize(offset);
                offset *= (float)(rng.NextDouble() * options.RandomInitialTranslationMm);
                var record = new TrialRecord
                {
                    Sequence = sequenceName, Kind = "random-localmap", Trial = trial, StartA = startA, StartB = startB,
                    Frames = size, Gap = gap, Seed = options.RandomSeed, OrientationMode = mode, Reason = ""
                };
                // The record is added before the window is built, so a skipped trial still
                // appears, with its reason.
                result.Trials.Add(record);
                // The whole span is chained, gap frames included, because the truth between the
                // two maps comes only from that chain.
                if (!TryBuildSequentialWindow(allFiles, startA, span, options, out var points, out var poses, out var reason))
                {
                    result.RandomLocalmapSkipped++;
                    record.Reason = reason;
                    Console.WriteLine($"  random localmap trial {trial}: skipped, {reason}");
                    continue;
                }
                var target = BuildLocalmapSegment(points, poses, 0, Enumerable.Range(0, size).ToArray(), options);
                var source = BuildLocalmapSegment(points, poses, size + gap, Enumerable.Range(size + gap, size).ToArray(), options);
                // The truth is the source segment's anchor, frame size + gap, solved against the
                // target's anchor, frame 0.
                var truth = poses[size + gap].Solve(poses[0]);
                truth.computeMat();
                // The start pose is the truth turned by the random rotation and moved by the
                // random offset, so the registration has to undo both.
                var init = QT_Transform.Create(Quaternion.Normalize(rotation * truth.Q), truth.T + offset);
                init.computeMat();
                var sw = Stopwatch.StartNew();
                // These settings are fixed for random trials. PCA orientations are tried only
                // outside yaw mode, since tilt and full rotations are not covered by a yaw sweep
                // alone.
                var reg = CoarsePointCloudRegistration3D.Register(target.Points, source.Points, init, new CoarsePointCloudRegistration3D.Options
                {
                    MaxPoints = Math.Max(options.MaxPoints, 3500),
                    VoxelSize = 300f,
                    MatchVoxelSize = 550f,
                    MaxMatchDistance = 2200f,
                    IcpIterations = 6,
                    TimeBudgetMs = 10000,
                    EarlyAcceptScore = 2.0f,
                    TryFullYawSweep = candidates > 1,
                    FullYawStepDeg = 360f / candidates,
                    TryPcaOrientations = mode != "yaw",
                    TranslationCandidates = 2,
                    TryPhaseTranslation = true,
                });
                sw.Stop();
                var ms = sw.Elapsed.TotalMilliseconds;
                latencies.Add(ms);
                var error = reg.qt.Solve(truth);
                error.computeMat();
                // Only successful registrations can be rejected, when they land more than 500 mm
                // or 5° from the truth: an error of 620 mm makes Success false with the reason
                // "far from chained pose".
                var rejected = reg.success && (error.T.Length() > 500 || RotationDegrees(error) > 5);
                // The low-score and slow flags are set whether or not the registration succeeded,
                // and each counter is kept separately.
                var low = reg.score < options.LocalmapScoreThreshold;
                var slow = ms > options.RandomLocalmapLatencyThresholdMs;
                result.RandomLocalmapComparisons++;
                if (!reg.success) result.RandomLocalmapFailures++;
                if (rejected) result.RandomLocalmapRejected++;
                if (low) result.RandomLocalmapLowScores++;
                if (slow) result.RandomLocalmapSlow++;
                // Failed registrations also feed the minimum score.
                result.RandomLocalmapMinScore = Math.Min(result.RandomLocalmapMinScore, reg.score);
                record.Success = reg.success && !rejected;
                record.LowScore = low;
                record.Slow = slow;
                record.Score = reg.score;
                record.Rmse = reg.rmse;
                record.Inliers = reg.inliers;
                record.Tested = reg.tested;
                record.Ms = ms;
                record.TranslationMm = error.T.Length();
                record.RotationDeg = RotationDegrees(error);
                record.Reason = reg.success ? (rejected ? "far from chained pose" : "") : reg.reason;
                // The preview follows the highest score so far, even when that trial was rejected.
                if (options.ExportResults && (result.RandomLocalmapViz == null || reg.score > result.RandomLocalmapViz.Score))
                {
                    result.RandomLocalmapViz = new RegistrationVizRecord
                    {
                        Kind = "random-localmap", StartA = startA, StartB = startB, Frames = size, Gap = gap,
                        Score = reg.score, Rmse = reg.rmse, Ms = ms, TranslationMm = reg.qt.T.Length(), RotationDeg = RotationDegrees(reg.qt),
                        TargetFrames = target.FrameCount, SourceFrames = source.FrameCount,
                        TargetPoseSpanMm = target.PoseSpanMm, SourcePoseSpanMm = source.PoseSpanMm,
                        TargetPointCount = target.Points.Length, SourcePointCount = source.Points.Length,
                        Target = SampleFor3D(target.Points, Export3DComponentPoints),
                        SourceBefore = SampleFor3D(TransformPoints(source.Points, init), Export3DComponentPoints),
                        SourceAfter = SampleFor3D(TransformPoints(source.Points, reg.qt), Export3DComponentPoints)
                    };
                }
                Console.WriteLine($"  random localmap trial {trial}: frames={startA}-{startA + size - 1}/{startB}-{startB + size - 1}, mode={mode}, success={reg.success}, score={reg.score:0.000}, rmse={reg.rmse:0.0}, ms={ms:0.0}, errT={error.T.Length():0.0}, errRot={RotationDegrees(error):0.0}{(low ? " LOW" : "")}{(slow ? " SLOW" : "")}{(rejected ? " REJECTED" : "")}{(reg.success ? "" : " FAIL " + reg.reason)}");
            }
            // The latencies include failed trials; with no timed trial the average is 0.
            result.RandomLocalmapAvgMs = latencies.Count == 0 ? 0 : latencies.Average();
            result.RandomLocalmapP95Ms = Percentile(latencies, 0.95);
        }

        private static Quaternion RandomOrientation(Random rng, string mode)
        {
            // The yaw is uniform over −π to π in every mode.
            var yaw = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, (float)((rng.NextDouble() * 2 - 1) * Math.PI));
            if (mode == "yaw") return yaw;
            if (mode == "tilt")
            {
                // In tilt mode, roll and pitch are each drawn within ±10° and combined with the
                // random yaw.
                var roll = (float)((rng.NextDouble() * 2 - 1) * 10 * Math.PI / 180);
                var pitch = (float)((rng.NextDouble() * 2 - 1) * 10 * Math.PI / 180);
                return Quaternion.Normalize(yaw * Quaternion.CreateFromYawPitchRoll(0, pitch, roll));
            }
            // so3: a uniformly random rotation.
            double u1 = rng.NextDouble(), u2 = rng.NextDouble() * 2 * Math.PI, u3 = rng.NextDouble() * 2 * Math.PI;
            // One uniform draw in [0, 1) and two uniform angles build a unit quaternion whose
            // components are sines and cosines weighted by √(1 − u1) and √u1, the known
            // construction for a uniformly distributed rotation.
            return Quaternion.Normalize(new Quaternion(
                (float)(Math.Sqrt(1 - u1) * Math.Sin(u2)), (float)(Math.Sqrt(1 - u1) * Math.Cos(u2)),
                (float)(Math.Sqrt(u1) * Math.Sin(u3)), (float)(Math.Sqrt(u1) * Math.Cos(u3))));
        }
    }
}
