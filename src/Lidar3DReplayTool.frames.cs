/*
 * Loads lidar frames from gzip-compressed binary files or from delimited text files, and takes the
 * frame tick from the file name when the name carries one. It converts each point's distance,
 * azimuth and altitude (in degrees) into Cartesian vectors, and can also return a per-point
 * progression fraction. DeskewPoints uses that fraction to apply a share of a frame-to-frame
 * transform to each point, and Downsample averages points into voxels and caps how many are kept.
 * The usual data path is LoadLidarFrame, then ToXyz or ToXyzWithProgression, then DeskewPoints,
 * then Downsample. Alongside this sit small helpers for plot legends, CSV, Markdown and XML
 * escaping, file names, percentiles and 1-2-5 distance rounding. The file also holds the run
 * options, the per-sequence result record, and fixed tables for plane-guard probing and semantic
 * label colours and names.
 */
using System.Diagnostics.CodeAnalysis;
using System.Buffers.Binary;
using System.Globalization;
using System.IO.Compression;
using System.Numerics;
using System.Text.RegularExpressions;
using System.Text.Json;
using Newtonsoft.Json;
using DetourDance.Lidar3D;
using DetourCore.Algorithms;

namespace DetourLite
{
    internal static partial class Lidar3DReplayTool
    {
            /// <summary>
            /// Draws a red +X arrow pointing right and a blue +Y arrow pointing up, starting 18 px
            /// right of left and 48 px below plotBottom. Screen Y grows downward in GDI+, so the +Y
            /// arrow subtracts 54 from the origin's Y. Both pens and the arrow cap are disposed
            /// when the method returns.
            /// </summary>
            private static void DrawAxisLegend(System.Drawing.Graphics g, int left, int plotBottom, System.Drawing.Font font, System.Drawing.Brush textBrush)
            {
                var origin = new System.Drawing.PointF(left + 18, plotBottom + 48);
                using var xPen = new System.Drawing.Pen(System.Drawing.Color.FromArgb(230, 220, 30, 62), 2f);
                using var yPen = new System.Drawing.Pen(System.Drawing.Color.FromArgb(230, 0, 122, 255), 2f);
                using var cap = new System.Drawing.Drawing2D.AdjustableArrowCap(4f, 5f);
                xPen.CustomEndCap = cap;
                yPen.CustomEndCap = cap;
                g.DrawLine(xPen, origin, new System.Drawing.PointF(origin.X + 70f, origin.Y));
                g.DrawLine(yPen, origin, new System.Drawing.PointF(origin.X, origin.Y - 54f));
                g.DrawString("+X", font, textBrush, origin.X + 76f, origin.Y - 8f);
                g.DrawString("+Y", font, textBrush, origin.X - 12f, origin.Y - 73f);
            }
    
            /// <summary>
            /// Rounds target up to the next 1, 2 or 5 times a power of ten. For 37: the exponent is
            /// 1, the scale is 10 and the ratio is 3.7, which becomes 5, giving 50. For 0.013: the
            /// scale is 0.01 and the ratio is 1.3, giving 0.02. NaN, infinity, zero and negative
            /// targets return 1.0.
            /// </summary>
            private static double NiceDistanceMeters(float target)
            {
                if (float.IsNaN(target) || float.IsInfinity(target) || target <= 0f) return 1.0;
                var exponent = Math.Floor(Math.Log10(target));
                var scale = Math.Pow(10, exponent);
                var ratio = target / scale;
                // The ratio always lies in [1, 10), so anything above 5 becomes 10 and moves to
                // the next power of ten: 8 becomes 10.
                var nice = ratio <= 1.0 ? 1.0 : ratio <= 2.0 ? 2.0 : ratio <= 5.0 ? 5.0 : 10.0;
                return nice * scale;
            }

        /// <summary>
        /// A blank path yields "sequence". When path equals root, GetRelativePath returns ".", so
        /// the bare file name is used instead. Any exception from GetRelativePath, such as a null
        /// root, also falls back to the file name.
        /// </summary>
        private static string RelativeSequenceName(string path, string root)
        {
            if (string.IsNullOrWhiteSpace(path)) return "sequence";
            try
            {
                var relative = Path.GetRelativePath(root, path);
                return relative == "." ? Path.GetFileName(path) : relative;
            }
            catch
            {
                return Path.GetFileName(path);
            }
        }

