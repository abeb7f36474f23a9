/*
 * Turns replayed lidar data into compact spatial summaries. It bins map-frame points from a window
 * of poses into a 0.25 m top-down grid, recording per cell the mean position, point count, peak
 * elevation and a recency weight. It also adds yaw candidates to a fine yaw result, skipping near
 * duplicates. When a map accumulator grows too large, it is cut down to a fixed subset of cells,
 * chosen by key order.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Numerics;
using System.Security.Cryptography;
using System.Text.Json;
using DetourDance;
using DetourDance.Lidar3D;
using FundamentalLib;
using FundamentalLib.API;
using FundamentalLib.X3D;
using FundamentalLib.X3D.Control;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DetourLite
{
    internal static partial class Lidar3DReplayTool
    {
        private sealed class MapWorkload
        {
            public Dictionary<int, (Vector3 Sum, int Count)> mapVoxels;
            public int mapMaxVoxels;
            public Vector3[] sampled;
        }

        private static List<Lidar3DReplayTool.TopDownDensityPoint> BuildTopDownWindowDensityMap(IReadOnlyList<PoseRecord> windowPoses, float? groundZ)
        {
            const float cellSize = 0.25f;
            const int maxCells = 120000;
            var grid = new Dictionary<long, (Vector2 Sum, int Count, float MaxElevation, float RecentWeight)>();

            for (int poseIndex = 0; poseIndex < windowPoses.Count; poseIndex++)
            {
                PoseRecord pose = windowPoses[poseIndex];
                Vector3[] points = pose.LidarPointsMap;
                if (points is null || points.Length == 0)
                    continue;

                // Weight is the time since the window's first pose, divided by 20 and clamped to
                // 0..1; a pose 10 units later gets 0.5, and one 25 units later gets 1.
                float poseWeight = Math.Clamp((pose.Timestamp - windowPoses[0].Timestamp) / 20.0f, 0, 1);
                for (int i = 0; i < points.Length; i++)
                {
                    Vector3 point = points[i];
                    if (!IsFiniteVector(point))
                        continue;
                    // With no ground height, raw Z is the elevation, so any point with negative Z
                    // is dropped.
                    float elevation = groundZ is { } ground ? point.Z - ground : point.Z;
                    if (elevation < 0)
                        continue;

                    // Floor, not truncation, keeps negative coordinates apart: X = -0.1 gives
                    // -0.4, which floors to cell -1 rather than 0.
                    int ix = (int)MathF.Floor(point.X / cellSize);
                    int iy = (int)MathF.Floor(point.Y / cellSize);
                    // iy is cast to uint so a negative value fills only the low 32 bits and does
                    // not overwrite ix in the high bits.
                    var cellKey = ((long)ix << 32) | (uint)iy;
                    Vector2 xy = new(point.X, point.Y);
                    // Cells that already exist keep accumulating after the cap; only new cells are
                    // refused once 120000 exist.
                    if (grid.TryGetValue(cellKey, out var cell))
                        grid[cellKey] = (cell.Sum + xy, cell.Count + 1, MathF.Max(cell.MaxElevation, elevation), MathF.Max(cell.RecentWeight, poseWeight));
                    else if (grid.Count < maxCells)
                        grid[cellKey] = (xy, 1, elevation, poseWeight);
                }
            }

            // Cells are sorted by MixKey of the key's folded halves, with ties broken by the key
            // itself.
            return grid.OrderBy(kv => MixKey((int)(kv.Key ^ (kv.Key >> 32))))
                .ThenBy(kv => kv.Key)
                .Select(kv => kv.Value)
                .Where(v => v.Count > 0)
                .Select(v => new TopDownDensityPoint(
                    v.Sum / v.Count,
                    v.Count,
                    v.MaxElevation,
                    v.RecentWeight))
                .ToList();
        }

        private static void MergeYaw(double yaw, ref FineYawGridResult result)
        {
            yaw = NormalizeDegrees(yaw);
            // The first yaw kept wins; later yaws whose normalized difference from it is under
            // 0.25 degrees are discarded.
            if (result.yaws.Any(existing => Math.Abs(NormalizeDegrees(existing - yaw)) < 0.25)) return;
            result.yaws.Add(yaw);
        }

        private static void TrimMapCells(ref MapAccumulator map)
        {
            // Above 3,000,000 cells, the 1,500,000 with the lowest MixKey values survive. ToArray
            // copies them before Clear empties the dictionary.
            if (map.cells.Count <= 3_000_000) return;
            var keep = map.cells
                .OrderBy(kv =>
                {
                    unchecked
                    {
                        return MixKey((int)(kv.Key ^ (kv.Key >> 32)));
                    }
                })
                .Take(1_500_000)
                .ToArray();
            map.cells.Clear();
            foreach (var kv in keep) map.cells[kv.Key] = kv.Value;
        }
    }
}
