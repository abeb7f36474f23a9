/*
 * Checks whether a replayed lidar trajectory ends where it began by registering point clouds
 * gathered around its first and last poses, and derives loop-correction and map-preview data from
 * that. TryEvaluateEndpointLoopClosure builds voxel-averaged local maps from windows at each end
 * of the trajectory. It falls back to single endpoint scans when those maps are too sparse or fail
 * to register, and can switch to a yaw-seeded search. It then reports a desired final pose, drift
 * and an acceptance verdict without changing the trajectory. ApplyWeightedLoopCorrection spreads
 * the gap between the desired and odometry final pose along the trajectory, and
 * RebuildExportMapPreview re-accumulates every frame into a voxel map and a top-down density grid.
 */
using DetourCore;
using DetourCore.Algorithms;
using DetourDance;
using DetourDance.Lidar3DSLAM;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Numerics;
using System.Text.Json;

namespace DetourLite;

static partial class Lidar3DReplayTool {
    /// <summary>
    /// Side length of the top-down density cells, in metres; point coordinates are divided by 1000
    /// before binning, so a 0.2 cell spans 200 coordinate units.
    /// </summary>
    private const float ZSpanCellMeters = 0.2f;

    /// <summary>
    /// Refreshes the transform's matrix, then returns the Z Euler angle of its quaternion converted
    /// from radians to degrees; a quarter turn about Z gives 90.
    /// </summary>
    private static double YawDegrees(QT_Transform qt) {
        qt.computeMat();
        var e = LessMath.EulerFromQ(qt.Q);
        return e.Z / Math.PI * 180.0;
    }

    /// <summary>
    /// Folds an angle into [-180, 180] by whole turns, e.g. 270 becomes -90 and -190 becomes 170;
    /// exactly ±180 is left unchanged.
    /// </summary>
    private static double NormalizeDegrees(double deg) {
        while (deg > 180) deg -= 360;
        while (deg < -180) deg += 360;
        return deg;
    }

