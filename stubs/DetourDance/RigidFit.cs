// Part of the stand-in for DetourDance's 3D registration, written for this project from its
// callers: the linearised point-to-plane step and the voxel grid that the coarse registration,
// the scan registration and the semantic labelling share.
using System.Numerics;
using DetourCore.Algorithms;

namespace DetourDance.Lidar3DSLAM
{
    internal static class RigidFit
    {
        // One Gauss-Newton step of point-to-plane alignment: pairs with a normal count along it,
        // pairs without one count along all three axes.
        public static QT_Transform SolveLinearized(IReadOnlyList<Vector3> src, IReadOnlyList<Vector3> dst, IReadOnlyList<Vector3> normals, IReadOnlyList<float> w)
        {
            var a = new double[6, 6];
            var b = new double[6];
            void Row(Vector3 q, Vector3 n, double r, double wt)
            {
                var c = Vector3.Cross(q, n);
                double[] j = { c.X, c.Y, c.Z, n.X, n.Y, n.Z };
                for (var i = 0; i < 6; i++)
                {
                    b[i] -= wt * j[i] * r;
                    for (var k = 0; k < 6; k++) a[i, k] += wt * j[i] * j[k];
                }
            }
            for (var i = 0; i < src.Count; i++)
            {
                var d = src[i] - dst[i];
                if (normals[i] != Vector3.Zero) Row(src[i], normals[i], Vector3.Dot(d, normals[i]), w[i]);
                else
                {
                    Row(src[i], Vector3.UnitX, d.X, w[i]);
                    Row(src[i], Vector3.UnitY, d.Y, w[i]);
                    Row(src[i], Vector3.UnitZ, d.Z, w[i]);
                }
            }
            for (var i = 0; i < 6; i++) a[i, i] += 1e-6 * (1 + a[i, i]);
            var x = SolveSymmetric(a, b);
            if (x == null) return QT_Transform.Zero;
            var omega = new Vector3((float)x[0], (float)x[1], (float)x[2]);
            var angle = omega.Length();
            var q = angle < 1e-12f ? Quaternion.Identity : Quaternion.CreateFromAxisAngle(omega / angle, angle);
            return QT_Transform.Create(q, new Vector3((float)x[3], (float)x[4], (float)x[5]));
        }

        // Gaussian elimination with partial pivoting; null when singular.
        private static double[] SolveSymmetric(double[,] a, double[] b)
        {
            var n = b.Length;
            var m = (double[,])a.Clone();
            var x = (double[])b.Clone();
            for (var col = 0; col < n; col++)
            {
                var piv = col;
                for (var r = col + 1; r < n; r++)
                    if (Math.Abs(m[r, col]) > Math.Abs(m[piv, col])) piv = r;
                if (Math.Abs(m[piv, col]) < 1e-12) return null;
                for (var k = 0; k < n; k++) (m[col, k], m[piv, k]) = (m[piv, k], m[col, k]);
                (x[col], x[piv]) = (x[piv], x[col]);
                for (var r = col + 1; r < n; r++)
                {
                    var f = m[r, col] / m[col, col];
                    for (var k = col; k < n; k++) m[r, k] -= f * m[col, k];
                    x[r] -= f * x[col];
                }
            }
            for (var r = n - 1; r >= 0; r--)
            {
                for (var k = r + 1; k < n; k++) x[r] -= m[r, k] * x[k];
                x[r] /= m[r, r];
            }
            return x;
        }

        public static float AngleDeg(Quaternion q)
        {
            q = Quaternion.Normalize(q);
            return (float)(2 * Math.Acos(Math.Min(1.0, Math.Abs(q.W))) * 180 / Math.PI);
        }

        // Mean of the points in each occupied cell, evenly thinned to maxPoints.
        public static Vector3[] VoxelDownsample(Vector3[] points, float voxel, int maxPoints)
        {
            var cells = new Dictionary<(int, int, int), (Vector3 sum, int n)>();
            foreach (var p in points)
            {
                if (!float.IsFinite(p.X) || !float.IsFinite(p.Y) || !float.IsFinite(p.Z)) continue;
                var k = ((int)MathF.Floor(p.X / voxel), (int)MathF.Floor(p.Y / voxel), (int)MathF.Floor(p.Z / voxel));
                cells.TryGetValue(k, out var c);
                cells[k] = (c.sum + p, c.n + 1);
            }
            var all = cells.Values.Select(c => c.sum / c.n).ToArray();
            if (maxPoints <= 0 || all.Length <= maxPoints) return all;
            var stride = (double)all.Length / maxPoints;
            return Enumerable.Range(0, maxPoints).Select(i => all[(int)(i * stride)]).ToArray();
        }
    }

    // Points hashed into cubic cells, for nearest-neighbour and radius queries.
    internal sealed class PointGrid
    {
        private readonly float cell;
        private readonly Dictionary<(int, int, int), List<int>> cells = new();
        public readonly Vector3[] Points;

