/*
 * Exports replay results for a browser 3D viewer and as a persisted dense keyframe map.
 * WriteThreeDVisuals writes one ASCII PLY per available point set through WriteScenePly and
 * WritePly, then serializes per-sequence metrics, trajectories and PLY paths into a manifest
 * script next to the viewer page. WriteSequence3DMap thins the trajectory to at most about 1600
 * poses, loads one downsampled scan per kept pose and chains consecutive keyframes with
 * relative-pose pairs before saving. CopyViewerSupportFiles probes several directories for viewer
 * assets and copies them beside the output. The Meta helpers flatten the optional visualization
 * records into anonymous objects, and Round keeps every float in the manifest to three decimals.
 */
using System.Globalization;
using System.Numerics;
using System.Text;
using System.Text.Json;
using DetourCore;
using DetourCore.Algorithms;
using DetourDance.Lidar3DSLAM;
using DetourCore.Types;

namespace DetourLite;

internal static partial class Lidar3DReplayTool
{
    /// <summary>
    /// For each result, only the visualizations that exist get PLY files, and the "files"
    /// dictionary collects their viewer-relative paths under fixed keys so the manifest lists only
    /// files that were written. sequenceNames must hold an entry for every result, or the indexer
    /// throws before anything for that result is written.
    /// </summary>
    private static void WriteThreeDVisuals(
        string visual3dDir,
        IReadOnlyList<SequenceResult> results,
        IReadOnlyDictionary<SequenceResult, string> sequenceNames)
    {
        var sequences = new List<object>();
        foreach (var result in results)
        {
            var sequenceName = sequenceNames[result];
            var files = new Dictionary<string, string>();
            // Paths start with "../", so the PLY files land in sibling folders of visual3dDir
            // rather than inside it; WriteScenePly resolves them against visual3dDir.
            if (result.MapPreview.Length > 0)
                files["map"] = WriteScenePly(
                    visual3dDir,
                    $"../maps/{sequenceName}_map.ply",
                    HeightColored(result.MapPreview, 70, 94, 112));
            if (result.Trajectory.Count > 0)
                files["trajectory"] = WriteScenePly(
                    visual3dDir,
                    $"../trojectories/{sequenceName}_trajectory.ply",
                    result.Trajectory.Select(point => new PlyPoint(point.Pose.T, 0, 230, 118)));
            // Each registration record yields a before/after pair that share the same target
            // points, so the viewer can toggle between the two states of the moving cloud.
            if (result.LocalmapViz != null)
            {
                files["localmapBefore"] = WriteScenePly(
                    visual3dDir,
                    $"../coarse_reg/{sequenceName}_localmap_before.ply",
                    RegistrationBeforePoints(result.LocalmapViz));
                files["localmapAfter"] = WriteScenePly(
                    visual3dDir,
                    $"../coarse_reg/{sequenceName}_localmap_after.ply",
                    RegistrationAfterPoints(result.LocalmapViz));
            }
            if (result.RandomLocalmapViz != null)
            {
                files["randomBefore"] = WriteScenePly(
                    visual3dDir,
                    $"../coarse_reg/{sequenceName}_random_before.ply",
                    RegistrationBeforePoints(result.RandomLocalmapViz));
                files["randomAfter"] = WriteScenePly(
                    visual3dDir,
                    $"../coarse_reg/{sequenceName}_random_after.ply",
                    RegistrationAfterPoints(result.RandomLocalmapViz));
            }
            if (result.LocalmapSelfViz != null)
            {
                files["selfBefore"] = WriteScenePly(
                    visual3dDir,
                    $"../coarse_reg/{sequenceName}_self_before.ply",
                    SelfTuneBeforePoints(result.LocalmapSelfViz));
                files["selfAfter"] = WriteScenePly(
                    visual3dDir,
                    $"../coarse_reg/{sequenceName}_self_after.ply",
                    SelfTuneAfterPoints(result.LocalmapSelfViz));
            }
            if (result.ScanToLocalmapViz != null)
            {
                files["scanToLocalmapBefore"] = WriteScenePly(
                    visual3dDir,
                    $"../scan_to_localmap/{sequenceName}_scan2map_before.ply",
                    ScanToLocalmapBeforePoints(result.ScanToLocalmapViz));
                files["scanToLocalmapAfter"] = WriteScenePly(
                    visual3dDir,
                    $"../scan_to_localmap/{sequenceName}_scan2map_after.ply",
                    ScanToLocalmapAfterPoints(result.ScanToLocalmapViz));
            }

            // System.Text.Json with default options keeps the anonymous property names exactly as
            // written, so mixed casing such as StartA or SupportFrames reaches the viewer
            // unchanged and must match what it reads.
            sequences.Add(new {
                name = sequenceName,
                path = result.Dir,
                files = result.Files,
                metrics = new {
                    coarseMinScore = Round(result.MinScore == float.MaxValue ? 0 : result.MinScore),
                    coarseAvgMs = Round(result.AvgMs),
                    scanPreprocessP95Ms = Round(result.ScanPreprocessP95Ms),
                    scanLoadP95Ms = Round(result.ScanLoadP95Ms),
                    projection2dSamples = result.Projection2DSamples,
                    projection2dLowConfidence = result.Projection2DLowConfidence,
                    projection2dMinPoints = result.Projection2DMinProjectedPoints,
                    projection2dP95Ms = Round(result.Projection2DTotalP95Ms),
                    semanticMaskSamples = result.SemanticMaskSamples,
                    semanticMaskFiltered = result.SemanticMaskFilteredPoints,
                    semanticMaskProbeFiltered = result.SemanticMaskProbeFiltered,
                    semanticMaskProbeTagged = result.SemanticMaskProbeTagged,
                    semanticMaskP95Ms = Round(result.SemanticMaskP95Ms),
                    scanregP95Ms = Round(result.ScanRegP95Ms),
                    exportFrames = result.ExportFrames,
                    exportPreprocessP95Ms = Round(result.ExportPreprocessP95Ms),
                    exportLoadP95Ms = Round(result.ExportLoadP95Ms),
                    exportScanregP95Ms = Round(result.ExportScanRegP95Ms),
                    exportStepP95Ms = Round(result.ExportStepP95Ms),
                    exportFallbacks = result.ExportFallbacks,
                    exportRejected = result.ExportRejected,
                    loopCandidate = result.LoopClosureCandidate,
                    loopAccepted = result.LoopClosureAccepted,
                    loopCorrectionApplied = result.LoopClosureApplied,
                    loopScore = Round(result.LoopClosureScore),
                    loopRmse = Round(result.LoopClosureRmse),
                    loopEndpointMm = Round(result.LoopClosureEndpointMm),
                    loopDriftMm = Round(result.LoopClosureDriftMm),
                    localmapMinScore = Round(result.LocalmapMinScore == float.MaxValue ? 0 : result.LocalmapMinScore),
                    localmapP95Ms = Round(result.LocalmapP95Ms),
                    localmapBuildMs = Round(result.LocalmapBuildMs),
                    localmapCoarseMs = Round(result.LocalmapCoarseMs),
                    localmapFineMs = Round(result.LocalmapFineMs),
                    localmapEval = Round(result.LocalmapEvalMs),
                    localmapSelfP95 = Round(result.LocalmapSelfP95Ms),
                    selfTuneIterMs = Round(result.LocalmapSelfIterAvgMs),
                    selfTuneQualityBefore = Round(result.LocalmapSelfQualityBefore),
                    selfTuneQualityAfter = Round(result.LocalmapSelfQualityAfter),
                    selfTuneQualityVoxels = result.LocalmapSelfQualityVoxels,
                    scanToLocalmapP95Ms = Round(result.ScanToLocalmapP95Ms),
                    scanToLocalmapIterMs = Round(result.ScanToLocalmapIterAvgMs),
                    scanToLocalmapBeforeRmse = Round(result.ScanToLocalmapBeforeRmse),
                    scanToLocalmapAfterRmse = Round(result.ScanToLocalmapAfterRmse),
                    scanToLocalmapMinScore = Round(result.ScanToLocalmapMinScore == float.MaxValue ? 0 : result.ScanToLocalmapMinScore),
                    randomMinScore = Round(result.RandomLocalmapMinScore == float.MaxValue ? 0 : result.RandomLocalmapMinScore),
                    randomP95Ms = Round(result.RandomLocalmapP95Ms)
                },
                trajectory = result.Trajectory.Select(point => new {
                    frame = point.FrameIndex,
                    x = Round(point.Pose.T.X),
                    y = Round(point.Pose.T.Y),
                    z = Round(point.Pose.T.Z)
                }).ToArray(),
                localmap = RegistrationMeta(result.LocalmapViz),
                randomLocalmap = RegistrationMeta(result.RandomLocalmapViz),
                selfTune = SelfTuneMeta(result.LocalmapSelfViz),
                scanToLocalmap = ScanToLocalmapMeta(result.ScanToLocalmapViz),
                ply = files
            });
        }
        // The timestamp uses the round-trip "O" format with the invariant culture, so it includes
        // the local offset and parses the same on any machine.
        var payload = new {
            generated = DateTimeOffset.Now.ToString("O", CultureInfo.InvariantCulture),
            scenes = sequences
        };
        var json = JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = false });
        // The manifest is written as a script that assigns a browser global rather than as plain
        // JSON, so the page gets the data by including the script instead of fetching a file.
        File.WriteAllText(Path.Combine(visual3dDir, "manifest.js"), "window.DETOUR_3D_RESULTS = " + json + ";");
        File.WriteAllText(Path.Combine(visual3dDir, "index.html"), ThreeDViewerHtml());
    }

    /// <summary>
    /// Builds one keyframe per selected trajectory pose and links each keyframe to its predecessor,
    /// producing a simple chain that Lidar3DMap.Save3DMap persists. Keyframe ids start from a
    /// per-sequence base derived from the sequence name, so maps of different sequences get
    /// separate id ranges that stay the same across runs as long as StableHash does.
    /// </summary>
    private static void WriteSequence3DMap(
        string filename,
        SequenceResult result,
        string sequenceName)
    {
        var keyframes = new List<Lidar3DKeyframe>();
        // Masking to 30 bits keeps the base non-negative and small enough that adding the keyframe
        // index, at most about 1600, cannot overflow int.
        int baseId = StableHash(sequenceName) & 0x3fffffff;
        if (baseId > 2147383647) baseId %= 2147383647;
        // Bases below 1000 are lifted by 1000, so every id in the map is at least 1000.
        if (baseId < 1000) baseId += 1000;
        // An empty trajectory becomes a single zero pose at frame 0, so the map always holds at
        // least one keyframe that can take the MapPreview fallback below.
        var trajectory = result.Trajectory.Count > 0
            ? result.Trajectory
            : new List<PoseRecord> { new() { FrameIndex = 0, Pose = QT_Transform.Zero } };
        var selectedIndices = SelectDenseMapTrajectoryIndices(trajectory.Count).ToArray();
        if (selectedIndices.Length == 0) selectedIndices = new[] { 0 };
        for (int i = 0; i < selectedIndices.Length; i++)
        {
            int sourceIndex = selectedIndices[i];
            var pose = trajectory[sourceIndex].Pose;
            pose.computeMat();
            var euler = LessMath.EulerFromQ(pose.Q);
            var k = Lidar3DKeyframe.CreatePersistedMapFrame();
            k.id = baseId + i;
            k.counter = trajectory[sourceIndex].FrameIndex;
            k.x = pose.T.X;
            k.y = pose.T.Y;
            k.z = pose.T.Z;
            // Euler angles come back in radians and are stored as degrees; for example, a yaw of
            // PI/2 gives th = 90.
            k.roll = (float)(euler.X / Math.PI * 180.0);
            k.alt = (float)(euler.Y / Math.PI * 180.0);
            k.th = (float)(euler.Z / Math.PI * 180.0);
            k.l_step = i;
            k.type = 1;
            // Only the first keyframe is marked as labeled in position and heading.
            k.labeledXY = i == 0;
            k.labeledTh = i == 0;
            // FrameIndex is used as an index into SourceFiles, so this assumes frames are numbered
            // by their position in the source file list; an index out of range just gives an empty
            // scan.
            var raw = LoadDenseMapScan(result.SourceFiles, trajectory[sourceIndex].FrameIndex);
            // If the first scan fails to load, the sequence's map preview stands in for it, so the
            // anchor keyframe still carries points; later keyframes with no scan stay empty.
            if (raw.Length == 0 && i == 0 && result.MapPreview != null)
                raw = result.MapPreview;
            k.rawpc = raw;
            // The downsample cap is half the raw count, clamped to the range 4000 to 30000: 20000
            // raw points give 10000, 2000 give 4000, and 100000 give 30000.
            k.reducedpc = Downsample(raw, 250f, Math.Min(30000, Math.Max(4000, raw.Length / 2)), 200000f);
            keyframes.Add(k);
        }

        var pairs = new List<RegPair3D>();
        // Pairs exist only between neighbours in the selected order (0-1, 1-2, ...), with a fixed
        // score of 1 and stable set, because the poses come straight from the trajectory instead
        // of from a registration run.
        for (int i = 1; i < keyframes.Count; i++)
        {
            var t = keyframes[i - 1];
            var c = keyframes[i];
            var relative = c.QT.Solve(t.QT);
            relative.computeMat();
            var pair = Lidar3DMap.CreatePersistedRegPair3D();
            pair.template = t;
            pair.compared = c;
            pair.qt = relative;
            pair.score = 1f;
            pair.stable = true;
            pair.source = 8;
            pairs.Add(pair);
        }
        Lidar3DMap.Save3DMap(filename, keyframes, pairs);
    }

    /// <summary>
    /// Yields evenly strided trajectory indices and always ends with the last index, so the map
    /// spans the whole run with at most about 1600 keyframes. For example, count 4001 gives stride
    /// ceil(4001/1600) = 3, indices 0, 3, ..., 3999, and then 4000 is appended; count 1 yields only
    /// 0.
    /// </summary>
    private static IEnumerable<int> SelectDenseMapTrajectoryIndices(int count)
    {
        if (count <= 0) yield break;
        int stride = Math.Max(1, (int)Math.Ceiling(count / 1600.0));
        int last = -1;
        for (int i = 0; i < count; i += stride)
        {
            last = i;
            yield return i;
        }
        // The last index is appended only when the stride skipped it, which keeps it from being
        // yielded twice.
        if (last != count - 1) yield return count - 1;
    }

    /// <summary>
    /// Returns an empty array for a null list, an out-of-range index or any load failure, and logs
    /// the failure, so one bad scan does not abort the map export. The cloud is first sampled to
    /// about 20000 points for localmap use and only resampled again if that sampling still returns
    /// more than 20000.
    /// </summary>
    private static Vector3[] LoadDenseMapScan(string[]? sourceFiles, int sourceIndex)
    {
        if (sourceFiles == null || sourceIndex < 0 || sourceIndex >= sourceFiles.Length)
            return Array.Empty<Vector3>();
        try
        {
            var frame = LoadLidarFrame(sourceFiles[sourceIndex]);
            var cloud = SampleFrameForLocalmap(ToXyz(frame.points), 20000);
            return cloud.Length <= 20000 ? cloud : SampleFor3D(cloud, 20000);
        }
        catch (Exception e)
        {
            Console.WriteLine($"  dense 3dlm: failed to load scan {sourceIndex}: {e.Message}");
            return Array.Empty<Vector3>();
        }
    }

    /// <summary>
    /// Silently does nothing when no viewer source folder is found, so the export still succeeds
    /// with only the generated files. Existing vendor files and server.py at the targets are
    /// overwritten.
    /// </summary>
    private static void CopyViewerSupportFiles(string root, string visual3dDir, string utilViewerDir)
    {
        var utilViewerSource = FindUtilityViewerSource();
        if (utilViewerSource == null) return;

        var vendorSource = Path.Combine(utilViewerSource, "vendor");
        if (Directory.Exists(vendorSource))
        {
            CopyDirectory(vendorSource, Path.Combine(visual3dDir, "vendor"));
        }

        var serverSource = Path.Combine(utilViewerSource, "server.py");
        if (File.Exists(serverSource))
        {
            File.Copy(serverSource, Path.Combine(utilViewerDir, "server.py"), true);
        }
    }

    /// <summary>
    /// Candidates are tried in order and the first existing folder wins: locations relative to the
    /// executable are checked before those relative to the working directory, and each ai-deck
    /// location is checked before its plain util.viewer counterpart.
    /// </summary>
    private static string? FindUtilityViewerSource()
    {
        var candidates = new[] {
            Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "ai-deck", "util.viewer"),
            Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "ai-deck", "util.viewer"),
            Path.Combine(Directory.GetCurrentDirectory(), "ai-deck", "util.viewer"),
            Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "util.viewer"),
            Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "util.viewer"),
            Path.Combine(Directory.GetCurrentDirectory(), "util.viewer"),
            Path.Combine(Directory.GetCurrentDirectory(), "..", "util.viewer"),
        }.Select(Path.GetFullPath);

        foreach (var candidate in candidates)
        {
            if (Directory.Exists(candidate)) return candidate;
        }
        return null;
    }

    /// <summary>
    /// Recursively mirrors source into target, creating folders as needed and overwriting files
    /// that already exist; files already in target but absent from source are kept.
    /// </summary>
    private static void CopyDirectory(string source, string target)
    {
        Directory.CreateDirectory(target);
        foreach (var file in Directory.GetFiles(source))
            File.Copy(file, Path.Combine(target, Path.GetFileName(file)), true);
        foreach (var directory in Directory.GetDirectories(source))
            CopyDirectory(directory, Path.Combine(target, Path.GetFileName(directory)));
    }

    /// <summary>
    /// Returns null for a missing record, so the manifest field serializes as null and the viewer
    /// can tell "not run" apart from zero values.
    /// </summary>
    private static object? RegistrationMeta(RegistrationVizRecord? viz)
    {
        if (viz == null) return null;
        return new {
            method = viz.Kind,
            StartA = viz.StartA,
            StartB = viz.StartB,
            Frames = viz.Frames,
            Gap = viz.Gap,
            score = Round(viz.Score),
            rmse = Round(viz.Rmse),
            ms = Round(viz.Ms),
            translationMm = Round(viz.TranslationMm),
            rotationDeg = Round(viz.RotationDeg),
            targetFrames = viz.TargetFrames,
            sourceFrames = viz.SourceFrames,
            targetPoseSpanMm = Round(viz.TargetPoseSpanMm),
            sourcePoseSpanMm = Round(viz.SourcePoseSpanMm),
            targetPointCount = viz.TargetPointCount,
            sourcePointCount = viz.SourcePointCount
        };
    }

    private static object? SelfTuneMeta(SelfTuneVizRecord? viz)
    {
        if (viz == null) return null;
        return new {
            FrameIndex = viz.FrameIndex,
            Rejected = viz.Rejected,
            beforeScore = Round(viz.BeforeScore),
            afterScore = Round(viz.AfterScore),
            beforeRmse = Round(viz.BeforeRmse),
            afterRmse = Round(viz.AfterRmse),
            ms = Round(viz.Ms),
            beforeQuality = Round(viz.BeforeQuality),
            afterQuality = Round(viz.AfterQuality),
            afterPlanarity = Round(viz.AfterPlanarity),
            afterLinearity = Round(viz.AfterLinearity),
            afterThinness = Round(viz.AfterThinness),
            qualityVoxels = viz.QualityVoxels,
            supportStart = viz.SupportStart,
            SupportFrames = viz.SupportFrames,
            movingStart = viz.MovingStart,
            MovingFrames = viz.MovingFrames,
            supportPoseSpanMm = Round(viz.SupportPoseSpanMm),
            movingPoseSpanMm = Round(viz.MovingPoseSpanMm),
            SupportPointCount = viz.SupportPointCount,
            MovingPointCount = viz.MovingPointCount
        };
    }

    private static object? ScanToLocalmapMeta(ScanToLocalmapVizRecord? viz)
    {
        if (viz == null) return null;
        return new {
            Trial = viz.Trial,
            beforeScore = Round(viz.BeforeScore),
            afterScore = Round(viz.AfterScore),
            beforeRmse = Round(viz.BeforeRmse),
            afterRmse = Round(viz.AfterRmse),
            improvement = Round(viz.Improvement),
            ms = Round(viz.Ms),
            registerMs = Round(viz.RegisterMs),
            iterMs = Round(viz.IterMs),
            initErrorT = Round(viz.InitErrorT),
            initErrorRot = Round(viz.InitErrorRot),
            poseErrorT = Round(viz.PoseErrorT),
            poseErrorRot = Round(viz.PoseErrorRot),
            SupportStart = viz.SupportStart,
            SupportFrames = viz.SupportFrames,
            CurrentFrame = viz.CurrentFrame,
            MapPointCount = viz.MapPointCount,
            ScanPointCount = viz.ScanPointCount,
            SampledPointCount = viz.SampledPointCount,
            supportPoseSpanMm = Round(viz.SupportPoseSpanMm)
        };
    }

    /// <summary>
    /// Writes the file at the OS-specific path but returns the forward-slash relative form
    /// unchanged, since that string is what the viewer uses in the manifest.
    /// </summary>
    private static string WriteScenePly(string visual3dDir, string relativeFromViewer, IEnumerable<PlyPoint> points)
    {
        var full = Path.GetFullPath(Path.Combine(visual3dDir, relativeFromViewer.Replace('/', Path.DirectorySeparatorChar)));
        WritePly(full, points);
        return relativeFromViewer;
    }

    /// <summary>
    /// Target points come first and then the source cloud, each group in its own fixed colour, so
    /// one PLY shows both clouds; the "after" variant keeps the target colour and recolours only
    /// the moved source.
    /// </summary>
    private static IEnumerable<PlyPoint> RegistrationBeforePoints(RegistrationVizRecord viz)
    {
        foreach (var p in viz.Target) yield return new PlyPoint(p, 77, 182, 255);
        foreach (var p in viz.SourceBefore) yield return new PlyPoint(p, 255, 184, 0);
    }

    private static IEnumerable<PlyPoint> RegistrationAfterPoints(RegistrationVizRecord viz)
    {
        foreach (var p in viz.Target) yield return new PlyPoint(p, 77, 182, 255);
        foreach (var p in viz.SourceAfter) yield return new PlyPoint(p, 0, 230, 118);
    }

    /// <summary>
    /// Same layout as the registration clouds: the unchanged support points first in one colour,
    /// then the tuned frame before or after adjustment in the same colours used for registration
    /// before and after.
    /// </summary>
    private static IEnumerable<PlyPoint> SelfTuneBeforePoints(SelfTuneVizRecord viz)
    {
        foreach (var p in viz.Support) yield return new PlyPoint(p, 96, 112, 128);
        foreach (var p in viz.FrameBefore) yield return new PlyPoint(p, 255, 184, 0);
    }

    private static IEnumerable<PlyPoint> SelfTuneAfterPoints(SelfTuneVizRecord viz)
    {
        foreach (var p in viz.Support) yield return new PlyPoint(p, 96, 112, 128);
        foreach (var p in viz.FrameAfter) yield return new PlyPoint(p, 0, 230, 118);
    }

    /// <summary>
    /// Brightens each point linearly with its height inside the cloud's own Z range, ignoring
    /// non-finite points both for the range and for the output. The span is at least 1 so a flat
    /// cloud does not divide by zero; then every point gets t = 0 and keeps the base colour.
    /// </summary>
    private static IEnumerable<PlyPoint> HeightColored(Vector3[] points, byte baseR, byte baseG, byte baseB)
    {
        if (points == null || points.Length == 0) yield break;
        var finite = points.Where(IsFinite).ToArray();
        if (finite.Length == 0) yield break;
        float minZ = finite.Min(p => p.Z);
        float maxZ = finite.Max(p => p.Z);
        float span = Math.Max(1f, maxZ - minZ);
        foreach (var p in finite)
        {
            float t = Clamp01((p.Z - minZ) / span);
            // Each channel rises by its own fixed amount and is capped at 255; for the map colours
            // 70, 94, 112, the highest point becomes 140, 194, 222 and a point halfway up becomes
            // 105, 144, 167.
            byte r = (byte)Math.Min(255, baseR + t * 70);
            byte g = (byte)Math.Min(255, baseG + t * 100);
            byte b = (byte)Math.Min(255, baseB + t * 110);
            yield return new PlyPoint(p, r, g, b);
        }
    }

    /// <summary>
    /// The vertex count in the header must match the data lines exactly, so the points are filtered
    /// to finite ones and materialized before the header is written. The parent folder is created
    /// first, and an existing file is overwritten.
    /// </summary>
    private static void WritePly(string filename, IEnumerable<PlyPoint> points)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(filename) ?? ".");
        var list = points.Where(p => IsFinite(p.Point)).ToArray();
        var sb = new StringBuilder();
        sb.AppendLine("ply");
        sb.AppendLine("format ascii 1.0");
        sb.AppendLine($"element vertex {list.Length}");
        sb.AppendLine("property float x");
        sb.AppendLine("property float y");
        sb.AppendLine("property float z");
        sb.AppendLine("property uchar red");
        sb.AppendLine("property uchar green");
        sb.AppendLine("property uchar blue");
        sb.AppendLine("end_header");
        foreach (var p in list)
        {
            // Coordinates go through F and colour bytes through the invariant culture, so decimal
            // separators and digits do not depend on the machine's locale.
            sb.Append(F(p.Point.X)).Append(' ')
              .Append(F(p.Point.Y)).Append(' ')
              .Append(F(p.Point.Z)).Append(' ')
              .Append(p.R.ToString(CultureInfo.InvariantCulture)).Append(' ')
              .Append(p.G.ToString(CultureInfo.InvariantCulture)).Append(' ')
              .Append(p.B.ToString(CultureInfo.InvariantCulture)).AppendLine();
        }
        File.WriteAllText(filename, sb.ToString());
    }

    /// <summary>
    /// Math.Round with no mode uses round-half-to-even at the third decimal; this keeps manifest
    /// numbers short without changing the stored results.
    /// </summary>
    private static double Round(double value) => Math.Round(value, 3);

    private static float Clamp01(float value) => value < 0 ? 0 : value > 1 ? 1 : value;
}
