// Stand-in for DetourCore's LessMath geometry helpers, written for this project from its callers.
using System.Numerics;

namespace DetourCore
{
    public static partial class LessMath
    {
        public class Descriptor
        {
            public Vector3 xyz;
            public Vector3 lmn;
            public float w;
            public int pivotIdx;
        }

        public class LineDef : Descriptor
        {
            public float length;
            public int id;
        }

        public class PlaneDef : Descriptor
        {
            public float radius;
        }

        public struct Projected
        {
            public Vector3 vec3;
            public float w;
        }

        // Roll (X), pitch (Y) and yaw (Z) in radians, for the Z-Y-X rotation order.
        public static Vector3 EulerFromQ(Quaternion q)
        {
            q = Quaternion.Normalize(q);
            var roll = MathF.Atan2(2 * (q.W * q.X + q.Y * q.Z), 1 - 2 * (q.X * q.X + q.Y * q.Y));
            var pitch = MathF.Asin(Math.Clamp(2 * (q.W * q.Y - q.Z * q.X), -1f, 1f));
            var yaw = MathF.Atan2(2 * (q.W * q.Z + q.X * q.Y), 1 - 2 * (q.Y * q.Y + q.Z * q.Z));
            return new Vector3(roll, pitch, yaw);
        }

        // Id of an integer cell: 11 bits of x and y and 10 of z, so cells within ±1024 (±512 in z)
        // of the origin never share an id.
        public static int toId(int x, int y, int z) => ((x & 0x7FF) << 21) | ((y & 0x7FF) << 10) | (z & 0x3FF);

        public static int toId(Vector3 cell) => toId((int)MathF.Floor(cell.X), (int)MathF.Floor(cell.Y), (int)MathF.Floor(cell.Z));

        // Foot of the perpendicular from p on the line; the weight falls off past the segment's half length.
        public static Projected ProjectPoint2Line(Vector3 p, LineDef line)
        {
            var dir = Vector3.Normalize(line.lmn);
            var along = Vector3.Dot(p - line.xyz, dir);
            var half = Math.Max(line.length / 2, 1f);
            var w = Math.Abs(along) <= half ? 1f : half / Math.Abs(along);
            return new Projected { vec3 = line.xyz + dir * along, w = w };
        }

        // Foot of the perpendicular from p on the plane; the weight falls off past the plane's radius.
        public static Projected ProjectPoint2Plane(Vector3 p, PlaneDef plane)
        {
            var n = Vector3.Normalize(plane.lmn);
            var foot = p - n * Vector3.Dot(p - plane.xyz, n);
            var r = (foot - plane.xyz).Length();
            var radius = Math.Max(plane.radius, 1f);
            return new Projected { vec3 = foot, w = r <= radius ? 1f : radius / r };
        }
    }
}
