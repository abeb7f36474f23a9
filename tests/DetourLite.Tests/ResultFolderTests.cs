/*
 * ExportedResultFolder runs --export-results once on two synthetic sequences, and IClassFixture
 * shares that output folder with every test in ResultFolderTests. The tests check the exported
 * trajectories, metrics and manifest. They also rerun the render and map-quality tools on the same
 * folder and check the files those write. SmallestEigenGivesThePlaneNormal is independent of the
 * folder and tests the eigen solver directly.
 */
using System.Drawing;
using System.Globalization;
using System.Numerics;
using System.Text.Json;

namespace DetourLite.Tests;

/// <summary>
/// One --export-results run on two made sequences: "straight" moves 200 mm a frame along +X,
/// "turning" also turns 3 degrees a frame.
/// </summary>
public sealed class ExportedResultFolder
{
    /// <summary>
    /// Six frames per sequence, against which the trajectory rows and manifest entries are counted.
    /// </summary>
    public const int Frames = 6;
    public readonly string Root;
    public readonly int ExitCode;
    public readonly string ExportManifest;

    public ExportedResultFolder()
    {
        var input = SyntheticFrames.NewTempDir();
        SyntheticFrames.WriteSequence(Path.Combine(input, "straight"), Frames, turnDeg: 0);
        SyntheticFrames.WriteSequence(Path.Combine(input, "turning"), Frames, start: new Vector3(-1000, 500, 0));
        Root = Path.Combine(SyntheticFrames.NewTempDir(), "out");
        (ExitCode, _) = ToolRunner.Run(Lidar3DReplayTool.Run, input, "--recursive", "--export-results", "--export-frames", "0", "--output-dir", Root);
        // The manifest is read right after export, before any test reruns a tool on Root.
        ExportManifest = File.ReadAllText(Path.Combine(Root, "visual3d", "manifest.js"));
    }
}

public class ResultFolderTests : IClassFixture<ExportedResultFolder>
{
    private readonly ExportedResultFolder export;

    public ResultFolderTests(ExportedResultFolder export) => this.export = export;

    [Fact]
    public void ExportedTrajectoryEndsWhereTheSensorWent()
    {
        Assert.Equal(0, export.ExitCode);
        var lines = File.ReadAllLines(Path.Combine(export.Root, "trajectories", "straight.csv"));
        Assert.Equal("frame_index,x_mm,y_mm,z_mm,roll_deg,pitch_deg,yaw_deg,points", lines[0]);
        Assert.Equal(ExportedResultFolder.Frames + 1, lines.Length);
        var last = lines[^1].Split(',').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
        // Five 200 mm steps along X, so the last pose must lie within 5% of 1000 mm from (1000, 0,
        // 0).
        double path = (ExportedResultFolder.Frames - 1) * 200.0;
        Assert.InRange(Math.Sqrt(Math.Pow(last[1] - path, 2) + last[2] * last[2] + last[3] * last[3]), 0, path * 0.05);
        // A header plus one row for each of the two sequences.
        Assert.Equal(3, File.ReadAllLines(Path.Combine(export.Root, "metrics.csv")).Length);
        Assert.True(File.Exists(Path.Combine(export.Root, "maps3d", "turning.3dlm")));
    }

    [Fact]
    public void ExportedManifestHasTheShapeTheViewerPageReads()
    {
        const string prefix = "window.DETOUR_3D_RESULTS = ";
        Assert.StartsWith(prefix, export.ExportManifest);
        // Stripping the JavaScript assignment prefix and the trailing semicolon leaves plain JSON.
        using var json = JsonDocument.Parse(export.ExportManifest[prefix.Length..].TrimEnd(';'));
        var scenes = json.RootElement.GetProperty("scenes").EnumerateArray().ToArray();
        Assert.Equal(["straight", "turning"], scenes.Select(s => s.GetProperty("name").GetString()));
        foreach (var scene in scenes)
        {
            Assert.Equal(ExportedResultFolder.Frames, scene.GetProperty("trajectory").GetArrayLength());
            Assert.True(scene.GetProperty("metrics").GetProperty("coarseMinScore").GetDouble() > 0);
            var ply = scene.GetProperty("ply");
            foreach (var key in new[] { "map", "trajectory" })
                Assert.True(File.Exists(Path.Combine(export.Root, "visual3d", ply.GetProperty(key).GetString()!)), key);
        }
    }

