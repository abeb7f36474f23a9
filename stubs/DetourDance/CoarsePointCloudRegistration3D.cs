// Stand-in for DetourDance's coarse point-cloud registration, written for this project from its
// callers: a small real registration of `current` onto `reference`. Candidate starts (the given
// pose, yaw sweeps, principal-axis yaws, a centroid shift) are refined by point-to-plane ICP on
// voxel-downsampled clouds; the best candidate by inlier share wins.
using System.Diagnostics;
using System.Numerics;
using DetourCore.Algorithms;

namespace DetourDance.Lidar3DSLAM
{
    public static class CoarsePointCloudRegistration3D
    {
        public class Options
        {
            public int MaxPoints = 3000;
            public float VoxelSize = 350;
            public float MatchVoxelSize = 450;
            public float MaxMatchDistance = 1500;
            public int IcpIterations = 6;
            public int TimeBudgetMs = 500;
            public float EarlyAcceptScore = 0.72f;
            public float EarlyAcceptRmse = float.MaxValue;
            public float EarlyAcceptInlierRatio = 0f;
            public int TopYawCandidates = 3;
            public bool TryFullYawSweep;
            public float FullYawStepDeg = 30;
            public bool TryPcaOrientations;
            public int MaxPcaCandidates = 4;
            public int TranslationCandidates = 1;
            public bool TryPhaseTranslation;
            public bool TryGridTranslation;
            public float PhaseTranslationCellSize = 450;
            public int PhaseTranslationMaxCells = 240;
            public int PhaseMinSupportCells = 8;
            public int PhaseTranslationCandidates = 1;
            public bool PreferZeroTranslation;
            public bool InitialRotationOnly;
        }

        public class Result
        {
            public QT_Transform qt = QT_Transform.Zero;
            public float score;
            public float rmse;
            public int inliers;
            public int tested;
            public bool success;
            public string reason = "";
        }

        private const int MinPoints = 24;

        public static Result Register(Vector3[] reference, Vector3[] current, QT_Transform init, Options options)
        {
            var sw = Stopwatch.StartNew();
            options ??= new Options();
            var target = new Target(reference ?? Array.Empty<Vector3>(), options);
            var moving = RigidFit.VoxelDownsample(current ?? Array.Empty<Vector3>(), options.VoxelSize, options.MaxPoints);
            if (target.Grid.Points.Length < MinPoints || moving.Length < MinPoints)
                return new Result { qt = init, reason = $"too few points (reference={target.Grid.Points.Length}, current={moving.Length})" };

            var start = options.InitialRotationOnly ? QT_Transform.Create(init.Q, Vector3.Zero) : init;
            var seeds = Seeds(target.Grid.Points, moving, start, options);
            Result best = null;
            var explored = 0;
            foreach (var seed in seeds)
            {
                if (explored > 0 && sw.ElapsedMilliseconds > options.TimeBudgetMs) break;
                explored++;
                var qt = Icp(target, moving, seed, options);
                var r = target.Evaluate(moving, qt);
                if (best == null || Better(r, best, options)) best = r;
                if (best.score >= options.EarlyAcceptScore && best.rmse <= options.EarlyAcceptRmse &&
                    best.inliers >= options.EarlyAcceptInlierRatio * best.tested) break;
            }
            if (best.tested == 0 || best.inliers < MinPoints / 2)
            {
                best.success = false;
                best.reason = $"too few correspondences (inliers={best.inliers}, tested={best.tested})";
            }
            else best.success = true;
            return best;
        }

        public static Result EvaluateAlignment(Vector3[] reference, Vector3[] current, QT_Transform qt, Options options)
        {
            options ??= new Options();
            var target = new Target(reference ?? Array.Empty<Vector3>(), options);
            var moving = RigidFit.VoxelDownsample(current ?? Array.Empty<Vector3>(), options.VoxelSize, options.MaxPoints);
            var r = target.Evaluate(moving, qt);
            r.success = r.tested > 0 && r.inliers > 0;
            if (!r.success) r.reason = "no overlap";
            return r;
        }

        private static bool Better(Result a, Result b, Options o)
        {
            if (Math.Abs(a.score - b.score) > 0.01f) return a.score > b.score;
            if (o.PreferZeroTranslation && Math.Abs(a.qt.T.Length() - b.qt.T.Length()) > 50) return a.qt.T.Length() < b.qt.T.Length();
            return a.rmse < b.rmse;
        }

