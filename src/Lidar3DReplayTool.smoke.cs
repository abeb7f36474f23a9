/*
 * Runs per-frame smoke checks for the replay tool and a plane-based guard for registration steps.
 * The projection and semantic-mask checks push one cloud through a Lidar3DProjection2DAdapter,
 * then add counts, timings and a per-frame record to the caller's SequenceResult and timing lists.
 * The guard builds a field of planar voxel cells from a local map, scores how closely a scan lies
 * on those planes under a candidate step, and tries yaw tweaks or a predicted step as
 * replacements. The deep-semantic check converts spherical points to XYZ, may stack earlier frames
 * aligned by coarse registration, labels them, compares two 2D projections and tests label
 * tracking against the next file.
 */
using DetourCore.Algorithms;
using DetourCore.CartDefinition.Lidar;
using DetourDance;
using DetourDance.Lidar3D;
using DetourDance.Lidar3DSLAM;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Numerics;

namespace DetourLite
{
    internal static partial class Lidar3DReplayTool
    {
        /// <summary>
        /// Calls must run in this order: Preprocess feeds Project, and Project feeds ToLidarFrame.
        /// Each call adds one sample and one record to result and one entry to each of the three
        /// timing lists.
        /// </summary>
        private static void RunProjection2DSmoke(
            string filename,
            long tick,
            int inputPoints,
            Vector3[] xyz,
            Lidar3DProjection2DAdapter adapter,
            Options options,
            SequenceResult result,
            List<double> preprocessTimes,
            List<double> projectTimes,
            List<double> totalTimes)
        {
            CloudPreprocessResult preprocess = adapter.Preprocess(xyz);
            Projection2DResult projection = adapter.Project(preprocess);
            LidarFrame projected = adapter.ToLidarFrame(projection, tick);

            // Latency covers preprocessing and projection only. The ToLidarFrame conversion is not
            // timed, and a frame counts as slow only when it is strictly above the threshold.
            double totalMs = preprocess.ElapsedMs + projection.ElapsedMs;
            bool slow = totalMs > options.Projection2DLatencyThresholdMs;
            result.Projection2DSamples++;
            if (slow)
            {
                result.Projection2DSlow++;
            }
            if (projection.LowConfidence)
            {
                result.Projection2DLowConfidence++;
            }
            // A null Points array counts as zero projected points, so such a frame pulls the
            // running minimum down to 0.
            result.Projection2DMinProjectedPoints = Math.Min(result.Projection2DMinProjectedPoints, projection.Points?.Length ?? 0);
            result.Projection2DGroundPoints += preprocess.GroundCount;
            result.Projection2DVerticalPoints += preprocess.VerticalCount;
            // Horizontal points are grouped with static ones and movable points with dynamic ones.
            // The record below uses the same grouping, so the totals match the sum of the records.
            result.Projection2DStaticPoints += preprocess.StaticCount + preprocess.HorizontalCount;
            result.Projection2DDynamicPoints += preprocess.DynamicCount + preprocess.MovableCount;
            preprocessTimes.Add(preprocess.ElapsedMs);
            projectTimes.Add(projection.ElapsedMs);
            totalTimes.Add(totalMs);
            // The record's LowConfidence is broader than the counter above. It is also set when
            // the converted frame's original or raw array is null or the two lengths differ, so a
            // record can be flagged while Projection2DLowConfidence was not incremented.
            result.Projection2DRecords.Add(new Projection2DRecord
            {
                File = filename,
                FrameIndex = (int)Math.Max(0L, tick),
                InputPoints = inputPoints,
                ValidPoints = preprocess.ValidCount,
                GroundPoints = preprocess.GroundCount,
                VerticalPoints = preprocess.VerticalCount,
                StaticPoints = preprocess.StaticCount + preprocess.HorizontalCount,
                DynamicPoints = preprocess.DynamicCount + preprocess.MovableCount,
                ProjectedPoints = projection.Points?.Length ?? 0,
                CandidatePoints = projection.CandidatePoints,
                AngularBins = projection.AngularBins,
                HorizontalFallback = projection.UsedHorizontalFallback,
                LowConfidence = projection.LowConfidence || projected.original == null || projected.raw == null || projected.original.Length != projected.raw.Length,
                PreprocessMs = preprocess.ElapsedMs,
                ProjectMs = projection.ElapsedMs,
                TotalMs = totalMs,
                Reason = projection.Reason,
            });
            if (options.Verbose)
            {
                Console.WriteLine($"    projection2d: input={inputPoints}, valid={preprocess.ValidCount}, projected={projection.Points.Length}, bins={projection.AngularBins}, low={projection.LowConfidence}, preMs={preprocess.ElapsedMs:0.0}, projectMs={projection.ElapsedMs:0.0}{(slow ? " SLOW" : "")}");
            }
        }

