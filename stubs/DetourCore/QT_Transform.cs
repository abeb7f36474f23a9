// Stand-in for DetourCore's rigid transform, written for this project from its callers: rotation Q
// and translation T in millimetres; Transform(p) = Q·p + T.
using System.Numerics;

namespace DetourCore.Algorithms
{
    public partial struct QT_Transform
    {
        public Quaternion Q;
        public Vector3 T;
        private Matrix4x4 rot;
        private bool hasMat;

        public static QT_Transform Zero => new QT_Transform { Q = Quaternion.Identity, T = Vector3.Zero };

        public static QT_Transform Create(Quaternion q, Vector3 t) => new QT_Transform { Q = q, T = t };

        // Caches the rotation matrix that Transform uses.
        public void computeMat()
        {
            if (Q == default) Q = Quaternion.Identity;
            rot = Matrix4x4.CreateFromQuaternion(Quaternion.Normalize(Q));
            hasMat = true;
        }

        private Quaternion Rotation => Q == default ? Quaternion.Identity : Quaternion.Normalize(Q);

        public Vector3 Transform(Vector3 p) => (hasMat ? Vector3.Transform(p, rot) : Vector3.Transform(p, Rotation)) + T;

        public Vector3 ReverseTransform(Vector3 p) => Vector3.Transform(p - T, Quaternion.Inverse(Rotation));

        // The relative transform X with reference * X = this.
        public QT_Transform Solve(QT_Transform reference)
        {
            var inv = Quaternion.Inverse(reference.Rotation);
            return Create(Quaternion.Normalize(inv * Rotation), Vector3.Transform(T - reference.T, inv));
        }

        // a * b applies b first, then a.
        public static QT_Transform operator *(QT_Transform a, QT_Transform b) =>
            Create(Quaternion.Normalize(a.Rotation * b.Rotation), Vector3.Transform(b.T, a.Rotation) + a.T);

        public static Vector3 operator *(QT_Transform a, Vector3 p) => a.Transform(p);

        // The given fraction of the motion: rotation slerped from identity, translation scaled.
        public static QT_Transform operator *(QT_Transform a, float fraction) =>
            Create(Quaternion.Slerp(Quaternion.Identity, a.Rotation, fraction), a.T * fraction);
    }
}
