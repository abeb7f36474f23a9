/*
 * Turns command-line arguments into an Options object and finds the frame-file sequences it points
 * at. ParseOptions walks the arguments once, with one index. A flag sets a boolean. A valued
 * option reads the next argument through ReadInt, ReadFloat or ReadDouble, which move that shared
 * index forward. Any token it does not recognise becomes a positional. After the loop it
 * normalises the input directory list and sets Dir to the single directory or to the common root
 * of several. EnumerateSequences then groups supported files by their own folder, orders each
 * group with OrderFiles and returns the groups largest first; the internal helpers below wrap this
 * for outside callers.
 */
using System.Globalization;
using System.IO.Compression;
using System.Numerics;

namespace DetourLite;

internal static partial class Lidar3DReplayTool
{
    /// <summary>
    /// Options are matched case-insensitively through ToLowerInvariant. String values for
    /// --sample-mode and --random-orientation-mode are lowered when read and checked only after the
    /// loop.
    /// </summary>
    private static Options ParseOptions(string[] args)
    {
        var options = new Options();
        var positionals = new List<string>();
        // The loop index is passed by ref to the value readers. When they consume a value, i
        // already points at it, so the loop's i++ moves past it and the value is never re-read as
        // an option or positional.
        for (int i = 0; i < args.Length; i++)
        {
            var arg = args[i];
            switch (arg.ToLowerInvariant())
            {
                case "--recursive":
                    options.Recursive = true;
                    break;
                case "--verbose":
                    options.Verbose = true;
                    break;
                case "--scanreg-smoke":
                    options.ScanRegSmoke = true;
                    break;
                case "--projection2d-smoke":
                    options.Projection2DSmoke = true;
                    break;
                case "--deep-semantic-smoke":
                    options.DeepSemanticSmoke = true;
                    break;
                case "--plane-consistency-guard":
                    options.PlaneConsistencyGuard = true;
                    break;
                case "--ignore-dist-mm":
                    // The value is floored at 10, so "--ignore-dist-mm 5" stores 10. A missing or
                    // unparseable value keeps the current setting before the floor is applied.
                    options.IgnoreDistMm = Math.Max(10f, ReadFloat(args, ref i, options.IgnoreDistMm));
                    break;
                case "--deskew":
                    options.Deskew = true;
                    break;
                case "--deskew-reverse":
                    options.DeskewReverse = true;
                    break;
                case "--apply-loop-correction":
                    options.ApplyLoopCorrection = true;
                    break;
                case "--deep-semantic-frames":
                    options.DeepSemanticFrames = Math.Max(1, ReadInt(args, ref i, options.DeepSemanticFrames));
                    break;
                case "--deep-semantic-accumulate":
                    options.DeepSemanticAccumulate = Math.Max(1, ReadInt(args, ref i, options.DeepSemanticAccumulate));
                    break;
                case "--deep-semantic-latency-threshold-ms":
                    options.DeepSemanticLatencyThresholdMs = Math.Max(1.0, ReadDouble(args, ref i, options.DeepSemanticLatencyThresholdMs));
                    break;
                case "--semantic-mask-smoke":
                    options.SemanticMaskSmoke = true;
                    break;
                case "--semantic-residual-smoke":
                    options.SemanticResidualSmoke = true;
                    break;
                case "--scanreg-gpu-benchmark":
                    options.ScanRegGpuBenchmark = true;
                    break;
                case "--scanreg-mixed-gpu-benchmark":
                    options.ScanRegMixedGpuBenchmark = true;
                    break;
                case "--fine-monotonic-smoke":
                    options.FineMonotonicSmoke = true;
                    break;
                case "--localmap-smoke":
                    options.LocalmapSmoke = true;
                    break;
                case "--localmap-self-smoke":
                    options.LocalmapSelfSmoke = true;
                    break;
                case "--scan-to-localmap-smoke":
                    options.ScanToLocalmapSmoke = true;
                    break;
                case "--random-localmap-smoke":
                    options.RandomLocalmapSmoke = true;
                    break;
                case "--export-results":
                    options.ExportResults = true;
                    break;
                case "--output-dir":
                    // If --output-dir is the last argument, nothing is consumed and OutputDir
                    // keeps its previous value.
                    if (i + 1 < args.Length) options.OutputDir = args[++i];
                    break;
                case "--frames":
                    // No floor is applied here. The minimum of 2 frames is enforced once, after
                    // the loop, so it also covers the positional frame count.
                    options.FramesPerSequence = ReadInt(args, ref i, options.FramesPerSequence);
                    break;
                case "--export-frames":
                    options.ExportFramesPerSequence = Math.Max(0, ReadInt(args, ref i, options.ExportFramesPerSequence));
                    break;
                case "--pairs":
                    options.PairsPerSequence = Math.Max(0, ReadInt(args, ref i, options.PairsPerSequence));
                    break;
                case "--dir-list":
                    // Directories from the list file are appended to InputDirs. Giving --dir-list
                    // several times therefore accumulates all the lists.
                    if (i + 1 < args.Length) ReadDirList(args[++i], options.InputDirs);
                    break;
                case "--sample-mode":
                    if (i + 1 < args.Length) options.SampleMode = args[++i].ToLowerInvariant();
                    break;
                case "--seq-limit":
                    options.SequenceLimit = ReadInt(args, ref i, options.SequenceLimit);
                    break;
                case "--stride":
                    options.Stride = Math.Max(1, ReadInt(args, ref i, options.Stride));
                    break;
                case "--max-points":
                    options.MaxPoints = Math.Max(200, ReadInt(args, ref i, options.MaxPoints));
                    break;
                case "--budget-ms":
                    options.BudgetMs = Math.Max(20, ReadInt(args, ref i, options.BudgetMs));
                    break;
                case "--score-threshold":
                    options.ScoreThreshold = ReadFloat(args, ref i, options.ScoreThreshold);
                    break;
                case "--early-accept-score":
                    options.EarlyAcceptScore = ReadFloat(args, ref i, options.EarlyAcceptScore);
                    break;
                case "--latency-threshold-ms":
                    options.LatencyThresholdMs = ReadDouble(args, ref i, options.LatencyThresholdMs);
                    break;
                case "--max-translation-mm":
                    options.MaxTranslationMm = ReadDouble(args, ref i, options.MaxTranslationMm);
                    break;
                case "--max-rotation-deg":
                    options.MaxRotationDeg = ReadDouble(args, ref i, options.MaxRotationDeg);
                    break;
                case "--scanreg-latency-threshold-ms":
                    options.ScanRegLatencyThresholdMs = ReadDouble(args, ref i, options.ScanRegLatencyThresholdMs);
                    break;
                case "--scan-preprocess-latency-threshold-ms":
                    options.ScanPreprocessLatencyThresholdMs = ReadDouble(args, ref i, options.ScanPreprocessLatencyThresholdMs);
                    break;
                case "--projection2d-latency-threshold-ms":
                    options.Projection2DLatencyThresholdMs = ReadDouble(args, ref i, options.Projection2DLatencyThresholdMs);
                    break;
                case "--semantic-mask-latency-threshold-ms":
                    options.SemanticMaskLatencyThresholdMs = ReadDouble(args, ref i, options.SemanticMaskLatencyThresholdMs);
                    break;
                case "--semantic-residual-latency-threshold-ms":
                    options.SemanticResidualLatencyThresholdMs = ReadDouble(args, ref i, options.SemanticResidualLatencyThresholdMs);
                    break;
                case "--semantic-mask-min-remaining-points":
                    options.SemanticMaskMinRemainingPoints = Math.Max(0, ReadInt(args, ref i, options.SemanticMaskMinRemainingPoints));
                    break;
                case "--semantic-residual-movable-mm":
                    options.SemanticResidualMovableMm = Math.Max(50f, ReadFloat(args, ref i, options.SemanticResidualMovableMm));
                    break;
                case "--semantic-residual-dynamic-mm":
                    // The floor is whatever SemanticResidualMovableMm holds at this point, so
                    // order matters. With "--semantic-residual-movable-mm 120
                    // --semantic-residual-dynamic-mm 80", dynamic becomes 120. If movable comes
                    // after dynamic, this comparison is not repeated.
                    options.SemanticResidualDynamicMm = Math.Max(options.SemanticResidualMovableMm, ReadFloat(args, ref i, options.SemanticResidualDynamicMm));
                    break;
                case "--projection2d-min-points":
                    options.Projection2DMinPoints = Math.Max(10, ReadInt(args, ref i, options.Projection2DMinPoints));
                    break;
                case "--projection2d-max-points":
                    options.Projection2DMaxPoints = Math.Max(100, ReadInt(args, ref i, options.Projection2DMaxPoints));
                    break;
                case "--localmap-frames":
                    options.LocalmapFrames = Math.Max(2, ReadInt(args, ref i, options.LocalmapFrames));
                    break;
                case "--localmap-overlap":
                    options.LocalmapOverlap = Math.Max(0, ReadInt(args, ref i, options.LocalmapOverlap));
                    break;
                case "--random-localmap-trials":
                    options.RandomLocalmapTrials = Math.Max(1, ReadInt(args, ref i, options.RandomLocalmapTrials));
                    break;
                case "--random-localmap-gap":
                    options.RandomLocalmapGap = Math.Max(0, ReadInt(args, ref i, options.RandomLocalmapGap));
                    break;
                case "--random-seed":
                    options.RandomSeed = ReadInt(args, ref i, options.RandomSeed);
                    break;
                case "--random-coarse-orientation-candidates":
                    options.RandomCoarseOrientationCandidates = Math.Max(0, ReadInt(args, ref i, options.RandomCoarseOrientationCandidates));
                    break;
                case "--random-orientation-mode":
                    if (i + 1 < args.Length) options.RandomOrientationMode = args[++i].ToLowerInvariant();
                    break;
                case "--random-initial-translation-mm":
                    options.RandomInitialTranslationMm = Math.Max(0.0, ReadDouble(args, ref i, options.RandomInitialTranslationMm));
                    break;
                case "--localmap-score-threshold":
                    options.LocalmapScoreThreshold = ReadFloat(args, ref i, options.LocalmapScoreThreshold);
                    break;
				case "--localmap-latency-threshold-ms":
					options.LocalmapLatencyThresholdMs = ReadDouble(args, ref i, options.LocalmapLatencyThresholdMs);
					break;
				case "--localmap-self-latency-threshold-ms":
					options.LocalmapSelfLatencyThresholdMs = ReadDouble(args, ref i, options.LocalmapSelfLatencyThresholdMs);
					break;
				case "--scan-to-localmap-latency-threshold-ms":
					options.ScanToLocalmapLatencyThresholdMs = ReadDouble(args, ref i, options.ScanToLocalmapLatencyThresholdMs);
					break;
				case "--random-localmap-latency-threshold-ms":
					options.RandomLocalmapLatencyThresholdMs = ReadDouble(args, ref i, options.RandomLocalmapLatencyThresholdMs);
					break;
				case "--localmap-self-rmse-growth-tolerance":
					options.LocalmapSelfRmseGrowthTolerance = ReadDouble(args, ref i, options.LocalmapSelfRmseGrowthTolerance);
					break;
				case "--scan-to-localmap-rmse-growth-tolerance":
					options.ScanToLocalmapRmseGrowthTolerance = ReadDouble(args, ref i, options.ScanToLocalmapRmseGrowthTolerance);
					break;
				case "--scan-to-localmap-perturb-mm":
					options.ScanToLocalmapPerturbMm = Math.Max(0.0, ReadDouble(args, ref i, options.ScanToLocalmapPerturbMm));
					break;
				case "--scan-to-localmap-perturb-yaw-deg":
					options.ScanToLocalmapPerturbYawDeg = Math.Max(0.0, ReadDouble(args, ref i, options.ScanToLocalmapPerturbYawDeg));
					break;
				case "--fine-rmse-growth-tolerance":
					options.FineRmseGrowthTolerance = ReadDouble(args, ref i, options.FineRmseGrowthTolerance);
					break;
                // Unrecognised tokens, including misspelled "--" options, land here silently
                // rather than raising an error.
                default:
                    positionals.Add(arg);
                    break;
            }
        }

        // The first positional sets Dir. It is only used as an input directory when no --dir-list
        // supplied any, as the fallback below shows.
        if (positionals.Count > 0) options.Dir = positionals[0];
        // A non-numeric second positional is ignored. A numeric one overrides any --frames value
        // given earlier, floored at 2.
        if (positionals.Count > 1 && int.TryParse(positionals[1], out int frames))
        {
            options.FramesPerSequence = Math.Max(2, frames);
        }
        // Dir, from a positional or from the Options default, becomes the only input when the list
        // is empty.
        if (options.InputDirs.Count == 0) options.InputDirs.Add(options.Dir);
        // Blank entries are dropped. The rest are trimmed of whitespace and quotes, made absolute,
        // and de-duplicated case-insensitively, keeping the first occurrence's spelling and order.
        // For example, "data\a" and "DATA\A\" from the same working directory collapse to one
        // entry once resolved.
        options.InputDirs = options.InputDirs
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Select(p => Path.GetFullPath(p.Trim().Trim('"')))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // If every entry was blank, the list is empty here and CommonDirectoryRoot returns the
        // current directory.
        options.Dir = options.InputDirs.Count == 1 ? options.InputDirs[0] : CommonDirectoryRoot(options.InputDirs);
        options.FramesPerSequence = Math.Max(2, options.FramesPerSequence);
        // Any unsupported sample mode silently falls back to "first" instead of failing.
        if (options.SampleMode != "first" && options.SampleMode != "spread")
        {
            options.SampleMode = "first";
        }
        // Likewise, an unsupported orientation mode falls back to "yaw".
        if (options.RandomOrientationMode != "yaw" && options.RandomOrientationMode != "tilt" && options.RandomOrientationMode != "so3")
        {
            options.RandomOrientationMode = "yaw";
        }
        return options;
    }

