using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Numerics;
using System.Text;
using DetourCore;
using DetourCore.Algorithms;

namespace DetourLite;

internal static partial class Lidar3DReplayTool
{
    /// <summary>
    /// Voxel id of a world point, the same spatial hash that the map rebuild uses.
    /// </summary>
    private static int RegistrationKey(Vector3 point, float voxel) => LessMath.toId(point / voxel);

    private static Vector3[] LoadPreview(string file) => LoadPreviewWithProgression(file).Points;

    /// <summary>
    /// Loads a frame as XYZ with, for each kept point, its sweep progression (0 at the first raw
    /// point, 1 at the last), which is what DeskewPoints needs beside the points. The file read and
    /// the conversion are timed into the given lists.
    /// </summary>
    private static (Vector3[] Points, float[] Progression) LoadPreviewWithProgression(string file, List<double>? loadTimes = null, List<double>? preprocessTimes = null)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var frame = LoadLidarFrame(file);
        loadTimes?.Add(sw.Elapsed.TotalMilliseconds);
        sw.Restart();
        ToXyzWithProgression(frame.points, 10f, out var xyz, out var progression);
        preprocessTimes?.Add(sw.Elapsed.TotalMilliseconds);
        return (xyz, progression);
    }

    /// <summary>
    /// Voxel centroids, evenly strided down to at most maxPoints.
    /// </summary>
    private static Vector3[] BuildExportMapPreview(Dictionary<int, (Vector3 Sum, int Count)> voxels, int maxPoints)
    {
        var sampled = voxels.Values.Where(v => v.Count > 0).Select(v => v.Sum / v.Count).Where(IsFinite).ToArray();
        if (sampled.Length <= maxPoints) return sampled;
        float step = sampled.Length / (float)maxPoints;
        return Enumerable.Range(0, maxPoints).Select(i => sampled[Math.Min(sampled.Length - 1, (int)(i * step))]).ToArray();
    }

    /// <summary>
    /// Top-down density cells of ZSpanCellMeters from the voxel centroids, each weighted by its
    /// point count. The preview points stand in when there are no voxels.
    /// </summary>
    private static TopDownDensityPoint[] BuildDensityPreview(Dictionary<int, (Vector3 Sum, int Count)> voxels, float voxelSize, Vector3[] preview)
    {
        var weighted = voxels.Count > 0
            ? voxels.Values.Where(v => v.Count > 0).Select(v => (v.Sum / v.Count, v.Count))
            : (preview ?? Array.Empty<Vector3>()).Select(p => (p, 1));
        return DensityCells(weighted).ToArray();
    }

    /// <summary>
    /// Bins weighted points into ZSpanCellMeters cells; the count adds the weights and the Z range
    /// is kept in metres.
    /// </summary>
    private static List<TopDownDensityPoint> DensityCells(IEnumerable<(Vector3 Point, int Weight)> points)
    {
        var cells = new Dictionary<long, (int count, float min, float max)>();
        foreach (var (p, n) in points)
        {
            if (!IsFinite(p)) continue;
            float z = p.Z / 1000f;
            long key = CellKey((int)Math.Floor(p.X / 1000f / ZSpanCellMeters), (int)Math.Floor(p.Y / 1000f / ZSpanCellMeters));
            if (cells.TryGetValue(key, out var a)) cells[key] = (Math.Min(int.MaxValue / 4, a.count + n), Math.Min(a.min, z), Math.Max(a.max, z));
            else cells[key] = (n, z, z);
        }
        return cells.Select(kv =>
        {
            DecodeCellKey(kv.Key, out int x, out int y);
            return new TopDownDensityPoint(new Vector2((x + 0.5f) * ZSpanCellMeters, (y + 0.5f) * ZSpanCellMeters), kv.Value.count, kv.Value.min, kv.Value.max);
        }).ToList();
    }

    /// <summary>
    /// Past the cap, keeps the maxVoxels voxels that hold the most points and drops the rest.
    /// </summary>
    private static void MaybeCompactMapVoxels(Dictionary<int, (Vector3 Sum, int Count)> voxels, int maxVoxels)
    {
        if (voxels.Count <= maxVoxels) return;
        foreach (var key in voxels.OrderBy(kv => kv.Value.Count).Take(voxels.Count - maxVoxels).Select(kv => kv.Key).ToArray())
            voxels.Remove(key);
    }

    /// <summary>
    /// Packs a cell's X index in the high 32 bits and its Y index in the low 32 bits.
    /// </summary>
    private static long CellKey(int x, int y) => ((long)x << 32) | (uint)y;

    private static void DecodeCellKey(long key, out int x, out int y)
    {
        x = (int)(key >> 32);
        y = unchecked((int)(key & 0xffffffffL));
    }

    /// <summary>
    /// Vector top-down view in millimetres, +Y up: the map preview as small squares and the
    /// trajectory as a line from the start (circle) to the end (square).
    /// </summary>
    private static void WriteTopDownSvg(string filename, SequenceResult result, string name)
    {
        var map = (result.MapPreview ?? Array.Empty<Vector3>()).Where(IsFinite).ToArray();
        var path = result.Trajectory.Select(p => p.Pose.T).Where(IsFinite).ToArray();
        var all = map.Concat(path).ToArray();
        if (all.Length == 0) return;
        float minX = all.Min(p => p.X) - 500, maxX = all.Max(p => p.X) + 500;
        float minY = all.Min(p => p.Y) - 500, maxY = all.Max(p => p.Y) + 500;
        var sb = new StringBuilder();
        sb.AppendLine($"<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"{F(minX)} {F(-maxY)} {F(maxX - minX)} {F(maxY - minY)}\" width=\"1200\" height=\"{F(1200 * (maxY - minY) / (maxX - minX))}\">");
        sb.AppendLine($"<title>{EscapeXml(name)}</title>");
        sb.AppendLine($"<rect x=\"{F(minX)}\" y=\"{F(-maxY)}\" width=\"{F(maxX - minX)}\" height=\"{F(maxY - minY)}\" fill=\"#000000\"/>");
        if (map.Length > 0)
        {
            sb.Append("<path fill=\"#4DB6FF\" d=\"");
            foreach (var p in map) sb.Append($"M{F(p.X - 30)} {F(-p.Y - 30)}h60v60h-60z");
            sb.AppendLine("\"/>");
        }
        if (path.Length > 0)
        {
            float w = Math.Max(20f, (maxX - minX) / 400f);
            sb.AppendLine($"<polyline fill=\"none\" stroke=\"#00E676\" stroke-width=\"{F(w)}\" points=\"{string.Join(" ", path.Select(p => F(p.X) + "," + F(-p.Y)))}\"/>");
            sb.AppendLine($"<circle cx=\"{F(path[0].X)}\" cy=\"{F(-path[0].Y)}\" r=\"{F(w * 4)}\" fill=\"#FFB800\"/>");
            sb.AppendLine($"<rect x=\"{F(path[^1].X - w * 4)}\" y=\"{F(-path[^1].Y - w * 4)}\" width=\"{F(w * 8)}\" height=\"{F(w * 8)}\" fill=\"#FF3B30\"/>");
        }
        sb.AppendLine("</svg>");
        File.WriteAllText(filename, sb.ToString());
    }

    private static void WriteTopDownPng(string filename, SequenceResult result, string name, bool includeMap, bool includeTrajectory) =>
        DrawTopDownPng(filename, name, result.MapDensityPreview, result.Trajectory.Select(p => new Vector2(p.Pose.T.X, p.Pose.T.Y) / 1000f).ToList(), includeMap, includeTrajectory);

    private static void WriteExactScaleDensityTiles(string dir, SequenceResult result, string name) =>
        WriteExactScaleDensityTiles(dir, name, result.MapDensityPreview);

    /// <summary>
    /// One pixel is one ZSpanCellMeters cell, +Y up, on white. Tiles are TilePixels square and named
    /// &lt;name&gt;_zspan_0p2m_x&lt;tx&gt;_y&lt;ty&gt;.png, where tile (tx, ty) starts at
    /// (tx, ty) · TilePixels · ZSpanCellMeters metres; &lt;name&gt;_tiles.csv lists each tile's
    /// file and the world rectangle it covers.
    /// </summary>
    private static void WriteExactScaleDensityTiles(string dir, string name, IReadOnlyList<TopDownDensityPoint> cells)
    {
        const int TilePixels = 512;
        if (cells == null || cells.Count == 0) return;
        Directory.CreateDirectory(dir);
        var index = new StringBuilder("file,min_x_m,min_y_m,max_x_m,max_y_m\n");
        foreach (var tile in cells.GroupBy(c => (X: (int)Math.Floor(c.XYMeters.X / ZSpanCellMeters / TilePixels), Y: (int)Math.Floor(c.XYMeters.Y / ZSpanCellMeters / TilePixels))))
        {
            using var bitmap = new Bitmap(TilePixels, TilePixels, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(bitmap)) g.Clear(Color.White);
            foreach (var c in tile)
            {
                int px = (int)Math.Floor(c.XYMeters.X / ZSpanCellMeters) - tile.Key.X * TilePixels;
                int py = TilePixels - 1 - ((int)Math.Floor(c.XYMeters.Y / ZSpanCellMeters) - tile.Key.Y * TilePixels);
                if (px >= 0 && px < TilePixels && py >= 0 && py < TilePixels)
                    bitmap.SetPixel(px, py, DensityColor(c));
            }
            string file = $"{name}_zspan_0p2m_x{tile.Key.X}_y{tile.Key.Y}.png";
            bitmap.Save(Path.Combine(dir, file), ImageFormat.Png);
            float side = TilePixels * ZSpanCellMeters;
            index.AppendLine(string.Join(",", Csv(file), F(tile.Key.X * side), F(tile.Key.Y * side), F((tile.Key.X + 1) * side), F((tile.Key.Y + 1) * side)));
        }
        File.WriteAllText(Path.Combine(dir, name + "_tiles.csv"), index.ToString());
    }

    /// <summary>
    /// A cell's shade from its Z span, as summary.md tells: white at 0 m, black at ZSpanBlackMeters
    /// and above, so walls come out dark and floor or ceiling cells light.
    /// </summary>
    private static Color DensityColor(TopDownDensityPoint cell)
    {
        int v = (int)(255 * (1 - Clamp01(cell.ZSpanMeters / ZSpanBlackMeters)));
        return Color.FromArgb(255, v, v, v);
    }

    /// <summary>
    /// FNV-1a over the UTF-16 code units, so a name gives the same value in every run and on every
    /// platform, unlike string.GetHashCode.
    /// </summary>
    private static int StableHash(string text)
    {
        uint hash = 2166136261;
        foreach (char c in text ?? "")
            hash = unchecked((hash ^ c) * 16777619);
        return unchecked((int)hash);
    }

    /// <summary>
    /// The local map in the target colour, with the scan before (orange) or after (green)
    /// registration, as for the other before/after views.
    /// </summary>
    private static IEnumerable<PlyPoint> ScanToLocalmapBeforePoints(ScanToLocalmapVizRecord viz)
    {
        foreach (var p in viz.Map) yield return new PlyPoint(p, 77, 182, 255);
        foreach (var p in viz.ScanBefore) yield return new PlyPoint(p, 255, 184, 0);
    }

    private static IEnumerable<PlyPoint> ScanToLocalmapAfterPoints(ScanToLocalmapVizRecord viz)
    {
        foreach (var p in viz.Map) yield return new PlyPoint(p, 77, 182, 255);
        foreach (var p in viz.ScanAfter) yield return new PlyPoint(p, 0, 230, 118);
    }

    /// <summary>
    /// The trajectory's X and Y in metres, the unit of the density cells it is drawn with.
    /// </summary>
    private static List<Vector2> ReadTrajectoryTopDownCsv(string filename) =>
        ReadExistingTrajectoryCsv(filename).Select(p => new Vector2(p.Point.X, p.Point.Y) / 1000f).ToList();

    private static List<TopDownDensityPoint> Read3DMapTopDownDensityPoints(string filename) =>
        DensityCells(Read3DMapPlyPoints(filename, int.MaxValue).Select(p => (p, 1)));

    /// <summary>
    /// Top-down PNG, 1200 px square, +Y up, in metres, on white: the z-span cells (walls dark) and
    /// the trajectory in green from the start (orange) to the end (red), with the name, metric axes
    /// and a 1 m bar.
    /// </summary>
    private static void DrawTopDownPng(string filename, string name, IReadOnlyList<TopDownDensityPoint> cells, IReadOnlyList<Vector2> trajectory, bool includeMap, bool includeTrajectory)
    {
        cells = includeMap && cells != null ? cells : Array.Empty<TopDownDensityPoint>();
        trajectory = includeTrajectory && trajectory != null ? trajectory : Array.Empty<Vector2>();
        var extent = cells.Select(c => c.XYMeters).Concat(trajectory).Where(p => float.IsFinite(p.X) && float.IsFinite(p.Y)).ToArray();
        if (extent.Length == 0) return;
        float minX = extent.Min(p => p.X), maxX = extent.Max(p => p.X), minY = extent.Min(p => p.Y), maxY = extent.Max(p => p.Y);
        // At least 1 m of padding, so a single point or a straight path still has room around it.
        float pad = Math.Max(1f, Math.Max(maxX - minX, maxY - minY) * 0.05f);
        minX -= pad; maxX += pad; minY -= pad; maxY += pad;
        float scale = Math.Min(1080f / (maxX - minX), 1080f / (maxY - minY));
        PointF ToPixel(Vector2 p) => new PointF(60 + (p.X - minX) * scale, 1140 - (p.Y - minY) * scale);

        using var bitmap = new Bitmap(1200, 1200, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(bitmap))
        {
            g.Clear(Color.White);
            float cellPx = Math.Max(1f, ZSpanCellMeters * scale);
            foreach (var c in cells)
            {
                var p = ToPixel(c.XYMeters);
                using var brush = new SolidBrush(DensityColor(c));
                g.FillRectangle(brush, p.X - cellPx / 2, p.Y - cellPx / 2, cellPx, cellPx);
            }
            if (trajectory.Count > 0)
            {
                var points = trajectory.Select(ToPixel).ToArray();
                using var pen = new Pen(Color.FromArgb(0, 230, 118), 3f);
                if (points.Length > 1) g.DrawLines(pen, points);
                using var start = new SolidBrush(Color.FromArgb(255, 184, 0));
                using var end = new SolidBrush(Color.FromArgb(255, 59, 48));
                g.FillEllipse(start, points[0].X - 6, points[0].Y - 6, 12, 12);
                g.FillRectangle(end, points[^1].X - 6, points[^1].Y - 6, 12, 12);
            }
            using var font = new Font(FontFamily.GenericSansSerif, 14, FontStyle.Bold, GraphicsUnit.Pixel);
            using var text = new SolidBrush(Color.FromArgb(40, 40, 40));
            g.DrawString(name, font, text, 12, 10);
            using var barPen = new Pen(text, 3f);
            g.DrawLine(barPen, 12, 1180, 12 + scale, 1180);
            g.DrawString("1 m", font, text, 18 + scale, 1170);
            // Metric axes along the bottom and left of the plot, a tick and its metres every step.
            using var axisPen = new Pen(text, 1f);
            g.DrawLines(axisPen, new[] { new PointF(60, 60), new PointF(60, 1140), new PointF(1140, 1140) });
            float step = new[] { 1f, 2f, 5f, 10f, 20f, 50f, 100f, 200f, 500f }.FirstOrDefault(s => s * scale >= 80, 1000f);
            for (float v = MathF.Ceiling(minX / step) * step; v <= minX + 1080f / scale; v += step)
            {
                g.DrawLine(axisPen, ToPixel(new Vector2(v, minY)), ToPixel(new Vector2(v, minY)) + new SizeF(0, 6));
                g.DrawString(F(v), font, text, ToPixel(new Vector2(v, minY)).X - 8, 1148);
            }
            for (float v = MathF.Ceiling(minY / step) * step; v <= minY + 1080f / scale; v += step)
            {
                g.DrawLine(axisPen, ToPixel(new Vector2(minX, v)), ToPixel(new Vector2(minX, v)) - new SizeF(6, 0));
                g.DrawString(F(v), font, text, 4, ToPixel(new Vector2(minX, v)).Y - 8);
            }
            g.DrawString("x, y [m]", font, text, 1080, 1170);
        }
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(filename)) ?? ".");
        bitmap.Save(filename, ImageFormat.Png);
    }

    /// <summary>
    /// metrics.csv rows keyed by their sequence column; a missing file gives no rows.
    /// </summary>
    private static Dictionary<string, Dictionary<string, string>> ReadExistingMetricsBySequence(string filename)
    {
        var rows = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        if (!File.Exists(filename)) return rows;
        var lines = File.ReadAllLines(filename);
        if (lines.Length == 0) return rows;
        var header = SplitCsvLine(lines[0]);
        foreach (var line in lines.Skip(1).Where(l => !string.IsNullOrWhiteSpace(l)))
        {
            var values = SplitCsvLine(line);
            var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < header.Count && i < values.Count; i++) row[header[i]] = values[i];
            if (row.TryGetValue("sequence", out var sequence)) rows[sequence] = row;
        }
        return rows;
    }

    /// <summary>
    /// Splits one CSV line as Csv writes it: quoted fields may hold commas, and "" is a quote.
    /// </summary>
    private static List<string> SplitCsvLine(string line)
    {
        var fields = new List<string>();
        var field = new StringBuilder();
        bool quoted = false;
        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (quoted && c == '"' && i + 1 < line.Length && line[i + 1] == '"') { field.Append('"'); i++; }
            else if (c == '"') quoted = !quoted;
            else if (c == ',' && !quoted) { fields.Add(field.ToString()); field.Clear(); }
            else field.Append(c);
        }
        fields.Add(field.ToString());
        return fields;
    }

    /// <summary>
    /// World points of a .3dlm map (the layout of Lidar3DMap.Save3DMap): each keyframe's raw cloud,
    /// or its reduced cloud when the raw one is empty, moved by the keyframe pose; evenly strided
    /// down to at most maxPoints.
    /// </summary>
    internal static List<Vector3> Read3DMapPlyPoints(string filename, int maxPoints)
    {
        var points = new List<Vector3>();
        using (var r = new BinaryReader(File.OpenRead(filename), Encoding.ASCII))
        {
            if (Encoding.ASCII.GetString(r.ReadBytes(4)) != "3DLM" || r.ReadInt32() != 1)
                throw new InvalidDataException("not a version 1 .3dlm map: " + filename);
            int keyframes = r.ReadInt32();
            for (int k = 0; k < keyframes; k++)
            {
                r.ReadInt32(); r.ReadInt32();
                var frame = new DetourDance.Lidar3DSLAM.Lidar3DKeyframe
                {
                    x = r.ReadSingle(), y = r.ReadSingle(), z = r.ReadSingle(),
                    roll = r.ReadSingle(), alt = r.ReadSingle(), th = r.ReadSingle()
                };
                r.ReadBytes(4 + 4 + 1 + 1);
                var raw = ReadCloud(r);
                var reduced = ReadCloud(r);
                var pose = frame.QT;
                foreach (var p in raw.Length > 0 ? raw : reduced)
                {
                    var world = pose.Transform(p);
                    if (IsFinite(world)) points.Add(world);
                }
            }
        }
        if (points.Count <= maxPoints) return points;
        float step = points.Count / (float)maxPoints;
        return Enumerable.Range(0, maxPoints).Select(i => points[Math.Min(points.Count - 1, (int)(i * step))]).ToList();

        static Vector3[] ReadCloud(BinaryReader r)
        {
            var cloud = new Vector3[r.ReadInt32()];
            for (int i = 0; i < cloud.Length; i++) cloud[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            return cloud;
        }
    }

    /// <summary>
    /// Frame index and position (mm) of each row of a trajectory CSV as WriteTrajectoryCsv writes
    /// it; a missing file gives no rows.
    /// </summary>
    private static List<(int Frame, Vector3 Point)> ReadExistingTrajectoryCsv(string filename)
    {
        var rows = new List<(int Frame, Vector3 Point)>();
        if (!File.Exists(filename)) return rows;
        var lines = File.ReadAllLines(filename);
        if (lines.Length == 0) return rows;
        var header = SplitCsvLine(lines[0]);
        int fi = header.IndexOf("frame_index"), xi = header.IndexOf("x_mm"), yi = header.IndexOf("y_mm"), zi = header.IndexOf("z_mm");
        if (fi < 0 || xi < 0 || yi < 0 || zi < 0) return rows;
        foreach (var line in lines.Skip(1))
        {
            var v = SplitCsvLine(line);
            if (v.Count <= Math.Max(Math.Max(fi, xi), Math.Max(yi, zi))) continue;
            if (int.TryParse(v[fi], NumberStyles.Integer, CultureInfo.InvariantCulture, out int frame)
                && float.TryParse(v[xi], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                && float.TryParse(v[yi], NumberStyles.Float, CultureInfo.InvariantCulture, out float y)
                && float.TryParse(v[zi], NumberStyles.Float, CultureInfo.InvariantCulture, out float z))
                rows.Add((frame, new Vector3(x, y, z)));
        }
        return rows;
    }

    /// <summary>
    /// Adds the viewer-relative path of a PLY under the result root when that file exists.
    /// </summary>
    private static void AddExistingPlyIfPresent(string root, Dictionary<string, string> plys, string key, string relativePath)
    {
        if (File.Exists(Path.Combine(root, relativePath.Replace('/', Path.DirectorySeparatorChar))))
            plys[key] = "../" + relativePath;
    }

    private static string MetricString(Dictionary<string, string>? row, string column) =>
        row != null && row.TryGetValue(column, out var value) ? value : "";

    private static int MetricInt(Dictionary<string, string>? row, string column, int fallback) =>
        int.TryParse(MetricString(row, column), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : fallback;

    /// <summary>
    /// The metrics a scene of the viewer page shows, under the page's names, from the metrics.csv
    /// columns; a missing row or column gives null.
    /// </summary>
    private static object ExistingMetricObject(Dictionary<string, string>? row)
    {
        double? M(string column) =>
            double.TryParse(MetricString(row, column), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? Round(value) : null;
        return new
        {
            coarseMinScore = M("coarse_min_score"),
            coarseAvgMs = M("coarse_avg_ms"),
            scanPreprocessP95Ms = M("scan_preprocess_p95_ms"),
            scanLoadP95Ms = M("scan_load_p95_ms"),
            projection2dSamples = M("projection2d_samples"),
            projection2dLowConfidence = M("projection2d_low_confidence"),
            projection2dMinPoints = M("projection2d_min_points"),
            projection2dP95Ms = M("projection2d_total_p95_ms"),
            semanticMaskSamples = M("semantic_mask_samples"),
            semanticMaskFiltered = M("semantic_mask_filtered_points"),
            semanticMaskP95Ms = M("semantic_mask_p95_ms"),
            semanticMaskProbeFiltered = M("semantic_mask_probe_filtered"),
            semanticMaskProbeTagged = M("semantic_mask_probe_tagged"),
            scanregP95Ms = M("scanreg_p95_ms"),
            exportPreprocessP95Ms = M("export_preprocess_p95_ms"),
            exportLoadP95Ms = M("export_load_p95_ms"),
            exportScanregP95Ms = M("export_scanreg_p95_ms"),
            exportStepP95Ms = M("export_step_p95_ms"),
            loopCandidate = M("loop_candidate"),
            loopAccepted = M("loop_accepted"),
            loopCorrectionApplied = M("loop_correction_applied"),
            loopScore = M("loop_score"),
            loopRmse = M("loop_rmse"),
            loopEndpointMm = M("loop_endpoint_t_mm"),
            loopDriftMm = M("loop_drift_mm"),
            localmapMinScore = M("localmap_min_score"),
            localmapP95Ms = M("localmap_p95_ms"),
            localmapBuildMs = M("localmap_build_ms"),
            localmapCoarseMs = M("localmap_coarse_ms"),
            localmapFineMs = M("localmap_fine_ms"),
            selfTuneIterMs = M("localmap_self_iter_avg_ms"),
            selfTuneQualityBefore = M("localmap_quality_before"),
            selfTuneQualityAfter = M("localmap_quality_after"),
            selfTuneQualityVoxels = M("localmap_quality_voxels"),
            scanToLocalmapP95Ms = M("scan_to_localmap_p95_ms"),
            scanToLocalmapIterMs = M("scan_to_localmap_iter_avg_ms"),
            scanToLocalmapBeforeRmse = M("scan_to_localmap_before_rmse"),
            scanToLocalmapAfterRmse = M("scan_to_localmap_after_rmse"),
            scanToLocalmapMinScore = M("scan_to_localmap_min_score"),
            randomMinScore = M("random_localmap_min_score"),
            randomP95Ms = M("random_localmap_p95_ms")
        };
    }
}