    /// <summary>
    /// Returns false when no candidate could be produced at all and true once a candidate was
    /// scored, with the verdict carried in accepted. Every out value starts at zero or identity so
    /// a false return leaves them defined. At least max(128, 2 × LocalmapFrames) poses are needed.
    /// </summary>
    private static bool TryEvaluateEndpointLoopClosure(string[] allFiles, Options options, List<PoseRecord> trajectory, out float loopScore, out double loopRmse, out double endpointMotionMm, out double driftMm, out bool accepted, out QT_Transform desiredFinalPose) {
        loopScore = 0f;
        loopRmse = 0d;
        endpointMotionMm = 0d;
        driftMm = 0d;
        accepted = false;
        desiredFinalPose = QT_Transform.Zero;
        if (trajectory == null || trajectory.Count < Math.Max(128, options.LocalmapFrames * 2) || allFiles.Length < 2) return false;

        // This string selects every threshold below, so both branches must keep the two exact
        // spellings.
        string localKind = "endpoint-localmap";
        EndpointLoopLocalmapInfo firstLocalInfo = default;
        EndpointLoopLocalmapInfo lastLocalInfo = default;
        // Local maps need 600 points each; otherwise the single scans of the first and last
        // trajectory frames are used and must each have 300 points.
        if (!TryBuildEndpointLoopLocalmaps(allFiles, options, trajectory, out var first, out var last, out firstLocalInfo, out lastLocalInfo) || first.Length < 600 || last.Length < 600) {
            localKind = "endpoint-scan";
            first = ToXyz(LoadLidarFrame(allFiles[trajectory[0].FrameIndex]).points, options.IgnoreDistMm);
            int endIdx = Math.Clamp(trajectory[^1].FrameIndex, 0, allFiles.Length - 1);
            last = ToXyz(LoadLidarFrame(allFiles[endIdx]).points, options.IgnoreDistMm);
            if (first.Length < 300 || last.Length < 300) return false;
        } else {
            Console.WriteLine($"  loop endpoint localmaps: first=start{firstLocalInfo.Start}+{firstLocalInfo.Count} span={firstLocalInfo.SpanMm:0.0} pts={firstLocalInfo.Points}, last=start{lastLocalInfo.Start}+{lastLocalInfo.Count} span={lastLocalInfo.SpanMm:0.0} pts={lastLocalInfo.Points}");
        }

        // Local-map matching uses coarser voxels, a 2200 match distance and a 15° yaw sweep, while
        // scans use finer settings with 30° steps. With LocalmapScoreThreshold 0.5 the
        // early-accept score is max(0.56, 0.54) = 0.56 for local maps and max(0.68, 0.66) = 0.68
        // for scans. MaxPoints is clamped to [4500, 7000] and the time budget to [350, 1000].
        var localmapLoopOpt = new CoarsePointCloudRegistration3D.Options {
            MaxPoints = Math.Min(Math.Max(options.MaxPoints, 4500), 7000),
            VoxelSize = localKind == "endpoint-localmap" ? 450f : 350f,
            MatchVoxelSize = localKind == "endpoint-localmap" ? 650f : 550f,
            MaxMatchDistance = localKind == "endpoint-localmap" ? 2200f : 1500f,
            IcpIterations = localKind == "endpoint-localmap" ? 8 : 6,
            TimeBudgetMs = Math.Min(Math.Max(350, options.BudgetMs), 1000),
            EarlyAcceptScore = localKind == "endpoint-localmap" ? Math.Max(0.56f, options.LocalmapScoreThreshold + 0.04f) : Math.Max(0.68f, options.LocalmapScoreThreshold + 0.16f),
            EarlyAcceptRmse = localKind == "endpoint-localmap" ? 1200f : 850f,
            EarlyAcceptInlierRatio = localKind == "endpoint-localmap" ? 0.22f : 0.30f,
            TryFullYawSweep = true,
            FullYawStepDeg = localKind == "endpoint-localmap" ? 15 : 30,
            MaxPcaCandidates = 10,
            TryGridTranslation = false,
            TryPhaseTranslation = true,
            TranslationCandidates = 3,
            PhaseTranslationCellSize = localKind == "endpoint-localmap" ? 650f : 450f,
            PhaseTranslationMaxCells = 280,
            PhaseMinSupportCells = 8,
            PreferZeroTranslation = true
        };

        // Registration starts from the identity transform, so the result is the full
        // endpoint-to-endpoint motion.
        var loopClosure = CoarsePointCloudRegistration3D.Register(first, last, QT_Transform.Zero, localmapLoopOpt);
        // A failed local-map registration gets one retry on single scans with scan settings,
        // MaxPoints clamped to [3500, 5000] and only two translation candidates. A second failure,
        // or any failure in scan mode, logs the reason and returns false.
        if (!loopClosure.success && localKind == "endpoint-localmap") {
            Console.WriteLine($"  loop closure localmap failed: firstPts={first.Length}, lastPts={last.Length}, score={loopClosure.score:0.000}, rmse={loopClosure.rmse:0.0}, inliers={loopClosure.inliers}, tested={loopClosure.tested}, reason={loopClosure.reason}");
            localKind = "endpoint-scan";
            first = ToXyz(LoadLidarFrame(allFiles[trajectory[0].FrameIndex]).points, options.IgnoreDistMm);
            int endIdx = Math.Clamp(trajectory[^1].FrameIndex, 0, allFiles.Length - 1);
            last = ToXyz(LoadLidarFrame(allFiles[endIdx]).points, options.IgnoreDistMm);
            if (first.Length < 300 || last.Length < 300) return false;
            localmapLoopOpt.MaxPoints = Math.Min(Math.Max(options.MaxPoints, 3500), 5000);
            localmapLoopOpt.VoxelSize = 350f;
            localmapLoopOpt.MatchVoxelSize = 550f;
            localmapLoopOpt.MaxMatchDistance = 1500f;
            localmapLoopOpt.IcpIterations = 6;
            localmapLoopOpt.EarlyAcceptScore = Math.Max(0.68f, options.LocalmapScoreThreshold + 0.16f);
            localmapLoopOpt.EarlyAcceptRmse = 850f;
            localmapLoopOpt.EarlyAcceptInlierRatio = 0.30f;
            localmapLoopOpt.FullYawStepDeg = 30;
            localmapLoopOpt.PhaseTranslationCellSize = 450f;
            localmapLoopOpt.TranslationCandidates = 2;
            loopClosure = CoarsePointCloudRegistration3D.Register(first, last, QT_Transform.Zero, localmapLoopOpt);
            if (!loopClosure.success) {
                Console.WriteLine($"  loop closure scan failed: firstPts={first.Length}, lastPts={last.Length}, score={loopClosure.score:0.000}, rmse={loopClosure.rmse:0.0}, inliers={loopClosure.inliers}, tested={loopClosure.tested}, reason={loopClosure.reason}");
                return false;
            }
        } else if (!loopClosure.success) {
            Console.WriteLine($"  loop closure scan failed: firstPts={first.Length}, lastPts={last.Length}, score={loopClosure.score:0.000}, rmse={loopClosure.rmse:0.0}, inliers={loopClosure.inliers}, tested={loopClosure.tested}, reason={loopClosure.reason}");
            return false;
        }

        // Re-scoring uses zero ICP iterations so the chosen transform is judged as is; unlike
        // registration, MaxPoints here has only a floor (7000 or 5000) and no cap.
        var evalOpt = new CoarsePointCloudRegistration3D.Options {
            MaxPoints = Math.Max(options.MaxPoints, localKind == "endpoint-localmap" ? 7000 : 5000),
            VoxelSize = localKind == "endpoint-localmap" ? 450f : 350f,
            MatchVoxelSize = localKind == "endpoint-localmap" ? 650f : 550f,
            MaxMatchDistance = localKind == "endpoint-localmap" ? 2200f : 1500f,
            IcpIterations = 0
        };
        var evalAligned = CoarsePointCloudRegistration3D.EvaluateAlignment(first, last, loopClosure.qt, evalOpt);
        // The odometry end pose serves both as the yaw reference for the prior search and as the
        // point the drift is measured from.
        var finalPose = trajectory[^1].Pose;
        finalPose.computeMat();
        bool loopSecondPriorUsed = false;
        // Only local-map results are second-guessed. The yaw-seeded fit replaces the free fit when
        // odometry has turned at least 90°, the free fit's yaw is 70° or more off odometry, and
        // the seeded fit is within 42°. It must also score reasonably: with free score 0.6 and
        // RMSE 1800 it needs a score of at least 0.432, RMSE at most 2610, and translation at most
        // 3500.
        if (localKind == "endpoint-localmap" && TryFindEndpointLoopWithYawPrior(first, last, finalPose, options, evalOpt, out var priorLoop, out var priorEval)) {
            float freeCombined = Math.Max(loopClosure.score, evalAligned.score);
            float freeRmse = evalAligned.rmse;
            float priorCombined = Math.Max(priorLoop.score, priorEval.score);
            double odomYaw = NormalizeDegrees(YawDegrees(finalPose));
            double freeYaw = NormalizeDegrees(YawDegrees(loopClosure.qt));
            double priorYaw = NormalizeDegrees(YawDegrees(priorLoop.qt));
            double freeYawGap = Math.Abs(NormalizeDegrees(freeYaw - odomYaw));
            double priorYawGap = Math.Abs(NormalizeDegrees(priorYaw - odomYaw));
            bool largeLoopYaw = Math.Abs(odomYaw) >= 90.0 && freeYawGap >= 70.0 && priorYawGap <= 42.0;
            bool allowPriorSecondSelection = priorEval.success
                && priorCombined >= Math.Max(0.32f, freeCombined * 0.72f)
                && priorEval.rmse <= Math.Max(2200f, evalAligned.rmse * 1.45f)
                && priorLoop.qt.T.Length() <= 3500f;
            if (largeLoopYaw && allowPriorSecondSelection) {
                loopClosure = priorLoop;
                evalAligned = priorEval;
                loopSecondPriorUsed = true;
            }
            Console.WriteLine($"  loop yaw-prior candidate: used={(loopSecondPriorUsed ? 1 : 0)}, odomYaw={odomYaw:0.000}, freeYaw={freeYaw:0.000}, priorYaw={priorYaw:0.000}, freeScore={freeCombined:0.000}, priorScore={priorCombined:0.000}, freeRmse={freeRmse:0.0}, priorRmse={priorEval.rmse:0.0}, priorEndpointT={priorLoop.qt.T.Length():0.0}");
        }
        // Score is the better of registration and re-evaluation, RMSE comes only from
        // re-evaluation, and endpoint motion is the length of the registered translation.
        loopScore = Math.Max(loopClosure.score, evalAligned.score);
        loopRmse = evalAligned.rmse;
        endpointMotionMm = loopClosure.qt.T.Length();

        // The desired final pose is the first pose composed with the stabilized endpoint motion;
        // drift is the straight-line distance from it to the odometry final position.
        var appliedLoopCorr = trajectory[0].Pose * StabilizeGroundVehicleStep(loopClosure.qt);
        appliedLoopCorr.computeMat();
        desiredFinalPose = appliedLoopCorr;
        driftMm = (appliedLoopCorr.T - finalPose.T).Length();
        // Acceptance requires drift of at least 1500, so near-closed loops are reported but not
        // accepted. Local maps get looser limits (score 0.50, RMSE 1350, motion 25000, drift
        // 80000) than scans (0.62, 950, 6000, 12000).
        float minAcceptScore = localKind == "endpoint-localmap" ? 0.50f : 0.62f;
        float maxAcceptRmse = localKind == "endpoint-localmap" ? 1350f : 950f;
        float maxAcceptEndpointT = localKind == "endpoint-localmap" ? 25000f : 6000f;
        float maxAcceptDrift = localKind == "endpoint-localmap" ? 80000f : 12000f;
        accepted = evalAligned.success && loopScore >= minAcceptScore && loopRmse <= maxAcceptRmse && endpointMotionMm <= maxAcceptEndpointT && driftMm >= 1500.0 && driftMm <= maxAcceptDrift;
        Console.WriteLine($"  loop closure candidate: accepted={(accepted ? 1 : 0)}, source={localKind}{(loopSecondPriorUsed ? "+yawprior" : "")}, correctionApplied=0, score={loopScore:0.000}, rmse={loopRmse:0.0}, endpointT={endpointMotionMm:0.0}, drift={driftMm:0.0}, maxDrift={maxAcceptDrift:0.0}");
        return true;
    }


