using System;
using System.Collections.Generic;
using System.Numerics;

namespace DetourLite;

/// <summary>
/// Detects circular/annular smears in a 3D lidar frame.
///
/// Points between 1.5 m and 80 m from the robot are binned into 0.5 m grid
/// cells. For every cell with enough points the covariance is computed; cells
/// whose principal axes differ by a factor of 4 or more are line-like. A
/// line-like cell is tangential when its major axis lies within ~23 degrees
/// of the tangent of the circle around the robot through the cell centre.
/// An alert is raised when most line-like cells are tangential and they
/// cover most of the 16 azimuth bins around the robot.
///
/// Local XY in millimetres, origin at robot center.
/// </summary>
internal static class Lidar3DCircularSmearCheck
{
    internal readonly struct Result
    {
        public readonly bool Alert;
        public readonly double TangentialRatio;   // tangential cells / line-like cells
        public readonly int LineCells;
        public readonly int AzimuthBins;
        public readonly string Detail;

        public Result(bool alert, double tangentialRatio, int lineCells, int azimuthBins, string detail)
        {
            Alert = alert;
            TangentialRatio = tangentialRatio;
            LineCells = lineCells;
            AzimuthBins = azimuthBins;
            Detail = detail;
        }
    }

    public static Result Evaluate(IReadOnlyList<Vector3> localPointsMm)
    {
        // Frames with fewer than 2000 points are not evaluated.
        if (localPointsMm == null || localPointsMm.Count < 2000)
        {
            return new Result(false, 0, 0, 0, "insufficient points");
        }

        // 1. Accumulate first and second moments per 0.5 m grid cell, skipping near and far points.
        Dictionary<long, (double sx, double sy, double sxx, double sxy, double syy, int n)> cells =
            new Dictionary<long, (double, double, double, double, double, int)>(4096);
        foreach (Vector3 p in localPointsMm)
        {
            double r2 = (double) p.X * p.X + (double) p.Y * p.Y;
            // Squared radii avoid a square root: 1.5 m to 80 m.
            if (r2 < 1500.0 * 1500.0 || r2 > 80000.0 * 80000.0) continue;
            int cx = (int) Math.Floor(p.X / 500f);
            int cy = (int) Math.Floor(p.Y / 500f);
            // The low 26 bits of each index are packed; negative indices wrap within those bits,
            // which stays unique far beyond the 160 cells that 80 m spans.
            long key = ((long) (cx & 0x3FFFFFF) << 26) | (uint) (cy & 0x3FFFFFF);
            cells.TryGetValue(key, out var m);
            cells[key] = (m.sx + p.X, m.sy + p.Y,
                m.sxx + (double) p.X * p.X, m.sxy + (double) p.X * p.Y, m.syy + (double) p.Y * p.Y,
                m.n + 1);
        }

        // 2. Classify cells: line-like by eigenvalue ratio, tangential by axis orientation.
        const int azBinCount = 16;
        int lineCells = 0, tangentialCells = 0;
        bool[] azBins = new bool[azBinCount];
        foreach (var c in cells.Values)
        {
            // Cells with fewer than 8 points are skipped.
            if (c.n < 8) continue;
            double inv = 1.0 / c.n;
            double mx = c.sx * inv;
            double my = c.sy * inv;
            double cxx = c.sxx * inv - mx * mx;
            double cxy = c.sxy * inv - mx * my;
            double cyy = c.syy * inv - my * my;
            double trace = cxx + cyy;
            double det = cxx * cyy - cxy * cxy;
            // Eigenvalues of the 2x2 covariance are trace/2 ± sqrt(trace²/4 - det). Rounding below
            // zero is clamped, and the 1e-9 floors prevent division by zero.
            double disc = Math.Sqrt(Math.Max(0, trace * trace * 0.25 - det));
            double major = Math.Max(1e-9, trace * 0.5 + disc);
            double minor = Math.Max(1e-9, trace * 0.5 - disc);
            // These are variances, so a ratio of 4 means a spread ratio of 2. For example, cxx
            // 400, cyy 25 and cxy 0 give 16, which is line-like.
            if (major / minor < 4) continue;

            lineCells++;
            double axis = 0.5 * Math.Atan2(2 * cxy, cxx - cyy);
            double bearing = Math.Atan2(my, mx);
            double tangent = bearing + Math.PI / 2;
            // Abs ignores the 180-degree ambiguity of an axis, and 0.92 allows about 23 degrees
            // either way.
            if (Math.Abs(Math.Cos(axis - tangent)) >= 0.92)
            {
                tangentialCells++;
                // Bearing in [-pi, pi] maps onto 0..16; exactly pi would give 16, hence the clamp.
                int bin = (int) ((bearing + Math.PI) / (2 * Math.PI) * azBinCount);
                if (bin < 0) bin = 0;
                if (bin >= azBinCount) bin = azBinCount - 1;
                azBins[bin] = true;
            }
        }

        if (lineCells < 40)
        {
            return new Result(false, 0, lineCells, 0, "too few line-like cells");
        }

        // 3. Decision
        double ratio = (double) tangentialCells / lineCells;
        int coveredBins = 0;
        foreach (bool covered in azBins)
        {
            if (covered) coveredBins++;
        }

        // The alert takes either a moderate tangential ratio with wide azimuth coverage or a high
        // ratio with somewhat less coverage.
        bool alert = (ratio >= 0.62 && coveredBins >= 12) || (ratio >= 0.75 && coveredBins >= 10);
        return new Result(alert, ratio, lineCells, coveredBins,
            $"tangential {tangentialCells}/{lineCells}={ratio:0.00}, azimuthBins={coveredBins}/{azBinCount}");
    }
}