        /// <summary>
        /// Uses a new adapter on each call and applies the semantic static mask on top of geometric
        /// preprocessing. The fourth argument, totalTimes, is the only timing list this method
        /// fills.
        /// </summary>
        private static void RunSemanticMaskSmoke(
            string filename,
            long tick,
            int inputPoints,
            Vector3[] xyz,
            Options options,
            SequenceResult result,
            List<double> totalTimes)
        {
            // A null cloud becomes empty, so every array below has length zero and the counts add
            // nothing.
            xyz ??= [];
            Lidar3DProjection2DAdapter adapter = new();
            CloudPreprocessResult preprocess = adapter.Preprocess(xyz);
            byte[] mask = NewAllValidMask(xyz.Length);
            // Labels start at the enum's default value and intensities at zero. No per-point
            // labels or intensity from the frame reach the mask.
            CloudPointLabel[] labels = new CloudPointLabel[xyz.Length];
            float[] intensity = new float[xyz.Length];
            SemanticStaticMask3DResult masked = Lidar3DSemanticMask.Apply(
                mask,
                preprocess,
                labels,
                intensity,
                new SemanticStaticMask3DOptions { MinRemainingPoints = options.SemanticMaskMinRemainingPoints });

            // Only preprocessing and masking are timed. The probe run after the threshold check is
            // outside totalMs.
            double totalMs = preprocess.ElapsedMs + masked.ElapsedMs;
            bool slow = totalMs > options.SemanticMaskLatencyThresholdMs;
            (int probeTagged, int probeFiltered) = RunSemanticMaskProbe(xyz, adapter, options);
            result.SemanticMaskSamples++;
            if (slow)
            {
                result.SemanticMaskSlow++;
            }
            // Reverted is counted separately here, and the record below carries the same flag per
            // frame.
            if (masked.Reverted)
            {
                result.SemanticMaskReverted++;
            }
            result.SemanticMaskValidPoints += preprocess.ValidCount;
            result.SemanticMaskKeptPoints += masked.KeptCount;
            result.SemanticMaskFilteredPoints += masked.FilteredCount;
            // Noise, dynamic and movable totals come from preprocessing, not from the mask result.
            result.SemanticMaskNoisePoints += preprocess.NoiseCount;
            result.SemanticMaskDynamicPoints += preprocess.DynamicCount;
            result.SemanticMaskMovablePoints += preprocess.MovableCount;
            result.SemanticMaskProbeTagged += probeTagged;
            result.SemanticMaskProbeFiltered += probeFiltered;
            totalTimes.Add(totalMs);
            result.SemanticMaskRecords.Add(new SemanticMaskRecord
            {
                File = filename,
                FrameIndex = (int)Math.Max(0L, tick),
                InputPoints = inputPoints,
                ValidPoints = preprocess.ValidCount,
                KeptPoints = masked.KeptCount,
                FilteredPoints = masked.FilteredCount,
                NoisePoints = preprocess.NoiseCount,
                DynamicPoints = preprocess.DynamicCount,
                MovablePoints = preprocess.MovableCount,
                Reverted = masked.Reverted,
                ProbeTagged = probeTagged,
                ProbeFiltered = probeFiltered,
                PreprocessMs = preprocess.ElapsedMs,
                MaskMs = masked.ElapsedMs,
                TotalMs = totalMs,
            });
            if (options.Verbose)
            {
                Console.WriteLine($"    semantic-mask: input={inputPoints}, valid={preprocess.ValidCount}, kept={masked.KeptCount}, filtered={masked.FilteredCount}, probe={probeFiltered}/{probeTagged}, preMs={preprocess.ElapsedMs:0.0}, maskMs={masked.ElapsedMs:0.0}{(slow ? " SLOW" : "")}{(masked.Reverted ? " REVERTED" : "")}");
            }
        }

