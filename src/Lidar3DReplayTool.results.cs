using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Numerics;
using System.Text;
using DetourCore;
using DetourCore.Algorithms;

namespace DetourLite;

internal static partial class Lidar3DReplayTool
{
    private static int RegistrationKey(Vector3 point, float voxel) => throw new NotImplementedException();

    private static Vector3[] LoadPreview(string file) => throw new NotImplementedException();

    private static (Vector3[] Points, float[] Progression) LoadPreviewWithIntensities(string file) => throw new NotImplementedException();

    private static Vector3[] BuildExportMapPreview(Dictionary<int, (Vector3 Sum, int Count)> voxels, int maxPoints) => throw new NotImplementedException();

    private static TopDownDensityPoint[] BuildDensityPreview(Dictionary<int, (Vector3 Sum, int Count)> voxels, float voxelSize, Vector3[] preview) => throw new NotImplementedException();

    private static void MaybeCompactMapVoxels(Dictionary<int, (Vector3 Sum, int Count)> voxels, int maxVoxels) => throw new NotImplementedException();

    private static long CellKey(int x, int y) => throw new NotImplementedException();

    private static void DecodeCellKey(long key, out int x, out int y) => throw new NotImplementedException();

    private static void WriteTopDownSvg(string filename, SequenceResult result, string name) => throw new NotImplementedException();

    private static void WriteTopDownPng(string filename, SequenceResult result, string name, bool includeMap, bool includeTrajectory) => throw new NotImplementedException();

    private static void WriteExactScaleDensityTiles(string dir, SequenceResult result, string name) => throw new NotImplementedException();

    private static void WriteExactScaleDensityTiles(string dir, string name, IReadOnlyList<TopDownDensityPoint> cells) => throw new NotImplementedException();

    private static int StableHash(string text) => throw new NotImplementedException();

    private static IEnumerable<PlyPoint> ScanToLocalmapBeforePoints(ScanToLocalmapVizRecord viz) => throw new NotImplementedException();

    private static IEnumerable<PlyPoint> ScanToLocalmapAfterPoints(ScanToLocalmapVizRecord viz) => throw new NotImplementedException();

    private static List<Vector2> ReadTrajectoryTopDownCsv(string filename) => throw new NotImplementedException();

    private static List<TopDownDensityPoint> Read3DMapTopDownDensityPoints(string filename) => throw new NotImplementedException();

    private static void DrawTopDownPng(string filename, string name, IReadOnlyList<TopDownDensityPoint> cells, IReadOnlyList<Vector2> trajectory, bool includeMap, bool includeTrajectory) => throw new NotImplementedException();

    private static Dictionary<string, Dictionary<string, string>> ReadExistingMetricsBySequence(string filename) => throw new NotImplementedException();

    private static List<Vector3> Read3DMapPlyPoints(string filename, int maxPoints) => throw new NotImplementedException();

    private static List<(int Frame, Vector3 Point)> ReadExistingTrajectoryCsv(string filename) => throw new NotImplementedException();

    private static void AddExistingPlyIfPresent(string root, Dictionary<string, string> plys, string key, string relativePath) => throw new NotImplementedException();

    private static string MetricString(Dictionary<string, string>? row, string column) => throw new NotImplementedException();

    private static int MetricInt(Dictionary<string, string>? row, string column, int fallback) => throw new NotImplementedException();

    private static object ExistingMetricObject(Dictionary<string, string>? row) => throw new NotImplementedException();
}
