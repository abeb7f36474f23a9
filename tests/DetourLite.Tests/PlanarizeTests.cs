/*
 * Builds a result folder by hand: a trajectory CSV per sequence under result/trajectories and its
 * frames under corpus. It then runs the planarize tool with --dir-list, --corpus-root and --stride
 * 1. The checks cover the tilt and kept fraction printed for each sequence and the first keyframe
 * of the 2D map written for seq.
 */
using System.Globalization;
using System.Numerics;
using System.Text.RegularExpressions;

namespace DetourLite.Tests;

public class PlanarizeTests
{
    [Fact]
    public void TiltedFramesGiveTheTiltAndKeepTheWallsLevelled()
    {
        var root = SyntheticFrames.NewTempDir();
        var result = Path.Combine(root, "result");
        Directory.CreateDirectory(Path.Combine(result, "trajectories"));
        // Writes one sequence in both places: four frames under corpus/name and one trajectory row
        // per frame. Each row puts the tilt in the pitch column and rings × 360 in the points
        // column, one ray per degree.
        void Write(string name, float yaw, float tilt, int rings, Func<int, Vector3> position, params (Vector3, Vector3)[] boxes)
        {
            var csv = new List<string> { "frame_index,x_mm,y_mm,z_mm,roll_deg,pitch_deg,yaw_deg,points" };
            Directory.CreateDirectory(Path.Combine(root, "corpus", name));
            for (var i = 0; i < 4; i++)
            {
                SyntheticFrames.WriteFrame(Path.Combine(root, "corpus", name, $"frame_{i:000}.lidar"), SyntheticFrames.Scan(position(i), yaw, tilt, rings, boxes), i);
                csv.Add(FormattableString.Invariant($"{i},{position(i).X},{position(i).Y},0,0,{tilt},{yaw},{rings * 360}"));
            }
            File.WriteAllLines(Path.Combine(result, "trajectories", name + ".csv"), csv);
        }
        // seq has 32 rings tilted 4°, starts at (-1500, -300) and moves 400 mm a frame along X.
        Write("seq", 0, 4, 32, i => new Vector3(-1500 + 400 * i, -300, 0));
        // 16 rings reach the floor from 3 m on; the lowest meets the side walls 63 mm above it, beside a box.
        foreach (var tilt in new[] { 0, 6 })
            Write($"sparse{tilt}", 180, tilt, 16, _ => new Vector3(2000, 250, 0), (new Vector3(1000, 1000, -800), new Vector3(2000, 2000, -200)));
        // dirs.txt holds the one corpus folder that --dir-list reads.
        File.WriteAllText(Path.Combine(root, "dirs.txt"), Path.Combine(root, "corpus"));

        var (code, output) = ToolRunner.Run(Lidar3DPlanarize2DTool.Run, result, "--dir-list", Path.Combine(root, "dirs.txt"), "--corpus-root", Path.Combine(root, "corpus"), "--stride", "1");
        Assert.Equal(0, code);
        // Tilt reads the tilt in degrees from the named sequence's line, and that line must report
        // all 4 frames used.
        double Tilt(string name) => double.Parse(Regex.Match(output, name + @": used=4, .*?tilt=([\d.]+)deg").Groups[1].Value, CultureInfo.InvariantCulture);
        Assert.InRange(Tilt("sparse0"), 0, 1);
        Assert.InRange(Tilt("sparse6"), 5, 7);
        var line = Regex.Match(output, @"seq: used=(\d+), .*?tilt=([\d.]+)deg, .*?kept=([\d.]+)");
        Assert.Equal("4", line.Groups[1].Value);
        Assert.InRange(double.Parse(line.Groups[2].Value, CultureInfo.InvariantCulture), 3, 5);
        // kept is expected as a fraction between 0.3 and 0.9 rather than a count.
        Assert.InRange(double.Parse(line.Groups[3].Value, CultureInfo.InvariantCulture), 0.3, 0.9);

        // The first keyframe's points, placed by its pose, lie on the room's walls.
        using var r = new BinaryReader(File.OpenRead(Path.Combine(result, "maps2d", "seq.2dlm")));
        // The map header is read as a positive int and two further ints, then the keyframe's x and
        // y. The 22 bytes after them are skipped unread.
        Assert.True(r.ReadInt32() > 0);
        r.ReadInt32();
        r.ReadInt32();
        float x = r.ReadSingle(), y = r.ReadSingle();
        r.ReadBytes(4 + 4 + 2 + 12);
        // Points are stored relative to the keyframe's x,y and are shifted by it here into room
        // coordinates.
        var points = Enumerable.Range(0, r.ReadInt32()).Select(_ => new Vector2(x + r.ReadSingle(), y + r.ReadSingle())).ToArray();
        var (min, max) = (SyntheticFrames.RoomMin, SyntheticFrames.RoomMax);
        // A point counts as on a wall when its x or y lies within 30 mm of a face of the room box.
        var onWall = points.Count(p => Math.Min(Math.Min(Math.Abs(p.X - min.X), Math.Abs(p.X - max.X)), Math.Min(Math.Abs(p.Y - min.Y), Math.Abs(p.Y - max.Y))) < 30);
        Assert.True(points.Length > 1000 && onWall > 0.95 * points.Length, $"{onWall} of {points.Length} on the walls");
    }
}