        /// <summary>
        /// Makes one pass that bins points into cubes cellMm wide and keeps, per cube, the count,
        /// the coordinate sums and the second-moment sums. It then turns each sufficiently full
        /// cube into a covariance and keeps thin, wide ones as planes (centroid, normal). It
        /// returns null for maps under 3000 points or when fewer than 24 planes survive.
        /// </summary>
        private static LocalPlaneField? ExtractLocalPlanes(Vector3[] localmap, float cellMm = 600f)
        {
            if (localmap == null || localmap.Length < 3000)
            {
                return null;
            }
            // The initial capacity of Length/6 is only a size hint and does not limit how many
            // cells are added.
            Dictionary<long, (int n, double sx, double sy, double sz, double sxx, double sxy, double sxz, double syy, double syz, double szz)> cells =
                new Dictionary<long, (int n, double sx, double sy, double sz, double sxx, double sxy, double sxz, double syy, double syz, double szz)>(localmap.Length / 6);
            foreach (Vector3 p in localmap)
            {
                // Floor keeps negative coordinates in their own cell. For example, X = −100 with
                // 600 mm cells gives −0.17, which floors to −1 instead of truncating to 0.
                long key = PlaneCellKey((int)Math.Floor(p.X / cellMm), (int)Math.Floor(p.Y / cellMm), (int)Math.Floor(p.Z / cellMm));
                // For a new cell, TryGetValue yields the all-zero tuple, so the first point starts
                // the cell at n = 1.
                cells.TryGetValue(key, out (int n, double sx, double sy, double sz, double sxx, double sxy, double sxz, double syy, double syz, double szz) c);
                c.n++;
                c.sx += p.X; c.sy += p.Y; c.sz += p.Z;
                // The products are taken in double because squared millimetre coordinates summed
                // over many points would lose precision in float.
                c.sxx += (double)p.X * p.X; c.sxy += (double)p.X * p.Y; c.sxz += (double)p.X * p.Z;
                c.syy += (double)p.Y * p.Y; c.syz += (double)p.Y * p.Z; c.szz += (double)p.Z * p.Z;
                // The tuple is a value copy, so it must be written back or the update is lost.
                cells[key] = c;
            }
            LocalPlaneField field = new LocalPlaneField { CellMm = cellMm };
            double[] cov = new double[6];
            foreach (KeyValuePair<long, (int n, double sx, double sy, double sz, double sxx, double sxy, double sxz, double syy, double syz, double szz)> kv in cells)
            {
                (int n, double sx, double sy, double sz, double sxx, double sxy, double sxz, double syy, double syz, double szz) c = kv.Value;
                // Cells with fewer than 10 points are skipped as too sparse to fit a plane.
                if (c.n < 10)
                {
                    continue;
                }
                // Dividing the sums by the count gives means and a
                // population covariance, E[xy] − mean·mean, stored as the six upper-triangle terms
                // xx, xy, xz, yy, yz, zz.
                double count = c.n;
                double mx = c.sx / count;
                double my = c.sy / count;
                double mz = c.sz / count;
                cov[0] = c.sxx / count - mx * mx;
                cov[1] = c.sxy / count - mx * my;
                cov[2] = c.sxz / count - mx * mz;
                cov[3] = c.syy / count - my * my;
                cov[4] = c.syz / count - my * mz;
                cov[5] = c.szz / count - mz * mz;
                (double lambdaMin, Vector3 normal) = Lidar3DMapQualityTool.SmallestEigen(cov, out _, out double lambda2);
                // A cell is rejected when its thickness (square root of lambdaMin, clamped so
                // rounding below zero gives 0) exceeds 90, or when lambda2 is below
                // (0.15·cellMm)². With 600 mm cells that bound is 90² = 8100, which drops cells
                // too narrow to be a surface.
                if (Math.Sqrt(Math.Max(0.0, lambdaMin)) > 90.0 || lambda2 < cellMm * 0.15 * (cellMm * 0.15))
                {
                    continue;
                }
                field.Planes[kv.Key] = (new Vector3((float)mx, (float)my, (float)mz), normal);
            }
            // Fewer than 24 planes is treated as too little structure, and null is returned.
            return field.Planes.Count >= 24 ? field : null;
        }

