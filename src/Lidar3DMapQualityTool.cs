using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text;

namespace DetourLite
{
    // Map quality of exported 3D maps.
    // DetourLite --analyze3d-mapquality <result-dir>
    //
    // Reads <result-dir>/maps3d/<seq>.3dlm with the render3d-results reader, bins the map's world
    // points into CellMm cubes, fits a plane to each cube holding at least MinCellPoints points,
    // and reports per sequence the fitted cells, the planar ones (points spread along two axes)
    // and the plane thickness (square root of the smallest eigenvalue, mm) at p50 and p90:
    //   stdout, one line a sequence
    //   <result-dir>/mapquality.csv
    // A well registered map of flat walls has thin planes; drift or ghosting makes them thicker.
    internal static class Lidar3DMapQualityTool
    {
        private const string ToolVersion = "1.16.13-fanrestore";
        private const float CellMm = 500f;
        private const int MinCellPoints = 10;

        public static void Run(string[] args)
        {
            Console.WriteLine("analyze3d-mapquality: version " + ToolVersion);
            // The first bare argument is the result dir; flags are ignored.
            var resultDir = args.FirstOrDefault(a => !string.IsNullOrWhiteSpace(a) && !a.StartsWith("--", StringComparison.Ordinal));
            var mapsDir = resultDir == null ? null : Path.Combine(Path.GetFullPath(resultDir), "maps3d");
            if (mapsDir == null || !Directory.Exists(mapsDir))
            {
                Console.WriteLine("usage: DetourLite --analyze3d-mapquality <result-dir>   (reads <result-dir>/maps3d/*.3dlm)");
                Environment.ExitCode = 2;
                return;
            }
            var csv = new StringBuilder();
            csv.AppendLine("sequence,points,cells,planar_cells,thickness_p50_mm,thickness_p90_mm");
            foreach (var mapPath in Directory.GetFiles(mapsDir, "*.3dlm").OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
            {
                var name = Path.GetFileNameWithoutExtension(mapPath);
                var points = Lidar3DReplayTool.Read3DMapPlyPoints(mapPath, int.MaxValue);
                var (cells, thickness) = PlaneThickness(points);
                double p50 = Percentile(thickness, 0.5), p90 = Percentile(thickness, 0.9);
                Console.WriteLine($"mapquality: {name}, points={points.Count}, cells={cells}, planarCells={thickness.Count}, thicknessP50Mm={F(p50)}, thicknessP90Mm={F(p90)}");
                csv.AppendLine(string.Join(",", "\"" + name.Replace("\"", "\"\"") + "\"", points.Count.ToString(CultureInfo.InvariantCulture),
                    cells.ToString(CultureInfo.InvariantCulture), thickness.Count.ToString(CultureInfo.InvariantCulture), F(p50), F(p90)));
            }
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(mapsDir)!, "mapquality.csv"), csv.ToString());
        }

        /// <summary>
        /// Counts the cells with enough points to fit a plane, and returns the thickness of those
        /// whose second eigenvalue reaches (0.15·CellMm)², the same planarity bar as the replay
        /// tool's plane-consistency guard, so that lines and blobs are left out.
        /// </summary>
        private static (int cells, List<double> thickness) PlaneThickness(List<Vector3> points)
        {
            var sums = new Dictionary<(int, int, int), double[]>();
            foreach (var p in points)
            {
                var key = ((int)MathF.Floor(p.X / CellMm), (int)MathF.Floor(p.Y / CellMm), (int)MathF.Floor(p.Z / CellMm));
                if (!sums.TryGetValue(key, out var s)) sums[key] = s = new double[10];
                s[0]++; s[1] += p.X; s[2] += p.Y; s[3] += p.Z;
                s[4] += (double)p.X * p.X; s[5] += (double)p.X * p.Y; s[6] += (double)p.X * p.Z;
                s[7] += (double)p.Y * p.Y; s[8] += (double)p.Y * p.Z; s[9] += (double)p.Z * p.Z;
            }
            int cells = 0;
            var thickness = new List<double>();
            double minLambda2 = CellMm * 0.15 * (CellMm * 0.15);
            foreach (var s in sums.Values)
            {
                if (s[0] < MinCellPoints) continue;
                cells++;
                double n = s[0], mx = s[1] / n, my = s[2] / n, mz = s[3] / n;
                var cov = new[] { s[4] / n - mx * mx, s[5] / n - mx * my, s[6] / n - mx * mz, s[7] / n - my * my, s[8] / n - my * mz, s[9] / n - mz * mz };
                var (lambdaMin, _) = SmallestEigen(cov, out _, out double lambda2);
                if (lambda2 >= minLambda2) thickness.Add(Math.Sqrt(Math.Max(0.0, lambdaMin)));
            }
            return (cells, thickness);
        }

        /// <summary>
        /// Smallest eigenvalue of the symmetric 3x3 matrix whose upper terms are cov = xx, xy, xz,
        /// yy, yz, zz, with its unit eigenvector (a plane's normal for a covariance); the largest
        /// eigenvalue goes to lambdaMax and the middle one to lambda2.
        /// </summary>
        public static (double lambdaMin, Vector3 normal) SmallestEigen(double[] cov, out double lambdaMax, out double lambda2)
        {
            var eig = Lidar3DReplayTool.EigenvaluesSymmetric3x3(cov[0], cov[1], cov[2], cov[3], cov[4], cov[5]);
            lambdaMax = eig[2];
            lambda2 = eig[1];
            var normal = NullVector(cov, eig[0]);
            if (normal == null)
            {
                // The smallest eigenvalue is repeated: any unit vector across the largest
                // eigenvalue's direction is an eigenvector; with all three equal, any vector is.
                var axis = NullVector(cov, eig[2]) ?? Vector3.UnitX;
                normal = Vector3.Normalize(Vector3.Cross(axis, Math.Abs(axis.X) < 0.9f ? Vector3.UnitX : Vector3.UnitY));
            }
            return (eig[0], normal.Value);
        }

        /// <summary>
        /// A unit vector v with (cov − λI)·v = 0: the longest cross product of two rows of
        /// cov − λI, or null when all are near zero (λ repeated).
        /// </summary>
        private static Vector3? NullVector(double[] cov, double lambda)
        {
            var r0 = new Vector3D(cov[0] - lambda, cov[1], cov[2]);
            var r1 = new Vector3D(cov[1], cov[3] - lambda, cov[4]);
            var r2 = new Vector3D(cov[2], cov[4], cov[5] - lambda);
            var best = new[] { r0.Cross(r1), r0.Cross(r2), r1.Cross(r2) }.OrderByDescending(v => v.Norm).First();
            double scale = Math.Max(1e-300, Math.Max(r0.Norm, Math.Max(r1.Norm, r2.Norm)));
            if (best.Norm <= 1e-9 * scale * scale) return null;
            return Vector3.Normalize(new Vector3((float)(best.X / best.Norm), (float)(best.Y / best.Norm), (float)(best.Z / best.Norm)));
        }

        private readonly record struct Vector3D(double X, double Y, double Z)
        {
            public double Norm => Math.Sqrt(X * X + Y * Y + Z * Z);
            public Vector3D Cross(Vector3D o) => new(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X);
        }

        private static double Percentile(List<double> values, double p)
        {
            if (values.Count == 0) return 0;
            var sorted = values.OrderBy(v => v).ToArray();
            return sorted[Math.Min(sorted.Length - 1, Math.Max(0, (int)Math.Ceiling(sorted.Length * p) - 1))];
        }

        private static string F(double v) => v.ToString("0.#", CultureInfo.InvariantCulture);
    }
}
