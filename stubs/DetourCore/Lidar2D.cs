// Stand-in for DetourCore's 2D lidar component, written for this project from its callers
// (LiteAPI, WorkspacePainter, DetourLib). The device is a plain stand-in: no lidar driver, it
// plays scans from the text file named by scanFile (relative to the working directory), one scan
// every interval ms, from the first scan again after the last when cycle is set. The file holds
// one point a line, "angle_deg distance_mm" (separated by spaces, tabs, ',' or ';'); a blank line
// ends a scan; lines starting with '#' are comments. A missing file is looked for again every second.
using System.Globalization;
using System.Numerics;
using DetourCore.CartDefinition.LayoutDefinition;

namespace DetourCore.CartDefinition.Lidar
{
    public struct RawLidar
    {
        public float th; // degrees
        public float d;  // mm
    }

    // A 2D scan: raw holds (angle deg, distance mm) per point, original the same points as X, Y in mm.
    public class LidarFrame
    {
        /// <summary>The lidar's scan counter, or the 3D frame's tick for a projected scan.</summary>
        public long tick;
        public RawLidar[] raw;
        /// <summary>Points in the lidar frame (mm): d cos th, d sin th of the raw points with d > 0.</summary>
        public Vector2[] original;
        public Vector2[] corrected;
        public Vector2[] originalReflex;
        public Vector2[] correctedReflex;
        /// <summary>World pose the frame was computed at (set on computed frames only).</summary>
        public float x, y, th;
        /// <summary>G.watch.TimeStampMillis at capture.</summary>
        public long st_time;
    }

    public class Lidar2D : Component
    {
        public string scanFile = "scans.txt";
        public int interval = 100;
        public bool cycle = true;

        public Lidar2D() { status = new Lidar2DStat(); }

        internal void StartFileDevice()
        {
            // A foreground thread: the live runtime stays up while its lidars run.
            new Thread(RunFileDevice) { Name = "Lidar2D " + name, IsBackground = false }.Start();
        }

        private void RunFileDevice()
        {
            var stat = (Lidar2DStat)status;
            var path = Path.Combine(Directory.GetCurrentDirectory(), scanFile ?? "");
            List<RawLidar[]> scans = null;
            var warned = false;
            while (scans == null || scans.Count == 0)
            {
                if (File.Exists(path)) scans = ReadScans(path);
                if (scans != null && scans.Count > 0) break;
                if (!warned) Console.WriteLine($"Lidar2D {name}: no scans in {path} yet, waiting for them");
                warned = true;
                Thread.Sleep(1000);
            }
            Console.WriteLine($"Lidar2D {name}: {scans.Count} scans from {path}, one every {interval} ms");
            for (var i = 0; ; i++)
            {
                if (i == scans.Count)
                {
                    if (!cycle) { Thread.Sleep(Timeout.Infinite); }
                    i = 0;
                }
                var raw = scans[i];
                stat.lastCapture = new LidarFrame
                {
                    raw = raw,
                    original = raw.Where(p => p.d > 0).Select(p => new Vector2(
                        (float)(Math.Cos(p.th / 180.0 * Math.PI) * p.d), (float)(Math.Sin(p.th / 180.0 * Math.PI) * p.d))).ToArray(),
                    st_time = G.watch.TimeStampMillis,
                    tick = stat.lidar_tick + 1,
                };
                Interlocked.Increment(ref stat.lidar_tick);
                Thread.Sleep(Math.Max(1, interval));
            }
        }

        internal static List<RawLidar[]> ReadScans(string path)
        {
            var scans = new List<RawLidar[]>();
            var cur = new List<RawLidar>();
            foreach (var line0 in File.ReadLines(path).Append(""))
            {
                var line = line0.Trim();
                if (line.StartsWith("#")) continue;
                if (line.Length == 0)
                {
                    if (cur.Count > 0) scans.Add(cur.ToArray());
                    cur.Clear();
                    continue;
                }
                var f = line.Split(new[] { ' ', '\t', ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
                if (f.Length >= 2 && float.TryParse(f[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var th)
                                  && float.TryParse(f[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var d))
                    cur.Add(new RawLidar { th = th, d = d });
            }
            return scans;
        }
    }

    public class Lidar2DStat
    {
        /// <summary>Counts the scans the device has delivered.</summary>
        public int lidar_tick;
        /// <summary>lidar_tick of the last scan sent by /getRawSensors.</summary>
        public int last_sent_tick2;
        public LidarFrame lastCapture;
        /// <summary>Latest frame placed by the positioning; none runs in DetourLite, so it stays null.</summary>
        public LidarFrame lastComputed;
    }
}