    /// <summary>
    /// Tries registrations seeded with yaw angles near odometry's heading and near a half turn. It
    /// needs 600 points per cloud and an odometry yaw of at least 60° in magnitude, else returns
    /// false. Seeds are applied as rotation-only initial guesses with no ICP, no PCA or yaw sweep,
    /// and a time budget of half BudgetMs clamped to [220, 600].
    /// </summary>
    private static bool TryFindEndpointLoopWithYawPrior(Vector3[] first, Vector3[] last, QT_Transform currentFinal, Options replayOptions, CoarsePointCloudRegistration3D.Options evalOptions, out CoarsePointCloudRegistration3D.Result bestLoop, out CoarsePointCloudRegistration3D.Result bestEval) {
        bestLoop = default;
        bestEval = default;
        if (first == null || last == null || first.Length < 600 || last.Length < 600) return false;
        currentFinal.computeMat();
        double odomYaw = NormalizeDegrees(YawDegrees(currentFinal));
        if (Math.Abs(odomYaw) < 60.0) return false;

        var yawOnlyOpt = new CoarsePointCloudRegistration3D.Options {
            MaxPoints = Math.Min(Math.Max(replayOptions.MaxPoints, 5000), 8000),
            VoxelSize = 450f,
            MatchVoxelSize = 650f,
            MaxMatchDistance = 2200f,
            IcpIterations = 0,
            TimeBudgetMs = Math.Min(Math.Max(220, replayOptions.BudgetMs / 2), 600),
            EarlyAcceptScore = 0f,
            EarlyAcceptRmse = float.MaxValue,
            EarlyAcceptInlierRatio = 0f,
            TryPcaOrientations = false,
            TryFullYawSweep = false,
            TopYawCandidates = 0,
            InitialRotationOnly = true,
            TryPhaseTranslation = true,
            TranslationCandidates = 7,
            PhaseTranslationCandidates = 6,
            PhaseTranslationCellSize = 650f,
            PhaseTranslationMaxCells = 360,
            PhaseMinSupportCells = 8,
            PreferZeroTranslation = true
        };

        bool found = false;
        float bestYawScore = -1f;
        float bestYawRmse = float.MaxValue;
        double bestYawGap = double.MaxValue;
        // Each candidate is scored by both registration and re-evaluation, and the best survivor
        // is kept in the out parameters.
        foreach (var cand in EndpointLoopYawPriorCandidates(odomYaw)) {
            var init = QT_Transform.Create(System.Numerics.Quaternion.CreateFromAxisAngle(Vector3.UnitZ, (float)(cand * Math.PI / 180.0)), Vector3.Zero);
            var fit = CoarsePointCloudRegistration3D.Register(first, last, init, yawOnlyOpt);
            if (fit.tested <= 0) continue;
            var eval = CoarsePointCloudRegistration3D.EvaluateAlignment(first, last, fit.qt, evalOptions);
            float combined = Math.Max(fit.score, eval.score);
            // Rejects weak fits: combined score under 0.18, or inliers below max(20, tested / 7),
            // e.g. under 100 when 700 points were tested.
            if (combined < 0.18f || fit.inliers < Math.Max(20, fit.tested / 7)) continue;
            double yawGap = Math.Abs(NormalizeDegrees(NormalizeDegrees(YawDegrees(fit.qt)) - odomYaw));
            // A candidate wins with a score higher by more than 0.001. Within that tolerance it
            // wins with an RMSE lower by more than 5, and if both tie, with a yaw closer to
            // odometry. Because a win must be strict, earlier candidates in the list keep full
            // ties.
            bool better = !found || combined > bestYawScore + 0.001f || (Math.Abs(combined - bestYawScore) <= 0.001f && eval.rmse < bestYawRmse - 5f) || (Math.Abs(combined - bestYawScore) <= 0.001f && Math.Abs(eval.rmse - bestYawRmse) <= 5f && yawGap < bestYawGap);
            if (better) {
                found = true;
                bestYawScore = combined;
                bestYawRmse = eval.rmse;
                bestYawGap = yawGap;
                bestLoop = fit;
                bestEval = eval;
            }
        }
        return found;
    }