        /// <summary>
        /// Transforms a subsample of the scan by step and measures each point's distance to the
        /// closest plane among its cell's neighbours. It returns the median distance, the fraction
        /// under 90, and how many points had a plane within 400. The stride is Length/900 with a
        /// minimum of 1, so a 5000-point scan uses every 5th point and tests 1000.
        /// </summary>
        private static (double medianResidualMm, double inlierFrac, int tested) EvaluatePlaneConsistency(LocalPlaneField field, Vector3[] scan, QT_Transform step)
        {
            // The matrix is refreshed before any point is transformed, as is done everywhere in
            // this file after a transform is built or changed.
            step.computeMat();
            int stride = Math.Max(1, scan.Length / 900);
            List<double> residuals = new List<double>(1024);
            float cell = field.CellMm;
            for (int i = 0; i < scan.Length; i += stride)
            {
                Vector3 w = step.Transform(scan[i]);
                int cx = (int)Math.Floor(w.X / cell);
                int cy = (int)Math.Floor(w.Y / cell);
                int cz = (int)Math.Floor(w.Z / cell);
                double best = double.MaxValue;
                // Each offset in PlaneNeighborOffsets is applied to the point's cell, and the
                // smallest distance to any stored plane wins.
                for (int n = 0; n < PlaneNeighborOffsets.Length; n++)
                {
                    (int dx, int dy, int dz) = PlaneNeighborOffsets[n];
                    if (!field.Planes.TryGetValue(PlaneCellKey(cx + dx, cy + dy, cz + dz), out (Vector3 c, Vector3 nrm) plane))
                    {
                        continue;
                    }
                    // The residual is the absolute distance from the plane's centroid, measured
                    // along its stored normal.
                    float r = Math.Abs(Vector3.Dot(w - plane.c, plane.nrm));
                    if (r < best)
                    {
                        best = r;
                    }
                }
                // Points with no nearby plane keep best at MaxValue and are dropped, along with
                // any residual of 400 or more.
                if (best < 400.0)
                {
                    residuals.Add(best);
                }
            }
            // Below 120 residuals, the method returns MaxValue for the median and 0 for the inlier
            // fraction, plus the real count, so callers can reject the result by its tested value.
            if (residuals.Count < 120)
            {
                return (double.MaxValue, 0.0, residuals.Count);
            }
            residuals.Sort();
            // For even counts this takes the upper middle element: with 200 residuals it takes
            // index 100.
            double median = residuals[residuals.Count / 2];
            double inlier = residuals.Count(r => r < 90.0) / (double)residuals.Count;
            return (median, inlier, residuals.Count);
        }

        /// <summary>
        /// Packs the low 21 bits of each index into one key: x at bit 42, y at bit 21, z at bit 0.
        /// Negative indices keep their two's-complement low bits, so −1 maps to 0x1fffff. Indices
        /// that differ by a multiple of 2²¹ share a key.
        /// </summary>
        private static long PlaneCellKey(int x, int y, int z)
        {
            return ((long)(x & 0x1fffff) << 42) | (long)(y & 0x1fffff) << 21 | (uint)(z & 0x1fffff);
        }

        /// <summary>
        /// Builds a rotation about Z by yawDeg, starting from QT_Transform.Zero with only Q set,
        /// and composes it as yaw * step. For example, 0.5° becomes about 0.00873 rad.
        /// </summary>
        private static QT_Transform ComposeYawOnStep(QT_Transform step, float yawDeg)
        {
            QT_Transform yaw = QT_Transform.Zero;
            yaw.Q = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, yawDeg * (float)Math.PI / 180f);
            yaw.computeMat();
            QT_Transform fine = yaw * step;
            fine.computeMat();
            return fine;
        }