        public PointGrid(Vector3[] points, float cell)
        {
            Points = points;
            this.cell = Math.Max(1f, cell);
            for (var i = 0; i < points.Length; i++)
            {
                var k = Key(points[i]);
                if (!cells.TryGetValue(k, out var list)) cells[k] = list = new List<int>();
                list.Add(i);
            }
        }

        private (int, int, int) Key(Vector3 p) => ((int)MathF.Floor(p.X / cell), (int)MathF.Floor(p.Y / cell), (int)MathF.Floor(p.Z / cell));

        public int Nearest(Vector3 p, float maxDist, out float dist)
        {
            var best = -1;
            var bestD2 = maxDist * maxDist;
            var r = Math.Max(1, (int)MathF.Ceiling(maxDist / cell));
            var (cx, cy, cz) = Key(p);
            for (var dx = -r; dx <= r; dx++)
                for (var dy = -r; dy <= r; dy++)
                    for (var dz = -r; dz <= r; dz++)
                    {
                        if (!cells.TryGetValue((cx + dx, cy + dy, cz + dz), out var list)) continue;
                        foreach (var i in list)
                        {
                            var d2 = Vector3.DistanceSquared(Points[i], p);
                            if (d2 < bestD2) { bestD2 = d2; best = i; }
                        }
                    }
            dist = best >= 0 ? MathF.Sqrt(bestD2) : float.MaxValue;
            return best;
        }

        public List<int> Within(Vector3 p, float radius)
        {
            var found = new List<int>();
            var r = Math.Max(1, (int)MathF.Ceiling(radius / cell));
            var (cx, cy, cz) = Key(p);
            var r2 = radius * radius;
            for (var dx = -r; dx <= r; dx++)
                for (var dy = -r; dy <= r; dy++)
                    for (var dz = -r; dz <= r; dz++)
                    {
                        if (!cells.TryGetValue((cx + dx, cy + dy, cz + dz), out var list)) continue;
                        foreach (var i in list)
                            if (Vector3.DistanceSquared(Points[i], p) <= r2) found.Add(i);
                    }
            return found;
        }

        // Unit normal of the local plane around point i, or zero where the neighbourhood is not flat.
        public Vector3 Normal(int i, float radius)
        {
            var nb = Within(Points[i], radius);
            if (nb.Count < 5) return Vector3.Zero;
            var c = Vector3.Zero;
            foreach (var j in nb) c += Points[j];
            c /= nb.Count;
            double xx = 0, xy = 0, xz = 0, yy = 0, yz = 0, zz = 0;
            foreach (var j in nb)
            {
                var d = Points[j] - c;
                xx += d.X * d.X; xy += d.X * d.Y; xz += d.X * d.Z;
                yy += d.Y * d.Y; yz += d.Y * d.Z; zz += d.Z * d.Z;
            }
            var (l0, n0, l1) = SmallestEigen(xx, xy, xz, yy, yz, zz);
            return l0 < 0.1 * l1 ? n0 : Vector3.Zero;
        }

        // Smallest eigenvalue of a symmetric 3x3 matrix with its vector, and the middle eigenvalue.
        public static (double l0, Vector3 n, double l1) SmallestEigen(double xx, double xy, double xz, double yy, double yz, double zz)
        {
            var m = new double[,] { { xx, xy, xz }, { xy, yy, yz }, { xz, yz, zz } };
            var v = new double[,] { { 1, 0, 0 }, { 0, 1, 0 }, { 0, 0, 1 } };
            for (var sweep = 0; sweep < 30; sweep++)
            {
                var off = m[0, 1] * m[0, 1] + m[0, 2] * m[0, 2] + m[1, 2] * m[1, 2];
                if (off < 1e-18) break;
                for (var p = 0; p < 3; p++)
                    for (var q = p + 1; q < 3; q++)
                    {
                        if (Math.Abs(m[p, q]) < 1e-30) continue;
                        var theta = (m[q, q] - m[p, p]) / (2 * m[p, q]);
                        var t = theta == 0 ? 1 : Math.Sign(theta) / (Math.Abs(theta) + Math.Sqrt(theta * theta + 1));
                        var c = 1 / Math.Sqrt(t * t + 1);
                        var s = t * c;
                        for (var k = 0; k < 3; k++) { var a = m[k, p]; var b = m[k, q]; m[k, p] = c * a - s * b; m[k, q] = s * a + c * b; }
                        for (var k = 0; k < 3; k++) { var a = m[p, k]; var b = m[q, k]; m[p, k] = c * a - s * b; m[q, k] = s * a + c * b; }
                        for (var k = 0; k < 3; k++) { var a = v[k, p]; var b = v[k, q]; v[k, p] = c * a - s * b; v[k, q] = s * a + c * b; }
                    }
            }
            var order = new[] { 0, 1, 2 }.OrderBy(i => m[i, i]).ToArray();
            var i0 = order[0];
            return (m[i0, i0], Vector3.Normalize(new Vector3((float)v[0, i0], (float)v[1, i0], (float)v[2, i0])), m[order[1], order[1]]);
        }
    }
}
