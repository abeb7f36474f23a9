/*
 * Rebuilds 2D maps offline from recorded 3D lidar sequences that already have trajectories, and
 * measures how thin the resulting walls are. Run parses options, then for each sequence
 * ProcessSequence loads the trajectory csv and planarizes every stride-th frame with
 * AutoPlanarizer3D. It places the kept points in the map frame using that frame's pose, and
 * projects the same cloud with a default Lidar3DProjection2DAdapter as a baseline. Both point sets
 * feed 60 mm cell grids, for the whole sequence and for rolling windows, which MapThinness scores,
 * while keyframes spaced by distance are collected. Each sequence yields a .2dlm keyframe file,
 * map and frame-comparison PNGs and a SequenceReport, and all reports go into one quality csv at
 * the end.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text;
using DetourDance;
using DetourDance.Lidar3DSLAM;

namespace DetourLite
{
    // Planarize offline re-export tool (v1.13.0-igndist).
    // DetourLite --planarize2d <result-dir> --dir-list <roots> [--stride 2] [--kf-every-mm 1500]
    //
    // Reads trajectories from <result-dir>/trajectories/<seq>.csv, re-runs
    // AutoPlanarizer3D.Planarize on the raw 3D PC at the given stride,
    // assembles the kept 2D points in the trajectory's map frame using the
    // trajectory pose at the raw frame index, and writes:
    //   <result-dir>/maps2d/<seq>.2dlm          — keyframed 2D map
    //   <result-dir>/visuals/planar2d/<seq>_map.png + frame overlays
    //   <result-dir>/planar2d-quality.csv       — per-sequence planarization metrics
    internal static class Lidar3DPlanarize2DTool
    {
        // The ignore-distance gate (--ignore-dist-mm, default 1000) is passed to
        //   Lidar3DReplayTool.LoadFramePoints and AutoPlanarizeOptions.MinRangeMm.
        private const string ToolVersion = "1.13.0-igndist";

        /// <summary>
        /// Entry point; per-sequence results are kept only in the reports list, which feeds the csv
        /// written once after the loop.
        /// </summary>
        public static void Run(string[] args)
        {
            Console.WriteLine("planarize2d: version " + ToolVersion);
            string? resultDir = null;
            var dirRootSpecs = new List<string>();
            int stride = 2;
            float kfEveryMm = 1500f;
            float ignoreDistMm = 1000f;
            var corpusRoot = Path.Combine("corpus", "3dpc");
            // Arguments are read in one pass: flags that take a value consume the next token
            // through ++i, and the first token not starting with "--" becomes the result
            // directory, with later bare tokens ignored. Out-of-range numbers are clamped rather
            // than rejected (stride at least 1, keyframe spacing at least 200 mm, ignore distance
            // at least 10 mm); an unparsable number leaves the default in place.
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i].ToLowerInvariant())
                {
                    case "--dir-list":
                        // The list is handed to ReadDirList to fill; if it stays empty the run
                        // stops with the usage message below.
                        if (i + 1 < args.Length) Lidar3DReplayTool.ReadDirList(args[++i], dirRootSpecs);
                        break;
                    case "--stride":
                        if (i + 1 < args.Length && int.TryParse(args[++i], out var st)) stride = Math.Max(1, st);
                        break;
                    case "--kf-every-mm":
                        if (i + 1 < args.Length && float.TryParse(args[++i], NumberStyles.Float, CultureInfo.InvariantCulture, out var kf)) kfEveryMm = Math.Max(200f, kf);
                        break;
                    case "--corpus-root":
                        if (i + 1 < args.Length) corpusRoot = args[++i];
                        break;
                    case "--ignore-dist-mm":
                        if (i + 1 < args.Length && float.TryParse(args[++i], NumberStyles.Float, CultureInfo.InvariantCulture, out var idmm)) ignoreDistMm = Math.Max(10f, idmm);
                        break;
                    default:
                        if (!args[i].StartsWith("--", StringComparison.Ordinal) && resultDir is null) resultDir = args[i];
                        break;
                }
            }
            // A result directory and at least one directory root are both required; exit code 2 is
            // used here and also when the trajectories folder is missing.
            if (resultDir is null || dirRootSpecs.Count == 0)
            {
                Console.WriteLine("usage: DetourLite --planarize2d <result-dir> --dir-list <roots> [--stride 2]");
                Environment.ExitCode = 2;
                return;
            }
            // Resolved once against the current directory, so every output path derived below is
            // absolute.
            resultDir = Path.GetFullPath(resultDir);
            var trajDir = Path.Combine(resultDir, "trajectories");
            if (!Directory.Exists(trajDir)) { Console.WriteLine("trajectories not found: " + trajDir); Environment.ExitCode = 2; return; }
            var maps2dDir = Path.Combine(resultDir, "maps2d");
            var visualsDir = Path.Combine(resultDir, "visuals", "planar2d");
            // Output folders are created up front; CreateDirectory does nothing if they already
            // exist.
            Directory.CreateDirectory(maps2dDir);
            Directory.CreateDirectory(visualsDir);

            var reports = new List<SequenceReport>();
            foreach (string[] files in Lidar3DReplayTool.EnumerateSequencesForDirs(dirRootSpecs, true))
            {
                // The sequence name comes from the first frame file's folder and the corpus root,
                // and it must equal the trajectory csv's base name; sequences without such a csv
                // are skipped and get no report row.
                var name = Lidar3DReplayTool.SequenceDisplayName(Path.GetDirectoryName(files[0]) ?? "", corpusRoot);
                var trajPath = Path.Combine(trajDir, name + ".csv");
                if (!File.Exists(trajPath)) { Console.WriteLine($"planarize2d: skip {name} (no trajectory csv)"); continue; }
                Console.WriteLine($"planarize2d: {name} ({files.Length} frames, stride {stride}, ignoreDist {ignoreDistMm}mm)...");
                // A failure in one sequence, including a malformed number in its trajectory csv,
                // is logged and the loop moves on; that sequence gets no csv row, but files it
                // wrote before failing stay on disk.
                try
                {
                    var report = ProcessSequence(name, files, trajPath, stride, kfEveryMm, ignoreDistMm, maps2dDir, visualsDir);
                    reports.Add(report);
                    Console.WriteLine($"  {name}: used={report.FramesUsed}, avgMs={report.AvgMs:0.0}, tilt={report.TiltMedianDeg:0.00}deg, ceiling={report.HasCeilingRatio:0.00}, kept={report.KeptRatio:0.00}, frameThin p50/p90={report.FrameThinP50:0}/{report.FrameThinP90:0}mm, winThin={report.WinThinP50:0}mm (geo {report.GeoWinThinP50:0}mm), mapThin p50={report.MapThinP50:0}mm (geo {report.GeoMapThinP50:0}mm), kf={report.Keyframes}");
                }
                catch (Exception ex) { Console.WriteLine("  " + name + ": FAILED " + ex.Message); }
            }
            // Written even when every sequence was skipped or failed, in which case the csv holds
            // only the header.
            WriteCsv(Path.Combine(resultDir, "planar2d-quality.csv"), reports);
            Console.WriteLine($"planarize2d: {reports.Count} sequence(s) done, csv + maps2d/*.2dlm + visuals/planar2d written");
        }

        /// <summary>
        /// Maps a raw frame index to a planar pose. The first line is treated as a header; rows
        /// with fewer than seven columns or a non-integer first column are skipped, columns 1 and 2
        /// give X and Y, column 6 gives yaw in degrees, and the columns in between are ignored. A
        /// repeated frame index keeps its last row, and float.Parse throws on a bad number, which
        /// aborts the whole sequence.
        /// </summary>
        private static Dictionary<int, (float X, float Y, float YawDeg)> ReadTrajectory(string path)
        {
            var dict = new Dictionary<int, (float X, float Y, float YawDeg)>(65536);
            foreach (var line in File.ReadLines(path).Skip(1))
            {
                var parts = line.Split(',');
                if (parts.Length < 7 || !int.TryParse(parts[0], out var frame)) continue;
                float x = float.Parse(parts[1], CultureInfo.InvariantCulture);
                float y = float.Parse(parts[2], CultureInfo.InvariantCulture);
                float yaw = float.Parse(parts[6], CultureInfo.InvariantCulture);
                dict[frame] = (x, y, yaw);
            }
            return dict;
        }

        /// <summary>
        /// One csv row per processed sequence. Ratios are fractions of all input points over used
        /// frames; thinness fields are in millimetres and hold -1 when there was too little data to
        /// measure them.
        /// </summary>
        private sealed class SequenceReport
        {
            public string Name = "";
            public int FramesUsed;
            public int LowConfidence;
            public double AvgMs;
            public double TiltMedianDeg;
            public double HasCeilingRatio;
            public double GroundRemovedRatio;
            public double CeilingRemovedRatio;
            public double HorizontalRemovedRatio;
            public double KeptRatio;
            public double FrameThinP50;
            public double FrameThinP90;
            public int MapCells;
            public double MapThinP50;
            public double MapThinP90;
            public double GeoMapThinP50;
            public double GeoMapThinP90;
            public double WinThinP50;
            public double GeoWinThinP50;
            public int Keyframes;
            public string MapPng = "";
            public string Map2dlm = "";
        }

        /// <summary>
        /// Frames are matched to poses by their position in files, so the file order must follow
        /// the frame numbering used in the trajectory csv.
        /// </summary>
        private static SequenceReport ProcessSequence(
            string name, string[] files, string trajPath, int stride, float kfEveryMm, float ignoreDistMm, string maps2dDir, string visualsDir)
        {
            var report = new SequenceReport { Name = name };
            var traj = ReadTrajectory(trajPath);

            // Cell grids filled through Accumulate: planMap and geoMap cover the whole sequence,
            // while winPlan and winGeo are cleared after each window. Each cell keeps coordinate
            // sums and a count, so its centroid can be taken later.
            var planMap = new Dictionary<long, (double Sx, double Sy, int N)>(1048576);
            var geoMap = new Dictionary<long, (double Sx, double Sy, int N)>(1048576);
            var winPlan = new Dictionary<long, (double Sx, double Sy, int N)>(65536); // rolling 300-frame window map
            var winGeo = new Dictionary<long, (double Sx, double Sy, int N)>(65536);
            var winThinPlan = new List<double>(); var winThinGeo = new List<double>();
            int winCount = 0;

            var trajectoryPoints = new List<Vector2>(traj.Count);
            var keyframes = new List<(int FrameIndex, float X, float Y, float YawDeg, Vector2[] Points)>();
            var frameThinP50 = new List<double>(); var frameThinP90 = new List<double>();
            var tilts = new List<double>();
            double sumMs = 0; long inputSum = 0, keptSum = 0, groundSum = 0, ceilSum = 0, horzSum = 0;
            int hasCeil = 0;

            // MinValue marks that no keyframe exists yet, so the first frame that passes the point
            // check becomes one.
            Vector2 lastKeyframe = new(float.MinValue, float.MinValue);
            var geo3DAdapter = new Lidar3DProjection2DAdapter((Projection3DTo2DOptions?)null);
            var opts = new AutoPlanarizeOptions { MinRangeMm = ignoreDistMm };

            for (int i = 0; i < files.Length; i++)
            {
                // Frames without a pose are skipped entirely. Frames with a pose still extend the
                // drawn trajectory even when the stride or the point-count check below excludes
                // them from mapping.
                if (!traj.TryGetValue(i, out var pose)) continue;
                trajectoryPoints.Add(new Vector2(pose.X, pose.Y));
                if (i % stride != 0) continue;
                var points3 = Lidar3DReplayTool.LoadFramePoints(files[i], ignoreDistMm);
                // Clouds under 100 points are dropped before planarization and do not count as
                // used frames.
                if (points3.Length < 100) continue;
                var auto = AutoPlanarizer3D.Planarize(points3, opts);
                report.FramesUsed++;
                sumMs += auto.ElapsedMs; inputSum += auto.InputPoints; keptSum += auto.KeptPoints;
                groundSum += auto.GroundRemoved; ceilSum += auto.CeilingRemoved; horzSum += auto.HorizontalRemoved;
                if (auto.HasCeiling) hasCeil++;
                if (auto.LowConfidence) report.LowConfidence++;
                tilts.Add(auto.TiltFromSensorZDeg);
                if (auto.ThinnessP50Mm >= 0) frameThinP50.Add(auto.ThinnessP50Mm);
                if (auto.ThinnessP90Mm >= 0) frameThinP90.Add(auto.ThinnessP90Mm);

                // assemble into the map frame using the trajectory pose (x, y, yaw)
                float theta = pose.YawDeg * MathF.PI / 180f;
                float cosT = MathF.Cos(theta), sinT = MathF.Sin(theta);
                foreach (var p in auto.Points)
                {
                    // Rotates the sensor-frame point by yaw, then translates it by the pose.
                    // Example: yaw 90, pose (1000, 0) and point (500, 0) give cos 0 and sin 1, so
                    // the world point is (1000, 500).
                    float wx = pose.X + p.X * cosT - p.Y * sinT;
                    float wy = pose.Y + p.X * sinT + p.Y * cosT;
                    Accumulate(planMap, wx, wy, 60f);
                    Accumulate(winPlan, wx, wy, 60f);
                }
                // geometric baseline: default projection adapter (no AUTO) for comparison
                var proj = geo3DAdapter.Project(geo3DAdapter.Preprocess(points3, null, null));
                // The baseline projects the same cloud with default adapter settings and places it
                // with the same pose, so the two maps differ only in which points each method
                // keeps; a null result adds nothing.
                if (proj?.Points != null)
                    foreach (var gp in proj.Points)
                    {
                        float wx = pose.X + gp.X * cosT - gp.Y * sinT;
                        float wy = pose.Y + gp.X * sinT + gp.Y * cosT;
                        Accumulate(geoMap, wx, wy, 60f);
                        Accumulate(winGeo, wx, wy, 60f);
                    }
                winCount++;
                // A window closes after 300 / stride used frames, which is 150 at the default
                // stride 2; a stride above 300 makes the threshold 0, so each frame becomes its
                // own window. Windows that score -1 are not recorded, and a final partial window
                // is never measured.
                if (winCount >= 300 / stride)
                {
                    double tP = MapThinness(winPlan, 60f).Item1; double tG = MapThinness(winGeo, 60f).Item1;
                    if (tP >= 0) winThinPlan.Add(tP); if (tG >= 0) winThinGeo.Add(tG);
                    winPlan.Clear(); winGeo.Clear();
                    winCount = 0;
                }

                // keyframe by distance
                var curr = new Vector2(pose.X, pose.Y);
                // A keyframe needs at least 60 kept points and at least kfEveryMm of travel from
                // the previous keyframe. Frames that fail the point count do not move the
                // reference position. The id is the running keyframe count starting at 1, not the
                // raw frame index, and Write2dlm's edges refer to these ids.
                if (auto.Points.Length >= 60 && (lastKeyframe.X == float.MinValue || (curr - lastKeyframe).Length() >= kfEveryMm))
                {
                    keyframes.Add((keyframes.Count + 1, pose.X, pose.Y, pose.YawDeg, auto.Points));
                    lastKeyframe = curr;
                }
            }
            // With no used frame, every metric keeps its default and no files are written for this
            // sequence, though it still gets a csv row.
            if (report.FramesUsed == 0) return report;
            report.AvgMs = sumMs / report.FramesUsed;
            tilts.Sort();
            // Medians take the element at Count / 2, so an even count uses the upper middle value;
            // four sorted tilts a, b, c, d give c.
            report.TiltMedianDeg = tilts.Count > 0 ? tilts[tilts.Count / 2] : 0;
            report.HasCeilingRatio = (double)hasCeil / report.FramesUsed;
            report.GroundRemovedRatio = inputSum > 0 ? (double)groundSum / inputSum : 0;
            report.CeilingRemovedRatio = inputSum > 0 ? (double)ceilSum / inputSum : 0;
            report.HorizontalRemovedRatio = inputSum > 0 ? (double)horzSum / inputSum : 0;
            report.KeptRatio = inputSum > 0 ? (double)keptSum / inputSum : 0;
            frameThinP50.Sort(); frameThinP90.Sort();
            report.FrameThinP50 = frameThinP50.Count > 0 ? frameThinP50[frameThinP50.Count / 2] : -1;
            // This is the median over frames of each frame's own p90, not a p90 taken across
            // frames.
            report.FrameThinP90 = frameThinP90.Count > 0 ? frameThinP90[frameThinP90.Count / 2] : -1;
            report.MapCells = planMap.Count;
            (report.MapThinP50, report.MapThinP90) = MapThinness(planMap, 60f);
            (report.GeoMapThinP50, report.GeoMapThinP90) = MapThinness(geoMap, 60f);
            winThinPlan.Sort(); winThinGeo.Sort();
            report.WinThinP50 = winThinPlan.Count > 0 ? winThinPlan[winThinPlan.Count / 2] : -1;
            report.GeoWinThinP50 = winThinGeo.Count > 0 ? winThinGeo[winThinGeo.Count / 2] : -1;
            report.Keyframes = keyframes.Count;

            // ---------- side-by-side frame comparison (auto / geo) at 2 sampled frames ----------
            foreach (int idx in new[] { files.Length / 3, files.Length * 2 / 3 }.Where(ix => ix > 0 && ix < files.Length).Distinct())
            {
                // Frames are sampled at one third and two thirds of the file list, skipping index
                // 0 and duplicates; for example 2 files give indices 0 and 1, so only frame 1 is
                // drawn. These frames are planarized again here regardless of stride or pose, and
                // no image is made for clouds under 100 points.
                var points3 = Lidar3DReplayTool.LoadFramePoints(files[idx], ignoreDistMm);
                if (points3.Length < 100) continue;
                var auto = AutoPlanarizer3D.Planarize(points3, opts);
                var proj = geo3DAdapter.Project(geo3DAdapter.Preprocess(points3, null, null));
                WriteFrameComparisonPng(Path.Combine(visualsDir, $"{name}_frame{idx:00000}_ab.png"), $"{name} frame {idx}",
                    auto, proj?.Points);
            }

            // ---------- full-map PNG + .2dlm + trajectory overlay ----------
            report.Map2dlm = "maps2d/" + name + ".2dlm";
            // The relative paths stored in the report just above are what the csv lists for these
            // outputs.
            Write2dlm(Path.Combine(maps2dDir, name + ".2dlm"), keyframes);
            report.MapPng = "visuals/planar2d/" + name + "_map.png";
            WritePlanarMapPng(Path.Combine(visualsDir, name + "_map.png"), name, planMap, 60f, trajectoryPoints, report);
            // The baseline map uses the same trajectory but passes no report, so its image carries
            // no statistics line.
            WritePlanarMapPng(Path.Combine(visualsDir, name + "_map_geo.png"), name + " (geometric baseline)", geoMap, 60f, trajectoryPoints, null);
            return report;
        }

        /// <summary>
        /// Draws the AUTO result in the left 760 px panel and the baseline in the right one, with
        /// one shared origin and scale so positions line up between the panels. No file is written
        /// when both point sets are empty.
        /// </summary>
        private static void WriteFrameComparisonPng(string filename, string title, AutoPlanarizeResult auto, Vector2[]? geoPoints)
        {
            geoPoints ??= Array.Empty<Vector2>();
            if (auto.Points.Length == 0 && geoPoints.Length == 0) return;
            var all = auto.Points.Concat(geoPoints).ToArray();
            var xs = all.Select(p => p.X).OrderBy(v => v).ToArray();
            var ys = all.Select(p => p.Y).OrderBy(v => v).ToArray();
            float Pct(float[] a, double q) => a[Math.Max(0, Math.Min(a.Length - 1, (int)(a.Length * q)))];
            // Bounds use the 2nd and 98th percentile of all points combined, so a few far returns
            // do not shrink the plot; Pct clamps its index into the array.
            float minX = Pct(xs, 0.02), maxX = Pct(xs, 0.98), minY = Pct(ys, 0.02), maxY = Pct(ys, 0.98);
            // The 800 mm margin on each side also keeps each span at least 1600 mm, so the scale
            // below never divides by zero.
            minX -= 800; maxX += 800; minY -= 800; maxY += 800;
            // One scale serves both axes: the smaller of the fits for 668 px wide and 688 px tall.
            float scale = Math.Min(668f / (maxX - minX), 688f / (maxY - minY));
            using var bmp = new Bitmap(1520, 820, PixelFormat.Format32bppArgb);
            using var g = Graphics.FromImage(bmp);
            g.Clear(Color.White);
            using var font = new Font(FontFamily.GenericSansSerif, 12, FontStyle.Bold, GraphicsUnit.Pixel);
            using var textBrush = new SolidBrush(Color.FromArgb(240, 20, 24, 30));
            using var pBrush = new SolidBrush(Color.FromArgb(240, 0, 90, 220));
            using var gBrush = new SolidBrush(Color.FromArgb(240, 120, 128, 140));
            using var dividerPen = new Pen(Color.FromArgb(200, 210, 216, 224), 1.5f);
            g.DrawString($"{title} — AUTO (thin p50 {auto.ThinnessP50Mm:0}mm, tilt {auto.TiltFromSensorZDeg:0.0}deg, kept {auto.KeptPoints})", font, textBrush, 10, 10);
            g.DrawString($"GEO baseline ({geoPoints.Length} pts)", font, textBrush, 770, 10);
            g.DrawLine(dividerPen, 760, 0, 760, 820);
            void DrawPanel(Vector2[] pts, Brush brush, int xOff)
            {
                foreach (var p in pts)
                {
                    // Image y grows downward, so map y is subtracted from the baseline at 774;
                    // points that land outside their own panel or in the title strip above y 30
                    // are skipped.
                    float px = xOff + 46 + (p.X - minX) * scale;
                    float py = 774 - (p.Y - minY) * scale;
                    if (px < xOff || px >= xOff + 760 || py < 30 || py >= 820) continue;
                    g.FillRectangle(brush, px, py, 2.4f, 2.4f);
                }
            }
            DrawPanel(auto.Points, pBrush, 0); DrawPanel(geoPoints, gBrush, 760);
            Directory.CreateDirectory(Path.GetDirectoryName(filename) ?? ".");
            bmp.Save(filename, ImageFormat.Png);
        }

        /// <summary>
        /// Adds a map-frame point to its cell's sums. Once a grid holds more than three million
        /// cells it accepts no further points at all, including points for cells it already has.
        /// </summary>
        private static void Accumulate(Dictionary<long, (double Sx, double Sy, int N)> map, float wx, float wy, float cellMm)
        {
            if (map.Count > 3000000) return;
            // Each cell index is floored, so -30 mm with 60 mm cells is cell -1. It is then masked
            // to its low 26 bits, and x is packed above y in one long, so indices wrap modulo 2^26
            // and cells that far apart share a key.
            long key = ((long)(((int)Math.Floor(wx / cellMm)) & 0x3FFFFFF) << 26) | ((int)Math.Floor(wy / cellMm)) & 0x3FFFFFF;
            // A missing key yields a zeroed tuple, so a new cell starts from zero sums.
            map.TryGetValue(key, out var agg); map[key] = (agg.Sx + wx, agg.Sy + wy, agg.N + 1);
        }

        // Map thinness (p50 and p90): smallest principal std-dev of cell centroids grouped into 400mm blocks
        private static (double p50, double p90) MapThinness(Dictionary<long, (double Sx, double Sy, int N)> map, float cellMm)
        {
            // Each cell is reduced to its centroid, the centroids are grouped into 400 mm blocks
            // using the same key packing, and each block's 2x2 covariance gives its spread across
            // the dominant direction.
            const float outer = 400f;
            var thin = new Dictionary<long, (double SxT, double SyT, double Sxx, double Sxy, double Syy, int N)>(65536);
            foreach (var agg in map.Values)
            {
                double wx = agg.Sx / agg.N, wy = agg.Sy / agg.N;
                long key = ((long)(((int)Math.Floor(wx / outer)) & 0x3FFFFFF) << 26) | ((int)Math.Floor(wy / outer)) & 0x3FFFFFF;
                thin.TryGetValue(key, out var t); thin[key] = (t.SxT + wx, t.SyT + wy, t.Sxx + wx * wx, t.Sxy + wx * wy, t.Syy + wy * wy, t.N + 1);
            }
            var list = new List<double>(thin.Count);
            foreach (var t in thin.Values)
            {
                // Blocks with fewer than five cells are skipped rather than scored.
                if (t.N < 5) continue;
                double mx = 1.0 / t.N;
                double cx = t.SxT * mx, cy = t.SyT * mx;
                // Population covariance from the sums: mean of x squared minus the square of mean
                // x, and likewise for the other terms.
                double cxx = t.Sxx * mx - cx * cx, cxy = t.Sxy * mx - cx * cy, cyy = t.Syy * mx - cy * cy;
                double tr = cxx + cyy, det = cxx * cyy - cxy * cxy;
                // The smaller eigenvalue of a symmetric 2x2 matrix is tr/2 - sqrt(tr²/4 - det);
                // Max(0, …) keeps rounding from going negative. Example: cxx 100, cyy 0 and cxy 0
                // give tr 100, det 0 and sqrtDisc 50, so the eigenvalue is 0 and a straight wall
                // scores 0 mm.
                double sqrtDisc = Math.Sqrt(Math.Max(0, tr * tr * 0.25 - det));
                // The square root turns the eigenvalue into a std-dev in mm; cxx = cyy = 100 with
                // no cross term gives eigenvalue 100 and a score of 10 mm.
                list.Add(Math.Sqrt(Math.Max(0, tr * 0.5 - sqrtDisc)));
            }
            // Fewer than eight scored blocks returns -1 for both values, the sentinel the report
            // and csv carry.
            if (list.Count < 8) return (-1, -1);
            list.Sort();
            // The p90 index is Count * 9 / 10 capped at the last element, so 10 blocks give index
            // 9.
            return (list[list.Count / 2], list[Math.Min(list.Count - 1, list.Count * 9 / 10)]);
        }

        /// <summary>
        /// BinaryWriter writes integers and floats little-endian. Layout: keyframe count, then each
        /// keyframe as a byte-length prefix followed by its blob, then the edge list, then five
        /// trailing integers.
        /// </summary>
        private static void Write2dlm(string filename, List<(int FrameIndex, float X, float Y, float YawDeg, Vector2[] Points)> keyframes)
        {
            using var fs = File.Create(filename);
            using var bw = new BinaryWriter(fs);
            bw.Write(keyframes.Count);
            foreach (var kf in keyframes)
            {
                using var ms = new MemoryStream();
                // The inner writer is disposed before ToArray, so all its bytes are flushed into
                // the memory stream first; the length prefix lets a reader skip a keyframe without
                // parsing it.
                using (var w = new BinaryWriter(ms))
                {
                    // Blob: id, X, Y and yaw from the pose, then fixed zero, false and 0f fields,
                    // then the point count, the sensor-frame x/y pairs as planarization kept them,
                    // and a closing zero.
                    w.Write(kf.FrameIndex); w.Write(kf.X); w.Write(kf.Y); w.Write(kf.YawDeg); w.Write(0);
                    w.Write(false); w.Write(false); w.Write(0f); w.Write(0f); w.Write(0f);
                    w.Write(kf.Points.Length);
                    foreach (var p in kf.Points) { w.Write(p.X); w.Write(p.Y); }
                    w.Write(0);
                }
                var data = ms.ToArray();
                bw.Write(data.Length); bw.Write(data);
            }
            // edges: linear chain (trajectory odometry)
            bw.Write(Math.Max(0, keyframes.Count - 1));
            // One edge per consecutive pair of keyframes, so n keyframes give n - 1 edges and zero
            // or one keyframe gives none. Offsets are plain map-frame differences, not rotated
            // into the first keyframe's frame, and yaw is subtracted without wrapping, so 170 then
            // -170 gives -340. Each edge carries the constant 0.8f.
            for (int k = 1; k < keyframes.Count; k++)
            {
                var a = keyframes[k - 1]; var b = keyframes[k];
                bw.Write(a.FrameIndex); bw.Write(b.FrameIndex);
                bw.Write(b.X - a.X); bw.Write(b.Y - a.Y); bw.Write(b.YawDeg - a.YawDeg); bw.Write(0.8f);
            }
            bw.Write(42);      // trajectorySeed
            bw.Write(0);       // pointCloudMapCount
            bw.Write(0);       // pointCloudEdgeCount
            bw.Write(0);       // geometryFitCount
            bw.Write(333);     // ngfSeed
        }

        /// <summary>
        /// Plots each cell's centroid shaded by its hit count and overlays the trajectory; nothing
        /// is written for an empty grid.
        /// </summary>
        private static void WritePlanarMapPng(string filename, string title, Dictionary<long, (double Sx, double Sy, int N)> map, float cellMm, List<Vector2> trajectory, SequenceReport? report)
        {
            if (map.Count == 0) return;
            var pts = map.Values.Select(c => (P: new Vector2((float)(c.Sx / c.N), (float)(c.Sy / c.N)), C: c.N)).ToArray();
            var xs = pts.Select(p => p.P.X).Concat(trajectory.Select(p => p.X)).OrderBy(v => v).ToArray();
            var ys = pts.Select(p => p.P.Y).Concat(trajectory.Select(p => p.Y)).OrderBy(v => v).ToArray();
            float Pct(float[] a, double q) => a[Math.Max(0, Math.Min(a.Length - 1, (int)(a.Length * q)))];
            // Bounds take the 0.5th and 99.5th percentile over both cells and trajectory, plus
            // 2000 mm on each side. The scale fits the larger span into the 1480 x 980 pixel area
            // inside a 60 px border.
            float minX = Pct(xs, 0.005) - 2000, maxX = Pct(xs, 0.995) + 2000, minY = Pct(ys, 0.005) - 2000, maxY = Pct(ys, 0.995) + 2000;
            float scale = Math.Min((1600 - 120) / (maxX - minX), (1100 - 120) / (maxY - minY));
            float Px(float v) => 60 + (v - minX) * scale;
            float Py(float v) => 1100 - 60 - (v - minY) * scale;
            using var bmp = new Bitmap(1600, 1100, PixelFormat.Format32bppArgb);
            using var g = Graphics.FromImage(bmp);
            g.Clear(Color.White);
            using var titleFont = new Font(FontFamily.GenericSansSerif, 13, FontStyle.Bold, GraphicsUnit.Pixel);
            using var statFont = new Font(FontFamily.GenericSansSerif, 11, FontStyle.Regular, GraphicsUnit.Pixel);
            using var textBrush = new SolidBrush(Color.FromArgb(240, 20, 24, 30));
            g.DrawString(title + " — auto-planarized 2D map", titleFont, textBrush, 12, 10);
            if (report != null)
            {
                g.DrawString($"frames={report.FramesUsed}, tilt={report.TiltMedianDeg:0.00}deg, ceiling={report.HasCeilingRatio:0.00}, mapThin p50/p90={report.MapThinP50:0}/{report.MapThinP90:0}mm (geo baseline {report.GeoMapThinP50:0}/{report.GeoMapThinP90:0}mm), kf={report.Keyframes}", statFont, textBrush, 12, 12 + 18);
            }
            var brushes = new SolidBrush[11];
            // Eleven gray levels from 235 down to 5 in steps of 23. A cell's count picks its
            // brush, with counts above 10 sharing the darkest, so cells hit more often draw
            // darker.
            for (int i = 0; i <= 10; i++) { byte v = (byte)Math.Max(0, Math.Min(255, 235 - i * 23)); brushes[i] = new SolidBrush(Color.FromArgb(255, v, v, v)); }
            // These brushes are not under using, so the finally block disposes them even if
            // drawing throws.
            try
            {
                foreach (var (P, C) in pts)
                {
                    float px = Px(P.X), py = Py(P.Y);
                    if (px < 0 || px >= 1600 || py < 0 || py >= 1100) continue;
                    g.FillRectangle(brushes[Math.Min(10, C)], px, py, 1.8f, 1.8f);
                }
            }
            finally { foreach (var b in brushes) b.Dispose(); }
            if (trajectory.Count > 1)
            {
                using var trajPen = new Pen(Color.FromArgb(220, 220, 30, 62), 2.2f);
                // The trajectory is thinned to about 20,000 vertices at most; 50,000 poses give
                // step 2. The start is marked blue and the end green.
                int stride2 = Math.Max(1, trajectory.Count / 20000);
                var pts2 = new List<PointF>(trajectory.Count / stride2 + 1);
                for (int i = 0; i < trajectory.Count; i += stride2) pts2.Add(new PointF(Px(trajectory[i].X), Py(trajectory[i].Y)));
                if (pts2.Count > 1) g.DrawLines(trajPen, pts2.ToArray());
                using var sBrush = new SolidBrush(Color.FromArgb(240, 0, 122, 255));
                using var eBrush = new SolidBrush(Color.FromArgb(240, 0, 170, 85));
                g.FillEllipse(sBrush, Px(trajectory[0].X) - 5, Py(trajectory[0].Y) - 5, 10, 10);
                g.FillEllipse(eBrush, Px(trajectory[^1].X) - 5, Py(trajectory[^1].Y) - 5, 10, 10);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(filename) ?? ".");
            bmp.Save(filename, ImageFormat.Png);
        }

        /// <summary>
        /// Header column order must match the value order in each row. Names and paths are quoted,
        /// numbers use the invariant culture so the decimal separator stays a dot, and -1 sentinels
        /// print as -1.
        /// </summary>
        private static void WriteCsv(string filename, List<SequenceReport> reports)
        {
            var sb = new StringBuilder();
            sb.AppendLine("sequence,frames_used,low_confidence,avg_ms,tilt_median_deg,has_ceiling_ratio,ground_removed_ratio,ceiling_removed_ratio,horizontal_removed_ratio,kept_ratio,frame_thin_p50_mm,frame_thin_p90_mm,map_cells,map_thin_p50_mm,map_thin_p90_mm,geo_map_thin_p50_mm,geo_map_thin_p90_mm,win_thin_p50_mm,geo_win_thin_p50_mm,keyframes,map_png,map_2dlm");
            foreach (var r in reports)
                sb.AppendLine(string.Join(",", new object[] {
                    Q(r.Name), r.FramesUsed, r.LowConfidence, F(r.AvgMs, 1), F(r.TiltMedianDeg, 2), F(r.HasCeilingRatio, 3),
                    F(r.GroundRemovedRatio, 3), F(r.CeilingRemovedRatio, 3), F(r.HorizontalRemovedRatio, 3), F(r.KeptRatio, 3),
                    F(r.FrameThinP50, 1), F(r.FrameThinP90, 1), r.MapCells, F(r.MapThinP50, 1), F(r.MapThinP90, 1),
                    F(r.GeoMapThinP50, 1), F(r.GeoMapThinP90, 1), F(r.WinThinP50, 1), F(r.GeoWinThinP50, 1), r.Keyframes, Q(r.MapPng), Q(r.Map2dlm)
                }));
            File.WriteAllText(filename, sb.ToString());
        }

        /// <summary>
        /// The '0.##' style pattern drops trailing zeros, so F(2.50, 2) gives 2.5 and F(3, 1) gives
        /// 3.
        /// </summary>
        private static string F(double v, int digits = 1) => v.ToString("0." + new string('#', digits), CultureInfo.InvariantCulture);
        /// <summary>
        /// Wraps the text in double quotes and doubles any inner quote; null becomes an empty
        /// quoted field.
        /// </summary>
        private static string Q(string s) => "\"" + (s ?? "").Replace("\"", "\"\"") + "\"";
    }
}