        /// <summary>
        /// Returns a replacement step only when a yaw-tweaked or predicted step fits the local
        /// map's planes clearly better than step; otherwise it returns null. checkedStep becomes
        /// true only once the baseline had at least 120 residuals, and reason is non-empty only
        /// when a replacement is returned.
        /// </summary>
        private static QT_Transform? TryPlaneConsistencyGuard(
            Vector3[] localmap,
            Vector3[] current,
            QT_Transform step,
            QT_Transform predicted,
            Options options,
            out string reason,
            out bool checkedStep)
        {
            reason = "";
            checkedStep = false;
            // A scan needs at least 400 points before any planes are built.
            if (current == null || current.Length < 400)
            {
                return null;
            }
            // The plane field is rebuilt from localmap on every call.
            LocalPlaneField? field = ExtractLocalPlanes(localmap);
            if (field == null)
            {
                return null;
            }
            step.computeMat();
            (double medianMm, double inlier, int tested) baseline = EvaluatePlaneConsistency(field, current, step);
            if (baseline.tested < 120)
            {
                return null;
            }
            checkedStep = true;
            QT_Transform? best = null;
            (double medianMm, double inlier, int tested) bestM = baseline;
            string bestName = "";
            // Yaw probes run only with at least 150 planes and a baseline of at least 300
            // residuals; otherwise the empty array skips the loop.
            float[] probes = field.Planes.Count >= 150 && baseline.tested >= 300
                ? PlaneGuardYawProbesDeg
                : [];
            foreach (float yawDeg in probes)
            {
                QT_Transform cand = ComposeYawOnStep(step, yawDeg);
                if (IsExportImplausible(cand, options))
                {
                    continue;
                }
                (double medianMm, double inlier, int tested) m = EvaluatePlaneConsistency(field, current, cand);
                // A candidate must beat the running best, not just the baseline: its median plus 5
                // must be below 92% of the best median, and its inlier fraction must not drop.
                // With a best median of 50, the candidate needs a median under 41.
                if (m.tested >= 120 && m.medianMm + 5.0 < bestM.medianMm * 0.92 && m.inlier >= bestM.inlier)
                {
                    bestM = m;
                    best = cand;
                    bestName = $"yaw-polish {yawDeg:+0.00;-0.00}deg";
                }
            }
            // The predicted step is only considered when its translation length is at least 10 and
            // it passes the plausibility check. It is stabilized before it is scored.
            if (predicted.T.Length() >= 10f && !IsExportImplausible(predicted, options))
            {
                QT_Transform pred = StabilizeGroundVehicleStep(predicted);
                pred.computeMat();
                QT_Transform currentCand = best ?? step;
                float delta = (currentCand.T - pred.T).Length();
                double yawDelta = Math.Abs(NormalizeDegrees(YawDegrees(currentCand) - YawDegrees(pred)));
                // The prediction is scored only when it differs from the current choice by at
                // least 40 in translation or 0.12° in yaw; closer predictions are not scored.
                if (delta >= 40f || yawDelta >= 0.12)
                {
                    (double medianMm, double inlier, int tested) m = EvaluatePlaneConsistency(field, current, pred);
                    // The prediction must win by a wider margin than the yaw probes: its median
                    // must be more than 15 lower, and its inlier fraction more than 8% higher. A
                    // best inlier fraction of 0.60 needs above 0.648.
                    if (m.tested >= 120 && m.medianMm + 15.0 < bestM.medianMm && m.inlier > bestM.inlier * 1.08)
                    {
                        bestM = m;
                        best = pred;
                        bestName = "predicted step";
                    }
                }
            }
            if (best.HasValue)
            {
                // The reason string reports baseline versus winner, with median in mm and inlier
                // fraction.
                reason = $"plane-guard({bestName}): med {baseline.medianMm:0}->{bestM.medianMm:0}mm inl {baseline.inlier:0.00}->{bestM.inlier:0.00}";
            }
            return best;
        }

        /// <summary>
        /// Converts range, altitude and azimuth in degrees to Cartesian coordinates: x =
        /// d·cos(el)·cos(az), y = d·cos(el)·sin(az), z = d·sin(el). Ranges of 10 or less, or 200000
        /// or more, are dropped. Kept points are packed to the front and both arrays are trimmed,
        /// so xyz[i] and intensity[i] stay paired. For example, d = 1000, el = 0°, az = 90° gives
        /// about (0, 1000, 0).
        /// </summary>
        private static void PackFrameXyzIntensity(LidarPoint3D[] points, out Vector3[] xyz, out float[] intensity)
        {
            points ??= [];
            xyz = new Vector3[points.Length];
            intensity = new float[points.Length];
            int valid = 0;
            for (int i = 0; i < points.Length; i++)
            {
                LidarPoint3D p = points[i];
                if (p.d <= 10 || p.d >= 200000)
                {
                    continue;
                }
                float elRad = p.altitude * ((float)Math.PI / 180f);
                float azRad = p.azimuth * ((float)Math.PI / 180f);
                float cosV = MathF.Cos(elRad);
                xyz[valid] = new Vector3(p.d * cosV * MathF.Cos(azRad), p.d * cosV * MathF.Sin(azRad), p.d * MathF.Sin(elRad));
                intensity[valid] = p.intensity;
                valid++;
            }
            Array.Resize(ref xyz, valid);
            Array.Resize(ref intensity, valid);
        }