    /// <summary>
    /// Lists odometry yaw, the half turn on the same side, odometry ±5..40° and the half turn
    /// ±5..25° in 5° steps, at most 28 angles. An angle within 1° of one already listed, after
    /// wrapping, is dropped. For odometry 170 the half turn is 180, so 170+10 is dropped as a
    /// duplicate while 170+15 becomes -175.
    /// </summary>
    private static IEnumerable<double> EndpointLoopYawPriorCandidates(double odomYaw) {
        var yaws = new List<double>();
        void Add(double yaw) { yaw = NormalizeDegrees(yaw); if (!yaws.Any(v => Math.Abs(NormalizeDegrees(v - yaw)) <= 1.0)) yaws.Add(yaw); }
        double opposite = odomYaw < 0 ? -180.0 : 180.0;
        Add(odomYaw); Add(opposite);
        for (int d = 5; d <= 40; d += 5) { Add(odomYaw - d); Add(odomYaw + d); }
        for (int d = 5; d <= 25; d += 5) { Add(opposite - d); Add(opposite + d); }
        return yaws;
    }

    /// <summary>
    /// Window length targets a fifth of the trajectory within [180, 900] and never more than half
    /// of it; for 1000 poses that is 200, with a minimum window of min(200, max(80, 12)) = 80. At
    /// least 80 poses are required.
    /// </summary>
    private static bool TryBuildEndpointLoopLocalmaps(string[] allFiles, Options options, IReadOnlyList<PoseRecord> trajectory, out Vector3[] first, out Vector3[] last, out EndpointLoopLocalmapInfo firstInfo, out EndpointLoopLocalmapInfo lastInfo) {
        first = Array.Empty<Vector3>();
        last = Array.Empty<Vector3>();
        firstInfo = default;
        lastInfo = default;
        if (allFiles == null || trajectory == null || trajectory.Count < 80) return false;
        int target = Math.Min(Math.Max(180, trajectory.Count / 5), Math.Min(900, trajectory.Count / 2));
        int minWindow = Math.Min(target, Math.Max(80, trajectory.Count / 80));
        if (target < 32) return false;

        // Each window grows from its end until a pose lies 8000 from the endpoint, bounded by the
        // minimum and target counts.
        int firstCount = SelectEndpointLoopWindow(trajectory, true, minWindow, target, 8000.0);
        int lastCount = SelectEndpointLoopWindow(trajectory, false, minWindow, target, 8000.0);
        // The first map is anchored on pose 0 and the last on the final pose, so each cloud is
        // built around its own endpoint.
        first = BuildEndpointLoopLocalmap(allFiles, options, trajectory, 0, firstCount, 0);
        last = BuildEndpointLoopLocalmap(allFiles, options, trajectory, trajectory.Count - lastCount, lastCount, trajectory.Count - 1);
        firstInfo = new EndpointLoopLocalmapInfo(0, firstCount, EndpointLoopWindowSpan(trajectory, 0, firstCount), first.Length);
        lastInfo = new EndpointLoopLocalmapInfo(trajectory.Count - lastCount, lastCount, EndpointLoopWindowSpan(trajectory, trajectory.Count - lastCount, lastCount), last.Length);
        return first.Length >= 600 && last.Length >= 600;
    }

