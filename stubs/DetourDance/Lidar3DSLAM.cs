// Stand-in for DetourDance's 3D lidar odometry, written for this project from its callers: scan
// registration of a point set onto a map that a Queryer3D answers, and the GPU hooks, which report
// that no device is here so that callers take their CPU path. Where the queryer answers with a
// line descriptor's own point, the registration measures the residual along the local surface
// normal of the queryer's descriptors, so that points may slide along walls (point-to-plane).
using System.Runtime.CompilerServices;
using System.Numerics;
using DetourCore;
using DetourCore.Algorithms;

namespace DetourDance.Lidar3DSLAM
{
    public class Lidar3DOdometry
    {
        public class ICP3DResult
        {
            public QT_Transform qt = QT_Transform.Zero;
            public float score;
            public float rmse;
            public int correspondenceCount;
            public float yawObservability;
            public float yawInformation;
            public bool yawDegenerate;
        }

        public struct ScanRegPoseEvaluation
        {
            public bool success;
            public float score;
            public float rmse;
            public int correspondenceCount;
        }

        public class Queryer3D
        {
            public struct NDRet
            {
                public int idx;
                public int type;
                public Vector3 proj;
                public float w;
                public float d;
            }

            public LessMath.LineDef[] lines = new LessMath.LineDef[0];
            public LessMath.PlaneDef[] planes = new LessMath.PlaneDef[0];

            public virtual bool UseGpuCorrespondence => false;

            public virtual NDRet NN(Vector3 v3, int type) => new NDRet { idx = -1 };
        }

        // Probe switches. They change the stopping rule of RegisterScan.
        public static bool ScanRegProbeDisableStagnationRevert;
        public static bool ScanRegProbeRelaxedAccept;
        public static bool ScanRegProbeLegacyStop;
        public static bool ScanRegShallowExploration;
        public static int ScanRegProbeLastIters;
        // Why the last RegisterScan stopped: 0 ran all iterations, 1 converged, 2 a step that made
        // the fit worse was reverted, 3 too few correspondences, 4 the legacy small-step stop.
        public static int ScanRegProbeLastBreakReason;

        // GPU correspondence counters; with no device every GPU request falls back to the CPU.
        public static int gpu_coor_used;
        public static int gpu_coor_fallback;
        public static int gpu_mixed_scanreg_used;
        public static bool EnableExperimentalMixedGpuScanReg;

        public static bool PrepareScanRegGpu(Queryer3D queryer, int maxPoints) => false;

        private struct Fit
        {
            public int matched;
            public int tested;
            public double sumSq;
            public double sumW;
            public double yawInfo;
            public double yawLever;
            public float Score => tested == 0 ? 0 : matched / (float)tested;
            public float Rmse => sumW <= 0 ? float.MaxValue : (float)Math.Sqrt(sumSq / sumW);
        }

        private static readonly ConditionalWeakTable<Queryer3D, Vector3[]> lineNormals = new();

        // Unit normals of the planar neighbourhoods of the queryer's line descriptors, zero elsewhere.
        private static Vector3[] LineNormals(Queryer3D queryer) => lineNormals.GetValue(queryer, q =>
        {
            var pts = q.lines.Select(l => l.xyz).ToArray();
            var grid = new PointGrid(pts, 700f);
            return Enumerable.Range(0, pts.Length).Select(i => grid.Normal(i, 900f)).ToArray();
        });

        private sealed class Pairs
        {
            public readonly List<Vector3> Src = new(), Dst = new(), Normal = new();
            public readonly List<float> W = new();
        }

        // One round of correspondences at pose qt; pairs are collected when given.
        private static Fit Correspond(Queryer3D queryer, Vector3[] points, int[] types, QT_Transform qt, int maxPoints,
            Pairs pairs, int[] perType)
        {
            qt.computeMat();
            var fit = new Fit();
            var normals = LineNormals(queryer);
            var stride = maxPoints > 0 && points.Length > maxPoints ? points.Length / (double)maxPoints : 1.0;
            for (var k = 0.0; k < points.Length; k += stride)
            {
                var i = (int)k;
                var q = qt.Transform(points[i]);
                var type = types != null && i < types.Length ? types[i] : 1;
                fit.tested++;
                var r = queryer.NN(q, type);
                if (r.idx < 0 || !(r.w > 0) || !float.IsFinite(r.proj.X)) continue;
                fit.matched++;
                var target = r.proj;
                var weight = r.w;
                var normal = Vector3.Zero;
                if (r.type == 1 && r.idx < normals.Length && queryer.lines[r.idx].xyz == r.proj)
                {
                    // A bare point match: measured along the surface normal where the map is flat
                    // there; elsewhere it only counts towards the score, as point spacing would bias it.
                    if (normals[r.idx] != Vector3.Zero)
                    {
                        normal = normals[r.idx];
                        target = q - normal * Vector3.Dot(q - r.proj, normal);
                    }
                    else
                        weight = 0f;
                }
                var diff = target - q;
                fit.sumSq += weight * diff.LengthSquared();
                fit.sumW += weight;
                // Yaw lever: how much a turn about Z moves this point along the direction that
                // its residual is measured in.
                var tangent = new Vector3(-q.Y, q.X, 0);
                var len = diff.Length();
                var along = normal != Vector3.Zero ? normal : len > 1e-3f ? diff / len : Vector3.Zero;
                if (weight > 0)
                {
                    fit.yawInfo += Math.Pow(Vector3.Dot(tangent, along) / 1000.0, 2);
                    fit.yawLever += tangent.LengthSquared() / 1e6;
                }
                if (perType != null && type >= 0 && type < perType.Length) perType[type]++;
                pairs?.Src.Add(q);
                pairs?.Dst.Add(target);
                pairs?.W.Add(weight);
                pairs?.Normal.Add(normal);
            }
            if (queryer.UseGpuCorrespondence)
            {
                gpu_coor_fallback++;
            }
            return fit;
        }

