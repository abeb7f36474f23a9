/*
 * Runs the replay tool's default pair registration on three synthetic folders: an empty one, a
 * clean sequence, and a sequence with one near-empty frame. It checks the printed per-pair lines
 * and the exit code, which is 0 on success and 2 on a missing sequence or a failed pair.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace DetourLite.Tests;

public class ReplayCoarseTests
{
    [Fact]
    public void EmptyFolderReportsNoSequenceAndExitsTwo()
    {
        var (code, output) = ToolRunner.Run(Lidar3DReplayTool.Run, SyntheticFrames.NewTempDir());
        Assert.Equal(2, code);
        Assert.Contains("need at least one sequence containing two .lidar/.lidarzip frames", output);
    }

    [Fact]
    public void PairRegistrationRecoversTheSensorStep()
    {
        var dir = SyntheticFrames.WriteSequence(SyntheticFrames.NewTempDir(), 4);
        var (code, output) = ToolRunner.Run(Lidar3DReplayTool.Run, dir);
        // Four frames give 3 consecutive pairs. Each should recover roughly the 200 mm step and 3°
        // turn that WriteSequence puts between frames.
        var pairs = Regex.Matches(output, @"pair \d+: idx=\S+ success=True, .*? t=([\d.]+), rot=([\d.]+)");
        Assert.Equal(3, pairs.Count);
        foreach (Match m in pairs)
        {
            Assert.InRange(double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), 150, 250);
            Assert.InRange(double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture), 2, 4);
        }
        Assert.Contains("failures=0", output);
        Assert.Equal(0, code);
    }

    [Fact]
    public void FrameWithAHandfulOfPointsFailsItsPair()
    {
        var dir = SyntheticFrames.WriteSequence(SyntheticFrames.NewTempDir(), 3);
        // The middle frame is overwritten with four text lines of distance, azimuth and altitude,
        // the .lidar format WriteFrame uses. At least one pair must fail for too few points.
        File.WriteAllLines(Path.Combine(dir, "frame_001.lidar"), ["3000 0 0", "3000 90 0", "3000 180 0", "3000 270 0"]);
        var (code, output) = ToolRunner.Run(Lidar3DReplayTool.Run, dir);
        Assert.Matches(@"success=False.* FAIL too few points", output);
        Assert.Equal(2, code);
    }
}