    /// <summary>
    /// Walks poses outward from the chosen end and returns the first count at or above minWindow
    /// whose pose is at least targetSpanMm in a straight line from the anchor. Only the pose at
    /// that count is measured, not the farthest one, so a pose that strayed and came back does not
    /// stop the walk. If no pose qualifies, maxWindow is returned; an empty trajectory gives 0.
    /// </summary>
    private static int SelectEndpointLoopWindow(IReadOnlyList<PoseRecord> trajectory, bool forward, int minWindow, int maxWindow, double targetSpanMm) {
        if (trajectory == null || trajectory.Count == 0) return 0;
        maxWindow = Math.Clamp(maxWindow, 1, trajectory.Count);
        minWindow = Math.Clamp(minWindow, 1, maxWindow);
        var anchor = forward ? trajectory[0].Pose : trajectory[^1].Pose;
        anchor.computeMat();
        int chosen = minWindow;
        for (int k = 0; k < maxWindow; k++) {
            int idx = forward ? k : trajectory.Count - 1 - k;
            var pose = trajectory[idx].Pose;
            pose.computeMat();
            float span = (pose.T - anchor.T).Length();
            if (k + 1 >= minWindow) chosen = k + 1;
            if (k + 1 >= minWindow && span >= targetSpanMm) return k + 1;
        }
        return chosen;
    }