        /// <summary>
        /// Replaces invalid file-name characters, both directory separators and all whitespace with
        /// '_', then trims underscores from both ends, so "a b/c" becomes "a_b_c". Null input
        /// becomes "sequence". Input made only of replaced characters ends up empty after the trim.
        /// </summary>
        private static string SanitizeFileName(string value)
        {
            var invalid = Path.GetInvalidFileNameChars()
                .Concat(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar })
                .ToHashSet();
            return new string((value ?? "sequence")
                .Select(ch => invalid.Contains(ch) || char.IsWhiteSpace(ch) ? '_' : ch)
                .ToArray()).Trim('_');
        }

        /// <summary>
        /// Always wraps the value in double quotes and doubles any embedded quote, so a comma or a
        /// newline inside the value stays in one CSV field. Null becomes an empty quoted field.
        /// </summary>
        private static string Csv(string value)
        {
            value ??= "";
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Writes at most three decimals, with trailing zeros dropped, using '.' regardless of the
        /// machine culture: 2.0 gives "2" and 0.12345 gives "0.123".
        /// </summary>
        private static string F(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);

        /// <summary>
        /// Escapes only the pipe character, which would otherwise split a Markdown table cell.
        /// </summary>
        private static string EscapeMarkdown(string value) => (value ?? "").Replace("|", "\\|");

        /// <summary>
        /// The ampersand is replaced first so that the entities produced by the later replacements
        /// are not escaped a second time.
        /// </summary>
        private static string EscapeXml(string value) =>
            (value ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");

        /// <summary>
        /// Nearest-rank percentile that sorts the caller's list in place, so the caller sees its
        /// order changed. With 20 values and p = 0.95: ceil(19) - 1 = 18, which picks the 19th
        /// smallest value. An empty list returns 0. A p outside [0, 1] is clamped to the first or
        /// last element.
        /// </summary>
        private static double Percentile(List<double> values, double p)
        {
            if (values.Count == 0) return 0;
            values.Sort();
            var index = Math.Min(values.Count - 1, Math.Max(0, (int)Math.Ceiling(values.Count * p) - 1));
            return values[index];
        }

        private static bool IsSupportedFrameFile(string fname)
        {
            // The extension is lower-cased first, so ".LIDAR" and ".LidarZip" also match.
            var ext = Path.GetExtension(fname).ToLowerInvariant();
            return ext == ".lidarzip" || ext == ".lidar";
        }

        private static LidarOutput3D LoadLidarFrame(string fname)
        {
            // Only ".lidar" goes to the text parser; every other extension takes the compressed or
            // binary path.
            var frame = Path.GetExtension(fname).ToLowerInvariant() == ".lidar" ? LoadLidarText(fname) : LoadLidarZip(fname);
            var tick = ParseTick(fname);
            // A tick parsed from the file name overrides the tick in the loaded frame. This is the
            // only way text frames get a tick, because LoadLidarText always sets 0.
            if (tick.HasValue) frame.tick = tick.Value;
            return frame;
        }

        /// <summary>
        /// First tries to gunzip the whole file. If the data is not valid gzip, the raw bytes are
        /// kept only when LooksLikeSerializedLidar accepts them; otherwise the original
        /// InvalidDataException is rethrown.
        /// </summary>
        private static LidarOutput3D LoadLidarZip(string fname)
        {
            var bytes = File.ReadAllBytes(fname);
            try
            {
                using var input = new MemoryStream(bytes);
                using var gzip = new GZipStream(input, CompressionMode.Decompress);
                using var output = new MemoryStream();
                gzip.CopyTo(output);
                bytes = output.ToArray();
            }
            catch (InvalidDataException)
            {
                if (!LooksLikeSerializedLidar(bytes)) throw;
            }
            // Receives either the decompressed bytes or the raw bytes that passed the header
            // check.
            return LidarOutput3D.deserialize(bytes);
        }

        /// <summary>
        /// Parses one point per line: distance, azimuth and altitude, then optional intensity and
        /// progression. Fields may be separated by spaces, tabs, commas or semicolons. The initial
        /// capacity guesses one point per 28 bytes, with a floor of 1024.
        /// </summary>
        private static LidarOutput3D LoadLidarText(string fname)
        {
            var bytes = File.ReadAllBytes(fname);
            var points = new List<LidarPoint3D>(Math.Max(1024, bytes.Length / 28));
            var idx = 0;
            while (idx < bytes.Length)
            {
                // This also consumes blank lines, because newlines count as prefix whitespace
                // here.
                SkipLinePrefix(bytes, ref idx);
                if (idx >= bytes.Length) break;
                // A '#' at the start of a line, after any leading whitespace, marks a comment
                // line. A '#' later in a line ends field reading instead, because
                // TryReadFloatInLine returns false on it.
                if (bytes[idx] == '#')
                {
                    SkipLine(bytes, ref idx);
                    continue;
                }

                // A line with fewer than three parseable numbers is skipped whole, and no point is
                // added for it.
                if (!TryReadFloatInLine(bytes, ref idx, out var distance) ||
                    !TryReadFloatInLine(bytes, ref idx, out var azimuth) ||
                    !TryReadFloatInLine(bytes, ref idx, out var altitude))
                {
                    SkipLine(bytes, ref idx);
                    continue;
                }

                // A missing intensity becomes 0. A missing progression becomes NaN here and is
                // replaced when the point is built.
                var intensity = TryReadFloatInLine(bytes, ref idx, out var parsedIntensity) ? parsedIntensity : 0f;
                var progression = TryReadFloatInLine(bytes, ref idx, out var parsedProgression) ? parsedProgression : float.NaN;
                // Distances above 200000 are zeroed, so the minimum-distance check in ToXyz later
                // drops them.
                if (distance > 200000f) distance = 0f;
                var normalizedAzimuth = NormalizeAzimuth(azimuth);
                points.Add(new LidarPoint3D
                {
                    d = distance,
                    azimuth = normalizedAzimuth,
                    altitude = altitude,
                    intensity = intensity,
                    progression = float.IsNaN(progression) ? normalizedAzimuth / 360f : progression
                });
                // Any extra fields after the fifth value are ignored up to the end of the line.
                SkipLine(bytes, ref idx);
            }
            return new LidarOutput3D { points = points.ToArray(), tick = 0 };
        }

        /// <summary>
        /// Skips spaces, tabs, CR and LF. It stops on the first other byte or at the end of the
        /// buffer.
        /// </summary>
        private static void SkipLinePrefix(byte[] bytes, ref int idx)
        {
            while (idx < bytes.Length)
            {
                var ch = bytes[idx];
                if (ch != ' ' && ch != '\t' && ch != '\r' && ch != '\n') break;
                idx++;
            }
        }

        private static void SkipLine(byte[] bytes, ref int idx)
        {
            while (idx < bytes.Length && bytes[idx] != '\n') idx++;
            // Steps past the '\n' so the next call starts on the following line. At the end of the
            // data idx stays at bytes.Length.
            if (idx < bytes.Length) idx++;
        }

        /// <summary>
        /// Allocation-free number reader. It skips field separators and then reads an optional
        /// sign, integer digits, an optional '.' fraction and an optional exponent. It returns
        /// false, without consuming the byte, on CR, LF or '#', so the caller's SkipLine still
        /// finds the line end. Only '.' is accepted as the decimal point.
        /// </summary>
        private static bool TryReadFloatInLine(byte[] bytes, ref int idx, out float value)
        {
            value = 0f;
            while (idx < bytes.Length)
            {
                var ch = bytes[idx];
                if (ch == ' ' || ch == '\t' || ch == ',' || ch == ';')
                {
                    idx++;
                    continue;
                }
                if (ch == '\r' || ch == '\n' || ch == '#') return false;
                break;
            }
            if (idx >= bytes.Length) return false;

            var sign = 1.0;
            // The sign is consumed even when no digit follows. The call then returns false and the
            // caller skips the rest of the line.
            if (bytes[idx] == '-' || bytes[idx] == '+')
            {
                if (bytes[idx] == '-') sign = -1.0;
                idx++;
            }

            var integerPart = 0.0;
            var anyDigit = false;
            while (idx < bytes.Length)
            {
                var digit = bytes[idx] - '0';
                if (digit < 0 || digit > 9) break;
                anyDigit = true;
                integerPart = integerPart * 10 + digit;
                idx++;
            }

            var fractionPart = 0.0;
            var divisor = 1.0;
            // Both ".5" (0.5) and "5." (5) are accepted, because digits on either side of the
            // point count.
            if (idx < bytes.Length && bytes[idx] == '.')
            {
                idx++;
                while (idx < bytes.Length)
                {
                    var digit = bytes[idx] - '0';
                    if (digit < 0 || digit > 9) break;
                    anyDigit = true;
                    fractionPart = fractionPart * 10 + digit;
                    divisor *= 10;
                    idx++;
                }
            }
            // A lone sign or a lone '.' is not a number.
            if (!anyDigit) return false;

            // For "-12.5": the integer part is 12, the fraction part is 5 and the divisor is 10,
            // giving -12.5.
            var result = sign * (integerPart + fractionPart / divisor);
            // The exponent is used only if at least one digit follows 'e'. For "1e", the value is
            // 1 and idx is left on the 'e', so the next field read on that line fails.
            if (idx < bytes.Length && (bytes[idx] == 'e' || bytes[idx] == 'E'))
            {
                var expIdx = idx + 1;
                var expSign = 1;
                if (expIdx < bytes.Length && (bytes[expIdx] == '-' || bytes[expIdx] == '+'))
                {
                    if (bytes[expIdx] == '-') expSign = -1;
                    expIdx++;
                }
                var exponent = 0;
                var anyExpDigit = false;
                for (; expIdx < bytes.Length; expIdx++)
                {
                    var digit = bytes[expIdx] - '0';
                    if (digit < 0 || digit > 9) break;
                    anyExpDigit = true;
                    exponent = exponent * 10 + digit;
                }
                if (anyExpDigit)
                {
                    // For "1.5e3": 1.5 × 10^3 = 1500.
                    result *= Math.Pow(10, expSign * exponent);
                    idx = expIdx;
                }
            }

            // Parsing is done in double and narrowed to float only at the end.
            value = (float)result;
            return true;
        }

        private static float NormalizeAzimuth(float azimuth)
        {
            // C# % keeps the sign of the dividend, so -90 stays -90 here and is shifted to 270 on
            // the next line. 725 becomes 5.
            azimuth %= 360f;
            if (azimuth < 0f) azimuth += 360f;
            return azimuth;
        }

        /// <summary>
        /// Header check for uncompressed data. It needs at least 8 bytes, reads a machine-order
        /// int32 at offset 4 as a count, and requires the count to be non-negative and 8 + 20 ×
        /// count bytes to be present. For example, a count of 100 needs 2008 bytes. The check is
        /// done in long arithmetic so a large count cannot overflow.
        /// </summary>
        private static bool LooksLikeSerializedLidar(byte[] bytes)
        {
            if (bytes.Length < 8) return false;
            var count = BitConverter.ToInt32(bytes, 4);
            return count >= 0 && 8L + count * 20L <= bytes.Length;
        }

        private static int? ParseTick(string fname)
        {
            var name = Path.GetFileNameWithoutExtension(fname);
            // First looks for a signed integer in parentheses anywhere in the name, so
            // "scan(1234)" gives 1234.
            var match = Regex.Match(name, @"\(([-+]?\d+)\)");
            if (!match.Success)
                match = Regex.Match(name, @"(?:^|[-_])([-+]?\d+)$");
            // A matched number too large for int fails TryParse, and null is returned.
            if (match.Success && int.TryParse(match.Groups[1].Value, out var tick)) return tick;
            return null;
        }

        /// <summary>
        /// Uses 10 as the minimum distance. Points at or below it are dropped.
        /// </summary>
        private static Vector3[] ToXyz(LidarPoint3D[] points) => ToXyz(points, 10f);

        /// <summary>
        /// Same conversion as ToXyz, but it also returns, index-aligned, each kept point's position
        /// in the input as i/(n-1). The points' own progression field is not used. With 5 input
        /// points the fractions are 0, 0.25, 0.5, 0.75 and 1, and dropping a point leaves a gap
        /// rather than renumbering. A single point gets 0.
        /// </summary>
        private static void ToXyzWithProgression(LidarPoint3D[] points, float minDistMm, out Vector3[] xyz, out float[] progression)
        {
            xyz = Array.Empty<Vector3>();
            progression = Array.Empty<float>();
            // Null or empty input yields two empty arrays, never null.
            if (points == null || points.Length == 0) return;

            xyz = new Vector3[points.Length];
            progression = new float[points.Length];
            var count = 0;
            var step = points.Length > 1 ? 1f / (points.Length - 1) : 0f;
            for (var i = 0; i < points.Length; i++)
            {
                var p = points[i];
                // Keeps only distances strictly between minDistMm and 200000.
                if (p.d <= minDistMm || p.d >= 200000f) continue;
                // 0.017453292 is pi/180, which converts degrees to radians.
                var alt = p.altitude * 0.017453292f;
                var az = p.azimuth * 0.017453292f;
                var cosAlt = MathF.Cos(alt);
                // Spherical to Cartesian conversion, with z from the altitude. For d = 1000,
                // azimuth 90 and altitude 0, the result is about (0, 1000, 0).
                xyz[count] = new Vector3(p.d * cosAlt * MathF.Cos(az), p.d * cosAlt * MathF.Sin(az), p.d * MathF.Sin(alt));
                progression[count] = i * step;
                count++;
            }
            // Both arrays are trimmed to the same count, so they stay index-aligned for
            // DeskewPoints.
            Array.Resize(ref xyz, count);
            Array.Resize(ref progression, count);
        }

        /// <summary>
        /// Applies to each point a share of step: step * fraction, with the fraction chosen from
        /// the point's progression quantized into 33 levels, 0 to 32. The input array itself is
        /// returned when the arrays are missing or shorter than xyz. It is also returned when the
        /// translation length is under 5 and RotationDegrees is under 0.05. Otherwise a new array
        /// is returned.
        /// </summary>
        private static Vector3[] DeskewPoints(Vector3[] xyz, float[] progression, QT_Transform step, bool reverse)
        {
            if (xyz == null || xyz.Length == 0 || progression == null || progression.Length < xyz.Length) return xyz;
            // computeMat is called on step before its translation is read, and on every scaled
            // transform below before Transform uses it.
            step.computeMat();
            if (step.T.Length() < 5f && RotationDegrees(step) < 0.05) return xyz;

            var transforms = new QT_Transform[33];
            for (var i = 0; i <= 32; i++)
            {
                // In the default direction, bucket 0 gets the full step and bucket 32 gets none.
                // With reverse, this is flipped. Bucket 16 gets half the step either way.
                var fraction = reverse ? i / 32f : 1f - i / 32f;
                transforms[i] = step * fraction;
                transforms[i].computeMat();
            }

            var result = new Vector3[xyz.Length];
            for (var i = 0; i < xyz.Length; i++)
            {
                // The value is truncated, so progression 0.99 falls in bucket 31 and only 1.0 or
                // more reaches 32. The clamps cover progressions outside [0, 1].
                var bucket = (int)(progression[i] * 32f);
                if (bucket < 0) bucket = 0;
                if (bucket > 32) bucket = 32;
                result[i] = transforms[bucket].Transform(xyz[i]);
            }
            return result;
        }

        /// <summary>
        /// Allocates for every input point and resizes only when some were dropped, so with no
        /// drops the full array is returned as is.
        /// </summary>
        private static Vector3[] ToXyz(LidarPoint3D[] points, float minDistMm)
        {
            if (points == null || points.Length == 0) return Array.Empty<Vector3>();
            var xyz = new Vector3[points.Length];
            var count = 0;
            foreach (var p in points)
            {
                if (p.d <= minDistMm || p.d >= 200000f) continue;
                var alt = p.altitude * 0.017453292f;
                var az = p.azimuth * 0.017453292f;
                var cosAlt = MathF.Cos(alt);
                xyz[count++] = new Vector3(p.d * cosAlt * MathF.Cos(az), p.d * cosAlt * MathF.Sin(az), p.d * MathF.Sin(alt));
            }
            if (count == xyz.Length) return xyz;
            Array.Resize(ref xyz, count);
            return xyz;
        }

        /// <summary>
        /// Averages points per voxel, then thins the result evenly. A point is skipped when its
        /// squared length is under 100 (closer than 10) or over maxRange squared. Cells are keyed
        /// by LessMath.toId applied to p / voxel.
        /// </summary>
        private static Vector3[] Downsample(Vector3[] points, float voxel, int maxPoints, float maxRange = 200000f)
        {
            // The capacity is only a hint: the smaller of the point count and twice maxPoints.
            var cells = new Dictionary<int, (Vector3 sum, int count)>(Math.Min(points.Length, maxPoints * 2));
            foreach (var p in points)
            {
                if (p.LengthSquared() < 100f || p.LengthSquared() > maxRange * maxRange) continue;
                var id = DetourCore.LessMath.toId(p / voxel);
                // A new cell starts from the tuple default: a zero sum and a count of 0. Because
                // the tuple is a value copy, it has to be written back after updating.
                cells.TryGetValue(id, out var cell);
                cell.sum += p;
                cell.count++;
                cells[id] = cell;
            }

            // Each output point is one cell's centroid, in the dictionary's enumeration order.
            var sampled = cells.Values.Select(c => c.sum / c.count).ToArray();
            if (sampled.Length <= maxPoints) return sampled;
            // Thins by a fractional stride. With 7500 cells and maxPoints 3000, the stride is 2.5,
            // picking indices 0, 2, 5, 7 and so on, for exactly maxPoints points.
            var stride = (float)sampled.Length / maxPoints;
            return Enumerable.Range(0, maxPoints)
                .Select(i => sampled[Math.Min(sampled.Length - 1, (int)(i * stride))])
                .ToArray();
        }

        /// <summary>
        /// Run settings, held as mutable public fields with their default values.
        /// </summary>
        private sealed class Options
        {
            public string Dir = Path.Combine("corpus", "3dpc");
            public List<string> InputDirs = [];
            public bool Recursive;
            public int FramesPerSequence = 20;
            public int PairsPerSequence = -1;
            public int ExportFramesPerSequence = -1;
            public string SampleMode = "first";
            public int SequenceLimit = 25;
            public int Stride = 1;
            public int MaxPoints = 3000;
            public int BudgetMs = 650;
            public float EarlyAcceptScore = 0.72f;
            public float ScoreThreshold = 0.50f;
            public double LatencyThresholdMs = 800;
            public double MaxTranslationMm = 900;
            public double MaxRotationDeg = 35;
            public bool ScanRegSmoke;
            public bool ScanRegGpuBenchmark;
            public bool ScanRegMixedGpuBenchmark;
            public bool FineMonotonicSmoke;
            public bool LocalmapSmoke;
            public bool LocalmapSelfSmoke;
            public bool RandomLocalmapSmoke;
            public bool ScanToLocalmapSmoke;
            public bool Projection2DSmoke;
            public bool SemanticMaskSmoke;
            public bool SemanticResidualSmoke;
            public bool DeepSemanticSmoke;
            public int DeepSemanticFrames = 4;
            public int DeepSemanticAccumulate = 4;
            public double DeepSemanticLatencyThresholdMs = 2500;
            public bool PlaneConsistencyGuard;
            public bool Deskew;
            public bool DeskewReverse;
            public bool ApplyLoopCorrection;
            /// <summary>
            /// The default of 10 equals the minimum distance that ToXyz(points) passes to the
            /// filtering overload.
            /// </summary>
            public float IgnoreDistMm = 10f;
            public bool ExportResults;
            public bool Verbose;
            public string OutputDir = Path.Combine("ai-deck", "3d-results");
            public int LocalmapFrames = 6;
            public int LocalmapOverlap = 2;
            public int RandomLocalmapTrials = 3;
            public int RandomLocalmapGap = 8;
            public int RandomSeed = 1337;
            public int RandomCoarseOrientationCandidates = 8;
            public string RandomOrientationMode = "yaw";
            public double RandomInitialTranslationMm = 8000;
            public float LocalmapScoreThreshold = 0.50f;
            public double LocalmapLatencyThresholdMs = 800;
            public double LocalmapSelfLatencyThresholdMs = 800;
            public double ScanToLocalmapLatencyThresholdMs = 800;
            public double RandomLocalmapLatencyThresholdMs = 800;
            public double ScanPreprocessLatencyThresholdMs = 30;
            public double Projection2DLatencyThresholdMs = 30;
            public double SemanticMaskLatencyThresholdMs = 30;
            public double SemanticResidualLatencyThresholdMs = 30;
            public int SemanticMaskMinRemainingPoints = 200;
            public float SemanticResidualMovableMm = 650f;
            public float SemanticResidualDynamicMm = 1050f;
            public int Projection2DMinPoints = 80;
            public int Projection2DMaxPoints = 4096;
            public double LocalmapSelfRmseGrowthTolerance = 1.0;
            public double ScanToLocalmapRmseGrowthTolerance = 1.0;
            public double ScanToLocalmapPerturbMm = 300;
            public double ScanToLocalmapPerturbYawDeg = 2;
            public double ScanRegLatencyThresholdMs = 40;
            public double FineRmseGrowthTolerance = 1.03;
        }
    
        private sealed partial class SequenceResult
        {
            /// <summary>
            /// Dir starts as an empty string rather than null. The numeric counters and statistics
            /// start at zero.
            /// </summary>
            public string Dir = "";
            public int Files;
            public int Comparisons;
            public int Failures;
            public int LowScores;
            public int Slow;
            public int Implausible;
            public double MaxTranslationMm;
            public double MaxRotationDeg;
            public double AvgMs;
            public double P95Ms;
            public int ScanPreprocessSamples;
            public int ScanPreprocessSlow;
            public double ScanPreprocessAvgMs;
            public double ScanPreprocessP95Ms;
            public int ScanLoadSamples;
            public int ScanLoadSlow;
            public double ScanLoadAvgMs;
            public double ScanLoadP95Ms;
            public int Projection2DSamples;
            public int Projection2DSlow;
            public int Projection2DLowConfidence;
            public double Projection2DPreprocessAvgMs;
            public double Projection2DPreprocessP95Ms;
            public double Projection2DProjectAvgMs;
            public double Projection2DProjectP95Ms;
            public double Projection2DTotalAvgMs;
            public double Projection2DTotalP95Ms;
            public int Projection2DGroundPoints;
            public int Projection2DVerticalPoints;
            public int Projection2DStaticPoints;
            public int Projection2DDynamicPoints;
            public int SemanticMaskSamples;
            public int SemanticMaskSlow;
            public int SemanticMaskReverted;
            public double SemanticMaskAvgMs;
            public double SemanticMaskP95Ms;
            public int SemanticMaskValidPoints;
            public int SemanticMaskKeptPoints;
            public int SemanticMaskFilteredPoints;
            public int SemanticMaskNoisePoints;
            public int SemanticMaskDynamicPoints;
            public int SemanticMaskMovablePoints;
            public int SemanticMaskProbeTagged;
            public int SemanticMaskProbeFiltered;
            public int SemanticResidualSamples;
            public int SemanticResidualSlow;
            public int SemanticResidualRejected;
            public int SemanticResidualCandidates;
            public int SemanticResidualDynamicPoints;
            public int SemanticResidualMovablePoints;
            public int SemanticResidualMaskFiltered;
            public double SemanticResidualAvgMs;
            public double SemanticResidualP95Ms;
            public int ScanRegComparisons;
            public int ScanRegSlow;
            public int ScanRegImplausible;
            public double ScanRegAvgMs;
            public double ScanRegP95Ms;
            public int GpuScanRegComparisons;
            public int GpuScanRegUsed;
            public int GpuScanRegFallbacks;
            public int GpuScanRegFallbackPairs;
            public int GpuScanRegSlow;
            public int GpuScanRegMismatches;
            public double GpuScanRegCpuAvgMs;
            public double GpuScanRegGpuAvgMs;
            public double GpuScanRegCpuP95Ms;
            public double GpuScanRegGpuP95Ms;
            public int MixedGpuScanRegComparisons;
            public int MixedGpuScanRegUsed;
            public int MixedGpuScanRegFallbacks;
            public int MixedGpuScanRegFallbackPairs;
            public int MixedGpuScanRegSlow;
            public int MixedGpuScanRegMismatches;
            public double MixedGpuScanRegCpuAvgMs;
            public double MixedGpuScanRegGpuAvgMs;
            public double MixedGpuScanRegCpuP95Ms;
            public double MixedGpuScanRegGpuP95Ms;
            public int FineComparisons;
            public int FineRegressions;
            public double FineAvgMs;
            public double FineP95Ms;
            public int LocalmapComparisons;
            public int LocalmapFailures;
            public int LocalmapLowScores;
            public int LocalmapSlow;
            public int LocalmapImplausible;
            public double LocalmapAvgMs;
            public double LocalmapP95Ms;
            public double LocalmapBuildMs;
            public double LocalmapCoarseMs;
            public double LocalmapFineMs;
            public double LocalmapEvalMs;
            public int LocalmapSelfComparisons;
            public int LocalmapSelfFailures;
            public int LocalmapSelfRejected;
            public int LocalmapSelfRegressions;
            public int LocalmapSelfSlow;
            public double LocalmapSelfBeforeRmse;
            public double LocalmapSelfAfterRmse;
            public double LocalmapSelfAvgMs;
            public double LocalmapSelfP95Ms;
            public double LocalmapSelfBuildMs;
            public double LocalmapSelfRegisterMs;
            public double LocalmapSelfEvalMs;
            public double LocalmapSelfIterAvgMs;
            public int LocalmapSelfQualityVoxels;
            public double LocalmapSelfQualityBefore;
            public double LocalmapSelfQualityAfter;
            public double LocalmapSelfQualityPlanarityAfter;
            public double LocalmapSelfQualityLinearityAfter;
            public double LocalmapSelfQualityThinnessAfter;
            public int ScanToLocalmapComparisons;
            public int ScanToLocalmapFailures;
            public int ScanToLocalmapRejected;
            public int ScanToLocalmapRegressions;
            public int ScanToLocalmapSlow;
            public double ScanToLocalmapAvgMs;
            public double ScanToLocalmapP95Ms;
            public double ScanToLocalmapBuildMs;
            public double ScanToLocalmapQueryMs;
            public double ScanToLocalmapRegisterMs;
            public double ScanToLocalmapEvalMs;
            public double ScanToLocalmapIterAvgMs;
            public double ScanToLocalmapBeforeRmse;
            public double ScanToLocalmapAfterRmse;
            public int RandomLocalmapComparisons;
            public int RandomLocalmapFailures;
            public int RandomLocalmapLowScores;
            public int RandomLocalmapSlow;
            public int RandomLocalmapSkipped;
            public int RandomLocalmapRejected;
            public double RandomLocalmapAvgMs;
            public double RandomLocalmapP95Ms;
            public int ExportFrames;
            public int ExportFallbacks;
            public int ExportRejected;
            public int ExportScanRegSamples;
            public double ExportPreprocessAvgMs;
            public double ExportPreprocessP95Ms;
            public double ExportLoadAvgMs;
            public double ExportLoadP95Ms;
            public double ExportScanRegAvgMs;
            public double ExportScanRegP95Ms;
            public double ExportStepAvgMs;
            public double ExportStepP95Ms;
            public bool LoopClosureCandidate;
            public bool LoopClosureAccepted;
            public bool LoopClosureApplied;
            public float LoopClosureScore;
            public double LoopClosureRmse;
            public double LoopClosureEndpointMm;
            public double LoopClosureDriftMm;
            public int DeepSemanticSamples;
            public int DeepSemanticSlow;
            public int DeepSemanticFailures;
            public int CircularSmearChecks;
            public int CircularSmearAlerts;
            public double CircularSmearWorstRatio;
            public int DeskewShrinkReverts;
            public int PlaneGuardChecks;
            public int PlaneGuardOverrides;
            /// <summary>
            /// These visualization records stay null until something assigns them.
            /// </summary>
            public RegistrationVizRecord? LocalmapViz;
            public RegistrationVizRecord? RandomLocalmapViz;
            public SelfTuneVizRecord? LocalmapSelfViz;
            public ScanToLocalmapVizRecord? ScanToLocalmapViz;
        }
    
        /// <summary>
        /// Seven grid offsets: the cell itself plus its six face-adjacent neighbours along x, y and
        /// z.
        /// </summary>
        private static readonly (int x, int y, int z)[] PlaneNeighborOffsets =
        [
            (0, 0, 0),
            (1, 0, 0),
            (-1, 0, 0),
            (0, 1, 0),
            (0, -1, 0),
            (0, 0, 1),
            (0, 0, -1)
        ];

        /// <summary>
        /// Six yaw offsets in degrees, three on each side and symmetric around zero, with zero
        /// itself not included.
        /// </summary>
        private static readonly float[] PlaneGuardYawProbesDeg = [-0.6f, -0.3f, -0.15f, 0.15f, 0.3f, 0.6f];
        /// <summary>
        /// Eight RGB colours, index-aligned with the eight entries of SemanticLabelNames.
        /// </summary>
        private static readonly (byte r, byte g, byte b)[] SemanticLabelColors =
        [
            (176, 176, 176),
            (255, 105, 180),
            (220, 30, 62),
            (255, 140, 0),
            (0, 170, 85),
            (205, 205, 215),
            (0, 180, 180),
            (0, 90, 220)
        ];
        /// <summary>
        /// Label names in the same order as SemanticLabelColors, so one index selects both a colour
        /// and its name.
        /// </summary>
        private static readonly string[] SemanticLabelNames = ["unknown", "noise", "dynamic", "movable", "static_ref", "ground", "horizontal", "vertical"];
    }
}
