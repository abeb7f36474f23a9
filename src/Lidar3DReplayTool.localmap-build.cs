/*
 * Turns replayed lidar frames and their poses into anchor-relative local maps, checks scans and
 * pose steps for plausibility, scores how planar or linear a map looks, picks frame pairs and
 * writes the exported result tree. Building a local map first keeps the valid, distinct frame
 * indices, then moves each frame's sampled points into the anchor pose and merges them in 90 mm
 * voxels. SampleFor3D then caps the point count. The structure score merges clouds in 700 mm
 * voxels and takes the covariance eigenvalues of each voxel from EigenvaluesSymmetric3x3.
 * ExportResults gives each sequence a unique name before any per-sequence file is written.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Numerics;
using System.Runtime.Serialization;
using DetourCore;
using DetourCore.Algorithms;
using DetourDance;
using DetourDance.Lidar3D;
using DetourDance.Lidar3DSLAM;

namespace DetourLite;

internal static partial class Lidar3DReplayTool
{
    /// <summary>
    /// Averages at most a few thousand evenly spaced finite points. For example, 7,499 points give
    /// a stride of 2 and 3,750 samples. Null, empty or all non-finite input gives Vector3.Zero.
    /// </summary>
    private static Vector3 MeanPoint(Vector3[] points)
    {
        if (points == null || points.Length == 0) return Vector3.Zero;
        var sum = Vector3.Zero;
        var count = 0;
        // The stride is rounded down, so fewer than 5,000 samples are taken, and any count below
        // 5,000 uses every point.
        var stride = Math.Max(1, points.Length / 2500);
        for (var i = 0; i < points.Length; i += stride)
        {
            var p = points[i];
            if (!IsFinite(p)) continue;
            sum += p;
            count++;
        }
        return count > 0 ? sum / count : Vector3.Zero;
    }
    /// <summary>
    /// Treats two equal-length scans of at least 30 points as the same scan when up to 32 probes,
    /// spread evenly from the first index to the last, all differ by less than 0.01 in distance
    /// (0.0001 squared).
    /// </summary>
    private static bool IsLikelyDuplicateScan(Vector3[] previous, Vector3[] current)
    {
        if (previous == null || current == null || previous.Length != current.Length || previous.Length < 30) return false;
        var probes = Math.Min(32, previous.Length);
        for (var i = 0; i < probes; i++)
        {
            // With 63 points and 32 probes, idx = round(i * 62 / 31) = 2i, so the probes fall on
            // 0, 2, ..., 62.
            var idx = probes == 1 ? 0 : (int)Math.Round((double)i * (previous.Length - 1) / (probes - 1));
            var a = previous[idx];
            var b = current[idx];
            // A non-finite probe in either scan counts as "not a duplicate", so broken data never
            // takes the duplicate path.
            if (!IsFinite(a) || !IsFinite(b)) return false;
            if ((a - b).LengthSquared() > 0.0001f) return false;
        }
        return true;
    }
    /// <summary>
    /// Reuses the predicted step for a repeated scan only when it moves at least 80 in the XY plane
    /// and passes IsExportImplausible. The result is stabilized and flattened to Z = 0. On refusal,
    /// fallback stays QT_Transform.Zero.
    /// </summary>
    private static bool TryBuildDuplicateScanFallback(QT_Transform predicted, Options options, out QT_Transform fallback)
    {
        fallback = QT_Transform.Zero;
        // The matrix is refreshed before the translation is read.
        predicted.computeMat();
        if (new Vector2(predicted.T.X, predicted.T.Y).Length() < 80) return false;
        if (IsExportImplausible(predicted, options)) return false;
        fallback = StabilizeGroundVehicleStep(predicted);
        fallback.T.Z = 0;
        fallback.computeMat();
        return true;
    }
    private static bool IsExportImplausible(QT_Transform qt, Options options)
    {
        // These limits are looser than IsImplausible. MaxTranslationMm 2000 gives max(2500, 3000)
        // = 3000, and an unset value gives 4000. MaxRotationDeg 10 is raised to 20, and an unset
        // value gives 35.
        var maxTranslation = options.MaxTranslationMm > 0 ? Math.Max(2500, options.MaxTranslationMm * 1.5) : 4000;
        var maxRotation = options.MaxRotationDeg > 0 ? Math.Max(20, options.MaxRotationDeg) : 35;
        return qt.T.Length() > maxTranslation || RotationDegrees(qt) > maxRotation;
    }
    private static Vector3[] BuildLocalmap(Vector3[][] frames, QT_Transform[] poses, int start, int count, Options options)
    {
        // end clamps the range to the frames that exist. start must not exceed frames.Length, or
        // the count turns negative and Enumerable.Range throws.
        var end = Math.Min(frames.Length, start + count);
        return BuildLocalmapSegment(frames, poses, start, Enumerable.Range(start, end - start).ToArray(), options).Points;
    }
    private static Vector3[] BuildLocalmap(Vector3[][] frames, QT_Transform[] poses, int anchor, IReadOnlyList<int> frameIndices, Options options)
    {
        return BuildLocalmapSegment(frames, poses, anchor, frameIndices, options).Points;
    }
    private static LocalmapSegment BuildLocalmapSegment(Vector3[][] frames, QT_Transform[] poses, int anchor, IReadOnlyList<int> frameIndices, Options options)
    {
        // Drops out-of-range indices, null frames and repeats, and keeps first-seen order. With
        // nothing left, only FrameCount (0) is set on the result.
        var validIndices = frameIndices.Where(fi => fi >= 0 && fi < frames.Length && frames[fi] != null).Distinct().ToArray();
        var result = new LocalmapSegment { FrameCount = validIndices.Length };
        if (validIndices.Length == 0) return result;
        var centers = new List<Vector3>(validIndices.Length);
        foreach (var fi in validIndices)
        {
            // Each frame pose is solved against the anchor pose, and its translation is taken as
            // that frame's centre for the span measure.
            var rel = poses[fi].Solve(poses[anchor]);
            rel.computeMat();
            centers.Add(rel.T);
            // Each frame adds at most MaxPoints to the raw count, which matches the per-frame cap
            // used when sampling for the voxel map.
            result.RawPointCount += Math.Min(options.MaxPoints, frames[fi]?.Length ?? 0);
        }
        result.PoseSpanMm = PoseSpan(centers);
        // The target is MaxPoints times the frame count (at least 4), floored at 24,000 and capped
        // at 70,000. MaxPoints 5000 with 3 frames gives 20,000, raised to 24,000. With 10 frames
        // it gives 50,000.
        var targetMapPoints = Math.Min(70000, Math.Max(options.MaxPoints * Math.Max(4, validIndices.Length), 24000));
        var map = BuildVoxelLocalmap(frames, poses, anchor, validIndices, options, targetMapPoints);
        // BuildVoxelLocalmap already caps at targetMapPoints, so this second pass only acts if
        // that cap is ever skipped.
        if (map.Length > targetMapPoints) map = SampleFor3D(map, targetMapPoints);
        result.Points = map;
        return result;
    }
    private static Vector3[] BuildVoxelLocalmap(Vector3[][] frames, QT_Transform[] poses, int anchor, IReadOnlyList<int> frameIndices, Options options, int maxPoints)
    {
        // Points are merged in 90 mm cubes, and each occupied cube becomes the centroid of its
        // points.
        const float dsMm = 90f;
        var bins = new Dictionary<int, (Vector3 Sum, int N)>(Math.Min(maxPoints * 2, 240000));
        foreach (var fi in frameIndices)
        {
            var rel = poses[fi].Solve(poses[anchor]);
            rel.computeMat();
            var pts = frames[fi];
            // A per-frame stride of Length / MaxPoints, rounded down, keeps between about
            // MaxPoints and 2 × MaxPoints points per frame.
            var stride = Math.Max(1, pts.Length / Math.Max(1, options.MaxPoints));
            for (var i = 0; i < pts.Length; i += stride)
            {
                var src = pts[i];
                // Ranges are tested on the raw sensor point before transforming. Points nearer
                // than 10 (squared 100) or beyond 200,000 (squared 4e10) are skipped.
                if (src.LengthSquared() < 100 || src.LengthSquared() > 4e10f) continue;
                var p = rel.Transform(src);
                var id = LessMath.toId(p / dsMm);
                // A new voxel reads as a zero sum and N = 0. The tuple is a value copy, so it has
                // to be written back after updating.
                bins.TryGetValue(id, out var acc);
                acc.Sum += p;
                acc.N++;
                bins[id] = acc;
            }
        }
        // N is at least 1 for every stored bin, so the division is safe from zero.
        var sampled = bins.Values.Select(v => v.Sum / v.N).ToArray();
        if (sampled.Length <= maxPoints) return sampled;
        // Fixed-step decimation of the centroids. 100,000 bins with a limit of 70,000 give step ≈
        // 1.43, and the index is clamped to the last element.
        var step = (float)sampled.Length / maxPoints;
        return Enumerable.Range(0, maxPoints).Select(i => sampled[Math.Min(sampled.Length - 1, (int)(i * step))]).ToArray();
    }
    /// <summary>
    /// Returns at most max(1000, maxPoints) finite points between 10 and 200,000 from the origin.
    /// The stride is computed after the limit is raised, and filtering happens after striding, so
    /// the result can be shorter.
    /// </summary>
    private static Vector3[] SampleFrameForLocalmap(Vector3[] points, int maxPoints)
    {
        if (points == null || points.Length == 0) return Array.Empty<Vector3>();
        maxPoints = Math.Max(1000, maxPoints);
        var stride = Math.Max(1, points.Length / maxPoints);
        return points
            .Where((p, i) => i % stride == 0 && IsFinite(p) && p.LengthSquared() >= 100 && p.LengthSquared() <= 4e10f)
            .Take(maxPoints)
            .ToArray();
    }
    /// <summary>
    /// Builds a Lidar3DFrame from Cartesian points, filling only the raw polar, validity, XYZ and
    /// interpolation arrays.
    /// </summary>
    private static Lidar3DFrame CreateReplayFrame(Vector3[] points)
    {
        var rawAzd = new LidarPoint3D[points.Length];
        var rawOk = new byte[points.Length];
        for (var i = 0; i < points.Length; i++)
        {
            var p = points[i];
            var d = p.Length();
            // Azimuth and altitude are in degrees. Altitude clamps Z/d to [-1, 1] against
            // rounding, and a near-zero range gives altitude 0. Intensity is a fixed 80.
            // Progression runs from 0 at the first point to 1 at the last.
            rawAzd[i] = new LidarPoint3D
            {
                d = d,
                azimuth = (float)(Math.Atan2(p.Y, p.X) * 180.0 / Math.PI),
                altitude = d > 0.001f ? (float)(Math.Asin(Math.Clamp(p.Z / d, -1, 1)) * 180.0 / Math.PI) : 0,
                intensity = 80,
                progression = points.Length <= 1 ? 0 : i / (float)(points.Length - 1)
            };
            rawOk[i] = d > 0 ? (byte)1 : (byte)0;
        }
        // The object is created without running any constructor, so every field not assigned below
        // keeps its default value.
        var frame = (Lidar3DFrame)FormatterServices.GetUninitializedObject(typeof(Lidar3DFrame));
        frame.rawAZD = rawAzd;
        frame.rawOK = rawOk;
        // rawXYZ and corrected hold the same array reference as the caller's points, so changing
        // one changes all of them.
        frame.rawXYZ = points;
        frame.corrected = points;
        frame.lerpVal = rawAzd.Select(p => p.progression).ToArray();
        return frame;
    }
    /// <summary>
    /// Largest pairwise distance between pose centres, computed over every pair (quadratic in the
    /// count). Fewer than two centres give 0.
    /// </summary>
    private static double PoseSpan(IReadOnlyList<Vector3> centers)
    {
        double span = 0;
        for (var i = 0; i < centers.Count; i++)
            for (var j = i + 1; j < centers.Count; j++)
                span = Math.Max(span, (centers[i] - centers[j]).Length());
        return span;
    }
    /// <summary>
    /// Returns only finite points. When over the limit it picks at a fixed fractional stride and
    /// then drops non-finite picks, so the result can hold fewer than maxPoints.
    /// </summary>
    private static Vector3[] SampleFor3D(Vector3[] points, int maxPoints = Export3DComponentPoints)
    {
        if (points == null || points.Length == 0) return Array.Empty<Vector3>();
        if (points.Length <= maxPoints) return points.Where(IsFinite).ToArray();
        var stride = (float)points.Length / maxPoints;
        return Enumerable.Range(0, maxPoints)
            .Select(i => points[Math.Min(points.Length - 1, (int)(i * stride))])
            .Where(IsFinite)
            .ToArray();
    }
    private static bool IsFinite(Vector3 p)
    {
        return !(float.IsNaN(p.X) || float.IsNaN(p.Y) || float.IsNaN(p.Z) || float.IsInfinity(p.X) || float.IsInfinity(p.Y) || float.IsInfinity(p.Z));
    }
    /// <summary>
    /// Writes into a new array and leaves the input unchanged. Null or empty input gives an empty
    /// array.
    /// </summary>
    private static Vector3[] TransformPoints(Vector3[] points, QT_Transform qt)
    {
        if (points == null || points.Length == 0) return Array.Empty<Vector3>();
        qt.computeMat();
        var output = new Vector3[points.Length];
        for (var i = 0; i < points.Length; i++) output[i] = qt.Transform(points[i]);
        return output;
    }
    /// <summary>
    /// Scores how planar or linear the merged clouds look, from covariance shape in 700 mm voxels.
    /// Each voxel needs at least 8 points and is weighted by its count, capped at 80.
    /// </summary>
    private static LocalmapStructureQuality EvaluateLocalmapStructureQuality(params Vector3[][] clouds)
    {
        var total = clouds?.Where(p => p != null).Sum(p => p.Length) ?? 0;
        if (total <= 0) return new LocalmapStructureQuality();
        // Subsamples to about 120,000 points in total. The processed counter runs across cloud
        // boundaries, so the stride continues from one cloud into the next.
        var stride = Math.Max(1, total / 120000);
        var processed = 0;
        var buckets = new Dictionary<int, VoxelCovarianceAccumulator>(Math.Min(total / Math.Max(1, stride), 200000));
        foreach (var cloud in clouds)
        {
            if (cloud == null) continue;
            foreach (var p in cloud)
            {
                if (processed++ % stride != 0 || !IsFinite(p)) continue;
                var id = LessMath.toId(p / 700f);
                // The accumulator is a value copy read with default on a miss, and it is stored
                // back after Add.
                buckets.TryGetValue(id, out var acc);
                acc.Add(p);
                buckets[id] = acc;
            }
        }
        var used = 0;
        double weightedScore = 0;
        double weightedPlane = 0;
        double weightedLine = 0;
        double weightedThin = 0;
        double totalWeight = 0;
        foreach (var acc in buckets.Values)
        {
            if (acc.N < 8) continue;
            var inv = 1.0 / acc.N;
            var mx = acc.Sx * inv;
            var my = acc.Sy * inv;
            var mz = acc.Sz * inv;
            // The covariance entries come from the accumulated sums as E[ab] − E[a]·E[b], taking
            // the S fields as raw sums over N points.
            var xx = acc.Sxx * inv - mx * mx;
            var xy = acc.Sxy * inv - mx * my;
            var xz = acc.Sxz * inv - mx * mz;
            var yy = acc.Syy * inv - my * my;
            var yz = acc.Syz * inv - my * mz;
            var zz = acc.Szz * inv - mz * mz;
            var eig = EigenvaluesSymmetric3x3(xx, xy, xz, yy, yz, zz);
            // Eigenvalues are ascending (l0 ≤ l1 ≤ l2) and clamped at zero against round-off. A
            // voxel with no spread (l2 ≈ 0) is skipped.
            var l0 = Math.Max(0, eig[0]);
            var l1 = Math.Max(0, eig[1]);
            var l2 = Math.Max(0, eig[2]);
            if (l2 <= 1e-9) continue;
            var sum = Math.Max(1e-9, l0 + l1 + l2);
            // Flat patch: l0 = 0 and l1 = l2 give planarity 1, linearity 0, thinness 1 and score
            // 1. Line: l0 = l1 = 0 gives linearity 1. Isotropic blob: l0 = l1 = l2 gives planarity
            // 0, linearity 0, thinness 2/3 and score 0.
            var planarity = Math.Clamp((l1 - l0) / l2, 0, 1);
            var linearity = Math.Clamp((l2 - l1) / l2, 0, 1);
            var thinness = Math.Clamp(1 - l0 / sum, 0, 1);
            var score = Math.Max(linearity, planarity) * thinness;
            var weight = Math.Min(acc.N, 80);
            used++;
            totalWeight += weight;
            weightedScore += score * weight;
            weightedPlane += planarity * weight;
            weightedLine += linearity * weight;
            weightedThin += thinness * weight;
        }
        // When no voxel qualifies, a default quality is returned rather than dividing by zero.
        if (used == 0 || totalWeight <= 0) return new LocalmapStructureQuality();
        return new LocalmapStructureQuality
        {
            Voxels = used,
            PlaneLineScore = weightedScore / totalWeight,
            Planarity = weightedPlane / totalWeight,
            Linearity = weightedLine / totalWeight,
            Thinness = weightedThin / totalWeight
        };
    }
    /// <summary>
    /// Closed-form trigonometric eigenvalues of a real symmetric 3×3 matrix, returned in ascending
    /// order.
    /// </summary>
    internal static double[] EigenvaluesSymmetric3x3(double xx, double xy, double xz, double yy, double yz, double zz)
    {
        static double[] Sorted(double x, double y, double z)
        {
            var values = new[] { x, y, z };
            Array.Sort(values);
            return values;
        }
        var off = xy * xy + xz * xz + yz * yz;
        // An (almost) diagonal matrix has its diagonal entries as eigenvalues.
        if (off <= 1e-18) return Sorted(xx, yy, zz);
        var q = (xx + yy + zz) / 3.0;
        var p1 = (xx - q) * (xx - q) + (yy - q) * (yy - q) + (zz - q) * (zz - q) + 2 * off;
        // p is sqrt(trace((A − qI)²) / 6), where q is the mean eigenvalue. p ≈ 0 means all three
        // eigenvalues equal q.
        var p = Math.Sqrt(Math.Max(0, p1 / 6.0));
        if (p <= 1e-18) return Sorted(q, q, q);
        var b00 = (xx - q) / p;
        var b01 = xy / p;
        var b02 = xz / p;
        var b11 = (yy - q) / p;
        var b12 = yz / p;
        var b22 = (zz - q) / p;
        var detBOver2 = (b00 * (b11 * b22 - b12 * b12) - b01 * (b01 * b22 - b12 * b02) + b02 * (b01 * b12 - b11 * b02)) / 2.0;
        // det(B)/2 lies in [-1, 1] in exact arithmetic. Clamping keeps Acos defined when rounding
        // pushes it slightly outside.
        var r = Math.Clamp(detBOver2, -1, 1);
        var phi = Math.Acos(r) / 3.0;
        var eig1 = q + 2 * p * Math.Cos(phi);
        var eig3 = q + 2 * p * Math.Cos(phi + 2.0 * Math.PI / 3.0);
        // eig1 is the largest root and eig3 the smallest. The middle one comes from the trace,
        // which equals 3q.
        var eig2 = 3 * q - eig1 - eig3;
        return Sorted(eig1, eig2, eig3);
    }
    private static void TryUpdateSelfTuneViz(
        SequenceResult result,
        int supportStart,
        int supportFrames,
        int movingStart,
        int movingFrames,
        bool rejected,
        DetourDance.Lidar3DSLAM.CoarsePointCloudRegistration3D.Result before,
        DetourDance.Lidar3DSLAM.CoarsePointCloudRegistration3D.Result after,
        double ms,
        LocalmapSegment supportSegment,
        LocalmapSegment movingSegment,
        QT_Transform beforeQt,
        QT_Transform afterQt,
        LocalmapStructureQuality beforeQuality,
        LocalmapStructureQuality afterQuality)
    {
        // The figure of merit is the RMSE drop plus any score gain times 1000. A score loss adds
        // nothing. Before RMSE 120 and after 80, with score 0.30 → 0.35, give 40 + 50 = 90.
        var improvement = before.rmse - after.rmse + Math.Max(0, after.score - before.score) * 1000.0;
        // Only the best trial survives. A later trial replaces the record only with a strictly
        // larger improvement.
        if (result.LocalmapSelfViz != null && improvement <= result.LocalmapSelfViz.Improvement) return;
        result.LocalmapSelfViz = new SelfTuneVizRecord
        {
            FrameIndex = movingStart,
            Rejected = rejected,
            BeforeScore = before.score,
            AfterScore = after.score,
            BeforeRmse = before.rmse,
            AfterRmse = after.rmse,
            Ms = ms,
            BeforeQuality = beforeQuality.PlaneLineScore,
            AfterQuality = afterQuality.PlaneLineScore,
            AfterPlanarity = afterQuality.Planarity,
            AfterLinearity = afterQuality.Linearity,
            AfterThinness = afterQuality.Thinness,
            QualityVoxels = afterQuality.Voxels,
            Improvement = improvement,
            SupportStart = supportStart,
            SupportFrames = supportFrames,
            MovingStart = movingStart,
            MovingFrames = movingFrames,
            SupportPoseSpanMm = supportSegment.PoseSpanMm,
            MovingPoseSpanMm = movingSegment.PoseSpanMm,
            SupportPointCount = supportSegment.Points.Length,
            MovingPointCount = movingSegment.Points.Length,
            Support = SampleFor3D(supportSegment.Points, Export3DComponentPoints),
            FrameBefore = SampleFor3D(TransformPoints(movingSegment.Points, beforeQt), Export3DComponentPoints),
            FrameAfter = SampleFor3D(TransformPoints(movingSegment.Points, afterQt), Export3DComponentPoints),
        };
    }
    /// <summary>
    /// A limit of zero or less turns that check off, so with both unset nothing counts as
    /// implausible.
    /// </summary>
    private static bool IsImplausible(double translation, double rotationDeg, Options options)
    {
        return (options.MaxTranslationMm > 0 && translation > options.MaxTranslationMm)
            || (options.MaxRotationDeg > 0 && rotationDeg > options.MaxRotationDeg);
    }
    /// <summary>
    /// Rotation angle in degrees, 0 to 180. Using |w| gives the shorter of the two equal rotations
    /// a quaternion stands for. A 90° turn (w = v ≈ 0.707) gives 2 × 45° = 90°.
    /// </summary>
    private static double RotationDegrees(QT_Transform qt)
    {
        var q = Quaternion.Normalize(qt.Q);
        var vectorLength = new Vector3(q.X, q.Y, q.Z).Length();
        return 2.0 * Math.Atan2(vectorLength, Math.Abs(q.W)) * 180.0 / Math.PI;
    }
    private static int EffectivePairsPerSequence(Options options)
    {
        // A negative setting means one pair per adjacent frame slot, and at least one. Zero passes
        // through and yields no pairs.
        if (options.PairsPerSequence < 0) return Math.Max(1, options.FramesPerSequence - 1);
        return options.PairsPerSequence;
    }
    private static IEnumerable<FramePair> SamplePairs(string[] files, Options options)
    {
        if (files.Length < 2) yield break;
        var stride = Math.Max(1, options.Stride);
        // maxStart is the last index that still has a partner stride frames later.
        var maxStart = files.Length - 1 - stride;
        if (maxStart < 0) yield break;
        var pairs = Math.Min(EffectivePairsPerSequence(options), maxStart + 1);
        if (options.SampleMode == "spread")
        {
            var used = new HashSet<int>();
            for (var k = 0; k < pairs; k++)
            {
                // Spreads starts evenly from 0 to maxStart. For example, 11 files with stride 1
                // and 4 pairs give starts 0, 3, 6 and 9. A start already taken is moved forward to
                // the next free index.
                var start = pairs == 1 ? 0 : (int)Math.Round((double)k * maxStart / (pairs - 1));
                while (start <= maxStart && !used.Add(start)) start++;
                if (start <= maxStart) yield return new FramePair { Previous = files[start], Current = files[start + stride], PreviousIndex = start, CurrentIndex = start + stride };
            }
            yield break;
        }
        // The default mode takes the first pairs consecutive starts.
        for (var k = 0; k <= maxStart && k < pairs; k++)
            yield return new FramePair { Previous = files[k], Current = files[k + stride], PreviousIndex = k, CurrentIndex = k + stride };
    }
    private static void ExportResults(IReadOnlyList<SequenceResult> results, Options options)
    {
        var viewerDir = Path.GetFullPath(options.OutputDir);
        var trajectoryDir = Path.Combine(viewerDir, "trajectory");
        var trajectories2DDir = Path.Combine(viewerDir, "trajectories");
        var trojectories3DDir = Path.Combine(viewerDir, "trojectories");
        var visualsDir = Path.Combine(viewerDir, "visuals");
        var visuals3DDir = Path.Combine(viewerDir, "visual3d");
        var mapsDir = Path.Combine(viewerDir, "maps");
        var coarseRegDir = Path.Combine(viewerDir, "coarse_reg");
        var maps3DDir = Path.Combine(viewerDir, "maps3d");
        var mapsZSpanDir = Path.Combine(visualsDir, "zspan_0p2m");
        var viewerDataDir = Path.Combine(viewerDir, "util.viewer");
        var exportStepsDir = Path.Combine(viewerDir, "export_steps");
        Directory.CreateDirectory(viewerDir);
        Directory.CreateDirectory(trajectoryDir);
        Directory.CreateDirectory(trajectories2DDir);
        Directory.CreateDirectory(trojectories3DDir);
        Directory.CreateDirectory(visualsDir);
        Directory.CreateDirectory(mapsDir);
        Directory.CreateDirectory(coarseRegDir);
        Directory.CreateDirectory(maps3DDir);
        Directory.CreateDirectory(mapsZSpanDir);
        Directory.CreateDirectory(viewerDataDir);
        Directory.CreateDirectory(exportStepsDir);
        // The visual3d folder is wiped and rebuilt on every export. The other folders are kept,
        // and their files are overwritten by name.
        if (Directory.Exists(visuals3DDir)) Directory.Delete(visuals3DDir, true);
        Directory.CreateDirectory(visuals3DDir);
        var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var sequenceNames = new Dictionary<SequenceResult, string>();
        for (var i = 0; i < results.Count; i++)
        {
            // Names are unique regardless of case. A blank name becomes sequence-NNN, and a clash
            // gets -2, -3 and so on, so two results never write to the same file.
            var baseName = SanitizeFileName(RelativeSequenceName(results[i].Dir, options.Dir));
            if (string.IsNullOrWhiteSpace(baseName)) baseName = $"sequence-{i + 1:000}";
            var name = baseName;
            var suffix = 2;
            while (!usedNames.Add(name)) name = $"{baseName}-{suffix++}";
            sequenceNames[results[i]] = name;
        }
        // These combined files cover every sequence, including ones with no trajectory or map.
        WriteMetricsCsv(Path.Combine(viewerDir, "metrics.csv"), results, sequenceNames);
        WriteTrialsCsv(Path.Combine(viewerDir, "random-localmap.csv"), results.SelectMany(r => r.Trials).ToArray());
        WriteProjection2DCsv(Path.Combine(viewerDir, "projection2d.csv"), results, sequenceNames);
        WriteSemanticMaskCsv(Path.Combine(viewerDir, "semantic-mask.csv"), results, sequenceNames);
        WriteDeepSemanticCsv(Path.Combine(viewerDir, "deep-semantic.csv"), results, sequenceNames);
        foreach (var result in results)
        {
            var name = sequenceNames[result];
            if (result.Trajectory.Count > 0)
            {
                WriteTrajectoryCsv(Path.Combine(trajectoryDir, name + ".csv"), result.Trajectory);
                WriteTrajectoryCsv(Path.Combine(trajectories2DDir, name + ".csv"), result.Trajectory);
                WriteTrajectoryCsv(Path.Combine(trojectories3DDir, name + ".csv"), result.Trajectory);
            }
            if (result.ExportSteps.Count > 0)
                WriteExportStepsCsv(Path.Combine(exportStepsDir, name + ".csv"), result.ExportSteps);
            // Map images and density tiles need a trajectory or a map preview. The trajectory-only
            // PNG below needs a trajectory.
            if (result.Trajectory.Count > 0 || result.MapPreview.Length > 0)
            {
                WriteTopDownSvg(Path.Combine(visualsDir, name + ".svg"), result, name);
                WriteTopDownPng(Path.Combine(visualsDir, name + "_full_map.png"), result, name, includeMap: true, includeTrajectory: true);
                WriteExactScaleDensityTiles(mapsZSpanDir, result, name);
            }
            if (result.Trajectory.Count > 0)
                WriteTopDownPng(Path.Combine(visualsDir, name + "_trajectory.png"), result, name, includeMap: false, includeTrajectory: true);
            if (result.Trajectory.Count > 0 || result.MapPreview.Length > 0)
                WriteSequence3DMap(Path.Combine(maps3DDir, name + ".3dlm"), result, name);
        }
        WriteSummaryMarkdown(Path.Combine(viewerDir, "summary.md"), results, sequenceNames, options);
        WriteThreeDVisuals(visuals3DDir, results, sequenceNames);
        CopyViewerSupportFiles(viewerDir, visuals3DDir, viewerDataDir);
        Console.WriteLine("exported 3D results: " + viewerDir);
    }
}