    /// <summary>
    /// Largest straight-line distance of any pose in the window from the window's first pose, used
    /// only for logging.
    /// </summary>
    private static double EndpointLoopWindowSpan(IReadOnlyList<PoseRecord> trajectory, int start, int count) {
        if (trajectory == null || trajectory.Count == 0 || count <= 0) return 0.0;
        start = Math.Clamp(start, 0, trajectory.Count - 1);
        int end = Math.Min(trajectory.Count, start + count);
        if (end <= start) return 0.0;
        var anchor = trajectory[start].Pose;
        anchor.computeMat();
        double maxSpan = 0.0;
        for (int i = start; i < end; i++) {
            var p = trajectory[i].Pose;
            p.computeMat();
            maxSpan = Math.Max(maxSpan, (p.T - anchor.T).Length());
        }
        return maxSpan;
    }

    /// <summary>
    /// Merges the window's frames into 220-unit voxels holding the sum and count of their points.
    /// Each frame is mapped through its pose solved against the anchor and thinned by stride to
    /// about 1200 points, e.g. 30000 raw points give stride 25. Unreadable or empty frames are
    /// skipped. The voxel centroids are the output.
    /// </summary>
    private static Vector3[] BuildEndpointLoopLocalmap(string[] allFiles, Options options, IReadOnlyList<PoseRecord> trajectory, int start, int count, int anchorIndex) {
        var anchor = trajectory[Math.Clamp(anchorIndex, 0, trajectory.Count - 1)].Pose;
        anchor.computeMat();
        var voxels = new Dictionary<int, (Vector3 sum, int n)>(64000);
        int end = Math.Min(trajectory.Count, start + count);
        for (int local = Math.Max(0, start); local < end; local++) {
            var record = trajectory[local];
            int fileIndex = Math.Clamp(record.FrameIndex, 0, allFiles.Length - 1);
            Vector3[] raw;
            try { raw = ToXyz(LoadLidarFrame(allFiles[fileIndex]).points, options.IgnoreDistMm); }
            catch { continue; }
            if (raw.Length == 0) continue;
            var localInAnchor = record.Pose.Solve(anchor);
            localInAnchor.computeMat();
            int stride = Math.Max(1, raw.Length / 1200);
            for (int i = 0; i < raw.Length; i += stride) {
                var p0 = raw[i];
                // Points with squared length under 100 or over 4e10 (closer than 10 or farther
                // than 200000) and non-finite values are dropped.
                if (!IsFinite(p0) || p0.LengthSquared() < 100f || p0.LengthSquared() > 4e10f) continue;
                var p = localInAnchor.Transform(p0);
                if (!IsFinite(p)) continue;
                int id = LessMath.toId(p / 220f);
                voxels.TryGetValue(id, out var acc);
                acc.sum += p;
                acc.n++;
                voxels[id] = acc;
                // The break only ends the current frame's loop, so later frames each still add
                // their first sampled point.
                if (voxels.Count > 96000) break;
            }
        }

        if (voxels.Count == 0) return Array.Empty<Vector3>();
        var sampled = voxels.Values.Select(a => a.sum / a.n).Where(IsFinite).ToArray();
        if (sampled.Length <= 32000) return sampled;
        // Down-samples evenly by index: 48000 centroids give step 1.5 and keep indices 0, 1, 3, 4,
        // 6 and so on.
        float step = sampled.Length / 32000f;
        return Enumerable.Range(0, 32000).Select(i => sampled[Math.Min(sampled.Length - 1, (int)(i * step))]).ToArray();
    }

