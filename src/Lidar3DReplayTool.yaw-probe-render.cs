/*
 * Measures and redraws the output of the 3D lidar replay tool. RunScanRegYawProbe rotates real
 * frames by a known yaw and checks how much of it scan registration recovers under three probe
 * setups. It then registers consecutive frame pairs both ways and reports how far the two yaws are
 * from cancelling. It shares static ScanRegProbe* fields with Lidar3DOdometry: the code sets the
 * flags before each RegisterScan call and reads ScanRegProbeLastIters and
 * ScanRegProbeLastBreakReason after it. RenderExistingResultPngs draws top-down PNGs and density
 * tiles from saved maps and trajectories, then calls RebuildExistingResultViewer, which
 * regenerates the visual3d folder with PLY files, a manifest script and an index page.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using DetourCore.Algorithms;
using DetourDance.Lidar3DSLAM;
using static DetourDance.Lidar3DSLAM.Lidar3DOdometry;

namespace DetourLite {
    internal static partial class Lidar3DReplayTool {

        /// <summary>
        /// Runs two experiments: a synthetic test that injects a known yaw, then a forward/backward
        /// consistency test on consecutive corpus frames. Results are printed only; an unusable
        /// corpus sets ExitCode 2.
        /// </summary>
        public static void RunScanRegYawProbe(string[] args) {
            Console.WriteLine($"scanreg-yaw-probe: version {ToolVersion}");
            // The corpus directory is the first argument not starting with "--". minDistMm is
            // passed to every LoadFramePoints call.
            string corpusDir = args.FirstOrDefault(a => !a.StartsWith("--", StringComparison.Ordinal));
            float minDistMm = 1000f;
            if (string.IsNullOrWhiteSpace(corpusDir) || !Directory.Exists(corpusDir)) {
                Console.WriteLine("usage: DetourLite --scanreg-yaw-probe <corpus-dir>");
                Environment.ExitCode = 2;
                return;
            }
            // Case-insensitive ordinal sorting keeps frame order and the quarter-point indices the
            // same from run to run.
            string[] files = Directory.GetFiles(corpusDir, "*", SearchOption.AllDirectories).Where(IsSupportedFrameFile)
                .OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToArray();
            if (files.Length < 10) {
                Console.WriteLine("need at least 10 frames");
                Environment.ExitCode = 2;
                return;
            }
            WarmScanRegPath(5000);
            // configs: (name, bgIter, disableStag, relaxed, legacy)
            var configs = new[] {
                ("prod-n3", 3, false, false, false),
                ("legacy-n3", 3, false, false, true),
                ("n15-noStag", 15, true, false, false),
            };
            Console.WriteLine("trueYawDeg | identity-init recovery per config | truth-init(prod) | prod iters/breaks");
            // Each injected yaw in degrees gets one output row, averaged over the three probe
            // frames.
            float[] trueYaws = new float[] { 0.2f, 0.5f, 1f, 1.5f, 2f, 3f, 4f };
            // Frames at one quarter, one half and three quarters of the corpus; for 40 files these
            // are indices 10, 20 and 30.
            int[] indices = new int[] { files.Length / 4, files.Length / 2, files.Length * 3 / 4 };
            for (int ti = 0; ti < trueYaws.Length; ti++) {
                float trueYaw = trueYaws[ti];
                double[] sumYaw = new double[configs.Length];
                double[] sumTrans = new double[configs.Length];
                int[] sumIters = new int[configs.Length];
                // Eight buckets per config, one per break reason; a reason outside 0..7 would
                // throw here.
                int[,] breakHist = new int[configs.Length, 8];
                double sumTruth = 0; int n = 0;
                foreach (int idx in indices) {
                    Vector3[] ori = LoadFramePoints(files[idx], minDistMm);
                    // Frames with fewer than 500 points are skipped and do not count towards n.
                    if (ori.Length < 500) continue;
                    QT_Transform injection = QT_Transform.Zero;
                    // Yaw about the Z axis, converted from degrees to radians; 2 degrees gives
                    // about 0.0349 rad.
                    injection.Q = Quaternion.CreateFromAxisAngle(new Vector3(0, 0, 1), trueYaw * MathF.PI / 180f);
                    injection.computeMat();
                    Vector3[] src = new Vector3[ori.Length];
                    // The source cloud is the original moved by the inverse of the injection.
                    // Registering it against the original should therefore return a yaw near
                    // trueYaw.
                    for (int i = 0; i < ori.Length; i++) src[i] = injection.ReverseTransform(ori[i]);
                    // The target queryer is built on the untouched frame, while the source is
                    // downsampled with the same 350f and 2000 settings used in the reverse test
                    // below.
                    BenchmarkPointQueryer queryer = new BenchmarkPointQueryer(ori, 2000, 450f, false, false);
                    Vector3[] sampled = Downsample(src, 350f, 2000, 200000f);
                    int[] weights = Enumerable.Repeat(1, sampled.Length).ToArray();
                    for (int ci = 0; ci < configs.Length; ci++) {
                        ScanRegProbeDisableStagnationRevert = configs[ci].Item3;
                        ScanRegProbeRelaxedAccept = configs[ci].Item4;
                        ScanRegProbeLegacyStop = configs[ci].Item5;
                        // Every config starts from the identity transform, so the result shows how
                        // much yaw it recovers with no prior.
                        ICP3DResult r = Lidar3DOdometry.RegisterScan(queryer, sampled, weights, QT_Transform.Zero, configs[ci].Item2, 2, false);
                        sumYaw[ci] += NormalizeDegrees(YawDegrees(r.qt));
                        sumTrans[ci] += r.qt.T.Length();
                        sumIters[ci] += ScanRegProbeLastIters;
                        breakHist[ci, ScanRegProbeLastBreakReason]++;
                    }
                    // Flags are cleared so that the truth-seeded run and the whole
                    // reverse-consistency section use production settings.
                    ScanRegProbeDisableStagnationRevert = false; ScanRegProbeRelaxedAccept = false; ScanRegProbeLegacyStop = false;
                    // truth init: production config seeded with the true injection
                    ICP3DResult tr = Lidar3DOdometry.RegisterScan(queryer, sampled, weights, injection, 3, 2, false);
                    sumTruth += NormalizeDegrees(YawDegrees(tr.qt)); n++;
                }
                // A yaw row is dropped when all three probe frames had fewer than 500 points.
                if (n == 0) continue;
                // Recovery is the mean yaw divided by trueYaw, formatted as a percent; a mean of
                // 1.8 at trueYaw 2 prints 90%. The xt suffix appears only when the mean
                // translation length exceeds 1.0.
                string row = string.Join(" | ", configs.Select((c, ci) =>
                    $"{c.Item1} {sumYaw[ci] / n / trueYaw:P0}" + (sumTrans[ci] / n > 1.0 ? $" xt~{sumTrans[ci] / n:0.0}m" : "")));
                int last = configs.Length - 1;
                // Lists only non-empty buckets as r{reason}x{count}, for example "r2x3,r5x1".
                string bHist(int ci) { var parts = new List<string>(); for (int r = 0; r < 8; r++) if (breakHist[ci, r] > 0) parts.Add($"r{r}x{breakHist[ci, r]}"); return string.Join(",", parts); }
                // Iteration means and break histograms are printed only for the first config
                // (prod-n3) and the last one.
                Console.WriteLine($"  {trueYaw,4:0.0} | {row} | truth {sumTruth / n / trueYaw,4:P0} | prod iters {sumIters[0] / (double)n:0.0} [{bHist(0)}] | {configs[last].Item1} iters {sumIters[last] / (double)n:0.0} [{bHist(last)}]");
            }

            // Reverse-direction consistency on actual corpus pairs. A clean odometer's backward
            // alignment of (f[i-1] vs f[i]) should be the inverse of the forward one.
            // Measure |yawF + yawB| per scale class.
            Console.WriteLine("reverse-consistency on real pairs (|yawF+yawB| should be ~0):");
            var revByClass = new Dictionary<string, (double asym, double yawMag, int n)>();
            var revStopwatch = new Stopwatch();
            double sumWarmMs = 0; long sumWarmIters = 0; int revCalls = 0, revLowScore = 0; int[] breaks = new int[8];
            // About 160 pairs are sampled: 800 files gives a step of 5, and fewer than 320 files
            // give a step of 1.
            int step = Math.Max(1, files.Length / 160);
            // Each pair is two adjacent frames (fi-1, fi); the step only spaces out the pairs.
            for (int fi = step; fi < files.Length; fi += step) {
                Vector3[] prevOri = LoadFramePoints(files[fi - 1], minDistMm);
                Vector3[] curOri = LoadFramePoints(files[fi], minDistMm);
                if (prevOri.Length < 500 || curOri.Length < 500) continue;
                BenchmarkPointQueryer qPrev = new BenchmarkPointQueryer(prevOri, 2000, 450f, false, false);
                Vector3[] curSampled = Downsample(curOri, 350f, 2000, 200000f);
                // Only the forward call is timed and feeds the per-call statistics.
                revStopwatch.Restart();
                ICP3DResult fwd = Lidar3DOdometry.RegisterScan(qPrev, curSampled,
                    Enumerable.Repeat(1, curSampled.Length).ToArray(), QT_Transform.Zero, 3, 2, false);
                sumWarmMs += revStopwatch.Elapsed.TotalMilliseconds;
                sumWarmIters += Lidar3DOdometry.ScanRegProbeLastIters;
                breaks[Lidar3DOdometry.ScanRegProbeLastBreakReason]++;
                // Forward calls scoring under 0.74 are counted as the rescue band in the summary
                // line.
                if (fwd.score < 0.74f) revLowScore++;
                revCalls++;
                BenchmarkPointQueryer qCur = new BenchmarkPointQueryer(curOri, 2000, 450f, false, false);
                Vector3[] prevSampled = Downsample(prevOri, 350f, 2000, 200000f);
                // Roles are swapped: the previous frame is now the source and the current frame
                // the target.
                ICP3DResult bwd = Lidar3DOdometry.RegisterScan(qCur, prevSampled,
                    Enumerable.Repeat(1, prevSampled.Length).ToArray(), QT_Transform.Zero, 3, 2, false);
                // Pairs where either direction scores below 0.3 are left out of the asymmetry
                // classes but stay in the per-call statistics.
                if (fwd.score >= 0.3f && bwd.score >= 0.3f) {
                    double yawF = NormalizeDegrees(YawDegrees(fwd.qt));
                    double yawB = NormalizeDegrees(YawDegrees(bwd.qt));
                    // Inverse alignments should give opposite yaws. A forward yaw of 1.0 and a
                    // backward yaw of -0.9 give an asymmetry of 0.1 degrees.
                    double asym = Math.Abs(yawF + yawB);
                    double yawMag = Math.Abs(yawF);
                    string key = yawMag < 0.2 ? "a|yaw|<0.2" : yawMag < 0.6 ? "b0.2-0.6" : yawMag < 1.5 ? "c0.6-1.5" : "d1.5+";
                    // A missing key leaves acc at its default zeros, so a class's first pair
                    // starts from (0, 0, 0).
                    revByClass.TryGetValue(key, out var acc);
                    revByClass[key] = (acc.asym + asym, acc.yawMag + yawMag, acc.n + 1);
                }
            }
            foreach (var kv in revByClass.OrderBy(k => k.Key))
                Console.WriteLine($"  {kv.Key}: pairs={kv.Value.n}, meanAsym={kv.Value.asym / kv.Value.n:0.000} deg, meanYaw={kv.Value.yawMag / kv.Value.n:0.000} deg, asym/yaw={(kv.Value.yawMag > 0 ? kv.Value.asym / kv.Value.yawMag : 0):P0}");
            if (revCalls > 0) {
                string bHist = string.Join(",", Enumerable.Range(0, 8).Where(r => breaks[r] > 0).Select(r => $"r{r}x{breaks[r]}"));
                Console.WriteLine($"per-call: n={revCalls}, meanMs={sumWarmMs / revCalls:0.0}, meanIters={(double)sumWarmIters / revCalls:0.0}, breaks={bHist}, score<0.74(rescue-band)={revLowScore}/{revCalls}");
            }
        }

        // Render sequence result visuals from files that already exist.
        // Reuses maps3d/*.3dlm and trajectories/*.csv, then rebuilds visuals, visual3d and util.viewer without rerunning odometry.
        public static void RenderExistingResultPngs(string[] args) {
            Console.WriteLine($"render3d-results: version {ToolVersion}");
            // Blank arguments and "--" flags are skipped when picking the result root.
            string root = args.FirstOrDefault(a => !string.IsNullOrWhiteSpace(a) && !a.StartsWith("--", StringComparison.Ordinal));
            if (string.IsNullOrWhiteSpace(root)) {
                Console.WriteLine("usage: DetourLite --render3d-results <result-root>");
                Environment.ExitCode = 2;
                return;
            }
            root = Path.GetFullPath(root);
            string mapsRoot = Path.Combine(root, "maps3d");
            string trajRoot = Path.Combine(root, "trajectories");
            string outRoot = Path.Combine(root, "visuals");
            string densityRoot = Path.Combine(outRoot, "zspan_0p2m");
            // Only maps3d has to exist; the trajectories folder is read per sequence.
            if (!Directory.Exists(mapsRoot)) {
                Console.WriteLine("maps3d directory not found: " + mapsRoot);
                Environment.ExitCode = 2;
                return;
            }
            Directory.CreateDirectory(outRoot);
            Directory.CreateDirectory(densityRoot);

            int rendered = 0;
            // One sequence per .3dlm map. Sequences with only a trajectory CSV get no PNG here but
            // still appear in the viewer.
            foreach (string mapPath in Directory.GetFiles(mapsRoot, "*.3dlm").OrderBy(p => p, StringComparer.OrdinalIgnoreCase)) {
                string name = Path.GetFileNameWithoutExtension(mapPath);
                string trajPath = Path.Combine(trajRoot, name + ".csv");
                List<Vector2> trajectory = ReadTrajectoryTopDownCsv(trajPath);
                List<TopDownDensityPoint> mapCells = Read3DMapTopDownDensityPoints(mapPath);
                // A sequence is skipped only when both the map cells and the trajectory are empty.
                if (mapCells.Count == 0 && trajectory.Count == 0) {
                    Console.WriteLine("render3d-results: skip " + name + ", no map or trajectory points");
                    continue;
                }

                // The trajectory-only image passes an empty cell array so it shows the path alone.
                if (trajectory.Count > 0)
                    DrawTopDownPng(Path.Combine(outRoot, name + "_trajectory.png"), name, Array.Empty<TopDownDensityPoint>(), trajectory, false, true);
                if (mapCells.Count > 0 || trajectory.Count > 0)
                    DrawTopDownPng(Path.Combine(outRoot, name + "_full_map.png"), name, mapCells, trajectory, true, trajectory.Count > 0);
                if (mapCells.Count > 0)
                    WriteExactScaleDensityTiles(densityRoot, name, mapCells);

                rendered++;
                Console.WriteLine($"render3d-results: {name}, mapCells={mapCells.Count}, trajFrames={trajectory.Count}");
            }
            Console.WriteLine($"render3d-results: rendered {rendered} sequence(s) under {outRoot}");
            // The viewer is rebuilt even when no sequence was rendered.
            RebuildExistingResultViewer(root);
        }

        private static void RebuildExistingResultViewer(string root) {
            string visualRoot = Path.Combine(root, "visual3d");
            string htmlRoot = Path.Combine(root, "util.viewer");
            string mapsRoot = Path.Combine(root, "maps3d");
            string trajRoot = Path.Combine(root, "trajectories");
            var metricsBySequence = ReadExistingMetricsBySequence(Path.Combine(root, "metrics.csv"));

            // The whole visual3d folder is deleted recursively first, so scenes from earlier runs
            // cannot linger; anything else stored in it is lost too.
            if (Directory.Exists(visualRoot))
                Directory.Delete(visualRoot, true);
            Directory.CreateDirectory(visualRoot);
            Directory.CreateDirectory(htmlRoot);

            // Names from maps and trajectories are merged without case-sensitive duplicates and
            // visited in sorted order.
            var names = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            if (Directory.Exists(mapsRoot))
                foreach (string path in Directory.GetFiles(mapsRoot, "*.3dlm"))
                    names.Add(Path.GetFileNameWithoutExtension(path));
            if (Directory.Exists(trajRoot))
                foreach (string path in Directory.GetFiles(trajRoot, "*.csv"))
                    names.Add(Path.GetFileNameWithoutExtension(path));

            var scenes = new List<object>();
            foreach (string name in names) {
                var plys = new Dictionary<string, string>();
                string mapPath = Path.Combine(mapsRoot, name + ".3dlm");
                if (File.Exists(mapPath)) {
                    // At most 220000 map points are read for the scene PLY.
                    List<Vector3> mapPoints = Read3DMapPlyPoints(mapPath, 220000);
                    if (mapPoints.Count > 0)
                        plys["map"] = WriteScenePly(visualRoot, "../maps/" + name + "_map.ply",
                            HeightColored(mapPoints.ToArray(), 70, 94, 112));
                }
                var trajPoints = ReadExistingTrajectoryCsv(Path.Combine(trajRoot, name + ".csv"));
                if (trajPoints.Count > 0)
                    plys["trajectory"] = WriteScenePly(visualRoot, "../trojectories/" + name + "_trajectory.ply",
                        trajPoints.Select(p => new PlyPoint(p.Point, 0, 230, 118)));
                // The eight optional registration PLYs under coarse_reg and scan_to_localmap are
                // attached under their keys by AddExistingPlyIfPresent.
                AddExistingPlyIfPresent(root, plys, "localmapBefore", "coarse_reg/" + name + "_localmap_before.ply");
                AddExistingPlyIfPresent(root, plys, "localmapAfter", "coarse_reg/" + name + "_localmap_after.ply");
                AddExistingPlyIfPresent(root, plys, "randomBefore", "coarse_reg/" + name + "_random_before.ply");
                AddExistingPlyIfPresent(root, plys, "randomAfter", "coarse_reg/" + name + "_random_after.ply");
                AddExistingPlyIfPresent(root, plys, "selfBefore", "coarse_reg/" + name + "_self_before.ply");
                AddExistingPlyIfPresent(root, plys, "selfAfter", "coarse_reg/" + name + "_self_after.ply");
                AddExistingPlyIfPresent(root, plys, "scanToLocalmapBefore", "scan_to_localmap/" + name + "_scan2map_before.ply");
                AddExistingPlyIfPresent(root, plys, "scanToLocalmapAfter", "scan_to_localmap/" + name + "_scan2map_after.ply");

                // When metrics.csv has no row for this name, row stays at its default and the
                // Metric helpers receive that.
                metricsBySequence.TryGetValue(name, out var row);
                scenes.Add(new {
                    name,
                    path = MetricString(row, "path"),
                    files = MetricInt(row, "files", trajPoints.Count),
                    metrics = ExistingMetricObject(row),
                    trajectory = trajPoints.Select(p => new {
                        frame = p.Frame,
                        x = Round(p.Point.X),
                        y = Round(p.Point.Y),
                        z = Round(p.Point.Z)
                    }).ToArray(),
                    coarseReg = (object)null,
                    scanToLocalmap = (object)null,
                    keyframes = (object)null,
                    diagnostics = (object)null,
                    ply = plys
                });
                Console.WriteLine($"render3d-results: viewer scene {name}, mapPly={plys.ContainsKey("map")}, trajFrames={trajPoints.Count}");
            }

            string json = JsonSerializer.Serialize(new {
                generatedAt = DateTimeOffset.Now.ToString("O", CultureInfo.InvariantCulture),
                scenes
            }, new JsonSerializerOptions { WriteIndented = false });
            // The manifest is written as a script that assigns the JSON to
            // window.DETOUR_3D_RESULTS rather than as a bare JSON file.
            File.WriteAllText(Path.Combine(visualRoot, "manifest.js"), "window.DETOUR_3D_RESULTS = " + json + ";");
            File.WriteAllText(Path.Combine(visualRoot, "index.html"), ThreeDViewerHtml());
            // Support files are copied after the manifest and index page are written into the
            // freshly recreated folder.
            CopyViewerSupportFiles(root, visualRoot, htmlRoot);
            Console.WriteLine("render3d-results: rebuilt Three.js viewer under " + visualRoot);
        }
    }
}
