// Stand-in for DetourDance's 3D semantic labelling and 3D-to-2D projection, written for this project
// from its callers (the replay tool's projection, semantic-mask, residual and deep-semantic checks
// and the planarize tool). Simple geometry on a voxel grid: local flatness and height label ground,
// horizontal planes and vertical structure, isolation labels noise, and the residual against the
// previous frame labels what moved.
using System.Diagnostics;
using System.Numerics;
using DetourCore.Algorithms;
using DetourCore.CartDefinition.Lidar;

namespace DetourDance.Lidar3DSLAM
{
    // Numbered as the replay tool's SemanticLabelNames.
    public enum CloudPointLabel : byte { Unknown = 0, Noise, Dynamic, Movable, StaticRef, Ground, HorizontalPlane, VerticalStructure }

    public class Projection3DTo2DOptions
    {
        public int MinProjectedPoints = 80;
        public int MaxProjectedPoints = 4096;
    }

    public class CloudPreprocessResult
    {
        public double ElapsedMs;
        public int ValidCount, GroundCount, VerticalCount, StaticCount, HorizontalCount, DynamicCount, MovableCount, NoiseCount;
        internal Vector3[] Points = [];
        internal bool[] Valid = [];
        internal CloudPointLabel[] Labels = [];
    }

    public class Projection2DResult
    {
        public double ElapsedMs;
        public Vector2[] Points = [];
        public int CandidatePoints;
        public int AngularBins;
        public bool UsedHorizontalFallback;
        public bool LowConfidence;
        public string Reason = "";
    }

    // Per-point normals and neighbourhood sizes from a voxel grid, and the floor plane.
    internal static class CloudGeometry
    {
        public static bool IsValid(Vector3 p) => float.IsFinite(p.X) && float.IsFinite(p.Y) && float.IsFinite(p.Z) && p.LengthSquared() > 1f;

        // Each point takes the values of its voxel: the unit normal of the plane through the voxel
        // centroids within a range-scaled radius (zero where they are not flat) and their count.
        public static (Vector3[] normal, int[] neighbours) VoxelNormals(Vector3[] xyz, bool[] valid, float voxel = 120f)
        {
            var cellOf = new int[xyz.Length];
            var index = new Dictionary<(int, int, int), int>();
            var sums = new List<Vector3>();
            var counts = new List<int>();
            for (int i = 0; i < xyz.Length; i++)
            {
                cellOf[i] = -1;
                if (!valid[i]) continue;
                var p = xyz[i];
                var key = ((int)MathF.Floor(p.X / voxel), (int)MathF.Floor(p.Y / voxel), (int)MathF.Floor(p.Z / voxel));
                if (!index.TryGetValue(key, out int c)) { index[key] = c = sums.Count; sums.Add(Vector3.Zero); counts.Add(0); }
                sums[c] += p;
                counts[c]++;
                cellOf[i] = c;
            }
            var centroids = sums.Select((s, c) => s / counts[c]).ToArray();
            var grid = new PointGrid(centroids, 300f);
            var cellNormal = new Vector3[centroids.Length];
            var cellNeighbours = new int[centroids.Length];
            for (int c = 0; c < centroids.Length; c++)
            {
                var nb = grid.Within(centroids[c], Math.Clamp(centroids[c].Length() * 0.03f, 300f, 450f));
                cellNeighbours[c] = nb.Count;
                if (nb.Count >= 5) cellNormal[c] = FlatNormal(nb.Select(j => centroids[j]).ToList());
            }
            var normal = new Vector3[xyz.Length];
            var neighbours = new int[xyz.Length];
            for (int i = 0; i < xyz.Length; i++)
            {
                if (cellOf[i] < 0) continue;
                normal[i] = cellNormal[cellOf[i]];
                neighbours[i] = cellNeighbours[cellOf[i]];
            }
            return (normal, neighbours);
        }

