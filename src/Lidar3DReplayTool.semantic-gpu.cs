/*
 * Draws point clouds to PNG images, loads plugin assemblies, and runs per-frame semantic and
 * scan-registration benchmark passes that add counters and timings into a SequenceResult. The
 * semantic smoke pass labels the current scan against the previous one, then masks the labelled
 * points. The mask probe does the same with synthetic labels. Both GPU benchmarks register the
 * same downsampled scan twice, once with a CPU queryer and once with a GPU-enabled one. They read
 * shared GPU counters before and after the GPU run, so each counter difference belongs to that one
 * pair. The plugin loader runs at most once, guarded by the shared replayPluginsLoaded flag.
 */
using System.IO.Compression;
using System.Diagnostics;
using System.Numerics;
using System.Reflection;
using DetourCore;
using DetourCore.Algorithms;
using DetourCore.Debug;
using DetourDance;
using DetourDance.Lidar3DSLAM;
using static DetourDance.Lidar3DSLAM.Lidar3DOdometry;

namespace DetourLite;

internal static partial class Lidar3DReplayTool
{
    /// <summary>
    /// Plots a top-down view of points in X/Y, colouring each point by its label and adding a
    /// legend. The view bounds come from the 2nd and 98th percentiles of each axis, so a few far
    /// outliers do not shrink the plot.
    /// </summary>
    private static void WriteSemanticTopDownPng(
        string filename,
        string title,
        Vector3[] xyzMm,
        DetourDance.Lidar3DSLAM.CloudPointLabel[] labels)
    {
        if (xyzMm == null || xyzMm.Length == 0) return;
        float[] x = xyzMm.Select(p => p.X).OrderBy(v => v).ToArray();
        float[] y = xyzMm.Select(p => p.Y).OrderBy(v => v).ToArray();
        // Picks the element at fraction q of a sorted array, with the index clamped into range.
        // For 1000 values, q=0.02 gives index 20 and q=0.98 gives index 980.
        float Pct(float[] a, double q) => a[Math.Max(0, Math.Min(a.Length - 1, (int)(a.Length * q)))];
        float minX = Pct(x, 0.02), maxX = Pct(x, 0.98), minY = Pct(y, 0.02), maxY = Pct(y, 0.98);
        // Adds a margin of 6% of each span, and at least 500, on both sides. A 10000-wide span
        // gets 600 added to each end.
        float mx = Math.Max(500, (maxX - minX) * 0.06f), my = Math.Max(500, (maxY - minY) * 0.06f);
        minX -= mx;
        maxX += mx;
        minY -= my;
        maxY += my;
        if (minX >= maxX || minY >= maxY) return;
        // One scale is used for both axes, so the shape is not stretched. The larger span fits
        // into 1080 px, and the 60 px offsets centre it on the 1200 px canvas. A 21600 span gives
        // 0.05 px per unit.
        float scale = Math.Min(1080.0f / (maxX - minX), 1080.0f / (maxY - minY));
        using var bitmap = new System.Drawing.Bitmap(1200, 1200, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using (var g = System.Drawing.Graphics.FromImage(bitmap))
        {
            g.Clear(System.Drawing.Color.White);
            using var font = new System.Drawing.Font(System.Drawing.FontFamily.GenericSansSerif, 13, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Pixel);
            using var shadow = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(240, 20, 24, 30));
            g.DrawString(title, font, shadow, 12, 10);
            var brushes = SemanticLabelColors.Select(c => new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(235, c.r, c.g, c.b))).ToArray();
            try
            {
                for (int i = 0; i < xyzMm.Length; i++)
                {
                    float px = 60 + (xyzMm[i].X - minX) * scale;
                    // Y is flipped so that positive Y points up. 1140 is the canvas height minus
                    // the 60 px border.
                    float py = 1140 - (xyzMm[i].Y - minY) * scale;
                    // Points trimmed by the percentile window can fall off the canvas and are
                    // skipped rather than clipped.
                    if (px < 0 || px >= 1200 || py < 0 || py >= 1200)
                        continue;
                    // A point past the end of labels, or any point when labels is null, is drawn
                    // with palette entry 0.
                    int label = labels != null && i < labels.Length ? (byte)labels[i] : 0;
                    if (label < 0 || label >= brushes.Length) label = 0;
                    g.FillRectangle(brushes[label], px, py, 2, 2);
                }
                // Each legend name is drawn with the brush at the same index in the colour
                // palette.
                for (int i = 0; i < SemanticLabelNames.Length; i++)
                {
                    g.FillRectangle(brushes[i], 12, 34 + i * 18, 12, 12);
                    g.DrawString(SemanticLabelNames[i], font, shadow, 30, 32 + i * 18);
                }
            }
            finally
            {
                // Disposes the per-colour brushes even if drawing throws.
                foreach (var brush in brushes) brush.Dispose();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(filename) ?? ".");
            bitmap.Save(filename, System.Drawing.Imaging.ImageFormat.Png);
        }
    }
    
    /// <summary>
    /// Overlays two 2D point sets on one canvas. Unlike the semantic plot, the bounds are the full
    /// min/max of both sets together, with no percentile trimming and no margin.
    /// </summary>
    private static void WritePlanar2DComparisonPng(string filename, string title, Vector2[] deepPointsMm, Vector2[] geoPointsMm)
    {
        if (deepPointsMm == null) deepPointsMm = Array.Empty<Vector2>();
        if (geoPointsMm == null) geoPointsMm = Array.Empty<Vector2>();
        // Null sets are treated as empty, and nothing is written when both are empty.
        if (deepPointsMm.Length == 0 && geoPointsMm.Length == 0) return;
        float minX = float.MaxValue, maxX = float.MinValue, minY = float.MaxValue, maxY = float.MinValue;
        foreach (var p in deepPointsMm.Concat(geoPointsMm))
        {
            if (p.X < minX) minX = p.X;
            if (p.X > maxX) maxX = p.X;
            if (p.Y < minY) minY = p.Y;
            if (p.Y > maxY) maxY = p.Y;
        }
        // A zero span on an axis is widened to 1 so the scale stays finite. If every X is equal,
        // maxX becomes minX+1, and Math.Min then lets the Y span set the scale.
        if (minX >= maxX) maxX = minX + 1;
        if (minY >= maxY) maxY = minY + 1;
        float scale = Math.Min(1080.0f / (maxX - minX), 1080.0f / (maxY - minY));
        using var bitmap = new System.Drawing.Bitmap(1200, 1200, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using (var g = System.Drawing.Graphics.FromImage(bitmap))
        {
            g.Clear(System.Drawing.Color.White);
            using var font = new System.Drawing.Font(System.Drawing.FontFamily.GenericSansSerif, 13, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Pixel);
            using var shadow = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(240, 20, 24, 30));
            using var gray = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(160, 150, 158, 166));
            using var blue = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(235, 0, 90, 220));
            g.DrawString($"{title}  deep(blue)={deepPointsMm.Length} geo(gray)={geoPointsMm.Length}", font, shadow, 12, 10);
            // The gray points are drawn first and larger (4 px), and the blue points are drawn on
            // top at 2.6 px, so blue points that sit on gray ones stay visible.
            foreach (Vector2 point in geoPointsMm)
                g.FillRectangle(gray, 60 + (point.X - minX) * scale, 1140 - (point.Y - minY) * scale, 4, 4);
            foreach (Vector2 point in deepPointsMm)
                g.FillRectangle(blue, 60 + (point.X - minX) * scale, 1140 - (point.Y - minY) * scale, 2.6f, 2.6f);
            Directory.CreateDirectory(Path.GetDirectoryName(filename) ?? ".");
            bitmap.Save(filename, System.Drawing.Imaging.ImageFormat.Png);
        }
    }

    /// <summary>
    /// The flag is set before any loading, so a later call does nothing even if a plugin failed.
    /// </summary>
    private static void LoadReplayPlugins()
    {
        if (replayPluginsLoaded) return;
        replayPluginsLoaded = true;
        // Searches a plugins folder under the application base and one under the working
        // directory. Paths are compared case-insensitively so the same folder is searched once,
        // and folders that do not exist are dropped.
        var roots = new[]
        {
            Path.Combine(AppContext.BaseDirectory, "plugins"),
            Path.Combine(Directory.GetCurrentDirectory(), "plugins")
        }.Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase).Where(Directory.Exists);
        var loaded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string root in roots)
        {
            foreach (string file in Directory.GetFiles(root, "*Plugin.dll", SearchOption.AllDirectories))
            {
                // Duplicates are found by file name alone. The first DLL with a given name wins,
                // and same-named copies in other folders or subfolders are skipped.
                if (!loaded.Add(Path.GetFileName(file))) continue;
                try
                {
                    var asm = Assembly.LoadFrom(file);
                    // The entry point must be an exported type named Plugin with a static,
                    // parameterless Main that returns void. Assemblies without one are loaded but
                    // nothing is invoked.
                    var main = asm.GetExportedTypes().FirstOrDefault(p => p.Name == "Plugin")?
                        .GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic)
                        .FirstOrDefault(m => m.Name == "Main" && m.ReturnType == typeof(void) && m.GetParameters().Length == 0);
                    if (main != null)
                    {
                        Console.WriteLine($"replay3d: loading plugin {file}");
                        main.Invoke(null, null);
                    }
                }
                catch (Exception e)
                {
                    // A failure in one plugin is logged and the loop goes on to the remaining
                    // files.
                    Console.WriteLine($"replay3d: plugin {file} failed: {e.Message}");
                }
            }
        }
    }
    /// <summary>
    /// Labels points of current that disagree with previous under currentToPrevious, masks those
    /// points, and adds the counts and latency to result.
    /// </summary>
    private static void RunSemanticResidualSmoke(Vector3[] previous, Vector3[] current, QT_Transform currentToPrevious, Options options, SequenceResult result, List<double> totalTimes)
    {
        previous ??= Array.Empty<Vector3>();
        current ??= Array.Empty<Vector3>();
        var label = Lidar3DTemporalResidualSemantic.Label(
            previous,
            current,
            currentToPrevious,
            new TemporalResidualSemantic3DOptions
            {
                MovableResidualMm = options.SemanticResidualMovableMm,
                DynamicResidualMm = Math.Max(options.SemanticResidualDynamicMm, options.SemanticResidualMovableMm),
                MaxCandidateRatio = 0.45f,
                MaxLabeledRatio = 0.30f
            });
        int maskFiltered = 0;
        double preprocessMs = 0;
        double maskMs = 0;
        bool maskReverted = false;
        // Preprocessing and masking run only when labelling was accepted and found something.
        // Otherwise their times stay zero and maskFiltered stays 0.
        if (!label.Rejected && (label.DynamicCount > 0 || label.MovableCount > 0))
        {
            var adapter = new Lidar3DProjection2DAdapter();
            var pre = adapter.Preprocess(current, label.Labels, label.Confidence);
            var masked = Lidar3DSemanticMask.Apply(
                NewAllValidMask(current.Length),
                pre,
                options: new SemanticStaticMask3DOptions
                {
                    MinRemainingPoints = options.SemanticMaskMinRemainingPoints
                });
            maskFiltered = masked.FilteredCount;
            preprocessMs = pre.ElapsedMs;
            maskMs = masked.ElapsedMs;
            maskReverted = masked.Reverted;
        }
        // The latency checked against the threshold is the sum of the label, preprocess and mask
        // times.
        double ms = label.ElapsedMs + preprocessMs + maskMs;
        bool slow = ms > options.SemanticResidualLatencyThresholdMs;
        result.SemanticResidualSamples++;
        if (slow) result.SemanticResidualSlow++;
        // A sample counts once as rejected whether the labeller rejected it or the mask reverted.
        if (label.Rejected || maskReverted) result.SemanticResidualRejected++;
        result.SemanticResidualCandidates += label.CandidateCount;
        result.SemanticResidualDynamicPoints += label.DynamicCount;
        result.SemanticResidualMovablePoints += label.MovableCount;
        result.SemanticResidualMaskFiltered += maskFiltered;
        totalTimes.Add(ms);
        if (options.Verbose)
        {
            Console.WriteLine($"    semantic-residual: candidates={label.CandidateCount}, clusters={label.AcceptedClusters}/{label.RejectedClusters}, dynamic={label.DynamicCount}, movable={label.MovableCount}, maskFiltered={maskFiltered}, ms={ms:0.0}, labelMs={label.ElapsedMs:0.0}, maskMs={maskMs:0.0}{(slow ? " SLOW" : "")}{(label.Rejected ? " REJECTED " + label.Reason : "")}{(maskReverted ? " MASK_REVERTED" : "")}");
        }
    }

    /// <summary>
    /// Exercises the mask path with synthetic labels and returns how many labels were set and how
    /// many points the mask filtered.
    /// </summary>
    private static (int Applied, int Filtered) RunSemanticMaskProbe(Vector3[] xyz, Lidar3DProjection2DAdapter adapter, Options options)
    {
        // The cloud must have more than MinRemainingPoints + 4 points.
        if (xyz == null || xyz.Length <= options.SemanticMaskMinRemainingPoints + 4) return (0, 0);
        // Labels at most 24 points and always leaves at least MinRemainingPoints + 1 points
        // unlabelled. With 1000 points and a minimum of 100, modified is 24 and stride is 41,
        // giving indices 0, 41, …, 943.
        int modified = Math.Min(24, xyz.Length - options.SemanticMaskMinRemainingPoints - 1);
        if (modified <= 0) return (0, 0);
        var labels = new CloudPointLabel[xyz.Length];
        int stride = Math.Max(1, xyz.Length / modified);
        int applied = 0;
        for (int k = 0; k < modified; k++)
        {
            int index = Math.Min(xyz.Length - 1, k * stride);
            // Cycles Dynamic, Movable, Noise. Every other point keeps the default enum value.
            labels[index] = (k % 3) switch
            {
                0 => CloudPointLabel.Dynamic,
                1 => CloudPointLabel.Movable,
                _ => CloudPointLabel.Noise
            };
            applied++;
        }
        var pre = adapter.Preprocess(xyz, labels);
        var masked = Lidar3DSemanticMask.Apply(NewAllValidMask(xyz.Length), pre, options: new SemanticStaticMask3DOptions
        {
            MinRemainingPoints = options.SemanticMaskMinRemainingPoints
        });
        return (applied, masked.FilteredCount);
    }

    /// <summary>
    /// Returns a mask with every entry set to 1. A negative length gives an empty mask.
    /// </summary>
    private static byte[] NewAllValidMask(int length)
    {
        var mask = new byte[Math.Max(0, length)];
        for (int i = 0; i < mask.Length; i++) mask[i] = 1;
        return mask;
    }

    /// <summary>
    /// Times the same registration on the CPU and on the GPU and records the speedup, fallbacks and
    /// disagreement.
    /// </summary>
    private static void RunScanRegGpuBenchmark(Vector3[] previous, Vector3[] current, Options options, SequenceResult result, List<double> cpuTimes, List<double> gpuTimes)
    {
        Vector3[] xyz = Downsample(current, 350, options.MaxPoints, 200000);
        // Pairs where either cloud has fewer than 256 points are skipped without counting a
        // comparison.
        if (xyz.Length < 256 || previous.Length < 256) return;
        int[] features = Enumerable.Repeat(1, xyz.Length).ToArray();
        bool gpuReady = GPU.TryStartILGPU();
        // The two queryers are built from the same previous cloud and differ only in the last
        // argument, which enables GPU use.
        var cpuQueryer = new BenchmarkPointQueryer(previous, options.MaxPoints, 450, true, false);
        var gpuQueryer = new BenchmarkPointQueryer(previous, options.MaxPoints, 450, true, gpuReady);
        bool gpuPrepared = gpuReady && PrepareScanRegGpu(gpuQueryer, options.MaxPoints);
        // Snapshots the shared counters. The differences taken after the GPU run give this pair's
        // usage.
        int usedBefore = gpu_coor_used;
        int fallbackBefore = gpu_coor_fallback;
        Stopwatch cpuSw = Stopwatch.StartNew();
        var cpuResult = RegisterScan(cpuQueryer, xyz, features, QT_Transform.Zero, 8, 2, false);
        cpuSw.Stop();
        Stopwatch gpuSw = Stopwatch.StartNew();
        var gpuResult = RegisterScan(gpuQueryer, xyz, features, QT_Transform.Zero, 8, 2, false);
        gpuSw.Stop();
        int gpuUsed = gpu_coor_used - usedBefore;
        int gpuFallback = gpu_coor_fallback - fallbackBefore;
        // Speedup is CPU time over GPU time, and 0 when the GPU time is zero. For example, 40 ms
        // over 10 ms gives 4.00x.
        double speedup = gpuSw.Elapsed.TotalMilliseconds > 0 ? cpuSw.Elapsed.TotalMilliseconds / gpuSw.Elapsed.TotalMilliseconds : 0;
        float dT = (gpuResult.qt.T - cpuResult.qt.T).Length();
        float scoreDelta = gpuResult.score - cpuResult.score;
        bool slow = gpuSw.Elapsed.TotalMilliseconds > options.ScanRegLatencyThresholdMs;
        // The pair counts as a fallback if GPU preparation failed or the GPU path never
        // incremented its counter.
        bool fallbackPair = gpuUsed <= 0 || !gpuPrepared;
        // The results mismatch when the translations differ by more than 500 or the GPU score is
        // more than 0.15 below the CPU score.
        bool mismatch = dT > 500 || scoreDelta < -0.15f;
        result.GpuScanRegComparisons++;
        // Negative counter differences are clamped to zero before they are added.
        result.GpuScanRegUsed += Math.Max(0, gpuUsed);
        result.GpuScanRegFallbacks += Math.Max(0, gpuFallback);
        if (fallbackPair) result.GpuScanRegFallbackPairs++;
        if (slow) result.GpuScanRegSlow++;
        if (mismatch) result.GpuScanRegMismatches++;
        cpuTimes.Add(cpuSw.Elapsed.TotalMilliseconds);
        gpuTimes.Add(gpuSw.Elapsed.TotalMilliseconds);
        Console.WriteLine($"    scanreg-gpu: cpuMs={cpuSw.Elapsed.TotalMilliseconds:0.0}, gpuMs={gpuSw.Elapsed.TotalMilliseconds:0.0}, speedup={speedup:0.00}x, gpuReady={gpuReady}, gpuPrepared={gpuPrepared}, gpuUsed={gpuUsed}, fallback={gpuFallback}, cpuScore={cpuResult.score:0.000}, gpuScore={gpuResult.score:0.000}, dT={dT:0.0}{(fallbackPair ? " GPU_FALLBACK" : "")}{(slow ? " SLOW" : "")}{(mismatch ? " MISMATCH" : "")}");
    }
    #region Mixed GPU ScanReg benchmark

    /// <summary>
    /// Same comparison as above, but with mixed feature types and a plane-based queryer, and only
    /// while the experimental mixed GPU flag is on.
    /// </summary>
    private static void RunScanRegMixedGpuBenchmark(Vector3[] previous, Vector3[] current, Options options, SequenceResult result, List<double> cpuTimes, List<double> gpuTimes)
    {
        Vector3[] xyz = Downsample(current, 300, options.MaxPoints, 200000);
        if (xyz.Length < 1200 || previous.Length < 1200) return;

        int[] features = MixedFeatureTypes(xyz);
        bool gpuReady = GPU.TryStartILGPU();
        var cpuQueryer = new BenchmarkMixedQueryer(previous, options.MaxPoints, 420, false);
        var gpuQueryer = new BenchmarkMixedQueryer(previous, options.MaxPoints, 420, gpuReady);
        // Skipped unless both queryers hold at least 64 planes.
        if (cpuQueryer.planes.Length < 64 || gpuQueryer.planes.Length < 64) return;
        bool gpuPrepared = gpuReady && PrepareScanRegGpu(gpuQueryer, options.MaxPoints);
        // Usage is read from the mixed counter, while fallbacks come from the shared coordinate
        // fallback counter.
        int usedBefore = gpu_mixed_scanreg_used;
        int fallbackBefore = gpu_coor_fallback;

        var cpuSw = Stopwatch.StartNew();
        var cpuResult = RegisterScan(cpuQueryer, xyz, features, QT_Transform.Zero, 8, 2, false);
        cpuSw.Stop();

        // The flag is turned on only for the GPU run and restored in finally, even if registration
        // throws. The stopwatch also stops there.
        bool prevFlag = EnableExperimentalMixedGpuScanReg;
        var gpuSw = Stopwatch.StartNew();
        ICP3DResult gpuResult;
        try
        {
            EnableExperimentalMixedGpuScanReg = true;
            gpuResult = RegisterScan(gpuQueryer, xyz, features, QT_Transform.Zero, 8, 2, false);
        }
        finally
        {
            EnableExperimentalMixedGpuScanReg = prevFlag;
            gpuSw.Stop();
        }

        int gpuUsed = gpu_mixed_scanreg_used - usedBefore;
        int gpuFallback = gpu_coor_fallback - fallbackBefore;
        double speedup = gpuSw.Elapsed.TotalMilliseconds > 0 ? cpuSw.Elapsed.TotalMilliseconds / gpuSw.Elapsed.TotalMilliseconds : 0;
        float dT = (gpuResult.qt.T - cpuResult.qt.T).Length();
        // Relative transform between the two results. Its matrix is computed before the rotation
        // angle is measured.
        QT_Transform deltaQt = gpuResult.qt.Solve(cpuResult.qt);
        deltaQt.computeMat();
        double dRotDeg = RotationDegrees(deltaQt);
        float cpuT = cpuResult.qt.T.Length();
        float gpuT = gpuResult.qt.T.Length();
        double cpuRot = RotationDegrees(cpuResult.qt);
        double gpuRot = RotationDegrees(gpuResult.qt);
        float scoreDelta = gpuResult.score - cpuResult.score;
        bool slow = gpuSw.Elapsed.TotalMilliseconds > options.ScanRegLatencyThresholdMs;
        bool fallbackPair = gpuUsed <= 0 || !gpuPrepared;
        // The results mismatch when translation differs by more than 250, rotation by more than 2
        // degrees, or translation by more than 80 with the GPU score more than 0.22 lower. For
        // example, dT=100 with scoreDelta=-0.3 counts as a mismatch.
        bool mismatch = dT > 250 || dRotDeg > 2.0 || (dT > 80 && scoreDelta < -0.22f);

        result.MixedGpuScanRegComparisons++;
        result.MixedGpuScanRegUsed += Math.Max(0, gpuUsed);
        result.MixedGpuScanRegFallbacks += Math.Max(0, gpuFallback);
        if (fallbackPair) result.MixedGpuScanRegFallbackPairs++;
        if (slow) result.MixedGpuScanRegSlow++;
        if (mismatch) result.MixedGpuScanRegMismatches++;
        cpuTimes.Add(cpuSw.Elapsed.TotalMilliseconds);
        gpuTimes.Add(gpuSw.Elapsed.TotalMilliseconds);
        Console.WriteLine($"    scanreg-mixed-gpu: cpuMs={cpuSw.Elapsed.TotalMilliseconds:0.0}, gpuMs={gpuSw.Elapsed.TotalMilliseconds:0.0}, speedup={speedup:0.00}x, gpuReady={gpuReady}, gpuPrepared={gpuPrepared}, mixedUsed={gpuUsed}, fallback={gpuFallback}, cpuScore={cpuResult.score:0.000}, gpuScore={gpuResult.score:0.000}, cpuT={cpuT:0.0}, gpuT={gpuT:0.0}, cpuRot={cpuRot:0.00}, gpuRot={gpuRot:0.00}, dT={dT:0.0}, dRot={dRotDeg:0.00}{(fallbackPair ? " GPU_FALLBACK" : "")}{(slow ? " SLOW" : "")}{(mismatch ? " MISMATCH" : "")}");
    }
    /// <summary>
    /// Marks every third point (indices 0, 3, 6, …) as type 0 and the rest as type 1, so 7 points
    /// give 0,1,1,0,1,1,0. A null array gives an empty result.
    /// </summary>
    private static int[] MixedFeatureTypes(Vector3[] points)
    {
        int[] features = new int[points?.Length ?? 0];
        for (int i = 0; i < features.Length; i++)
            features[i] = i % 3 == 0 ? 0 : 1;
        return features;
    }
    #endregion
}
