/*
 * Checks two semantic smoke modes of the replay tool on hand-built frames. Residual labelling must
 * mark points only where a box moved between frames, not in the static room. The 2D projection
 * must report low confidence on frames that hold nothing but floor.
 */
using System.Globalization;
using System.Numerics;
using System.Text.RegularExpressions;

namespace DetourLite.Tests;

public class SemanticTests
{
    [Fact]
    public void ResidualLabelsTheMovedBoxAndNotTheStaticRoom()
    {
        var dir = SyntheticFrames.NewTempDir();
        // The sensor steps 200 mm along X; the box stands still for the first pair and moves 1500 mm
        // along Y for the second.
        float[] boxY = [-1500, -1500, 0];
        // Pair 1 (frames 0→1) keeps the box at y = -1500, so nothing should be labelled. Pair 2
        // (1→2) moves it to y = 0, which should label between 20 and 400 points.
        for (var i = 0; i < 3; i++)
        {
            var box = (new Vector3(1000, boxY[i], -800), new Vector3(1600, boxY[i] + 600, 900));
            SyntheticFrames.WriteFrame(Path.Combine(dir, $"frame_{i:000}.lidar"), SyntheticFrames.Scan(new Vector3(-1500 + 200 * i, -300, 0), 0, 0, 32, box), i);
        }
        var (_, output) = ToolRunner.Run(Lidar3DReplayTool.Run, dir, "--semantic-residual-smoke", "--verbose");
        var labelled = Regex.Matches(output, @"semantic-residual: .*?dynamic=(\d+), movable=(\d+)")
            .Select(m => int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) + int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture)).ToArray();
        Assert.Equal(2, labelled.Length);
        Assert.Equal(0, labelled[0]);
        Assert.InRange(labelled[1], 20, 400);
    }

    [Fact]
    public void ProjectionOfFramesWithoutWallsIsLowConfidence()
    {
        var dir = SyntheticFrames.NewTempDir();
        // Only floor points, 800 mm below the sensor.
        var floor = Enumerable.Range(0, 16).SelectMany(ring => Enumerable.Range(0, 360).Select(az => (800 / MathF.Sin((31 - ring) * MathF.PI / 180), (float)az, ring - 31f))).ToList();
        for (var i = 0; i < 2; i++)
            SyntheticFrames.WriteFrame(Path.Combine(dir, $"frame_{i:000}.lidar"), floor, i);
        var (_, output) = ToolRunner.Run(Lidar3DReplayTool.Run, dir, "--projection2d-smoke");
        // Both frames must count as low confidence, and none of their points may be projected.
        Assert.Matches(@"projection2d summary: samples=2, slow=\d+, lowConfidence=2, minProjected=0,", output);
    }
}
