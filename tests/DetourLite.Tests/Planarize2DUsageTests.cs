/*
 * Checks that the planarize tool run with no arguments prints its usage line and returns exit code
 * 2.
 */
namespace DetourLite.Tests;

public class Planarize2DUsageTests
{
    [Fact]
    public void NoArgumentsPrintsUsageAndExitsTwo()
    {
        var (code, output) = ToolRunner.Run(Lidar3DPlanarize2DTool.Run);
        Assert.Equal(2, code);
        Assert.Contains("usage: DetourLite --planarize2d <result-dir>", output);
    }
}
