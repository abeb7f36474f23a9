/*
 * Starts the program by loading three assemblies embedded as manifest resources into the default
 * load context, then choosing a mode from the first argument. A recognized switch, matched
 * case-insensitively, runs one replay, rendering, map-quality, planarize or yaw-probe tool with
 * the remaining arguments and then ends the process. Any other input goes to DetourLiteMain.Main
 * unchanged.
 */
using DetourCore;
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;

namespace DetourLite
{
    class Program
    {
        public static void Main(string[] args)
        {
            // GetManifestResourceStream returns null for an unknown name, so a resource name that
            // does not match makes this load fail.
            AssemblyLoadContext.Default.LoadFromStream(Assembly.GetExecutingAssembly().GetManifestResourceStream("DetourLite.res.DetourCore.dll"));
            AssemblyLoadContext.Default.LoadFromStream(Assembly.GetExecutingAssembly().GetManifestResourceStream("DetourLite.res.DetourDance.dll"));
            AssemblyLoadContext.Default.LoadFromStream(Assembly.GetExecutingAssembly().GetManifestResourceStream("DetourLite.res.CalvanexWeaverUtilities.dll"));

            if (args.Length != 0 && args[0].Equals("--replay3d-coarse", StringComparison.OrdinalIgnoreCase))
            {
                // Skip(1) drops the switch itself, so "--replay3d-coarse a b" hands the tool just
                // ["a", "b"].
                Lidar3DReplayTool.Run(args.Skip(1).ToArray());
                // Exits with whatever ExitCode the tool set, so no later switch check and no
                // DetourLiteMain call runs.
                Environment.Exit(Environment.ExitCode);
            }
            if (args.Length != 0 && args[0].Equals("--render3d-results", StringComparison.OrdinalIgnoreCase))
            {
                Lidar3DReplayTool.RenderExistingResultPngs(args.Skip(1).ToArray());
                Environment.Exit(Environment.ExitCode);
            }
            if (args.Length != 0 && args[0].Equals("--analyze3d-mapquality", StringComparison.OrdinalIgnoreCase))
            {
                Lidar3DMapQualityTool.Run(args.Skip(1).ToArray());
                Environment.Exit(Environment.ExitCode);
            }
            if (args.Length != 0 && args[0].Equals("--planarize2d", StringComparison.OrdinalIgnoreCase))
            {
                Lidar3DPlanarize2DTool.Run(args.Skip(1).ToArray());
                Environment.Exit(Environment.ExitCode);
            }
            if (args.Length != 0 && args[0].Equals("--scanreg-yaw-probe", StringComparison.OrdinalIgnoreCase))
            {
                Lidar3DReplayTool.RunScanRegYawProbe(args.Skip(1).ToArray());
                Environment.Exit(Environment.ExitCode);
            }
            // Reached with no arguments or an unmatched first one, and the full array is passed on
            // with that argument included.
            DetourLiteMain.Main(args);
        }
    }
}