    /// <summary>
    /// Produces a new list; the input trajectory is not modified. Pose i is shifted by
    /// translationError × its distance progress and its yaw by yawError × its turning progress.
    /// Both progress weights run from 0 at the first pose to 1 at the last, so the final pose lands
    /// exactly on the desired translation and yaw. Rotations are rebuilt as pure Z rotations, which
    /// drops any roll and pitch.
    /// </summary>
    private static List<PoseRecord> ApplyWeightedLoopCorrection(IReadOnlyList<PoseRecord> trajectory, QT_Transform desiredFinalPose) {
        var corrected = new List<PoseRecord>(trajectory != null ? trajectory.Count : 0);
        if (trajectory == null || trajectory.Count == 0) return corrected;

        var originalFinal = trajectory[^1].Pose;
        originalFinal.computeMat();
        desiredFinalPose.computeMat();
        var translationError = desiredFinalPose.T - originalFinal.T;
        double yawError = NormalizeDegrees(YawDegrees(desiredFinalPose) - YawDegrees(originalFinal));
        var translationProgress = BuildLoopTranslationProgress(trajectory);
        var yawProgress = BuildLoopYawProgress(trajectory, translationProgress);

        for (int i = 0; i < trajectory.Count; i++) {
            double tw = translationProgress[i];
            double yw = yawProgress[i];
            var original = trajectory[i].Pose;
            original.computeMat();
            double correctedYaw = NormalizeDegrees(YawDegrees(original) + yawError * yw);
            var q = System.Numerics.Quaternion.CreateFromAxisAngle(Vector3.UnitZ, (float)(correctedYaw * Math.PI / 180.0));
            var t = original.T + translationError * (float)tw;
            var pose = QT_Transform.Create(q, t);
            pose.computeMat();
            corrected.Add(new PoseRecord {
                FrameIndex = trajectory[i].FrameIndex,
                Pose = pose,
                Points = trajectory[i].Points
            });
        }
        return corrected;
    }

    /// <summary>
    /// Cumulative path length normalized by the total, e.g. step lengths 1, 1, 2 give 0, 0.25, 0.5,
    /// 1. A path of essentially zero length falls back to i / (n - 1).
    /// </summary>
    private static double[] BuildLoopTranslationProgress(IReadOnlyList<PoseRecord> trajectory) {
        var p = new double[trajectory.Count];
        if (trajectory.Count <= 1) return p;
        double total = 0.0;
        for (int i = 1; i < trajectory.Count; i++) {
            var a = trajectory[i - 1].Pose;
            var b = trajectory[i].Pose;
            a.computeMat();
            b.computeMat();
            total += (b.T - a.T).Length();
            p[i] = total;
        }
        if (total <= 1.0e-6) {
            int den = Math.Max(1, trajectory.Count - 1);
            for (int i = 0; i < trajectory.Count; i++) p[i] = i / (double)den;
            return p;
        }
        for (int i = 1; i < p.Length; i++) p[i] /= total;
        return p;
    }

    /// <summary>
    /// Cumulative absolute yaw change normalized by the total, ignoring steps of 0.025° or less as
    /// noise; changes 10, 0, 30 give 0, 0.25, 0.25, 1. Under 5° of total turning, the distance
    /// progress is reused so a barely turning run spreads yaw error by distance.
    /// </summary>
    private static double[] BuildLoopYawProgress(IReadOnlyList<PoseRecord> trajectory, IReadOnlyList<double> fallbackProgress) {
        var p = new double[trajectory.Count];
        if (trajectory.Count <= 1) return p;
        double total = 0.0;
        double previous = NormalizeDegrees(YawDegrees(trajectory[0].Pose));
        for (int i = 1; i < trajectory.Count; i++) {
            double yaw = NormalizeDegrees(YawDegrees(trajectory[i].Pose));
            double d = Math.Abs(NormalizeDegrees(yaw - previous));
            if (d > 0.025) total += d;
            p[i] = total;
            previous = yaw;
        }
        if (total < 5.0) {
            for (int i = 0; i < trajectory.Count; i++) p[i] = fallbackProgress != null && i < fallbackProgress.Count ? fallbackProgress[i] : i / (double)Math.Max(1, trajectory.Count - 1);
            return p;
        }
        for (int i = 1; i < p.Length; i++) p[i] /= total;
        return p;
    }