        // The dominant plane below the sensor among near-horizontal points, as n·p = d with n pointing
        // up; false when fewer than 30 points support it.
        public static bool FindFloor(Vector3[] xyz, bool[] valid, Vector3[] normal, out Vector3 n, out float d)
        {
            n = Vector3.UnitZ;
            d = 0;
            var flat = Enumerable.Range(0, xyz.Length).Where(i => valid[i] && normal[i].Z > 0.8f && xyz[i].Z < -200f).ToArray();
            if (flat.Length < 30) return false;
            // The normal most of them share and the most populated 50 mm band of heights along it are the
            // first guess; each refit takes the points whose normal agrees, not the foot of the walls.
            var fit = flat.Select(i => normal[i]).MaxBy(a => flat.Count(j => Vector3.Dot(a, normal[j]) > 0.999f));
            float offset = (flat.GroupBy(i => (int)MathF.Floor(Vector3.Dot(fit, xyz[i]) / 50f)).OrderByDescending(g => g.Count()).First().Key + 0.5f) * 50f;
            for (int iter = 0; iter < 4; iter++)
            {
                var near = Enumerable.Range(0, xyz.Length).Where(i => valid[i] && Vector3.Dot(fit, normal[i]) > 0.8f && MathF.Abs(Vector3.Dot(fit, xyz[i]) - offset) < 100f).Select(i => xyz[i]).ToList();
                if (near.Count < 30 || (fit = FlatNormal(near)) == Vector3.Zero) return false;
                offset = near.Average(p => Vector3.Dot(fit, p));
            }
            n = fit;
            d = offset;
            return true;
        }

        // Unit normal, pointing up, of the plane through the points; zero where they are not flat.
        private static Vector3 FlatNormal(List<Vector3> pts)
        {
            var m = pts.Aggregate(Vector3.Zero, (a, p) => a + p) / pts.Count;
            var c = new double[6];
            foreach (var e in pts.Select(p => p - m))
            {
                c[0] += e.X * e.X; c[1] += e.X * e.Y; c[2] += e.X * e.Z; c[3] += e.Y * e.Y; c[4] += e.Y * e.Z; c[5] += e.Z * e.Z;
            }
            var (l0, n, l1) = PointGrid.SmallestEigen(c[0], c[1], c[2], c[3], c[4], c[5]);
            return l0 < 0.1 * l1 ? (n.Z < 0 ? -n : n) : Vector3.Zero;
        }
    }

    public class Lidar3DProjection2DAdapter
    {
        private readonly Projection3DTo2DOptions options;

        public Lidar3DProjection2DAdapter(Projection3DTo2DOptions options = null)
        {
            this.options = options ?? new Projection3DTo2DOptions();
        }

        // Labels every valid point; a given label is kept where it is known and its confidence, if
        // given, is above zero. The rest: isolated points are noise, flat horizontal ones ground (on
        // the floor plane) or horizontal plane, flat vertical ones vertical structure, others static.
        public CloudPreprocessResult Preprocess(Vector3[] xyz, CloudPointLabel[] labels = null, float[] confidence = null)
        {
            var sw = Stopwatch.StartNew();
            xyz ??= [];
            var r = new CloudPreprocessResult { Points = xyz, Valid = xyz.Select(CloudGeometry.IsValid).ToArray(), Labels = new CloudPointLabel[xyz.Length] };
            var (normal, neighbours) = CloudGeometry.VoxelNormals(xyz, r.Valid);
            bool hasFloor = CloudGeometry.FindFloor(xyz, r.Valid, normal, out var floorN, out float floorD);
            var counts = new int[8];
            for (int i = 0; i < xyz.Length; i++)
            {
                if (!r.Valid[i]) continue;
                r.ValidCount++;
                var given = labels != null && i < labels.Length ? labels[i] : CloudPointLabel.Unknown;
                if (given != CloudPointLabel.Unknown && (confidence == null || i >= confidence.Length || confidence[i] > 0))
                    r.Labels[i] = given;
                else if (neighbours[i] < 3)
                    r.Labels[i] = CloudPointLabel.Noise;
                else if (normal[i].Z > 0.85f)
                    r.Labels[i] = hasFloor && MathF.Abs(Vector3.Dot(floorN, xyz[i]) - floorD) < 150f ? CloudPointLabel.Ground : CloudPointLabel.HorizontalPlane;
                else if (normal[i] != Vector3.Zero && MathF.Abs(normal[i].Z) < 0.3f)
                    r.Labels[i] = CloudPointLabel.VerticalStructure;
                else
                    r.Labels[i] = CloudPointLabel.StaticRef;
                counts[(int)r.Labels[i]]++;
            }
            r.NoiseCount = counts[(int)CloudPointLabel.Noise];
            r.DynamicCount = counts[(int)CloudPointLabel.Dynamic];
            r.MovableCount = counts[(int)CloudPointLabel.Movable];
            r.StaticCount = counts[(int)CloudPointLabel.StaticRef];
            r.GroundCount = counts[(int)CloudPointLabel.Ground];
            r.HorizontalCount = counts[(int)CloudPointLabel.HorizontalPlane];
            r.VerticalCount = counts[(int)CloudPointLabel.VerticalStructure];
            r.ElapsedMs = sw.Elapsed.TotalMilliseconds;
            return r;
        }