    [Fact]
    public void RenderRedrawsFromTheMapAndWritesItsPointsBack()
    {
        var (code, output) = ToolRunner.Run(Lidar3DReplayTool.RenderExistingResultPngs, export.Root);
        Assert.Equal(0, code);
        Assert.Contains("rendered 2 sequence(s)", output);
        var ply = File.ReadAllLines(Path.Combine(export.Root, "maps", "straight_map.ply"));
        // The vertex count in the PLY header must equal the number of lines after end_header, one
        // line per vertex.
        int vertices = int.Parse(ply.Single(l => l.StartsWith("element vertex")).Split(' ')[2]);
        Assert.True(vertices > 1000, $"{vertices} map points");
        Assert.Equal(vertices, ply.Length - Array.IndexOf(ply, "end_header") - 1);
        Assert.True(File.Exists(Path.Combine(export.Root, "visuals", "turning_full_map.png")));
        // Each tile in the index with the 512 px of 0.2 m it covers; shade white at 0 m of z-span
        // (floor seen without the ceiling above it, (2.4, 1) m) to black at 5 m: the wall at y = 3.3 m
        // spans the room's 2.8 m.
        var zspan = Path.Combine(export.Root, "visuals", "zspan_0p2m");
        var index = File.ReadAllLines(Path.Combine(zspan, "straight_tiles.csv"));
        Assert.Equal("file,min_x_m,min_y_m,max_x_m,max_y_m", index[0]);
        Assert.Contains("\"straight_zspan_0p2m_x0_y0.png\",0,0,102.4,102.4", index);
        Assert.Contains("\"straight_zspan_0p2m_x-1_y-1.png\",-102.4,-102.4,0,0", index);
        using var tile = new Bitmap(Path.Combine(zspan, "straight_zspan_0p2m_x0_y0.png"));
        // The y axis runs up the image, so row 511 - 5 is y cell 5 (1.0 m) and pixel (12, 506) is
        // (2.4, 1) m. Pixel (5, 495) is (1.0, 3.2) m, the wall cell: the map is relative to the
        // start y of -300, so room wall y = 3000 sits at 3.3 m. Its span of 2.8 m gives 255·(1 −
        // 2.8/5) ≈ 112.
        Assert.InRange(tile.GetPixel(12, 511 - 5).R, 245, 255);
        Assert.InRange(tile.GetPixel(5, 511 - 16).R, 90, 135);
        Assert.Contains("\"ply\":{\"map\":\"../maps/straight_map.ply\"", File.ReadAllText(Path.Combine(export.Root, "visual3d", "manifest.js")));
    }

    [Fact]
    public void RenderWithoutMapsFolderExitsTwo()
    {
        var (code, output) = ToolRunner.Run(Lidar3DReplayTool.RenderExistingResultPngs, SyntheticFrames.NewTempDir());
        Assert.Equal(2, code);
        // A fresh temp folder has no maps3d, so the render reports that and exits 2.
        Assert.Contains("maps3d directory not found", output);
    }

    [Fact]
    public void MapQualityFindsThinWallPlanes()
    {
        var (code, output) = ToolRunner.Run(Lidar3DMapQualityTool.Run, export.Root);
        Assert.Equal(0, code);
        var rows = File.ReadAllLines(Path.Combine(export.Root, "mapquality.csv"));
        // A header plus one row for each of the two sequences. Column 3 must be an integer above
        // 20 and column 4 must lie between 0 and 50.
        Assert.Equal(3, rows.Length);
        foreach (var row in rows.Skip(1))
        {
            var v = row.Split(',');
            Assert.True(int.Parse(v[3]) > 20, row);
            Assert.InRange(double.Parse(v[4], CultureInfo.InvariantCulture), 0, 50);
        }
        Assert.Contains("mapquality: turning,", output);
    }

    [Fact]
    public void MapQualityWithoutResultFolderPrintsUsage()
    {
        var (code, output) = ToolRunner.Run(Lidar3DMapQualityTool.Run);
        Assert.Equal(2, code);
        Assert.Contains("usage: DetourLite --analyze3d-mapquality", output);
    }

    [Fact]
    public void SmallestEigenGivesThePlaneNormal()
    {
        var normal = Vector3.Normalize(new Vector3(1, 2, 2));
        var u = Vector3.Normalize(Vector3.Cross(normal, Vector3.UnitX));
        var v = Vector3.Cross(normal, u);
        // Spread 100 along u, 50 along v, 1 along the normal.
        double C(int i, int j) => 10000 * u[i] * u[j] + 2500 * v[i] * v[j] + 1 * normal[i] * normal[j];
        // The covariance goes in as its six upper-triangle entries xx, xy, xz, yy, yz, zz. Built
        // as 10000·uuᵀ + 2500·vvᵀ + nnᵀ, it has eigenvalues 10000, 2500 and 1, with n the
        // eigenvector of the smallest.
        var (lambdaMin, found) = Lidar3DMapQualityTool.SmallestEigen([C(0, 0), C(0, 1), C(0, 2), C(1, 1), C(1, 2), C(2, 2)], out var lambdaMax, out var lambda2);
        Assert.Equal(1, lambdaMin, 0.01);
        Assert.Equal(2500, lambda2, 0.5);
        Assert.Equal(10000, lambdaMax, 0.5);
        // An eigenvector's sign is arbitrary, so only the absolute dot product with the normal is
        // checked.
        Assert.Equal(1, Math.Abs(Vector3.Dot(found, normal)), 1e-4);
    }
}