        /// <summary>
        /// The record is added to result before any work, so it stays in result even when labeling
        /// fails or an exception is caught below.
        /// </summary>
        private static void RunDeepSemanticSmoke(string filename, LidarPoint3D[] points, Options options, SequenceResult result, string[] allFiles)
        {
            DeepSemanticRecord rec = new DeepSemanticRecord { File = filename };
            result.DeepSemanticRecords.Add(rec);
            result.DeepSemanticSamples++;
            try
            {
                PackFrameXyzIntensity(points, out Vector3[] xyz, out float[] inten);
                int inputPoints = xyz.Length;
                rec.InputPoints = inputPoints;
                List<Vector3> accXyz = new List<Vector3>(inputPoints * options.DeepSemanticAccumulate);
                List<float> accInt = new List<float>(inputPoints * options.DeepSemanticAccumulate);
                // Current-frame points go first, so indices 0 to inputPoints−1 of the accumulated
                // cloud line up with xyz. The prefix copy after labeling depends on this order.
                accXyz.AddRange(xyz);
                accInt.AddRange(inten);
                rec.AccumFrames = 1;
                // IndexOf gives −1 when filename is not in allFiles. Then accumulation is skipped
                // and the next-frame tracking check fails.
                int filesIdx = Array.IndexOf(allFiles, filename);
                if (options.DeepSemanticAccumulate > 1 && filesIdx > 0)
                {
                    List<QT_Transform> steps = new List<QT_Transform>();
                    Vector3[] current = xyz;
                    // Walks back through earlier files until the requested frame count is reached.
                    // It stops early at a frame with fewer than 200 valid points or at a failed
                    // registration.
                    for (int j = filesIdx - 1; j >= 0 && rec.AccumFrames < options.DeepSemanticAccumulate; j--)
                    {
                        LidarPoint3D[] pts = LoadLidarFrame(allFiles[j]).points;
                        PackFrameXyzIntensity(pts, out Vector3[] prevXyz, out float[] prevInt);
                        if (prevXyz.Length < 200)
                        {
                            break;
                        }
                        // Each older frame is registered against the frame after it in the chain,
                        // starting from QT_Transform.Zero, with at most 3000 points.
                        CoarsePointCloudRegistration3D.Result reg = CoarsePointCloudRegistration3D.Register(prevXyz, current, QT_Transform.Zero, new CoarsePointCloudRegistration3D.Options { MaxPoints = 3000 });
                        if (!reg.success)
                        {
                            break;
                        }
                        QT_Transform s = reg.qt;
                        s.computeMat();
                        steps.Add(s);
                        // An older point is carried forward by applying ReverseTransform with the
                        // newest-added step first. For the third frame back, with steps [s1, s2,
                        // s3], the result is s1⁻¹(s2⁻¹(s3⁻¹(p))), which brings it into the current
                        // frame.
                        for (int i = 0; i < prevXyz.Length; i++)
                        {
                            Vector3 q = prevXyz[i];
                            for (int k = steps.Count - 1; k >= 0; k--)
                            {
                                q = steps[k].ReverseTransform(q);
                            }
                            accXyz.Add(q);
                            accInt.Add(prevInt[i]);
                        }
                        // The next, older frame is registered against this one, so the chain keeps
                        // growing.
                        current = prevXyz;
                        rec.AccumFrames++;
                    }
                }
                rec.AccumPoints = accXyz.Count;
                Vector3[] workXyz = accXyz.ToArray();
                CloudPointLabel[] labels = new CloudPointLabel[workXyz.Length];
                float[] semConf = new float[workXyz.Length];
                Stopwatch sw = Stopwatch.StartNew();
                // The whole accumulated cloud is labeled with a 300 to 200000 range window. The
                // stopwatch time includes the call's own overhead; the backend's inferMs is stored
                // separately.
                bool ok = SemanticUnderstanding.TryLabelPoints(workXyz, accInt.ToArray(), null, 300f, 200000f, labels, semConf, out double inferMs, out string info, out int labeledPoints);
                sw.Stop();
                rec.TotalMs = sw.Elapsed.TotalMilliseconds;
                rec.InferMs = inferMs;
                rec.Info = info ?? "";
                // The result keeps the backend info from the latest call, overwriting earlier
                // values.
                result.DeepSemanticBackendInfo = rec.Info;
                if (!ok)
                {
                    rec.Failed = true;
                    result.DeepSemanticFailures++;
                    // On failure, Info is replaced by an explanation, and the early return leaves
                    // all label counts at zero.
                    rec.Info = SemanticUnderstanding.DeepBackendRegistered ? "backend error: " + SemanticUnderstanding.LastError : "no deep backend registered";
                    Console.WriteLine("    deep-semantic: FAILED (" + rec.Info + ")");
                    return;
                }
                // Only the current frame's prefix of labels and confidences is kept for counting,
                // projection and tracking.
                CloudPointLabel[] curLabels = new CloudPointLabel[inputPoints];
                float[] curConf = new float[inputPoints];
                Array.Copy(labels, curLabels, inputPoints);
                Array.Copy(semConf, curConf, inputPoints);
                rec.LabeledPoints = labeledPoints;
                rec.Slow = rec.TotalMs > options.DeepSemanticLatencyThresholdMs;
                if (rec.Slow)
                {
                    result.DeepSemanticSlow++;
                }
                // Each label type is tallied into the record. Unknown and any value not listed
                // fall into UnknownPoints.
                for (int i = 0; i < curLabels.Length; i++)
                {
                    switch (curLabels[i])
                    {
                        case CloudPointLabel.Noise: rec.NoisePoints++; break;
                        case CloudPointLabel.Dynamic: rec.DynamicPoints++; break;
                        case CloudPointLabel.Movable: rec.MovablePoints++; break;
                        case CloudPointLabel.StaticRef: rec.StaticRefPoints++; break;
                        case CloudPointLabel.Ground: rec.GroundPoints++; break;
                        case CloudPointLabel.HorizontalPlane: rec.HorizontalPoints++; break;
                        case CloudPointLabel.VerticalStructure: rec.VerticalPoints++; break;
                        default: rec.UnknownPoints++; break;
                    }
                }
                // One adapter projects with the deep labels and confidences, and a second projects
                // from geometry alone. Separate instances are used for the two runs.
                Lidar3DProjection2DAdapter adapter = new();
                Projection2DResult deepProj = adapter.Project(adapter.Preprocess(xyz, curLabels, curConf));
                rec.DeepProjectedPoints = deepProj?.Points?.Length ?? 0;
                rec.DeepProjLowConfidence = deepProj == null || deepProj.LowConfidence;
                Lidar3DProjection2DAdapter geo = new();
                Projection2DResult geoProj = geo.Project(geo.Preprocess(xyz));
                rec.GeoProjectedPoints = geoProj?.Points?.Length ?? 0;
                rec.GeoProjLowConfidence = geoProj == null || geoProj.LowConfidence;
                // The tracking check runs only when a next file exists.
                if (filesIdx >= 0 && filesIdx + 1 < allFiles.Length)
                {
                    LidarPoint3D[] nextPts = LoadLidarFrame(allFiles[filesIdx + 1]).points;
                    PackFrameXyzIntensity(nextPts, out Vector3[] nextXyz, out float[] nextInt);
                    if (nextXyz.Length > 200)
                    {
                        // Registers the current frame onto the next one to give the tracker a
                        // motion estimate.
                        CoarsePointCloudRegistration3D.Result regNext = CoarsePointCloudRegistration3D.Register(xyz, nextXyz, QT_Transform.Zero, new CoarsePointCloudRegistration3D.Options { MaxPoints = 3000 });
                        SemanticLabelTracker tracker = new SemanticLabelTracker();
                        tracker.SetReference(xyz, curLabels, curConf, 0L);
                        CloudPointLabel[] trackLabels = new CloudPointLabel[nextXyz.Length];
                        float[] trackConf = new float[nextXyz.Length];
                        Stopwatch swTrack = Stopwatch.StartNew();
                        // When registration fails, null is passed in place of the transform.
                        // TrackLabeledRatio is the returned count divided by the next frame's
                        // point count.
                        int moved = tracker.Propagate(nextXyz, regNext.success ? regNext.qt : null, trackLabels, trackConf);
                        swTrack.Stop();
                        rec.TrackMs = swTrack.Elapsed.TotalMilliseconds;
                        rec.TrackLabeledRatio = nextXyz.Length > 0 ? (double)moved / nextXyz.Length : 0.0;
                        CloudPointLabel[] truthLabels = new CloudPointLabel[nextXyz.Length];
                        float[] truthConf = new float[nextXyz.Length];
                        // The next frame is labeled on its own as a reference. Agreement counts
                        // only points where neither label is Unknown: 720 agreeing out of 800
                        // gives 0.90. If this labeling fails, TrackAgreement is left unset.
                        if (SemanticUnderstanding.TryLabelPoints(nextXyz, nextInt, null, 300f, 200000f, truthLabels, truthConf, out _, out _, out _))
                        {
                            int both = 0;
                            int agree = 0;
                            for (int i = 0; i < nextXyz.Length; i++)
                            {
                                if (trackLabels[i] == CloudPointLabel.Unknown || truthLabels[i] == CloudPointLabel.Unknown)
                                {
                                    continue;
                                }
                                both++;
                                if (trackLabels[i] == truthLabels[i])
                                {
                                    agree++;
                                }
                            }
                            rec.TrackAgreement = both > 0 ? (double)agree / both : 0.0;
                        }
                    }
                }
                // The record stores image paths relative to the output folder, while the files are
                // written using absolute paths.
                if (options.ExportResults)
                {
                    string sequenceName = SanitizeFileName(RelativeSequenceName(result.Dir, options.Dir));
                    string deepDir = Path.Combine(Path.GetFullPath(options.OutputDir), "visuals", "deepsem");
                    Directory.CreateDirectory(deepDir);
                    string deepBase = sequenceName + "_" + SanitizeFileName(Path.GetFileNameWithoutExtension(filename));
                    rec.SemanticPng = "visuals/deepsem/" + deepBase + "_semantic.png";
                    WriteSemanticTopDownPng(Path.Combine(deepDir, deepBase + "_semantic.png"), sequenceName + " deep semantics", xyz, curLabels);
                    rec.PlanarPng = "visuals/deepsem/" + deepBase + "_planar2d.png";
                    WritePlanar2DComparisonPng(Path.Combine(deepDir, deepBase + "_planar2d.png"), sequenceName + " deep-planar 2D-lization", deepProj?.Points, geoProj?.Points);
                }
                // The summary line prints even without verbose mode; trackMs, trackLabeled and
                // trackAgree show their unset values when tracking did not run.
                Console.WriteLine($"    deep-semantic: n={inputPoints}, accum={rec.AccumFrames}f/{rec.AccumPoints}p, labeled={rec.LabeledPoints}, dyn={rec.DynamicPoints}, mov={rec.MovablePoints}, ground={rec.GroundPoints}, vert={rec.VerticalPoints}, static={rec.StaticRefPoints}, unk={rec.UnknownPoints}, inferMs={rec.InferMs:0.0}, totalMs={rec.TotalMs:0.0}, trackMs={rec.TrackMs:0.0}, trackLabeled={rec.TrackLabeledRatio:0.00}, trackAgree={rec.TrackAgreement:0.00}, planar2d deep/geo={rec.DeepProjectedPoints}/{rec.GeoProjectedPoints}{(rec.Slow ? " SLOW" : "")}");
            }
            catch (Exception ex)
            {
                // Any exception, including those from loading files or registration, marks the
                // record as failed and counts a failure.
                rec.Failed = true;
                rec.Info = ex.Message;
                result.DeepSemanticFailures++;
                Console.WriteLine("    deep-semantic: EXCEPTION " + ex.Message);
            }
        }
    }
}