        // The vertical-structure points seen from above, the nearest one in each of
        // MaxProjectedPoints angle bins. With fewer candidates than MinProjectedPoints, the static
        // points in a slice 300 mm around the sensor's height are used instead, as a 2D lidar sees.
        public Projection2DResult Project(CloudPreprocessResult preprocess)
        {
            var sw = Stopwatch.StartNew();
            var r = new Projection2DResult();
            var idx = Enumerable.Range(0, preprocess.Points.Length).Where(i => preprocess.Valid[i] && preprocess.Labels[i] == CloudPointLabel.VerticalStructure).ToList();
            if (idx.Count < options.MinProjectedPoints)
            {
                r.UsedHorizontalFallback = true;
                idx = Enumerable.Range(0, preprocess.Points.Length).Where(i => preprocess.Valid[i] && MathF.Abs(preprocess.Points[i].Z) < 300f
                    && preprocess.Labels[i] is CloudPointLabel.VerticalStructure or CloudPointLabel.StaticRef or CloudPointLabel.HorizontalPlane or CloudPointLabel.Unknown).ToList();
            }
            r.CandidatePoints = idx.Count;
            int bins = Math.Max(1, options.MaxProjectedPoints);
            var nearest = new Dictionary<int, Vector2>();
            foreach (int i in idx)
            {
                var p = new Vector2(preprocess.Points[i].X, preprocess.Points[i].Y);
                int bin = Math.Min(bins - 1, (int)((MathF.Atan2(p.Y, p.X) + MathF.PI) / (2 * MathF.PI) * bins));
                if (!nearest.TryGetValue(bin, out var q) || p.LengthSquared() < q.LengthSquared()) nearest[bin] = p;
            }
            r.AngularBins = nearest.Count;
            r.Points = nearest.OrderBy(kv => kv.Key).Select(kv => kv.Value).ToArray();
            if (r.Points.Length < options.MinProjectedPoints)
            {
                r.LowConfidence = true;
                r.Reason = $"{r.Points.Length} projected points, fewer than {options.MinProjectedPoints}{(r.UsedHorizontalFallback ? " (horizontal fallback)" : "")}";
            }
            else if (r.UsedHorizontalFallback)
                r.Reason = "few vertical points, horizontal slice used";
            r.ElapsedMs = sw.Elapsed.TotalMilliseconds;
            return r;
        }

        public LidarFrame ToLidarFrame(Projection2DResult projection, long tick)
        {
            var pts = projection?.Points ?? [];
            return new LidarFrame
            {
                tick = tick,
                original = pts.ToArray(),
                raw = pts.Select(p => new RawLidar { th = MathF.Atan2(p.Y, p.X) * 180f / MathF.PI, d = p.Length() }).ToArray()
            };
        }
    }

    public class SemanticStaticMask3DOptions
    {
        public int MinRemainingPoints = 200;
    }

    public class SemanticStaticMask3DResult
    {
        public double ElapsedMs;
        public int KeptCount, FilteredCount;
        public bool Reverted;
    }

    public static class Lidar3DSemanticMask
    {
        private static bool Excluded(CloudPointLabel l) => l is CloudPointLabel.Noise or CloudPointLabel.Dynamic or CloudPointLabel.Movable;

