// Stand-in for DetourCore's globals G and CartLocation, written for this project from their
// callers (WorkspacePainter, DetourLiteMain).
using System.Diagnostics;
using System.Reflection;

namespace DetourCore
{
    public static class G
    {
        /// <summary>Name, version and build time of the program that runs.</summary>
        public static readonly string CompileInfo = ComputeCompileInfo();
        public static readonly DateTime StartTime = Process.GetCurrentProcess().StartTime;
        public static readonly Random rnd = new Random();
        public static readonly Watch watch = new Watch();

        public class Watch
        {
            private readonly Stopwatch sw = Stopwatch.StartNew();
            /// <summary>Milliseconds since the program's start, monotonic.</summary>
            public long TimeStampMillis => sw.ElapsedMilliseconds;
        }

        private static string ComputeCompileInfo()
        {
            var asm = Assembly.GetEntryAssembly() ?? typeof(G).Assembly;
            var name = asm.GetName();
            var built = string.IsNullOrEmpty(asm.Location) ? "" : File.GetLastWriteTime(asm.Location).ToString(" yyyyMMdd-HHmm");
            return $"{name.Name} {name.Version}{built}";
        }
    }

    public static class CartLocation
    {
        /// <summary>Lock shared by whoever reports or prints the cart state.</summary>
        public static readonly object sync = new object();
        /// <summary>Latest cart pose in the world (mm, degrees); stays at the origin while nothing positions the cart.</summary>
        public static Location latest = new Location();

        public class Location
        {
            public float x, y, th;
        }
    }
}
