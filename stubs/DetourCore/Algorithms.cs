// Stand-in for DetourCore's odometry and coupling types, written for this project from their
// callers (WorkspacePainter). No odometry or coupling runs in DetourLite: the settings are the
// entries of the settings file's "odometries" list and their instances hold what is added to them.
// SI1Stage is a working replacement: a grid index over 2D points.
using System.Numerics;
using DetourCore.Types;

namespace DetourCore.Algorithms
{
    public abstract class Odometry
    {
        public abstract class OdometrySettings
        {
            public string name;
            private Odometry instance;

            public Odometry GetInstance()
            {
                lock (this) return instance ??= CreateInstance();
            }

            protected abstract Odometry CreateInstance();
        }
    }

    public class GroundTexVOSettings : Odometry.OdometrySettings
    {
        /// <summary>Side of one camera view on the ground (mm).</summary>
        public float viewField = 300;
        protected override Odometry CreateInstance() => new GroundTexVO();
    }

    public class GroundTexVO : Odometry
    {
        /// <summary>Frames since the reference was last renewed.</summary>
        public int oldness;
        public List<(GroundTexKeyframe, RegPair)> trace = new List<(GroundTexKeyframe, RegPair)>();
        public GroundTexKeyframe reference;
    }

    public static class TightCoupler
    {
        private static readonly RegPairContainer connections = new RegPairContainer();
        public static RegPair[] DumpConns() => connections.Dump();
    }

    /// <summary>
    /// Grid index over points: NNs(x, y) gives the points within rect (mm) of x, y on both axes.
    /// Set rect before Init.
    /// </summary>
    public class SI1Stage
    {
        public int rect = 1000;
        private readonly Vector2[] points;
        private Dictionary<(int, int), List<int>> cells;

        public struct Neighbor
        {
            public int id;
        }

        public SI1Stage(Vector2[] points) { this.points = points; }

        private (int, int) Cell(float x, float y) => ((int)Math.Floor(x / rect), (int)Math.Floor(y / rect));

        public void Init()
        {
            cells = new Dictionary<(int, int), List<int>>();
            for (var i = 0; i < points.Length; i++)
            {
                var c = Cell(points[i].X, points[i].Y);
                if (!cells.TryGetValue(c, out var list)) cells[c] = list = new List<int>();
                list.Add(i);
            }
        }

        public Neighbor[] NNs(float x, float y)
        {
            var (cx, cy) = Cell(x, y);
            var found = new List<Neighbor>();
            for (var i = cx - 1; i <= cx + 1; i++)
            for (var j = cy - 1; j <= cy + 1; j++)
                if (cells.TryGetValue((i, j), out var list))
                    foreach (var id in list)
                        if (Math.Abs(points[id].X - x) <= rect && Math.Abs(points[id].Y - y) <= rect)
                            found.Add(new Neighbor { id = id });
            return found.ToArray();
        }
    }
}