        public static ICP3DResult RegisterScan(Queryer3D queryer, Vector3[] points, int[] types, QT_Transform init,
            int iteration = 8, int minMatchesPerType = 2, bool metricScoring = false)
        {
            var qt = init;
            if (qt.Q == default) qt.Q = Quaternion.Identity;
            var iterations = ScanRegShallowExploration ? Math.Min(iteration, 3) : iteration;
            var stopStep = ScanRegProbeLegacyStop ? 2f : 0.2f;
            var stopDeg = ScanRegProbeLegacyStop ? 0.05f : 0.005f;
            ScanRegProbeLastBreakReason = 0;
            ScanRegProbeLastIters = 0;
            var pairs = new Pairs();
            var perType = new int[4];
            var typesUsed = new bool[4];
            foreach (var t in types ?? Array.Empty<int>())
                if (t >= 0 && t < 4) typesUsed[t] = true;
            var last = Correspond(queryer, points, types, qt, 0, pairs, perType);
            for (var it = 0; it < iterations; it++)
            {
                ScanRegProbeLastIters = it + 1;
                if (pairs.Src.Count < 3 || Enumerable.Range(0, 4).Any(t => typesUsed[t] && perType[t] < minMatchesPerType))
                {
                    ScanRegProbeLastBreakReason = 3;
                    break;
                }
                var step = RigidFit.SolveLinearized(pairs.Src, pairs.Dst, pairs.Normal, pairs.W);
                var next = step * qt;
                var nextPairs = new Pairs();
                var nextPerType = new int[4];
                var after = Correspond(queryer, points, types, next, 0, nextPairs, nextPerType);
                // The stagnation revert keeps the last pose when a step makes the fit worse; the
                // relaxed rule only when it loses many matches.
                var worse = ScanRegProbeRelaxedAccept
                    ? after.Score < last.Score - 0.05f
                    : after.Score < last.Score - 0.005f || (after.Score <= last.Score && after.Rmse > last.Rmse * 1.02f + 0.5f);
                if (worse && !ScanRegProbeDisableStagnationRevert)
                {
                    ScanRegProbeLastBreakReason = 2;
                    break;
                }
                (qt, last, pairs, perType) = (next, after, nextPairs, nextPerType);
                if (step.T.Length() < stopStep && RigidFit.AngleDeg(step.Q) < stopDeg)
                {
                    ScanRegProbeLastBreakReason = ScanRegProbeLegacyStop ? 4 : 1;
                    break;
                }
            }
            qt.computeMat();
            var final = last;
            var observability = final.yawLever <= 0 ? 0 : (float)(final.yawInfo / final.yawLever);
            return new ICP3DResult
            {
                qt = qt,
                score = final.Score,
                rmse = final.Rmse,
                correspondenceCount = final.matched,
                yawInformation = (float)final.yawInfo,
                yawObservability = Math.Clamp(observability, 0f, 1f),
                yawDegenerate = final.matched < 10 || observability < 0.02f,
            };
        }

        // Scores the pose as RegisterScan scores its result, over at most maxPoints points, without
        // moving it. Fails when fewer than a tenth of those points find a correspondence.
        public static bool TryEvaluateScanRegPoseScore(Queryer3D queryer, Vector3[] points, int[] types, QT_Transform pose,
            int maxPoints, out ScanRegPoseEvaluation evaluation)
        {
            var fit = Correspond(queryer, points ?? Array.Empty<Vector3>(), types, pose, maxPoints, null, null);
            evaluation = new ScanRegPoseEvaluation
            {
                success = fit.matched > 0 && fit.matched * 10 >= fit.tested,
                score = fit.Score,
                rmse = fit.Rmse,
                correspondenceCount = fit.matched,
            };
            return evaluation.success;
        }
    }
}

namespace DetourCore
{
    // Stand-in for the GPU runtime: no device here, so it never starts.
    public static class GPU
    {
        public static bool TryStartILGPU() => false;
    }
}
