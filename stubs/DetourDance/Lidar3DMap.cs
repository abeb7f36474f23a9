// Stand-in for DetourDance's persisted 3D lidar map, written for this project from its callers
// (the replay tool's export of maps3d/<seq>.3dlm): keyframes with their poses and clouds, and the
// registration pairs between them, saved in a plain binary layout that the project's own readers
// (render3d-results, analyze3d-mapquality) read back.
//
// .3dlm layout, little-endian (BinaryWriter):
//   "3DLM" (4 ASCII bytes), int32 version = 1
//   int32 keyframeCount, then per keyframe:
//     int32 id, int32 counter, float32 x, y, z (mm), roll, alt, th (degrees; the rotation is
//     yaw th about Z, then alt about Y, then roll about X: q = qZ(th) * qY(alt) * qX(roll)),
//     int32 l_step, int32 type, byte labeledXY, byte labeledTh,
//     int32 rawCount, rawCount x (float32 x, y, z) in the keyframe's own frame (mm),
//     int32 reducedCount, reducedCount x (float32 x, y, z) in the keyframe's own frame (mm)
//   int32 pairCount, then per pair:
//     int32 template id, int32 compared id, float32 T.x, T.y, T.z, Q.x, Q.y, Q.z, Q.w,
//     float32 score, byte stable, int32 source
// A keyframe point p lies in the world at QT * p.
using System.Numerics;
using System.Text;
using DetourCore.Algorithms;

namespace DetourDance.Lidar3DSLAM
{
    public class Lidar3DKeyframe
    {
        public int id;
        public int counter;
        public float x, y, z;
        public float roll, alt, th;
        public int l_step;
        public int type;
        public bool labeledXY;
        public bool labeledTh;
        public Vector3[] rawpc = System.Array.Empty<Vector3>();
        public Vector3[] reducedpc = System.Array.Empty<Vector3>();

        public static Lidar3DKeyframe CreatePersistedMapFrame() => new Lidar3DKeyframe();

        public QT_Transform QT
        {
            get
            {
                const float rad = MathF.PI / 180f;
                var q = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, th * rad)
                        * Quaternion.CreateFromAxisAngle(Vector3.UnitY, alt * rad)
                        * Quaternion.CreateFromAxisAngle(Vector3.UnitX, roll * rad);
                var qt = QT_Transform.Create(Quaternion.Normalize(q), new Vector3(x, y, z));
                qt.computeMat();
                return qt;
            }
        }
    }

    public class RegPair3D
    {
        public Lidar3DKeyframe template;
        public Lidar3DKeyframe compared;
        public QT_Transform qt = QT_Transform.Zero;
        public float score;
        public bool stable;
        public int source;
    }

    public static class Lidar3DMap
    {
        public static RegPair3D CreatePersistedRegPair3D() => new RegPair3D();

        public static void Save3DMap(string filename, List<Lidar3DKeyframe> keyframes, List<RegPair3D> pairs)
        {
            var dir = Path.GetDirectoryName(Path.GetFullPath(filename));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            using var w = new BinaryWriter(File.Create(filename), Encoding.ASCII);
            w.Write(Encoding.ASCII.GetBytes("3DLM"));
            w.Write(1);
            w.Write(keyframes.Count);
            foreach (var k in keyframes)
            {
                w.Write(k.id); w.Write(k.counter);
                w.Write(k.x); w.Write(k.y); w.Write(k.z);
                w.Write(k.roll); w.Write(k.alt); w.Write(k.th);
                w.Write(k.l_step); w.Write(k.type);
                w.Write((byte)(k.labeledXY ? 1 : 0)); w.Write((byte)(k.labeledTh ? 1 : 0));
                WriteCloud(w, k.rawpc);
                WriteCloud(w, k.reducedpc);
            }
            w.Write(pairs.Count);
            foreach (var p in pairs)
            {
                w.Write(p.template?.id ?? -1); w.Write(p.compared?.id ?? -1);
                w.Write(p.qt.T.X); w.Write(p.qt.T.Y); w.Write(p.qt.T.Z);
                w.Write(p.qt.Q.X); w.Write(p.qt.Q.Y); w.Write(p.qt.Q.Z); w.Write(p.qt.Q.W);
                w.Write(p.score); w.Write((byte)(p.stable ? 1 : 0)); w.Write(p.source);
            }
        }

        private static void WriteCloud(BinaryWriter w, Vector3[] cloud)
        {
            cloud ??= System.Array.Empty<Vector3>();
            w.Write(cloud.Length);
            foreach (var p in cloud) { w.Write(p.X); w.Write(p.Y); w.Write(p.Z); }
        }
    }
}