    /// <summary>
    /// A missing list file is ignored without a warning. Blank lines and lines starting with "#"
    /// are skipped, and surrounding quotes are removed. Entries are kept as written; ParseOptions
    /// makes them absolute later.
    /// </summary>
    internal static void ReadDirList(string filename, List<string> dirs)
    {
        if (!File.Exists(filename)) return;
        foreach (var raw in File.ReadLines(filename))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
            dirs.Add(line.Trim('"'));
        }
    }

    /// <summary>
    /// Finds the longest leading run of path components that all paths share, comparing
    /// case-insensitively. Trace: "C:\data\seqA\run1" and "C:\data\seqB" share root "C:\", first is
    /// [data, seqA, run1], count drops to 2 by length and then to 1 at the seqA/seqB mismatch,
    /// giving "C:\data".
    /// </summary>
    private static string CommonDirectoryRoot(IReadOnlyList<string> paths)
    {
        if (paths == null || paths.Count == 0) return Directory.GetCurrentDirectory();
        if (paths.Count == 1) return Path.GetFullPath(paths[0]);

        // Trailing separators are trimmed so that "C:\data\" and "C:\data" split into the same
        // components.
        var normalized = paths.Select(p => Path.GetFullPath(p).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)).ToArray();
        var root = Path.GetPathRoot(normalized[0]) ?? "";
        var first = normalized[0].Substring(root.Length).Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
        int count = first.Length;
        for (int p = 1; p < normalized.Length; p++)
        {
            // Paths on different roots share nothing deeper, so the first path's root is returned,
            // e.g. "C:\" for "C:\x" and "D:\y".
            if (!string.Equals(root, Path.GetPathRoot(normalized[p]) ?? "", StringComparison.OrdinalIgnoreCase)) return root;
            var parts = normalized[p].Substring(root.Length).Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
            // count only ever shrinks, so after the loop it is the prefix length common to every
            // path, not just to adjacent pairs.
            count = Math.Min(count, parts.Length);
            for (int i = 0; i < count; i++)
            {
                if (!string.Equals(first[i], parts[i], StringComparison.OrdinalIgnoreCase))
                {
                    count = i;
                    break;
                }
            }
        }
        // With count 0 only the root is returned. Otherwise the shared components are joined after
        // the root, which already carries its own separator (e.g. "C:\" or "/").
        return root + string.Join(Path.DirectorySeparatorChar.ToString(), first.Take(count));
    }

    /// <summary>
    /// If a next argument exists it is consumed even when parsing fails. So "--stride abc" keeps
    /// the old Stride and skips "abc" instead of treating it as a positional. Invariant culture
    /// means numbers use "." as the decimal point whatever the machine locale.
    /// </summary>
    private static int ReadInt(string[] args, ref int i, int fallback)
        => i + 1 < args.Length && int.TryParse(args[++i], NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : fallback;

    private static float ReadFloat(string[] args, ref int i, float fallback)
        => i + 1 < args.Length && float.TryParse(args[++i], NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : fallback;

    private static double ReadDouble(string[] args, ref int i, double fallback)
        => i + 1 < args.Length && double.TryParse(args[++i], NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : fallback;

    /// <summary>
    /// Builds a fresh Options with SequenceLimit 0, meaning no limit. The given directories are
    /// used as passed, without the trimming, absolute-path conversion and de-duplication that
    /// ParseOptions applies.
    /// </summary>
    internal static IEnumerable<string[]> EnumerateSequencesForDirs(IEnumerable<string> dirs, bool recursive)
    {
        var options = new Options { Recursive = recursive, SequenceLimit = 0 };
        options.InputDirs.AddRange(dirs);
        return EnumerateSequences(options);
    }

    /// <summary>
    /// Passes the result of RelativeSequenceName, for the directory against the corpus root,
    /// through SanitizeFileName.
    /// </summary>
    internal static string SequenceDisplayName(string sequenceDir, string corpusRoot)
        => SanitizeFileName(RelativeSequenceName(sequenceDir, corpusRoot));

    /// <summary>
    /// Loads the frame through LoadLidarFrame and hands its points to ToXyz along with minDistMm,
    /// which defaults to 10.
    /// </summary>
    internal static System.Numerics.Vector3[] LoadFramePoints(string filename, float minDistMm = 10f)
    {
        var frame = LoadLidarFrame(filename);
        return ToXyz(frame.points, minDistMm);
    }

    /// <summary>
    /// A missing input directory produces a warning and is skipped, so a run continues with
    /// whatever inputs exist.
    /// </summary>
    private static IEnumerable<string[]> EnumerateSequences(Options options)
    {
        var search = options.Recursive
            ? SearchOption.AllDirectories
            : SearchOption.TopDirectoryOnly;
        // Files are keyed by their own containing folder, not by the input directory. A recursive
        // search therefore yields one sequence per subfolder, and the case-insensitive key merges
        // the same folder reached from two inputs into one list.
        var byDir = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var inputDir in options.InputDirs)
        {
            if (!Directory.Exists(inputDir))
            {
                Console.WriteLine($"warning: input dir not found: {inputDir}");
                continue;
            }
            foreach (var file in Directory.GetFiles(inputDir, "*", search).Where(IsSupportedFrameFile))
            {
                string d = Path.GetDirectoryName(file) ?? inputDir;
                if (!byDir.TryGetValue(d, out var list)) byDir[d] = list = new List<string>();
                list.Add(file);
            }
        }

        // Groups with fewer than two files are dropped. The rest are ordered by file count,
        // largest first, with ties broken by folder name. The query is lazy, so files are ordered
        // only when the result is enumerated.
        IEnumerable<string[]> seqs = byDir.Values
            .Select(files => OrderFiles(files).ToArray())
            .Where(files => files.Length >= 2)
            .OrderByDescending(files => files.Length)
            .ThenBy(files => Path.GetDirectoryName(files[0]), StringComparer.OrdinalIgnoreCase);
        // A SequenceLimit of zero or less means every sequence is returned.
        if (options.SequenceLimit > 0) seqs = seqs.Take(options.SequenceLimit);
        return seqs;
    }

    /// <summary>
    /// Files with a parsed tick come first, in tick order. Files where ParseTick gives null sort
    /// after them via int.MaxValue. Ties fall back to last write time, then to the name. Example:
    /// ticks 5, null, 3 order as 3, 5, then the file without a tick.
    /// </summary>
    private static IEnumerable<string> OrderFiles(IEnumerable<string> files)
    {
        return files
            .Select(fn => (fn, tick: ParseTick(fn), time: File.GetLastWriteTime(fn)))
            .OrderBy(p => p.tick ?? int.MaxValue)
            .ThenBy(p => p.time)
            .ThenBy(p => p.fn, StringComparer.OrdinalIgnoreCase)
            .Select(p => p.fn);
    }
}
