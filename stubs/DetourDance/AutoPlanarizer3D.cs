// Stand-in for DetourDance's automatic 3D-to-2D planarizer, written for this project from its callers
// (the planarize tool): the sensor's tilt comes from the dominant floor plane, the cloud is levelled
// by it, floor, ceiling and other horizontal surfaces are removed, and the vertical structure is kept
// as 2D points in the levelled sensor frame.
using System.Diagnostics;
using System.Numerics;

namespace DetourDance.Lidar3DSLAM
{
    public class AutoPlanarizeOptions
    {
        public float MinRangeMm = 1000f;
    }

    public class AutoPlanarizeResult
    {
        public double ElapsedMs;
        public int InputPoints, KeptPoints, GroundRemoved, CeilingRemoved, HorizontalRemoved;
        public bool HasCeiling, LowConfidence;
        public double TiltFromSensorZDeg;
        public double ThinnessP50Mm = -1, ThinnessP90Mm = -1;
        public Vector2[] Points = [];
    }

    public static class AutoPlanarizer3D
    {
        private const float BandMm = 150f;
        private const int MinKeptPoints = 100;

        public static AutoPlanarizeResult Planarize(Vector3[] points, AutoPlanarizeOptions options = null)
        {
            var sw = Stopwatch.StartNew();
            options ??= new AutoPlanarizeOptions();
            points ??= [];
            var r = new AutoPlanarizeResult { InputPoints = points.Length };
            var valid = points.Select(p => CloudGeometry.IsValid(p) && p.Length() >= options.MinRangeMm).ToArray();
            var (normal, _) = CloudGeometry.VoxelNormals(points, valid);
            bool hasFloor = CloudGeometry.FindFloor(points, valid, normal, out var floorN, out float floorD);
            // The rotation that turns the floor normal onto Z levels the cloud; the floor is then z = floorD.
            var level = Quaternion.Identity;
            if (hasFloor)
            {
                r.TiltFromSensorZDeg = Math.Acos(Math.Clamp(floorN.Z, -1f, 1f)) * 180 / Math.PI;
                var axis = Vector3.Cross(floorN, Vector3.UnitZ);
                if (axis.Length() > 1e-6f) level = Quaternion.CreateFromAxisAngle(Vector3.Normalize(axis), (float)(r.TiltFromSensorZDeg * Math.PI / 180));
            }
            var lp = points.Select(p => Vector3.Transform(p, level)).ToArray();
            var ln = normal.Select(n => Vector3.Transform(n, level)).ToArray();
            // The ceiling is the most populated 50 mm band of horizontal points above the sensor.
            var up = Enumerable.Range(0, lp.Length).Where(i => valid[i] && ln[i].Z > 0.85f && lp[i].Z > 300f).ToArray();
            float ceilingZ = up.Length == 0 ? float.MaxValue
                : (up.GroupBy(i => (int)MathF.Floor(lp[i].Z / 50f)).OrderByDescending(g => g.Count()).First().Key + 0.5f) * 50f;
            r.HasCeiling = up.Count(i => MathF.Abs(lp[i].Z - ceilingZ) < BandMm) >= Math.Max(30, points.Length / 50);
            var kept = new List<Vector2>();
            for (int i = 0; i < lp.Length; i++)
            {
                if (!valid[i]) continue;
                float height = lp[i].Z - (hasFloor ? floorD : float.MinValue);
                if (ln[i].Z > 0.85f)
                {
                    if (height < BandMm) r.GroundRemoved++;
                    else if (r.HasCeiling && MathF.Abs(lp[i].Z - ceilingZ) < BandMm) r.CeilingRemoved++;
                    else r.HorizontalRemoved++;
                }
                else if (ln[i] != Vector3.Zero && MathF.Abs(ln[i].Z) < 0.5f && height > -BandMm)
                    kept.Add(new Vector2(lp[i].X, lp[i].Y));
            }
            r.Points = kept.ToArray();
            r.KeptPoints = kept.Count;
            r.LowConfidence = !hasFloor || kept.Count < MinKeptPoints;
            (r.ThinnessP50Mm, r.ThinnessP90Mm) = Thinness(r.Points);
            r.ElapsedMs = sw.Elapsed.TotalMilliseconds;
            return r;
        }

        // Wall thinness: the spread across the thinnest direction of the kept points in each 400 mm
        // block of eight or more, at the 50th and 90th percentile; -1 with fewer than three blocks.
        private static (double, double) Thinness(Vector2[] pts)
        {
            var spread = new List<double>();
            foreach (var g in pts.GroupBy(p => ((int)MathF.Floor(p.X / 400f), (int)MathF.Floor(p.Y / 400f))))
            {
                var b = g.ToArray();
                if (b.Length < 8) continue;
                double cx = b.Average(p => p.X), cy = b.Average(p => p.Y);
                double xx = b.Average(p => (p.X - cx) * (p.X - cx)), xy = b.Average(p => (p.X - cx) * (p.Y - cy)), yy = b.Average(p => (p.Y - cy) * (p.Y - cy));
                double tr = xx + yy, det = xx * yy - xy * xy;
                spread.Add(Math.Sqrt(Math.Max(0, tr / 2 - Math.Sqrt(Math.Max(0, tr * tr / 4 - det)))));
            }
            if (spread.Count < 3) return (-1, -1);
            spread.Sort();
            return (spread[spread.Count / 2], spread[Math.Min(spread.Count - 1, spread.Count * 9 / 10)]);
        }
    }
}
