// Stand-in for DetourCore's rigid transform, written for this project from its callers: rotation Q,
// translation T in millimetres.
using System.Numerics;

namespace DetourCore.Algorithms
{
    public partial struct QT_Transform
    {
        public Quaternion Q;
        public Vector3 T;
    }

    public static class QT_Geometry3D
    {
    }
}

