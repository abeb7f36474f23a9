// Stand-in for DetourCore's map keyframe types, written for this project from their callers
// (WorkspacePainter): poses in mm and degrees, scan points in the keyframe's own frame.
using System.Drawing;
using System.Numerics;

namespace DetourCore.Types
{
    public class Keyframe
    {
        public float x, y, th;
        public bool labeledTh, labeledXY;
    }

    public class LidarKeyframe : Keyframe
    {
        public Vector2[] pc;
        public Vector2[] reflexes;
        /// <summary>Free range (mm) around the keyframe in 128 bearing bins of 2.8125 degrees.</summary>
        public float[] ths = new float[128];
    }

    public class GroundTexKeyframe : Keyframe
    {
        public Bitmap bmp;
        /// <summary>Best registration found: x, y and its score; a score of -10 or less means none.</summary>
        public (float, float, float) BestComputed = (0, 0, float.NegativeInfinity);
    }

    /// <summary>A registration link between two keyframes.</summary>
    public class RegPair
    {
        public Keyframe template, compared;
    }

    public class RegPairContainer
    {
        private readonly List<RegPair> pairs = new List<RegPair>();
        public void Add(RegPair pair) { lock (pairs) pairs.Add(pair); }
        public RegPair[] Dump() { lock (pairs) return pairs.ToArray(); }
    }
}
