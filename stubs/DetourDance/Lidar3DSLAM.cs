using System.Numerics;
using DetourCore;
using DetourCore.Algorithms;

namespace DetourDance.Lidar3DSLAM
{
    public class Lidar3DOdometry
    {
        public class ICP3DResult { }
        public struct ScanRegPoseEvaluation { }
        public class Queryer3D
        {
            public struct NDRet
            {
                public int idx;
                public int type;
                public Vector3 proj;
                public float w;
                public float d;
            }

            public LessMath.LineDef[] lines = new LessMath.LineDef[0];
            public LessMath.PlaneDef[] planes = new LessMath.PlaneDef[0];

            public virtual bool UseGpuCorrespondence => false;

            public virtual NDRet NN(Vector3 v3, int type) => new NDRet { idx = -1 };
        }
    }
    public static class CoarsePointCloudRegistration3D
    {
        public class Options { }
        public class Result { }
    }
    public enum CloudPointLabel { }
    public class Lidar3DProjection2DAdapter { }
    public class AutoPlanarizeResult { }
}
