/*
 * Checks the replay tool's scan-registration modes on synthetic sequences. The smoke mode must
 * recover each frame step from a zero start. The yaw probe must report recovery near 100% of
 * injected yaw for the n15-noStag variant and refuse sequences shorter than 10 frames.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace DetourLite.Tests;

public class ScanRegistrationTests
{
    private static double D(string s) => double.Parse(s, CultureInfo.InvariantCulture);

    [Fact]
    public void ScanRegSmokeRecoversTheStepFromZero()
    {
        var dir = SyntheticFrames.WriteSequence(SyntheticFrames.NewTempDir(), 3);
        var (_, output) = ToolRunner.Run(Lidar3DReplayTool.Run, dir, "--scanreg-smoke");
        // Three frames give 2 pairs. Each must show about 200 mm of translation and 3° of
        // rotation.
        var lines = Regex.Matches(output, @"scanreg: score=[\d.]+, ms=[\d.]+, t=([\d.]+), rot=([\d.]+)");
        Assert.Equal(2, lines.Count);
        foreach (Match m in lines)
        {
            Assert.InRange(D(m.Groups[1].Value), 150, 250);
            Assert.InRange(D(m.Groups[2].Value), 2, 4);
        }
        Assert.Contains("scanreg sequence summary: comparisons=2", output);
    }

    [Fact]
    public void YawProbeRecoversInjectedYawWithFifteenIterations()
    {
        var dir = SyntheticFrames.WriteSequence(SyntheticFrames.NewTempDir(), 10);
        var (code, output) = ToolRunner.Run(Lidar3DReplayTool.RunScanRegYawProbe, dir);
        Assert.Equal(0, code);
        // Each table row starts with the injected yaw in degrees and carries an n15-noStag
        // percentage. Seven rows are expected, and those at 1° or more must recover 90–110%.
        var rows = Regex.Matches(output, @"^\s+([\d.]+) \|.*n15-noStag (-?\d+) %", RegexOptions.Multiline);
        Assert.Equal(7, rows.Count);
        foreach (Match m in rows.Where(m => D(m.Groups[1].Value) >= 1))
            Assert.InRange(int.Parse(m.Groups[2].Value), 90, 110);
    }

    [Fact]
    public void YawProbeNeedsTenFrames()
    {
        // Three frames are under the probe's minimum of 10, so it exits 2.
        var dir = SyntheticFrames.WriteSequence(SyntheticFrames.NewTempDir(), 3);
        var (code, output) = ToolRunner.Run(Lidar3DReplayTool.RunScanRegYawProbe, dir);
        Assert.Equal(2, code);
        Assert.Contains("need at least 10 frames", output);
    }
}
