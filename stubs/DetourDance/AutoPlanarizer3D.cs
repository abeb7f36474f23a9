// Stand-in for DetourDance's automatic 3D-to-2D planarizer, written for this project from its callers
// (the planarize tool).
using System.Diagnostics;
using System.Numerics;

namespace DetourDance.Lidar3DSLAM
{
    public class AutoPlanarizeOptions
    {
        public float MinRangeMm = 1000f;
    }

    public class AutoPlanarizeResult
    {
        public double ElapsedMs;
        public int InputPoints, KeptPoints, GroundRemoved, CeilingRemoved, HorizontalRemoved;
        public bool HasCeiling, LowConfidence;
        public double TiltFromSensorZDeg;
        public double ThinnessP50Mm = -1, ThinnessP90Mm = -1;
        public Vector2[] Points = [];
    }

    public static class AutoPlanarizer3D
    {
        public static AutoPlanarizeResult Planarize(Vector3[] points, AutoPlanarizeOptions options = null) => throw new NotImplementedException();
    }
}
