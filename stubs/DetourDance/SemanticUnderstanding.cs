// Plain stand-in for DetourDance's deep semantic backend, written for this project from its callers:
// no model is here, so no backend is registered and every labelling request fails with LastError set.
using System.Numerics;
using DetourDance.Lidar3DSLAM;

namespace DetourDance
{
    public static class SemanticUnderstanding
    {
        public static bool DeepBackendRegistered => false;
        public static string LastError { get; private set; } = "";

        public static bool TryLabelPoints(Vector3[] xyz, float[] intensity, float[] progression, float minRangeMm, float maxRangeMm,
            CloudPointLabel[] labels, float[] confidence, out double inferMs, out string info, out int labeledPoints)
        {
            inferMs = 0;
            info = "";
            labeledPoints = 0;
            LastError = "no deep semantic model in this build";
            return false;
        }
    }
}