    /// <summary>
    /// Runs over more than 1000 frames use 500-unit voxels, a 180000-voxel cap, 60000 display
    /// points and 180 points per frame. Shorter runs use 180-unit voxels and limits scaled from
    /// MaxPoints. Each pose is solved against the identity, and MaybeCompactMapVoxels runs with the
    /// cap after every frame.
    /// </summary>
    private static void RebuildExportMapPreview(SequenceResult result, Options options, IReadOnlyList<PoseRecord> trajectory) {
        if (result == null || trajectory == null || trajectory.Count == 0 || result.SourceFiles == null || result.SourceFiles.Length == 0) return;
        int totalFrames = trajectory.Count;
        float mapVoxelSize = totalFrames > 1000 ? 500f : 180f;
        int maxMapVoxels = totalFrames > 1000 ? 180000 : 60000;
        int displayLimit = totalFrames > 1000 ? 60000 : Math.Max(options.MaxPoints * 10, 30000);
        int perFramePts = totalFrames > 1000 ? 180 : Math.Max(options.MaxPoints, 3000);
        var voxels = new Dictionary<int, (Vector3 sum, int n)>(Math.Min(maxMapVoxels, 60000));
        var reference = QT_Transform.Zero;

        for (int t = 0; t < trajectory.Count; t++) {
            int fileIndex = Math.Clamp(trajectory[t].FrameIndex, 0, result.SourceFiles.Length - 1);
            Vector3[] raw;
            try { raw = ToXyz(LoadLidarFrame(result.SourceFiles[fileIndex]).points, options.IgnoreDistMm); }
            catch { continue; }

            var local = trajectory[t].Pose.Solve(reference);
            local.computeMat();
            int stride = Math.Max(1, raw.Length / perFramePts);
            for (int i = 0; i < raw.Length; i += stride) {
                var p0 = raw[i];
                if (!IsFinite(p0) || p0.LengthSquared() < 100.0f || p0.LengthSquared() > 4.0e10f) continue;
                var p = local.Transform(p0);
                if (!IsFinite(p)) continue;
                int id = LessMath.toId(p / mapVoxelSize);
                voxels.TryGetValue(id, out var acc);
                acc.sum += p;
                acc.n++;
                voxels[id] = acc;
            }
            MaybeCompactMapVoxels(voxels, maxMapVoxels);
        }

        // MapPreview holds voxel centroids, evenly down-sampled to displayLimit when there are
        // more.
        var sampled = voxels.Values.Select(v => v.sum / v.n).Where(IsFinite).ToArray();
        if (sampled.Length > displayLimit) {
            float step = sampled.Length / (float)displayLimit;
            sampled = Enumerable.Range(0, displayLimit).Select(i => sampled[Math.Min(sampled.Length - 1, (int)(i * step))]).ToArray();
        }
        result.MapPreview = sampled;

        // Groups voxel centroids into 0.2 m XY cells, summing their point counts up to a ceiling
        // of int.MaxValue / 4 and tracking min and max Z in metres. A centroid at X = 1050 falls
        // in cell floor(1.05 / 0.2) = 5, whose centre is reported at 1.1 m.
        var density = new Dictionary<long, (int count, float min, float max)>(Math.Min(voxels.Count, 200000));
        foreach (var v in voxels.Values) {
            if (v.n <= 0) continue;
            var p = v.sum / v.n;
            if (!IsFinite(p)) continue;
            float z = p.Z / 1000f;
            long key = CellKey((int)Math.Floor(p.X / 1000f / ZSpanCellMeters), (int)Math.Floor(p.Y / 1000f / ZSpanCellMeters));
            if (density.TryGetValue(key, out var a)) density[key] = (Math.Min(int.MaxValue / 4, a.count + v.n), Math.Min(a.min, z), Math.Max(a.max, z));
            else density[key] = (v.n, z, z);
        }
        result.MapDensityPreview = density.Select(kv => {
            DecodeCellKey(kv.Key, out int x, out int y);
            return new TopDownDensityPoint(new Vector2((x + 0.5f) * ZSpanCellMeters, (y + 0.5f) * ZSpanCellMeters), kv.Value.count, kv.Value.min, kv.Value.max);
        }).ToArray();
    }
}
