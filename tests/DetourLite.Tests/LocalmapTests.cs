/*
 * Runs the replay tool's local-map modes on synthetic sequences and checks their printed summary
 * lines: the single-window smoke on sequences long enough and too short, and the random-trial mode
 * for repeatability under a fixed seed.
 */
using System.Text.RegularExpressions;

namespace DetourLite.Tests;

public class LocalmapTests
{
    [Fact]
    public void LocalmapSmokeChainsTheWindowAndRegistersTheMaps()
    {
        // Ten frames fill one window and give exactly one comparison. Five frames are below the
        // required 10, so that run is skipped.
        var dir = SyntheticFrames.WriteSequence(SyntheticFrames.NewTempDir(), 10);
        var (_, output) = ToolRunner.Run(Lidar3DReplayTool.Run, dir, "--localmap-smoke");
        Assert.Contains("localmap sequence summary: comparisons=1, failures=0", output);
        var shortDir = SyntheticFrames.WriteSequence(SyntheticFrames.NewTempDir(), 5);
        (_, output) = ToolRunner.Run(Lidar3DReplayTool.Run, shortDir, "--localmap-smoke");
        Assert.Contains("localmap: skipped, need 10 frames", output);
    }

    [Fact]
    public void RandomLocalmapTrialsRepeatWithTheSameSeed()
    {
        var dir = SyntheticFrames.WriteSequence(SyntheticFrames.NewTempDir(), 9);
        string Summary()
        {
            var (_, output) = ToolRunner.Run(Lidar3DReplayTool.Run, dir, "--random-localmap-smoke", "--random-seed", "7",
                "--localmap-frames", "3", "--random-localmap-gap", "2", "--random-localmap-trials", "2");
            // The regex keeps the whole summary line, every counter and minScore included, so the
            // two runs can be compared in full.
            return Regex.Match(output, @"random localmap sequence summary: comparisons=(\d+), failures=\d+, lowScores=\d+, slow=\d+, skipped=\d+, rejected=\d+, minScore=[\d.]+").Value;
        }
        var first = Summary();
        Assert.Contains("comparisons=2", first);
        // Same folder and the same seed 7 must print the identical summary, so the random trials
        // are reproducible.
        Assert.Equal(first, Summary());
    }
}
