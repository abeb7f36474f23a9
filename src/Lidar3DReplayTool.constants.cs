/*
 * Constants for the replay tool's partial class, among them the Z span, in metres, that
 * DensityColor shades fully black.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Collections.Concurrent;
using System.Text.Json;

namespace DetourLite
{
    internal static partial class Lidar3DReplayTool
    {
        private const string ToolVersion = "1.16.13-fanrestore";
        private static bool replayPluginsLoaded = false;
        private const float ZSpanBlackMeters = 5f;
    }
}
