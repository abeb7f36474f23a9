// Stand-in for DetourCore's camera components, written for this project from their callers
// (WorkspacePainter). No camera driver exists here: a camera's status holds only what a driver
// would set, so with none running its frames stay null.
using System.Numerics;
using DetourCore.CartDefinition.LayoutDefinition;

namespace DetourCore.CartDefinition.Camera
{
    public class DownCamera : Component
    {
        public DownCamera() { status = new CameraStat(); }
    }

    public class CameraStat { }

    public class Camera3D : Component
    {
        public Camera3D() { status = new Camera3DStat(); }

        public class Camera3DStat
        {
            public Camera3DFrame lastCapture;
            public Camera3DFrame lastComputed;
        }

        public class Camera3DFrame
        {
            public float x, y, th;
            /// <summary>Ceiling points in the camera frame (mm).</summary>
            public Vector2[] ceiling2D;
        }
    }
}