        // Clears in the mask the valid points labelled noise, dynamic or movable (a known label in
        // labels overrides the preprocess label), unless fewer than MinRemainingPoints would stay:
        // then the mask is left as it was and the result says Reverted. Intensity is not used.
        public static SemanticStaticMask3DResult Apply(byte[] mask, CloudPreprocessResult preprocess, CloudPointLabel[] labels = null, float[] intensity = null, SemanticStaticMask3DOptions options = null)
        {
            var sw = Stopwatch.StartNew();
            options ??= new SemanticStaticMask3DOptions();
            var r = new SemanticStaticMask3DResult();
            var drop = new List<int>();
            int n = Math.Min(mask.Length, preprocess.Points.Length);
            for (int i = 0; i < n; i++)
            {
                if (mask[i] == 0 || !preprocess.Valid[i]) continue;
                var l = labels != null && i < labels.Length && labels[i] != CloudPointLabel.Unknown ? labels[i] : preprocess.Labels[i];
                if (Excluded(l)) drop.Add(i); else r.KeptCount++;
            }
            if (r.KeptCount < options.MinRemainingPoints && drop.Count > 0)
            {
                r.Reverted = true;
                r.KeptCount += drop.Count;
            }
            else
            {
                foreach (int i in drop) mask[i] = 0;
                r.FilteredCount = drop.Count;
            }
            r.ElapsedMs = sw.Elapsed.TotalMilliseconds;
            return r;
        }
    }

    public class TemporalResidualSemantic3DOptions
    {
        public float MovableResidualMm = 650f;
        public float DynamicResidualMm = 1050f;
        public float MaxCandidateRatio = 0.45f;
        public float MaxLabeledRatio = 0.30f;
    }

    public class TemporalResidualSemantic3DResult
    {
        public double ElapsedMs;
        public CloudPointLabel[] Labels = [];
        public float[] Confidence = [];
        public int CandidateCount, DynamicCount, MovableCount, AcceptedClusters, RejectedClusters;
        public bool Rejected;
        public string Reason = "";
    }

    public static class Lidar3DTemporalResidualSemantic
    {
        private const int MinClusterPoints = 8;
        private const float ClusterRadiusMm = 400f;
        private const float BinDeg = 2f;

        private static (int, int) Bin(Vector3 p) => ((int)MathF.Floor(MathF.Atan2(p.Y, p.X) * 180f / MathF.PI / BinDeg),
            (int)MathF.Floor(MathF.Atan2(p.Z, MathF.Sqrt(p.X * p.X + p.Y * p.Y)) * 180f / MathF.PI / BinDeg));

