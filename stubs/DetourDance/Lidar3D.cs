// Stand-in for DetourDance's 3D lidar frame types, written for this project from its callers.
using System.Buffers.Binary;
using System.Numerics;

namespace DetourDance.Lidar3D
{
    public struct LidarPoint3D
    {
        public float d;
        public float azimuth;
        public float altitude;
        public float intensity;
        public float progression;
    }

    public class LidarOutput3D
    {
        public LidarPoint3D[] points;
        public int tick;

        // Layout, little-endian: int32 tick, int32 count, then count × float32 (d, azimuth,
        // altitude, intensity, progression).
        public static LidarOutput3D deserialize(byte[] bytes)
        {
            var span = bytes.AsSpan();
            var tick = BinaryPrimitives.ReadInt32LittleEndian(span);
            var count = BinaryPrimitives.ReadInt32LittleEndian(span.Slice(4));
            if (count < 0 || 8L + count * 20L > bytes.Length) throw new InvalidDataException("truncated lidar frame");
            var points = new LidarPoint3D[count];
            for (var i = 0; i < count; i++)
            {
                var p = span.Slice(8 + i * 20);
                points[i] = new LidarPoint3D
                {
                    d = BinaryPrimitives.ReadSingleLittleEndian(p),
                    azimuth = BinaryPrimitives.ReadSingleLittleEndian(p.Slice(4)),
                    altitude = BinaryPrimitives.ReadSingleLittleEndian(p.Slice(8)),
                    intensity = BinaryPrimitives.ReadSingleLittleEndian(p.Slice(12)),
                    progression = BinaryPrimitives.ReadSingleLittleEndian(p.Slice(16)),
                };
            }
            return new LidarOutput3D { points = points, tick = tick };
        }
    }

    public class Lidar3DFrame
    {
        public LidarPoint3D[] rawAZD;
        public byte[] rawOK;
        public Vector3[] rawXYZ;
        public Vector3[] corrected;
        public float[] lerpVal;
    }
}
