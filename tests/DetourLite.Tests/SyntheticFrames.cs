using System.IO.Compression;
using System.Numerics;

namespace DetourLite.Tests;

/// <summary>
/// Lidar frames of a box room seen from a known pose, written as the tools read them.
/// </summary>
internal static class SyntheticFrames
{
    public static readonly Vector3 RoomMin = new(-3000, -2500, -800);
    public static readonly Vector3 RoomMax = new(4500, 3000, 2000);

    /// <summary>
    /// Points (distance mm, azimuth deg, altitude deg) of the room walls, floor and ceiling seen
    /// by a sensor at `position` turned by `yawDeg`, `rings` rings 2 degrees apart about the
    /// horizon, one ray a degree. `boxes` are extra obstacles (min, max corners) inside the room.
    /// </summary>
    public static List<(float d, float az, float alt)> Scan(Vector3 position, float yawDeg, float tiltDeg = 0, int rings = 32, params (Vector3 min, Vector3 max)[] boxes)
    {
        var points = new List<(float, float, float)>();
        var q = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, yawDeg * MathF.PI / 180) * Quaternion.CreateFromAxisAngle(Vector3.UnitY, tiltDeg * MathF.PI / 180);
        for (var ring = 0; ring < rings; ring++)
        {
            var alt = 1f - rings + ring * 2;
            for (var az = 0; az < 360; az++)
            {
                var a = az * MathF.PI / 180;
                var e = alt * MathF.PI / 180;
                var local = new Vector3(MathF.Cos(e) * MathF.Cos(a), MathF.Cos(e) * MathF.Sin(a), MathF.Sin(e));
                var dir = Vector3.Transform(local, q);
                var d = Exit(position, dir, RoomMin, RoomMax);
                foreach (var (min, max) in boxes)
                    if (Enter(position, dir, min, max, out var t) && t < d) d = t;
                points.Add((d, az, alt));
            }
        }
        return points;
    }

    private static float Exit(Vector3 p, Vector3 d, Vector3 min, Vector3 max)
    {
        var t = float.MaxValue;
        for (var k = 0; k < 3; k++)
        {
            var dk = d[k];
            if (MathF.Abs(dk) < 1e-6f) continue;
            var tk = ((dk > 0 ? max[k] : min[k]) - p[k]) / dk;
            if (tk > 0 && tk < t) t = tk;
        }
        return t;
    }

    private static bool Enter(Vector3 p, Vector3 d, Vector3 min, Vector3 max, out float t)
    {
        float tNear = 0, tFar = float.MaxValue;
        for (var k = 0; k < 3; k++)
        {
            if (MathF.Abs(d[k]) < 1e-6f)
            {
                if (p[k] < min[k] || p[k] > max[k]) { t = 0; return false; }
                continue;
            }
            var t1 = (min[k] - p[k]) / d[k];
            var t2 = (max[k] - p[k]) / d[k];
            tNear = Math.Max(tNear, Math.Min(t1, t2));
            tFar = Math.Min(tFar, Math.Max(t1, t2));
        }
        t = tNear;
        return tNear <= tFar && tNear > 0;
    }

    /// <summary>
    /// Writes `count` frames of a sensor that moves `stepMm` forward and then turns `turnDeg`
    /// between frames, starting at `start`. Returns the folder.
    /// </summary>
    public static string WriteSequence(string dir, int count, float stepMm = 200, float turnDeg = 3, bool zip = false, Vector3? start = null)
    {
        Directory.CreateDirectory(dir);
        var position = start ?? new Vector3(-1500, -300, 0);
        var yaw = 0f;
        for (var i = 0; i < count; i++)
        {
            WriteFrame(Path.Combine(dir, $"frame_{i:000}" + (zip ? ".lidarzip" : ".lidar")), Scan(position, yaw), i);
            position += new Vector3(MathF.Cos(yaw * MathF.PI / 180), MathF.Sin(yaw * MathF.PI / 180), 0) * stepMm;
            yaw += turnDeg;
        }
        return dir;
    }

    public static void WriteFrame(string path, List<(float d, float az, float alt)> points, int tick = 0)
    {
        if (path.EndsWith(".lidar", StringComparison.Ordinal))
        {
            File.WriteAllLines(path, points.Select(p => FormattableString.Invariant($"{p.d:0.0} {p.az:0.00} {p.alt:0.00}")));
            return;
        }
        using var file = File.Create(path);
        using var gzip = new GZipStream(file, CompressionLevel.Fastest);
        using var w = new BinaryWriter(gzip);
        w.Write(tick);
        w.Write(points.Count);
        foreach (var p in points)
        {
            w.Write(p.d); w.Write(p.az); w.Write(p.alt); w.Write(80f); w.Write(p.az / 360f);
        }
    }

    public static string NewTempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "detourlite-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}