        // A point of current is a candidate when, moved into previous by currentToPrevious, it lies
        // farther than MovableResidualMm from every previous point and previous saw through that
        // place (its nearest return in the neighbouring directions lies beyond it). Candidates are
        // clustered; clusters of MinClusterPoints or more are labelled dynamic when their median
        // residual reaches DynamicResidualMm, else movable. Too many candidates or labelled points
        // (the options' ratios of the valid points) reject the frame.
        public static TemporalResidualSemantic3DResult Label(Vector3[] previous, Vector3[] current, QT_Transform currentToPrevious, TemporalResidualSemantic3DOptions options = null)
        {
            var sw = Stopwatch.StartNew();
            options ??= new TemporalResidualSemantic3DOptions();
            previous ??= [];
            current ??= [];
            var r = new TemporalResidualSemantic3DResult { Labels = new CloudPointLabel[current.Length], Confidence = new float[current.Length] };
            var prev = previous.Where(CloudGeometry.IsValid).ToArray();
            var nearestRange = new Dictionary<(int, int), float>();
            foreach (var p in prev)
            {
                var b = Bin(p);
                if (!nearestRange.TryGetValue(b, out float v) || p.Length() < v) nearestRange[b] = p.Length();
            }
            // Voxel means stand for the previous points; their 150 mm error is small beside the residuals.
            var grid = new PointGrid(RigidFit.VoxelDownsample(prev, 150f, 0), Math.Max(100f, options.MovableResidualMm));
            float cap = options.DynamicResidualMm * 2f;
            var residual = new float[current.Length];
            var cand = new List<int>();
            int valid = 0;
            for (int i = 0; i < current.Length; i++)
            {
                if (!CloudGeometry.IsValid(current[i])) continue;
                valid++;
                var q = currentToPrevious.Transform(current[i]);
                if (grid.Nearest(q, options.MovableResidualMm, out _) >= 0) continue;
                var (ba, be) = Bin(q);
                float seen = float.MaxValue;
                for (int da = -1; da <= 1; da++)
                    for (int de = -1; de <= 1; de++)
                        if (nearestRange.TryGetValue((ba + da, be + de), out float v)) seen = Math.Min(seen, v);
                if (seen == float.MaxValue || seen < q.Length() + options.MovableResidualMm) continue;
                residual[i] = grid.Nearest(q, cap, out float dist) < 0 ? cap : dist;
                cand.Add(i);
            }
            r.CandidateCount = cand.Count;
            if (valid < 50 || prev.Length < 50)
                return Reject(r, $"too few points (previous={prev.Length}, current={valid})", sw);
            if (cand.Count > options.MaxCandidateRatio * valid)
                return Reject(r, $"candidate ratio {(double)cand.Count / valid:0.00} above {options.MaxCandidateRatio:0.00}", sw);

            var candGrid = new PointGrid(cand.Select(i => current[i]).ToArray(), ClusterRadiusMm);
            var cluster = Enumerable.Repeat(-1, cand.Count).ToArray();
            for (int s = 0; s < cand.Count; s++)
            {
                if (cluster[s] >= 0) continue;
                var members = new List<int> { s };
                cluster[s] = s;
                for (int k = 0; k < members.Count; k++)
                    foreach (int j in candGrid.Within(candGrid.Points[members[k]], ClusterRadiusMm))
                        if (cluster[j] < 0) { cluster[j] = s; members.Add(j); }
                if (members.Count < MinClusterPoints) { r.RejectedClusters++; continue; }
                r.AcceptedClusters++;
                var res = members.Select(j => residual[cand[j]]).OrderBy(v => v).ToArray();
                var label = res[res.Length / 2] >= options.DynamicResidualMm ? CloudPointLabel.Dynamic : CloudPointLabel.Movable;
                foreach (int j in members)
                {
                    r.Labels[cand[j]] = label;
                    r.Confidence[cand[j]] = Math.Min(1f, residual[cand[j]] / options.DynamicResidualMm);
                    if (label == CloudPointLabel.Dynamic) r.DynamicCount++; else r.MovableCount++;
                }
            }
            if (r.DynamicCount + r.MovableCount > options.MaxLabeledRatio * valid)
                return Reject(r, $"labelled ratio {(double)(r.DynamicCount + r.MovableCount) / valid:0.00} above {options.MaxLabeledRatio:0.00}", sw);
            r.ElapsedMs = sw.Elapsed.TotalMilliseconds;
            return r;
        }

        private static TemporalResidualSemantic3DResult Reject(TemporalResidualSemantic3DResult r, string reason, Stopwatch sw)
        {
            Array.Clear(r.Labels);
            Array.Clear(r.Confidence);
            r.DynamicCount = r.MovableCount = 0;
            r.Rejected = true;
            r.Reason = reason;
            r.ElapsedMs = sw.Elapsed.TotalMilliseconds;
            return r;
        }
    }

    // Carries labels from a reference cloud to a new one: each new point, moved into the reference
    // frame, takes the label of the nearest reference point within 300 mm.
    public class SemanticLabelTracker
    {
        private const float MaxDistanceMm = 300f;
        private PointGrid grid;
        private CloudPointLabel[] refLabels = [];
        private float[] refConfidence;

        public void SetReference(Vector3[] xyz, CloudPointLabel[] labels, float[] confidence, long tick)
        {
            grid = new PointGrid(xyz ?? [], MaxDistanceMm);
            refLabels = labels ?? [];
            refConfidence = confidence;
        }

        // Returns how many new points got a label; a null transform means the clouds share a frame.
        public int Propagate(Vector3[] xyz, QT_Transform? newToReference, CloudPointLabel[] labels, float[] confidence)
        {
            if (grid == null || xyz == null) return 0;
            int labelled = 0;
            for (int i = 0; i < xyz.Length && i < labels.Length; i++)
            {
                var q = newToReference?.Transform(xyz[i]) ?? xyz[i];
                int j = grid.Nearest(q, MaxDistanceMm, out float dist);
                if (j < 0 || j >= refLabels.Length || refLabels[j] == CloudPointLabel.Unknown) continue;
                labels[i] = refLabels[j];
                if (confidence != null && i < confidence.Length)
                    confidence[i] = (refConfidence != null && j < refConfidence.Length ? refConfidence[j] : 1f) * (1f - dist / MaxDistanceMm);
                labelled++;
            }
            return labelled;
        }
    }
}