        private static List<QT_Transform> Seeds(Vector3[] reference, Vector3[] moving, QT_Transform start, Options o)
        {
            var seeds = new List<QT_Transform> { start };
            var yaws = new List<float>();
            if (o.TryFullYawSweep && o.FullYawStepDeg > 0)
                for (var a = o.FullYawStepDeg; a < 360 - 1e-3; a += o.FullYawStepDeg)
                    yaws.Add(a);
            if (o.TryPcaOrientations)
            {
                var diff = PrincipalYaw(reference) - PrincipalYaw(moving);
                for (var k = 0; k < Math.Min(4, Math.Max(1, o.MaxPcaCandidates)); k++)
                    yaws.Add(diff + 90 * k);
            }
            else if (o.TopYawCandidates > 0)
                for (var k = 1; k <= o.TopYawCandidates; k++)
                    yaws.Add(k % 2 == 1 ? 10 * ((k + 1) / 2) : -10 * (k / 2));
            foreach (var yaw in yaws)
            {
                var q = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, yaw * MathF.PI / 180);
                seeds.Add(QT_Transform.Create(Quaternion.Normalize(q * start.Q), start.T));
            }
            if (o.TranslationCandidates > 1 || o.TryPhaseTranslation || o.TryGridTranslation)
            {
                var shift = Mean(reference) - Vector3.Transform(Mean(moving), start.Q);
                seeds.Add(QT_Transform.Create(start.Q, new Vector3(shift.X, shift.Y, 0)));
            }
            return seeds;
        }

        private static Vector3 Mean(Vector3[] p) => p.Length == 0 ? Vector3.Zero : p.Aggregate(Vector3.Zero, (a, b) => a + b) / p.Length;

        // Direction of the main horizontal axis of the cloud, in degrees.
        private static float PrincipalYaw(Vector3[] p)
        {
            var m = Mean(p);
            double xx = 0, xy = 0, yy = 0;
            foreach (var v in p)
            {
                var d = v - m;
                xx += d.X * d.X; xy += d.X * d.Y; yy += d.Y * d.Y;
            }
            return (float)(0.5 * Math.Atan2(2 * xy, xx - yy) * 180 / Math.PI);
        }

        private static QT_Transform Icp(Target target, Vector3[] moving, QT_Transform qt, Options o)
        {
            var iterations = Math.Max(1, o.IcpIterations) * 3;
            for (var it = 0; it < iterations; it++)
            {
                // The search radius shrinks from MaxMatchDistance towards the match voxel size.
                var radius = Math.Max(o.MatchVoxelSize, o.MaxMatchDistance * MathF.Pow(0.6f, it));
                qt.computeMat();
                var src = new List<Vector3>();
                var dst = new List<Vector3>();
                var normals = new List<Vector3>();
                var w = new List<float>();
                foreach (var p in moving)
                {
                    var q = qt.Transform(p);
                    if (!target.Match(q, radius, out var foot, out _, out var normal)) continue;
                    src.Add(q);
                    dst.Add(foot);
                    normals.Add(normal);
                    // Point matches off flat surfaces pull weakly: voxel means there sit on a grid.
                    w.Add(normal == Vector3.Zero ? 0.1f : 1f);
                }
                if (src.Count < 6) break;
                var step = RigidFit.SolveLinearized(src, dst, normals, w);
                qt = step * qt;
                if (step.T.Length() < 0.5f && RigidFit.AngleDeg(step.Q) < 0.01f && radius <= o.MatchVoxelSize) break;
            }
            qt.computeMat();
            return qt;
        }

        // The reference cloud with local plane normals.
        private sealed class Target
        {
            public readonly PointGrid Grid;
            private readonly Vector3[] normals;
            private readonly float inlierDistance;
            private readonly float matchDistance;

            public Target(Vector3[] reference, Options o)
            {
                var pts = RigidFit.VoxelDownsample(reference, Math.Max(50f, o.VoxelSize / 3), Math.Max(o.MaxPoints * 4, 4000));
                Grid = new PointGrid(pts, o.MatchVoxelSize);
                normals = new Vector3[pts.Length];
                for (var i = 0; i < pts.Length; i++) normals[i] = Grid.Normal(i, o.MatchVoxelSize);
                inlierDistance = o.MatchVoxelSize / 3;
                matchDistance = Math.Max(o.MatchVoxelSize, o.MaxMatchDistance);
            }

            // The nearest reference point, or its foot on the local plane where there is one.
            public bool Match(Vector3 q, float radius, out Vector3 foot, out float residual, out Vector3 n)
            {
                var i = Grid.Nearest(q, radius, out var d);
                foot = q;
                residual = d;
                n = Vector3.Zero;
                if (i < 0) return false;
                n = normals[i];
                if (n == Vector3.Zero)
                {
                    foot = Grid.Points[i];
                    return true;
                }
                var off = Vector3.Dot(q - Grid.Points[i], n);
                foot = q - n * off;
                residual = Math.Abs(off);
                return true;
            }

            // score: the share of points within the inlier distance; rmse: over every point that
            // finds a reference point within the match distance.
            public Result Evaluate(Vector3[] moving, QT_Transform qt)
            {
                qt.computeMat();
                var r = new Result { qt = qt };
                double sum = 0;
                var matched = 0;
                foreach (var p in moving)
                {
                    r.tested++;
                    if (!Match(qt.Transform(p), matchDistance, out _, out var res, out _)) continue;
                    matched++;
                    sum += res * res;
                    if (res <= inlierDistance) r.inliers++;
                }
                r.score = r.tested == 0 ? 0 : r.inliers / (float)r.tested;
                r.rmse = matched == 0 ? float.MaxValue : (float)Math.Sqrt(sum / matched);
                return r;
            }
        }
    }
}
