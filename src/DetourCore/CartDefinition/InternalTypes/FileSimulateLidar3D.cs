/*
 * Replays a folder of recorded 3D lidar frames as if they came from a live sensor. InitReadLidar
 * scans the folder once and orders the files by last write time, then by name. Each ReadLidar call
 * waits, loads the file under a shared frame cursor and advances it, wrapping when cycle is set or
 * repeating the last file otherwise. .lidarzip files are gunzipped, or used as-is when they
 * already pass a size check, and then deserialized; text files are parsed line by line as polar or
 * Cartesian points. The tick comes from a number in the file name, else from the file, else from a
 * running counter.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace DetourCore.CartDefinition.InternalTypes
{
    [LayoutDefinition.ComponentType(Name = "3D File Simulation")]
    public class FileSimulateLidar3D : DetourDance.Lidar3D
    {
        public string dir = "./corpus3d";
        /// <summary>
        /// Milliseconds slept before each frame; zero or negative skips the delay.
        /// </summary>
        public int interval = 40;
        /// <summary>
        /// True wraps back to the first file; false keeps returning the last file once the list is
        /// exhausted.
        /// </summary>
        public bool cycle = true;
        public bool recursive = false;
        /// <summary>
        /// True reads text columns as x, y, z; false reads them as distance, azimuth and altitude
        /// in degrees.
        /// </summary>
        public bool textIsXyz = false;

        /// <summary>
        /// Filled by InitReadLidar; stays empty if the folder is missing.
        /// </summary>
        private string[] fnlist = Array.Empty<string>();

        private int frame = 0;
        /// <summary>
        /// Supplies ticks when no positive tick comes from the file name or content, and is raised
        /// to any positive tick read from file content.
        /// </summary>
        private int scanC = 0;

        public override void InitReadLidar()
        {
            Console.WriteLine("open 3D lidar folder " + dir);
            if (!Directory.Exists(dir))
            {
                Console.WriteLine("3D lidar folder does not exist: " + dir);
                fnlist = Array.Empty<string>();
                return;
            }

            SearchOption option = recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
            // Last write time orders the files, with a case-insensitive name as tie-breaker, so
            // the newest file plays last.
            fnlist = Directory.GetFiles(dir, "*", option)
                .Where(IsSupportedFile)
                .Select(fn => new { fn, time = File.GetLastWriteTime(fn) })
                .OrderBy(p => p.time)
                .ThenBy(p => p.fn, StringComparer.OrdinalIgnoreCase)
                .Select(p => p.fn)
                .ToArray();
            Console.WriteLine($"3D lidar simulation loaded {fnlist.Length} files");
            // Resetting both counters makes a repeated init restart the replay from the first
            // file.
            frame = 0;
            scanC = 0;
        }

        public override LidarOutput3D ReadLidar()
        {
            if (interval > 0)
            {
                Thread.Sleep(interval);
            }

            // With no files, each call still yields an empty frame with a rising tick.
            if (fnlist.Length == 0)
            {
                scanC++;
                return new LidarOutput3D() {points = Array.Empty<LidarPoint3D>(), tick = scanC};
            }

            // Brings the cursor back into range: 0 when cycling, otherwise the last index.
            if (frame >= fnlist.Length)
            {
                if (!cycle)
                {
                    frame = fnlist.Length - 1;
                }
                else
                {
                    frame = 0;
                }
            }

            string filename = fnlist[frame];
            // Without cycle the cursor stops at the last index, so with 3 files reads go 0, 1, 2,
            // 2, 2.
            if (cycle || frame < fnlist.Length - 1)
            {
                frame++;
            }

            LidarOutput3D result = LoadFile(filename);
            // Priority: a number in the file name, then a positive tick stored in the file, then
            // the next value of scanC.
            int? tick = ParseTick(filename);
            if (tick != null)
            {
                result.tick = tick.Value;
            }
            else if (result.tick <= 0)
            {
                result.tick = ++scanC;
            }
            else
            {
                scanC = Math.Max(scanC, result.tick);
            }

            return result;
        }

        private static bool IsSupportedFile(string fn)
        {
            string ext = Path.GetExtension(fn).ToLowerInvariant();
            return ext == ".lidarzip" || ext == ".csv" || ext == ".txt" || ext == ".xyz";
        }

        private LidarOutput3D LoadFile(string fname)
        {
            if (Path.GetExtension(fname).ToLowerInvariant() == ".lidarzip")
            {
                return LoadLidarZip(fname);
            }
            // Text files carry no tick, so 0 lets ReadLidar assign one.
            return new LidarOutput3D() {points = LoadText(fname), tick = 0};
        }

        private static LidarOutput3D LoadLidarZip(string fname)
        {
            byte[] bytes = File.ReadAllBytes(fname);
            // If gunzip fails but the bytes pass the size check they are deserialized raw;
            // otherwise the gzip error propagates.
            try
            {
                bytes = Unzip(bytes);
            }
            catch (InvalidDataException)
            {
                if (!LooksLikeSerializedLidar(bytes))
                {
                    throw;
                }
            }

            return LidarOutput3D.deserialize(bytes);
        }

        private LidarPoint3D[] LoadText(string fname)
        {
            List<LidarPoint3D> points = new List<LidarPoint3D>();
            foreach (string line in File.ReadLines(fname))
            {
                string s = line.Trim();
                // Blank lines, '#' lines, rows with fewer than three columns and rows whose first
                // three columns don't parse are skipped silently.
                if (s.Length == 0 || s.StartsWith("#"))
                {
                    continue;
                }

                // Runs of mixed separators collapse, so "1.0, 2.0" yields two parts.
                string[] parts = s.Split(new[] {',', ';', '\t', ' '}, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 3)
                {
                    continue;
                }

                if (!TryParse(parts[0], out float a) || !TryParse(parts[1], out float b) || !TryParse(parts[2], out float c))
                {
                    continue;
                }

                float intensity = 0;
                if (parts.Length > 3)
                {
                    TryParse(parts[3], out intensity);
                }

                float progression = float.NaN;
                if (parts.Length > 4)
                {
                    // A failed parse sets progression to 0, so it is then not derived from
                    // azimuth.
                    TryParse(parts[4], out progression);
                }

                points.Add(textIsXyz ? FromXyz(a, b, c, intensity, progression) : FromPolar(a, b, c, intensity, progression));
            }

            return points.ToArray();
        }

        /// <summary>
        /// Invariant culture is tried first so '.' decimals always work; the current culture is
        /// only a fallback.
        /// </summary>
        private static bool TryParse(string text, out float value)
        {
            return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ||
                   float.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value);
        }

        /// <summary>
        /// Progression defaults to the normalized azimuth as a fraction of a turn: azimuth -90
        /// becomes 270 and progression 0.75.
        /// </summary>
        private static LidarPoint3D FromPolar(float distance, float azimuth, float altitude, float intensity, float progression)
        {
            float az = NormalizeAzimuth(azimuth);
            return new LidarPoint3D()
            {
                d = distance,
                azimuth = az,
                altitude = altitude,
                intensity = intensity,
                progression = float.IsNaN(progression) ? az / 360f : progression
            };
        }

        /// <summary>
        /// Example: (1, 1, 0) gives d ≈ 1.414, azimuth 45, altitude 0 and progression 0.125.
        /// </summary>
        private static LidarPoint3D FromXyz(float x, float y, float z, float intensity, float progression)
        {
            double planar = Math.Sqrt(x * x + y * y);
            double d = Math.Sqrt(x * x + y * y + z * z);
            float az = NormalizeAzimuth((float) (Math.Atan2(y, x) * 180.0 / Math.PI));
            float alt = (float) (Math.Atan2(z, planar) * 180.0 / Math.PI);
            return new LidarPoint3D()
            {
                d = (float) d,
                azimuth = az,
                altitude = alt,
                intensity = intensity,
                progression = float.IsNaN(progression) ? az / 360f : progression
            };
        }

        /// <summary>
        /// Maps into [0, 360): -450 % 360 is -90 in C#, plus 360 gives 270.
        /// </summary>
        private static float NormalizeAzimuth(float azimuth)
        {
            azimuth %= 360f;
            if (azimuth < 0)
            {
                azimuth += 360f;
            }
            return azimuth;
        }

        private static byte[] Unzip(byte[] bytes)
        {
            using (MemoryStream input = new MemoryStream(bytes))
            using (GZipStream gzip = new GZipStream(input, CompressionMode.Decompress))
            using (MemoryStream output = new MemoryStream())
            {
                gzip.CopyTo(output);
                return output.ToArray();
            }
        }

        /// <summary>
        /// Reads an int count at byte offset 4 and requires an 8-byte header plus 20 bytes per
        /// point; a count of 100 needs at least 2008 bytes.
        /// </summary>
        private static bool LooksLikeSerializedLidar(byte[] bytes)
        {
            if (bytes.Length < 8)
            {
                return false;
            }

            int n = BitConverter.ToInt32(bytes, 4);
            return n >= 0 && 8 + (long) n * 20 <= bytes.Length;
        }

        /// <summary>
        /// A number in parentheses wins, so "scan(123)" gives 123; otherwise a trailing number at
        /// the start or after '-' or '_' counts, so "frame_42" gives 42. "frame42" or an
        /// out-of-range number gives null.
        /// </summary>
        private static int? ParseTick(string fname)
        {
            string name = Path.GetFileNameWithoutExtension(fname);
            Match match = Regex.Match(name, @"\(([-+]?\d+)\)");
            if (!match.Success)
            {
                match = Regex.Match(name, @"(?:^|[-_])([-+]?\d+)$");
            }
            if (match.Success && int.TryParse(match.Groups[1].Value, out int tick))
            {
                return tick;
            }
            return null;
        }
    }
}
